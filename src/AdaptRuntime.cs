using System;
using EvraNix.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.AdaptivePoints;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Runtime;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Runs adaptation blocks: measures where the part lies, fits a slide and a turn to the
/// measured anchors and applies the corrected poses to the block's motion targets.
/// </summary>
public static partial class AdaptRuntime
{
    public const string NothingToReuse = "an adaptation is switched off, which means it reuses the correction measured earlier instead of measuring the part again — and there is no such correction to reuse. Switch it back on and run once so it measures the part, or remove it if this program is not to be adapted.";

    /// <summary>Runs one adaptation: walk → fit → review → persist → apply.</summary>
    public static async Task<PointFit> RunAsync(
        RunScope r,
        string blockId,
        string[] names,
        string[] occName,
        bool review,
        string[]? spanPoint = null,
        string[]? heldPoint = null,
        Pose3<double>[]? heldPose = null,
        string[]? perPointName = null)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        names ??= Array.Empty<string>();
        occName ??= Array.Empty<string>();
        spanPoint ??= Array.Empty<string>();
        var perPoint = new HashSet<string>(perPointName ?? Array.Empty<string>(), StringComparer.Ordinal);

        var held = Held(blockId, heldPoint ?? Array.Empty<string>(), heldPose);

        // The touch-sensed height that corrects this adaptation, WHEREVER it changes what this
        // adaptation sees.
        var heightOffset = r.HeightOffsetMm;

        // A touch-sensed PLANE instead of a scalar height. A world yaw about the vertical turns
        // about the plane's NORMAL once the plane is tilted, so the correction is applied in the
        // plane — which yields the vertical yaw again at zero tilt.
        var plane = r.HeightPlane;
        var planeFrame = PlaneFrameOf(plane);

        // A point held by the block carries its own pose and is never read from the system.
        Pose3<double> Pose(string name) => held.TryGetValue(name, out var h) ? h : r.Pose(name);
        bool TryPose(string name, out Pose3<double> pose) =>
            held.TryGetValue(name, out pose) || r.TryGetPose(name, out pose);
        bool ReadPose(string name, out Pose3<double> pose)
        {
            if (!TryPose(name, out pose)) return false;
            if (plane is not null)
            {
                var original = r.TryGetTaughtPose(name, out var taught) ? taught : pose;
                // Under a plane the correction is recomputed from the taught pose when one exists,
                // so a pose already corrected earlier is not corrected twice.
                pose = new TouchCorrection(0.0) { Plane = plane }.Apply(original, r.TaughtZ(name));
            }
            else if (heightOffset is { } dz)
                pose = new Pose3<double>(pose.X, pose.Y, r.TaughtZ(name) + dz, pose.Rx, pose.Ry, pose.Rz);
            return true;
        }
        bool IsPerPoint(int i) => perPoint.Contains(occName[i]);

        // A saved fit for exactly this span and these original poses is applied in place of
        // walking the views again.
        var occOriginal = new Pose3<double>[occName.Length];
        for (int i = 0; i < occName.Length; i++) occOriginal[i] = Pose(occName[i]);

        // A saved fit is reused only when the span and the original poses match; any change to
        // either forces a fresh walk.
        if (r.TryReplayFit(blockId, occName, occOriginal, out var replay))
            return replay;
        // Reached only when no saved fit applies, so the weld is settled only before a run that
        // moves unattended to measure.
        await r.SettleWeldBeforeUnattendedAsync();
        int n = occName.Length;
        r.Context.Logger.LogInformation(
            "Adaptation: anchors=[{Anchors}] over {Count} motion target(s) [{Targets}].",
            string.Join(", ", names), n, string.Join(", ", occName));
        r.ReportAdaptOpened(blockId, names);

        // The walk offsets, parallel to occName[0..n-1].
        var correction = new Vector3<double>[n];
        var measured   = new bool[n];
        var wasWalked = new bool[n];

        // Anchor names that are not motion targets of this block: walked too, and used as
        // evidence only.
        var extras = new List<string>();
        var occSet = new HashSet<string>(occName, StringComparer.Ordinal);
        foreach (var pn in names)
            if (!occSet.Contains(pn) && !extras.Contains(pn, StringComparer.Ordinal)) extras.Add(pn);

        // Motion block's view names first, then the extras.
        var allViewNames = new string[n + extras.Count];
        for (int i = 0; i < n; i++) allViewNames[i] = occName[i];
        for (int i = 0; i < extras.Count; i++) allViewNames[n + i] = extras[i];

        var allOffsets = new Vector3<double>[allViewNames.Length];
        var allWalked = new bool[allViewNames.Length];

        var walked = await r.TryWalkViewsAsync(blockId, names, allViewNames, allOffsets, allWalked, held);

        if (heightOffset is not null)
        {
            // A height means the adaptation exists to SEE where the part is. With no views in
            // the program there is nothing to see with, so the only thing left to do is not
            // weld over a part that may have been disturbed.
            if (!walked)
                throw new InvalidOperationException(
                    TouchSenseText.AdaptationHasNoViews("Adaptation"));
            if (planeFrame is { } tilt)
            {
                // Under a plane the walk's yaw turns about the WORLD vertical, which is the
                // wrong axis once the plane is tilted — so it is re-expressed in the plane
                // before anything downstream reads it.
                for (int i = 0; i < allOffsets.Length; i++)
                    allOffsets[i] = tilt.InPlane(allOffsets[i]);
                r.Context.Logger.LogInformation(
                    "  under a touch-sensed plane (dz {Dz:+0.00;-0.00;0.00} mm at its centre, tilt {Tilt:F2} deg): this block corrects the slide and the turn IN that plane only, the turn about its normal.",
                    heightOffset.Value, plane!.TiltDegrees);
            }
            else
            {
                // With a scalar height the depth comes from the touch sense, so the walk's Z is
                // zeroed and only X, Y and yaw are corrected.
                for (int i = 0; i < allOffsets.Length; i++)
                    allOffsets[i] = new Vector3<double>(allOffsets[i].X, allOffsets[i].Y, 0.0);
                r.Context.Logger.LogInformation(
                    "  under a touch-sensed height of {Dz:+0.00;-0.00;0.00} mm: views raised by it, depth held on taught Z + dz, this block corrects X, Y and yaw only.",
                    heightOffset.Value);
            }
        }

        // Only the first n entries belong to motion targets; entries from n onward are extras and
        // are read separately as evidence.
        for (int i = 0; i < n; i++) { correction[i] = allOffsets[i]; measured[i] = allWalked[i]; }

        if (walked)
        {
            for (int i = 0; i < n; i++)
            {
                wasWalked[i] = measured[i];
            }
        }

        // Name what REALLY happened, once: a walk that did not succeed is not a measurement.
        var state = walked ? "walked" : "replayed";

        // Without a walk, a MEASUREMENT comes from the device's current, settled resolve.
        // Reading IAdaptivePoint.Current is a pure lookup: it resolves nothing and walks nothing.
        if (!walked)
        {
            var svc = r.Context.GetRequiredDevice<IAdaptivePointService>();
            var anchorNames = new HashSet<string>(names, StringComparer.Ordinal);
            for (int i = 0; i < n; i++)
            {
                // Only targets named as anchors take a device measurement; any other target stays
                // unmeasured and is later placed by the fit.
                if (!anchorNames.Contains(occName[i])) continue;
                var point = svc.Get(occName[i]);
                // Anything other than a settled Ok result leaves the target unmeasured with zero
                // correction, and the warning below records why.
                if (point?.Current is AdaptResult.Ok ok)
                {
                    measured[i] = true;
                    // Example: an original X of 100 mm and a settled X of 102.5 mm give a
                    // correction of +2.5 mm in X.
                    correction[i] = ok.Pose.Position - occOriginal[i].Position;
                    wasWalked[i] = true;
                    r.Context.Logger.LogInformation(
                        "  anchor '{Anchor}': current={Current}, live={Live}, correction=live-current={Correction}",
                        occName[i], occOriginal[i], ok.Pose, correction[i]);
                    continue;
                }
                // no settled pose this triggering yet: never a fabricated one.
                r.Context.Logger.LogWarning(
                    "  anchor '{Anchor}': no live correction available (resolve state {State}); applying zero correction.",
                    occName[i], point?.Current?.GetType().Name ?? "null");
            }
        }

        // Their own state, kept apart from the motion targets: a feature is evidence for the
        // fit and is never welded.
        var confirmations = new List<PlanarFit.SpanAnchor>();
        var featureMeasured = new Dictionary<string, Vector3<double>>(StringComparer.Ordinal);

        for (int fi = 0; fi < extras.Count; fi++)
        {
            if (!ReadPose(extras[fi], out var heldFeature))
                continue;
            var offWalked = new Vector3<double>(0, 0, 0);
            bool hasMeasure = false;
            if (walked && allWalked[n + fi])
            {
                offWalked = allOffsets[n + fi];
                hasMeasure = true;
                if (planeFrame is { } fp)
                {
                    if (TryPose(extras[fi], out var tp))
                        offWalked = fp.InPlane(offWalked + (tp.Position - heldFeature.Position));
                }
            }
            else if (!walked)
            {
                // Only in a run that is not walking at all, and then the only measurement there
                // is is the device's own.
                var svcF = r.Context.GetRequiredDevice<IAdaptivePointService>();
                if (svcF.Get(extras[fi])?.Current is AdaptResult.Ok okF)
                {
                    offWalked = okF.Pose.Position - heldFeature.Position;
                    hasMeasure = true;
                }
            }
            if (hasMeasure)
            {
                // The target index -1 marks a feature anchor that belongs to no motion target.
                confirmations.Add(new PlanarFit.SpanAnchor(heldFeature.Position, offWalked, -1));
                featureMeasured[extras[fi]] = offWalked;
                r.Context.Logger.LogInformation(
                    "  feature '{Name}': measured {Correction} — evidence only, never welded.",
                    extras[fi], offWalked);
            }
        }

        // What the operator reviews: each anchor once, found or not, with its reason.
        var reported = new HashSet<string>(StringComparer.Ordinal);
        var foundNames = new List<string>();
        var foundTaught = new List<Vector3<double>>();
        var foundMeasured = new List<Vector3<double>>();
        var missingNames = new List<string>();
        var missingReasons = new List<string>();
        var missingTaught = new List<Vector3<double>>();
        var anchorSet = new HashSet<string>(names, StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            // The reported set makes each name appear once in review, even when it occurs as
            // several targets.
            if (!anchorSet.Contains(occName[i]) || !reported.Add(occName[i])) continue;
            if (wasWalked[i])
            {
                foundNames.Add(occName[i]);
                foundTaught.Add((Vector3<double>)occOriginal[i].Position);
                foundMeasured.Add((Vector3<double>)(occOriginal[i].Position + correction[i]));
                r.ReportAdaptPoint(blockId, occName[i], true, "");
            }
            else
            {
                var reason = walked
                    ? "the view walk did not resolve this point, and it recorded no reason."
                    : "no live correction available for this point.";
                missingNames.Add(occName[i]);
                missingReasons.Add(reason);
                missingTaught.Add((Vector3<double>)occOriginal[i].Position);
                r.ReportAdaptPoint(blockId, occName[i], false, reason);
            }
        }
        foreach (var name in names)
        {
            if (!reported.Add(name)) continue;
            if (featureMeasured.TryGetValue(name, out var featureOffset))
            {
                // A feature whose pose cannot be read is shown at the origin, so review still
                // lists it.
                var at = ReadPose(name, out var fpose) ? (Vector3<double>)fpose.Position : new Vector3<double>(0, 0, 0);
                foundNames.Add(name);
                foundTaught.Add(at);
                foundMeasured.Add(at + featureOffset);
                r.ReportAdaptPoint(blockId, name, true, "measured as evidence — this point is not welded.");
            }
            else
            {
                var reason = "this point is not a target in this block's span.";
                missingNames.Add(name);
                missingReasons.Add(reason);
                missingTaught.Add(ReadPose(name, out var mpose) ? (Vector3<double>)mpose.Position : new Vector3<double>(0, 0, 0));
                r.ReportAdaptPoint(blockId, name, false, reason);
            }
        }

        bool anyPerPoint = false;
        for (int i = 0; i < n; i++) if (wasWalked[i] && IsPerPoint(i)) anyPerPoint = true;

        // The targets' taught positions, in the plane's own coordinates under a plane.
        var targets = new Vector3<double>[n];
        for (int i = 0; i < n; i++) targets[i] = planeFrame is not { } mf ? (Vector3<double>)occOriginal[i].Position : mf.ToLocal(occOriginal[i].Position);

        int usedAnchors = confirmations.Count;
        // Per-point targets never enter the lateral fit. A name used by several targets counts
        // once per occurrence here, but only once in distinctIds.
        for (int i = 0; i < n; i++) if (measured[i] && !IsPerPoint(i)) usedAnchors++;
        var anchorIds = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < n; i++) if (measured[i] && !IsPerPoint(i)) anchorIds.Add(occName[i]);
        foreach (var key in featureMeasured.Keys) anchorIds.Add(key);
        int distinctIds = anchorIds.Count;

        var anchors = new List<PlanarFit.SpanAnchor>();
        for (int i = 0; i < n; i++)
            if (measured[i] && !IsPerPoint(i))
                anchors.Add(new PlanarFit.SpanAnchor((Point3<double>)targets[i], planeFrame is { } af ? af.ToLocalOffset(correction[i]) : correction[i], i));
        if (planeFrame is { } cf)
        {
            foreach (var c in confirmations)
                anchors.Add(new PlanarFit.SpanAnchor((Point3<double>)cf.ToLocal(c.Taught), cf.ToLocalOffset(c.Offset), c.TargetIndex));
        }
        else
            anchors.AddRange(confirmations);

        var span = PlanarFit.SpanAt(null, targets, anchors);
        PlanarFit? fit = span.Transform;
        var adaptCorr = span.Offsets;
        var adaptYaw = new double[n];
        var adaptApply = new bool[n];
        var adaptMode = new string[n];
        var anyUsed = usedAnchors > 0;
        // A per-point correction alone is enough to keep and apply a result, even when no anchor
        // fed the fit.
        bool keep = anyUsed || anyPerPoint;
        for (int i = 0; i < n; i++)
        {
            adaptYaw[i] = span.RotationDegrees;
            adaptApply[i] = keep;
            // "bare" means no anchor was used, "anchor" means the target was measured itself, and
            // "fitted" means its correction came from the fit.
            adaptMode[i] = usedAnchors == 0 ? "bare" : measured[i] ? "anchor" : "fitted";
        }
        if (usedAnchors == 0)
            r.Context.Logger.LogWarning("  no anchor in this span — nothing observed the part, so every target keeps its taught pose.");
        else
        {
            r.Context.Logger.LogInformation(
                "  fit from {Count} anchor(s): rotation={Rot:F4} deg. Height rides the anchors' own measured Z on a separate track (no depth enters the lateral solve). {Note}",
                usedAnchors, span.RotationDegrees,
                distinctIds == 1 ? "One anchor cannot observe yaw, so laterally this is a slide." : "");
        }

        // The 1e-9 threshold only suppresses floating-point noise; a residual above it counts as
        // real disagreement.
        if (usedAnchors == 2 && span.ResidualMm > 1e-9)
            r.Context.Logger.LogWarning(
                "  anchors disagree by {Residual:F2} mm ({Spacing:F2} mm of XY spacing the part cannot "
                + "have changed by sliding or turning) — either an anchor is measured wrong, or the part is "
                + "tilted out of plane, which this flat fit does not correct.",
                span.ResidualMm, span.ResidualMm * 2.0);
        else if (usedAnchors >= 3 && span.ResidualMm > 1e-9)
            r.Context.Logger.LogWarning(
                "  anchors disagree by {Residual:F2} mm (worst-anchor misfit over {Count} anchors that "
                + "sliding or turning cannot explain) — either an anchor is measured wrong, or the part is tilted "
                + "out of plane, which this flat fit does not correct.",
                span.ResidualMm, usedAnchors);

        // At two correspondences a mis-sighting across the line between them is absorbed as
        // rotation and leaves no residual, so the deviation of each applied correction from the
        // anchors' mean slide is the only place it can show.
        double deviation = 0.0;
        string worstAnchor = "";
        // Requires two distinct names as well as two anchors, because one name counted twice
        // cannot observe a turn.
        if (usedAnchors == 2 && distinctIds == 2)
        {
            double mtx = 0, mty = 0;
            foreach (var a in anchors)
            {
                mtx += a.Offset.X; mty += a.Offset.Y;
            }
            // anchors.Count is 2 here, since usedAnchors counts the same entries that fill the
            // list.
            mtx /= anchors.Count; mty /= anchors.Count;
            for (int i = 0; i < n; i++)
            {
                if (!adaptApply[i]) continue;
                // Example: with a mean slide of (1, 0) and an applied correction of (1, 3), the
                // deviation is 3 mm.
                double ex = adaptCorr[i].X - mtx, ey = adaptCorr[i].Y - mty;
                var d = Math.Sqrt(ex * ex + ey * ey);
                if (d > deviation) { deviation = d; worstAnchor = occName[i]; }
            }
            // NOT THROWN: a warning only.
            if (deviation > 1e-9)
                r.Context.Logger.LogWarning(
                    "  the turn ({Rot:F4} deg) rests on exactly 2 points and NOTHING CHECKED IT: at two "
                    + "correspondences a mis-sighting across the line between them is absorbed as rotation and "
                    + "leaves no residual, so the {Residual:F2} mm above is silence about the turn and not "
                    + "agreement with it. It carries '{Target}' {TurnMm:F2} mm beyond the slide. A third point is "
                    + "what would check it.",
                    span.RotationDegrees, span.ResidualMm, worstAnchor, deviation);
        }

        var hApplied = new HashSet<string>(StringComparer.Ordinal);
        r.ReportAdaptFit(blockId, occName,
            planeFrame is { } rf ? BaseOffsets(fit, anchors, rf.Pose, occOriginal) : adaptCorr,
            adaptApply, distinctIds, featureMeasured);

        if (review)
        {
            var verdict = await r.ReviewAdaptationAsync(blockId, foundNames, foundTaught, foundMeasured,
                missingNames, missingReasons, missingTaught, state, r.RunToken);
            if (verdict.Rejected)
            {
                // Closed before throwing, as the stop below does, so the report does not remain open.
                r.ReportAdaptClosed(blockId);
                throw new InvalidOperationException("Adaptation was not accepted — " + verdict.Reason);
            }
            var own = verdict.Fit;
            // The operator's fit must have exactly three components, slide X, slide Y and turn;
            // any other length leaves the solved fit in place.
            if (own != null && own.Length == 3)
            {
                // The operator's own fit, given in world, replaces the solved one.
                var ownFit = PlanarFit.FromComponents(own[0], own[1], own[2]);
                if (planeFrame is { } of)
                    ownFit = of.ToLocalFit(ownFit);
                var ownSpan = PlanarFit.SpanAt(ownFit, targets, anchors);
                fit = ownSpan.Transform;
                adaptCorr = ownSpan.Offsets;
                // Accepting an operator fit counts as a located part, so the stop below does not
                // fire.
                keep = true;
                anyUsed = true;
                for (int i = 0; i < n; i++)
                {
                    adaptYaw[i] = ownSpan.RotationDegrees;
                    adaptApply[i] = true;
                    adaptMode[i] = measured[i] ? "anchor" : "fitted";
                }
                r.Context.Logger.LogInformation(
                    "  the operator accepted a fit of their own: slide ({X:F2}, {Y:F2}) mm, turn {Rz:F4} deg.",
                    own[0], own[1], own[2]);
            }
        }

        // A block whose targets are all per-point has nothing for the lateral fit to locate, so it
        // is exempt from the stop.
        var anyLocated = occName.Any(nm => !perPoint.Contains(nm)) || spanPoint.Any(nm => !perPoint.Contains(nm));
        if (review && anyLocated && !anyUsed)
        {
            // The adaptation is closed before throwing, so the report does not remain open.
            r.ReportAdaptClosed(blockId);
            throw new InvalidOperationException(
                "Adaptation stopped the run: nothing located the part, so this block has no correction to apply and "
                + "welding on would put the torch on the taught path over a part that may have moved. It looked for "
                + (names.Length == 0 ? "no points at all" : string.Join(", ", names))
                + ". Check the adaptation's views — the part has to be visible and matchable in them — then run again.");
        }

        // Without a solved transform, an identity fit is kept and returned.
        var pointFit = fit is { } pf ? PointFit.From(pf, anchors, planeFrame?.Pose) : PointFit.Identity;
        if (keep)
            r.KeepFit(blockId, pointFit, featureMeasured);
        else
            r.Context.Logger.LogWarning("  no fit is kept: nothing observed the part, so this run welded at the taught poses and there is nothing for a later run to reuse.");

        for (int i = 0; i < n; i++)
        {
            // hApplied applies each name only once, even when several targets share it.
            if (adaptApply[i] && !IsPerPoint(i) && hApplied.Add(occName[i]))
            {
                if (planeFrame is not null)
                {
                    // Under a plane the whole pose goes through the point fit, so the turn is
                    // about the plane's normal and not the world vertical.
                    var cand = pointFit.Apply(occOriginal[i]);
                    r.Context.Logger.LogInformation("  apply '{Name}' [{Mode}] in the touch-sensed plane: original={Original}, +turn {Rz:F4} deg about its normal = {Final}", occName[i], adaptMode[i], occOriginal[i], adaptYaw[i], cand);
                    r.ApplyCorrectedPose(occName[i], cand);
                }
                else
                {
                    r.Context.Logger.LogInformation("  apply '{Name}' [{Mode}]: original={Original} + correction {Correction}, +Rz={Rz:F4} deg = {Final}", occName[i], adaptMode[i], occOriginal[i], adaptCorr[i], adaptYaw[i], new Pose3<double>(occOriginal[i].Position + adaptCorr[i], new Pose3<double>(0, 0, 0, occOriginal[i].Rx, occOriginal[i].Ry, occOriginal[i].Rz + adaptYaw[i]).Rotation));
                    // The slide is added to the position and the yaw to the original Rz, while Rx
                    // and Ry are kept. Example: Rz 10 deg with a 0.5 deg turn gives 10.5 deg.
                    r.ApplyCorrectedPose(occName[i], new Pose3<double>(occOriginal[i].Position + adaptCorr[i], new Pose3<double>(0, 0, 0, occOriginal[i].Rx, occOriginal[i].Ry, occOriginal[i].Rz + adaptYaw[i]).Rotation));
                }
            }
        }

        // A per-point view (a seam trace) takes its own walked correction as a pure
        // translation, once per NAME.
        var pApplied = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            if (IsPerPoint(i) && wasWalked[i] && pApplied.Add(occName[i]))
            {
                // A per-point correction moves the position only and keeps the original rotation.
                var c = new Pose3<double>(occOriginal[i].Position + correction[i], occOriginal[i].Rotation);
                r.Context.Logger.LogInformation("  apply seam-trace '{Name}' [per-point]: seed={Seed} + correction {Correction} = {Final} (translation only)", occName[i], occOriginal[i], correction[i], c);
                r.ApplyCorrectedPose(occName[i], c);
            }
        }
        r.ReportAdaptClosed(blockId);
        // When nothing is kept, callers receive identity even if a transform was solved.
        return keep ? pointFit : PointFit.Identity;
    }

    private static PlaneFrameMap? PlaneFrameOf(PlaneCorrection? plane) => plane is null ? null : new PlaneFrameMap(plane.MeasuredPlaneFrame);

    /// <summary>The world offsets a lateral fit gives each original pose; zero without a fit.</summary>
    private static Vector3<double>[] BaseOffsets(PlanarFit? lateral, IReadOnlyList<PlanarFit.SpanAnchor> anchors, Pose3<double> frame, Pose3<double>[] originals)
    {
        var offsets = new Vector3<double>[originals.Length];
        if (lateral is not { } fit)
            return offsets;
        var pointFit = PointFit.From(fit, anchors, frame);
        for (int i = 0; i < originals.Length; i++)
            offsets[i] = pointFit.Apply(originals[i]).Position - originals[i].Position;
        return offsets;
    }

    /// <summary>The poses a block holds for its own points, keyed by name.</summary>
    private static Dictionary<string, Pose3<double>> Held(string blockId, string[] heldPoint, Pose3<double>[]? heldPose)
    {
        var held = new Dictionary<string, Pose3<double>>(StringComparer.Ordinal);
        // With no held poses every point is read from the system, and the names are not checked.
        if (heldPose == null || heldPose.Length <= 0)
            return held;
        // Names and poses are paired by index, so a length mismatch would pair a name with the
        // wrong pose.
        if (heldPose.Length != heldPoint.Length)
            throw new InvalidOperationException(
                $"Adaptation '{blockId}' was given {heldPoint.Length} point name(s) and {heldPose.Length} "
                + "pose(s). They are paired by position, so this program would correct points it was not measuring. It has to be saved again.");
        for (int i = 0; i < heldPoint.Length; i++)
            held[heldPoint[i]] = heldPose[i];
        return held;
    }

    /// <summary>Reuses the correction measured earlier for this adaptation instead of measuring again.</summary>
    public static Task<PointFit> ReplayAsync(RunScope r, string blockId, string[] occName, string[]? heldPoint = null, Pose3<double>[]? heldPose = null)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        occName ??= Array.Empty<string>();
        var held = Held(blockId, heldPoint ?? Array.Empty<string>(), heldPose);
        var original = new Pose3<double>[occName.Length];
        for (int i = 0; i < occName.Length; i++)
            original[i] = held.TryGetValue(occName[i], out var h) ? h : r.Pose(occName[i]);
        // Nothing is walked or measured here; a fit that does not match is refused rather than
        // treated as zero correction.
        if (r.TryReplayFit(blockId, occName, original, out var fit))
            return Task.FromResult(fit);
        throw new InvalidOperationException(NothingToReuse);
    }

    /// <summary>
    /// Frame conversions the touch-sensed plane needs and nothing else does: the argument
    /// convention of <see cref="PlaneCorrection.M3.FromPose"/> turned into the conversions a
    /// call actually makes.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>ToLocalOffset() — a move direction in WORLD, into the measured plane's own
    /// coordinates, with its depth dropped.</description></item>
    /// <item><description>InPlane() — a move direction in WORLD, projected into the measured plane
    /// and carried back to world.</description></item>
    /// </list>
    /// </remarks>
    private readonly partial struct PlaneFrameMap
    {
        private readonly PlaneCorrection.M3 _rotation;
        private readonly Point3<double> _origin;

        public PlaneFrameMap(Pose3<double> frame)
        {
            Pose = frame;
            _rotation = PlaneCorrection.M3.FromPose(frame);
            _origin = frame.Position;
        }

        public Pose3<double> Pose { get; }

        public Vector3<double> ToLocalOffset(Vector3<double> v)
        {
            // MulT applies the transpose of the plane's rotation, taking a world direction into
            // plane coordinates; the third component is the depth along the normal and is dropped
            // so only the in-plane slide reaches the lateral fit.
            var (x, y, _) = _rotation.MulT(v.X, v.Y, v.Z);
            return new Vector3<double>(x, y, 0.0);
        }

        public Vector3<double> InPlane(Vector3<double> v)
        {
            var (x, y, _) = _rotation.MulT(v.X, v.Y, v.Z);
            // Carries the in-plane part back to world with the depth zeroed. At zero tilt the
            // rotation is the identity and this reduces to zeroing world Z, matching the
            // scalar-height branch.
            var (wx, wy, wz) = _rotation.Mul(x, y, 0.0);
            return new Vector3<double>(wx, wy, wz);
        }
    }
}
