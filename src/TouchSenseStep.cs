using System.Text.Json;
using Microsoft.Extensions.Logging;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Probes a part and corrects it before later work uses it — one probe measures a height, several
/// fit a tilted plane. The points are read only when the step runs, so they may be taught further up
/// in the same run, and they belong to this step rather than to the program as a whole.
///
/// With <see cref="ExtraStarts"/>, each extra start is probed from its own start and the heights are
/// combined into a tilted plane; a plane needs three points at the least. Along a lateral axis the
/// probe measures a sideways correction instead.
/// </summary>
public sealed class TouchSenseStep : BlockStep
{
    private readonly string _startName;
    private readonly string[] _spanPoints;
    private readonly string _name;

    private TouchReference? _reference;

    // Where the reference was measured. A lateral correction carries over to the next probe only on
    // the TCP that made the touch, so a plane combines references only inside one probing station.
    private string? _referenceProbedAt;
    private TouchAxisReference? _axisReference;
    private TouchProbeSettings _settings = TouchProbeSettings.Default;
    private double _maxCorrection = 5d;
    private double _maxRise = 5d;
    private double _surfaceTolerance = PlaneFitOptions.Default.ResidualWarnMm;
    private IReadOnlyDictionary<string, TouchExtraReference> _extraReferences =
        new Dictionary<string, TouchExtraReference>(StringComparer.Ordinal);

    public TouchSenseStep(string id, string startName, string[] spanPoints, string? name = null)
        : base(id)
    {
        // A null start becomes empty, which ReachedPointNames then leaves out instead of
        // demanding.
        _startName = startName ?? "";
        _spanPoints = spanPoints ?? Array.Empty<string>();
        // A blank name falls back to "Touch sense", which is the title the operator sees in
        // messages.
        _name = string.IsNullOrWhiteSpace(name) ? "Touch sense" : name;
    }

    /// <summary>
    /// The direction the tip probes along. The heights already kept on a point are about to be
    /// rewritten along this axis, so they must not survive a change of it — a height of 4 mm means
    /// nothing along a lateral axis, and leaving one there is how a correction gets applied twice.
    /// </summary>
    public TouchProbeAxis Axis { get; init; }

    /// <summary>
    /// The result of the last probe, for the study view to show and a program's label to use. A
    /// record rather than bare numbers, so a caller can tell a height from a lateral correction
    /// instead of reading a Z value as if it meant the other.
    /// </summary>
    public TouchCorrection Correction { get; private set; } = TouchCorrection.None;

    /// <summary>
    /// The extra start points, one per extra probe, after the step's own start. Empty is the
    /// ordinary one-probe step: a plan that names no extra starts parses exactly as a single probe.
    /// </summary>
    public string[] ExtraStarts { get; init; } = Array.Empty<string>();

    /// <summary>The correction the last lateral probe produced; for the study view and the preview.</summary>
    public TouchLateralCorrection Lateral { get; private set; } = TouchLateralCorrection.None;

    public override void Load(RunScope r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Every load starts with no lateral or extra reference, so one cleared since the last load
        // is not probed against.
        _axisReference = null;
        _referenceProbedAt = null;
        _extraReferences = new Dictionary<string, TouchExtraReference>(StringComparer.Ordinal);
        _settings = new TouchProbeSettings(
            r.ReadNumber(Id, "maxDepthMm", TouchProbeSettings.Default.MaxDepthMm),
            r.ReadVelocity(Id, "fastSpeed", TouchProbeSettings.Default.FastSpeed),
            r.ReadVelocity(Id, "fineSpeed", TouchProbeSettings.Default.FineSpeed),
            r.ReadNumber(Id, "retractMm", TouchProbeSettings.Default.RetractMm),
            r.ReadVelocity(Id, "approachSpeed", TouchProbeSettings.Default.ApproachSpeed));

        _maxCorrection = r.ReadNumber(Id, "maxCorrectionMm", 5d);
        _maxRise = r.ReadNumber(Id, "maxRiseMm", 5d);

        // The outlier window is a property of the welder, committed with it rather than typed
        // here; a value saved before the field existed is a sensible default, not an error.
        _surfaceTolerance = r.ReadNumber(Id, "surfaceToleranceMm", PlaneFitOptions.Default.ResidualWarnMm);

        // NaN stands for "no reference saved"; any stored number, even zero, restores a reference.
        double refZ = r.ReadNumber(Id, "referenceZ", double.NaN);
        _reference = double.IsNaN(refZ) ? null : new TouchReference(
            refZ,
            r.ReadNumber(Id, "referenceStartX", double.NaN),
            r.ReadNumber(Id, "referenceStartY", double.NaN),
            r.ReadVelocity(Id, "referenceFastSpeed", _settings.FastSpeed),
            r.ReadVelocity(Id, "referenceFineSpeed", _settings.FineSpeed));

        // With no extra start the probe corrects from _reference and these are never consulted.
        if (ExtraStarts.Length != 0
            && r.TryReadValue(Id, "extraReferences", out JsonElement extraEl))
        {
            if (TouchExtraReference.TryParse(extraEl, out IReadOnlyDictionary<string, TouchExtraReference> parsed))
                _extraReferences = parsed;
            else
                r.MarkCorrupt(Id, "extraReferences");
        }
        if (ExtraStarts.Length != 0
            && r.TryReadValue(Id, "referenceProbedAt", out JsonElement probedEl)
            && probedEl.ValueKind == JsonValueKind.String)
        {
            _referenceProbedAt = probedEl.GetString();
        }

        // The axis of the reference must be read even when no lateral axis uses it, because it also
        // decides whether the height reference above still applies.
        TouchProbeAxis referenceAxis = TouchProbeAxis.Z;
        if (r.TryReadValue(Id, "referenceAxis", out JsonElement axisEl))
        {
            if (axisEl.ValueKind != JsonValueKind.String || !TouchProbeAxes.TryParse(axisEl.GetString(), out referenceAxis))
            {
                r.MarkCorrupt(Id, "referenceAxis");
                // A corrupt axis falls back to Z, which then drops the height reference unless
                // this step also probes along Z.
                referenceAxis = TouchProbeAxis.Z;
            }
        }
        // A height measured along another axis is dropped here, so a Z value is never used as the
        // reference for a probe along a different axis.
        if (referenceAxis != Axis)
            _reference = null;

        // A lateral reference is restored on the axis it was measured on alone, so a height on Z and
        // a lateral touch cannot disturb one another's kept value.
        if (TouchProbeAxes.IsLateral(Axis) && referenceAxis == Axis)
        {
            double refV = r.ReadNumber(Id, TouchSenseKeys.ReferenceKeyFor(Axis), double.NaN);
            // A non-finite stored value leaves no lateral reference, and the probe then refuses
            // until a reference is taught again.
            _axisReference = double.IsFinite(refV)
                ? new TouchAxisReference(
                    Axis,
                    refV,
                    r.ReadNumber(Id, "referenceStartX", double.NaN),
                    r.ReadNumber(Id, "referenceStartY", double.NaN),
                    r.ReadNumber(Id, "referenceStartZ", double.NaN),
                    r.ReadVelocity(Id, "referenceFastSpeed", _settings.FastSpeed),
                    r.ReadVelocity(Id, "referenceFineSpeed", _settings.FineSpeed))
                : null;
        }
    }

    // The probed start and every extra one must exist before the step runs.
    protected override IEnumerable<string> ReachedPointNames
    {
        get
        {
            if (_startName.Length > 0)
                yield return _startName;
            foreach (string extra in ExtraStarts)
            {
                // Empty extra names are skipped here, but StepPlane still counts them, so
                // BlockStep.At meets them there.
                if (!string.IsNullOrEmpty(extra))
                    yield return extra;
            }
        }
    }

    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        ArgumentNullException.ThrowIfNull(r);

        // A lateral axis probes sideways and fits no plane.
        if (TouchProbeAxes.IsLateral(Axis))
            return await StepLateral(r, points).ConfigureAwait(false);

        // A correction kept along another axis must not be stacked under this one; checked before
        // the device, and ahead of the plane path.
        if (r.KeptOnOtherAxis(Id, Axis, out string? heldAxis))
            throw new InvalidOperationException(TouchSenseText.KeptOnAnotherAxis(_name, heldAxis!, Axis));

        // Extra starts turn the step into a plane fit; none keeps the single probe below.
        if (ExtraStarts.Length != 0)
            return await StepPlane(r, points).ConfigureAwait(false);

        // Before the device check deliberately: a value remembered from the last real run skips the
        // probe, and a dry run never touches a welder.
        if (r.TryReplayHeight(Id, out double replayedDz))
        {
            Apply(r, replayedDz, replayed: true);
            return null;
        }

        // Index 0 is the step's own start; in the plane path the extra starts follow at indices 1
        // onward, in the same order as ExtraStarts.
        var start = BlockStep.At(points, 0, r, _startName);

        if (r.Context.IsDryRun)
        {
            // In a dry run the arm still visits the start, so the path can be checked, but nothing
            // is corrected and nothing is kept.
            int rc = r.Robot.MoveLin(start, _settings.ApproachSpeed);
            if (rc != 0)
                throw new TouchProbeException(TouchSenseText.MoveRejected(rc));

            r.Detail(Id, TouchSenseText.DryRun);
            return null;
        }

        // Refused before anything moves when there is no welder, or no robot to stop it with.
        string? ready = TouchSenseText.WelderRefusal(r.Welder);
        if (ready is not null)
            throw new InvalidOperationException(ready);
        string? armReady = TouchSenseText.RobotRefusal(r.Robot);
        if (armReady is not null)
            throw new InvalidOperationException(armReady);

        string? noRef = TouchReference.Refusal(_reference, start, _settings.FastSpeed, _settings.FineSpeed, _name);
        if (noRef is not null)
            throw new InvalidOperationException(noRef);

        // The geometry is checked on the real move too, not only in the view.
        string? geometry = TouchReference.GeometryRefusal(_reference, start, _settings.MaxDepthMm, _maxCorrection, _maxRise);
        if (geometry is not null)
            throw new InvalidOperationException(geometry);

        var reference = _reference!;
        var welder = (ITouchSensingWelder)r.Welder;
        // The weld is settled before any device is leased or moved, because the probe runs without
        // an operator acting on it.
        await r.SettleWeldBeforeUnattendedAsync().ConfigureAwait(false);
        // The floor bounds how far below the reference the probe may search, derived from the
        // correction limit.
        double floor = reference.FloorFor(_maxCorrection);

        IDisposable? lease = null;
        try
        {
            // A partial run may begin away from the start, so the arm is first moved there point
            // to point; a full run arrives through the earlier steps.
            if (r.IsPartialRun)
            {
                int moveRejected = r.Robot.MovePtp(start, Velocity.Percentage(r.ApproachTravelPercent));
                if (moveRejected != 0)
                    throw new TouchProbeException(TouchSenseText.MoveRejected(moveRejected));
            }

            // The lease is taken only after the approach move, so a rejected move throws before
            // any lease exists.
            lease = r.LeaseDevices(new object[] { welder, r.Robot });
            var probed = await TouchProbe.RunAsync(
                (INonBlockingPoseRobot)r.Robot,
                (IStoppableRobot)r.Robot,
                welder,
                new TouchProbeRequest(
                    start,
                    floor,
                    FloorBound.MaxCorrection,
                    _settings.MaxDepthMm,
                    _maxCorrection,
                    _startName,
                    () => r.DeviceIsCurrent(welder),
                    () => r.DeviceIsCurrent(r.Robot)),
                _settings,
                new StepProgress(r, Id),
                r.RunToken).ConfigureAwait(false);
            // Positive dz means the surface was met higher than taught; for example, a contact at
            // 12.4 against a reference of 10.0 gives +2.4, which then rises every span point by
            // 2.4.
            double dz = probed.ContactZ - reference.Z;

            // Both limits: a short start sits closer below the surface than the reference,
            // and must not travel farther up than it is allowed to correct.
            if (dz > _maxRise || dz < -_maxCorrection)
                throw new TouchProbeException(TouchSenseText.OverLimit(dz, dz > 0 ? _maxRise : _maxCorrection));

            Apply(r, dz, replayed: false);
            return null;
        }
        catch (ArmDidNotStopException ex)
        {
            // When the host has taken the lease, clearing it here stops the finally block from
            // disposing a lease that the host teardown now owns while the arm may still be moving.
            if (ArmDidNotStop(r, ex, lease))
                lease = null;
            throw;
        }
        catch (Exception ex) when (ex is TouchSensingException or TouchProbeException or TimeoutException)
        {
            TouchProbeException? failed = ProbeFailed(r, ex);
            if (failed is not null)
                throw failed;
            throw;
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Reports an arm that did not stop in the Run-page banner as well as the log, because the
    /// operator is standing at the torch and the log is on another page. The exception's own
    /// message says the same thing once more, and is what ends the run.
    /// </summary>
    private bool ArmDidNotStop(RunScope r, ArmDidNotStopException ex, IDisposable? lease)
    {
        string text = TouchSenseText.Of(ex);
        r.Alert(Id, text);
        r.Detail(Id, text);
        r.Context.Logger.LogCritical("{Block} ({BlockId}): {Text}", _name, Id, text);

        // Hands the device lease to the host's teardown until the move has ended; true when the
        // host took it, so the caller must not release it itself.
        return r.HoldHostTeardownUntil(ex.MoveEnded, lease);
    }

    /// <summary>
    /// A refused probe is reported under its own block's title, in the warning style, once.
    ///
    /// Returns the failure to throw, or null when there is nothing to add: the caller's own
    /// exception already says it once, and detailing it again would be the double warning.
    /// </summary>
    private TouchProbeException? ProbeFailed(RunScope r, Exception ex)
    {
        // The point is named by the message that already says what went wrong; the model's step key
        // stays out of the operator's text.
        string text = TouchSenseText.Of(ex);
        r.Detail(Id, text);

        // Returns null only when the caught exception is already a TouchProbeException whose
        // message equals the operator text, so rethrowing it as it is adds nothing; anything else
        // is wrapped with the original as the inner exception.
        return ex is TouchProbeException && ex.Message == text ? null : new TouchProbeException(text, ex);
    }

    /// <summary>
    /// A lateral probe held against a surface repositions sideways instead of touching off, with its
    /// own kept reference and limits — a height is never stored on the axis it is kept on as a
    /// height.
    /// </summary>
    private async Task<Task?> StepLateral(RunScope r, Pose3<double>[] points)
    {
        // A lateral probe fits no plane: leaving extra starts in place would quietly make it neither,
        // so it is refused rather than ignored.
        if (ExtraStarts.Length != 0)
            throw new InvalidOperationException(TouchSenseText.LateralNeedsOnePoint);

        if (r.KeptOnOtherAxis(Id, Axis, out string? heldAxis))
            throw new InvalidOperationException(TouchSenseText.KeptOnAnotherAxis(_name, heldAxis!, Axis));

        if (r.TryReplayLateral(Id, Axis, out double remembered))
        {
            ApplyLateral(r, remembered, replayed: true);
            return null;
        }

        var start = BlockStep.At(points, 0, r, _startName);

        if (r.Context.IsDryRun)
        {
            int rc = r.Robot.MoveLin(start, _settings.ApproachSpeed);
            if (rc != 0)
                throw new TouchProbeException(TouchSenseText.MoveRejected(rc));
            r.Detail(Id, TouchSenseText.DryRunAlong(Axis));
            return null;
        }

        string? ready = TouchSenseText.WelderRefusal(r.Welder);
        if (ready is not null)
            throw new InvalidOperationException(ready);
        string? armReady = TouchSenseText.RobotRefusal(r.Robot);
        if (armReady is not null)
            throw new InvalidOperationException(armReady);

        string? noRef = TouchAxisReference.Refusal(_axisReference, Axis, start, _settings.FastSpeed, _settings.FineSpeed, _name);
        if (noRef is not null)
            throw new InvalidOperationException(noRef);

        string? geo = TouchAxisReference.GeometryRefusal(_axisReference, start, _settings.MaxDepthMm, _maxCorrection, _maxRise);
        if (geo is not null)
            throw new InvalidOperationException(geo);

        var reference = _axisReference!;
        var welder = (ITouchSensingWelder)r.Welder;
        await r.SettleWeldBeforeUnattendedAsync().ConfigureAwait(false);
        double searchLimit = reference.SearchLimitFor(_maxCorrection);

        IDisposable? lease = null;
        try
        {
            if (r.IsPartialRun)
            {
                int moveRejected = r.Robot.MovePtp(start, Velocity.Percentage(r.ApproachTravelPercent));
                if (moveRejected != 0)
                    throw new TouchProbeException(TouchSenseText.MoveRejected(moveRejected));
            }

            lease = r.LeaseDevices(new object[] { welder, r.Robot });
            var probed = await TouchProbe.RunAsync(
                (INonBlockingPoseRobot)r.Robot,
                (IStoppableRobot)r.Robot,
                welder,
                // Along the chosen axis; everything else a downward probe does is unchanged.
                TouchProbeRequest.Along(
                    Axis,
                    start,
                    searchLimit,
                    FloorBound.MaxCorrection,
                    _settings.MaxDepthMm,
                    _maxCorrection,
                    _startName,
                    () => r.DeviceIsCurrent(welder),
                    () => r.DeviceIsCurrent(r.Robot)),
                _settings,
                new StepProgress(r, Id),
                r.RunToken).ConfigureAwait(false);
            // The sign follows the axis coordinate, not the direction of travel; the check below
            // turns it into travel toward the surface with TravelSign so the two limits mean the
            // same thing on either side.
            double d = probed.Contact - reference.Contact;

            // A result that is not finite is a miss, reported as exactly that and never as a
            // correction. Travel toward the surface is held to the rise limit, travel away from it to
            // the correction limit.
            double toward = -TouchProbeAxes.TravelSign(Axis) * d;
            if (!double.IsFinite(d) || toward > _maxRise || toward < -_maxCorrection)
                throw new TouchProbeException(
                    TouchSenseText.OverLimitAlong(Axis, d, toward > 0 ? _maxRise : _maxCorrection));

            ApplyLateral(r, d, replayed: false);
            return null;
        }
        catch (ArmDidNotStopException ex)
        {
            if (ArmDidNotStop(r, ex, lease))
                lease = null;
            throw;
        }
        catch (Exception ex) when (ex is TouchSensingException or TouchProbeException or TimeoutException)
        {
            // A refused probe is reported once under this step's title, as the downward case does
            // through ProbeFailed.
            TouchProbeException? failed = ProbeFailed(r, ex);
            if (failed is not null)
                throw failed;

            throw;
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>Applies a kept lateral correction: moves the probed point and remembers it.</summary>
    private void ApplyLateral(RunScope r, double delta, bool replayed)
    {
        Lateral = new TouchLateralCorrection(Axis, delta);
        foreach (string name in _spanPoints)
            r.SetCorrectedAxis(name, Axis, r.TaughtAlong(name, Axis) + delta);
        r.KeepLateral(Id, Axis, delta, replayed);
        r.Detail(Id, TouchSenseText.LateralResult(Axis, delta, replayed));
    }

    /// <summary>
    /// Probes every start, fits the tilted plane through the contacts, and keeps it as this block's
    /// correction. The single-probe <see cref="Step"/> is untouched by this; each measured height is
    /// its own start's full divergence from its own taught reference.
    /// </summary>
    private async Task<Task?> StepPlane(RunScope r, Pose3<double>[] points)
    {
        // A plane needs three points; one extra start makes two, which cannot define one.
        if (ExtraStarts.Length == 1)
            throw new InvalidOperationException(TouchSenseText.TwoProbesCannotDefineAPlane(_name));

        // Replay happens after the two-probe refusal, so a misconfigured plane step cannot pass by
        // reusing an old correction.
        if (r.TryReplayCorrection(Id, out TouchCorrection remembered))
        {
            // A remembered single height is no plane, so a plane step refuses to reuse it, as a
            // switched-off one does.
            if (remembered.Plane is null)
                throw new InvalidOperationException(TouchSenseText.KeptHeightIsNoPlane(_name));
            Apply(r, remembered, replayed: true);
            return null;
        }

        // The count is one for the step's own start plus one per extra start, so two extras give
        // three points, the minimum for a plane.
        int count = 1 + ExtraStarts.Length;
        var names = new string[count];
        var starts = new Pose3<double>[count];
        names[0] = _startName;
        starts[0] = BlockStep.At(points, 0, r, _startName);
        for (int i = 1; i < count; i++)
        {
            names[i] = ExtraStarts[i - 1];
            starts[i] = BlockStep.At(points, i, r, names[i]);
        }

        if (r.Context.IsDryRun)
        {
            for (int i = 0; i < count; i++)
            {
                int rc = r.Robot.MoveLin(starts[i], _settings.ApproachSpeed);
                if (rc != 0)
                    throw new TouchProbeException(TouchSenseText.At(names[i], TouchSenseText.MoveRejected(rc)));
            }
            r.Detail(Id, TouchSenseText.DryRun);
            return null;
        }

        string? ready = TouchSenseText.WelderRefusal(r.Welder);
        if (ready is not null)
            throw new InvalidOperationException(ready);
        string? armReady = TouchSenseText.RobotRefusal(r.Robot);
        if (armReady is not null)
            throw new InvalidOperationException(armReady);

        // Every reference must exist and agree with its start, and must not have been measured
        // from another probe — a kept lateral offset moves the TCP, so the first touch on the next
        // TCP would double-count it.
        var references = new TouchReference[count];
        for (int i = 0; i < count; i++)
        {
            // Extra references carry no speeds of their own; they inherit the first start's
            // speeds, or the settings when there is no first reference, so Refusal can compare
            // them with the current settings.
            TouchReference? reference = i == 0 ? _reference
                : (_extraReferences.TryGetValue(names[i], out var extra)
                    ? extra.ToReference(_reference?.FastSpeed ?? _settings.FastSpeed, _reference?.FineSpeed ?? _settings.FineSpeed)
                    : null);
            string? noRef = TouchReference.Refusal(reference, starts[i], _settings.FastSpeed, _settings.FineSpeed, _name);
            if (noRef is not null)
                throw new InvalidOperationException(i == 0 ? noRef : TouchSenseText.ProbeReferenceFirstAt(_name, names[i]));
            // This runs only after Refusal has passed, so the reference exists in the dictionary
            // and the indexer cannot throw for a missing key.
            if (i > 0 && _extraReferences[names[i]].IsFromAnotherProbe(_referenceProbedAt))
                throw new InvalidOperationException(TouchSenseText.ReferenceFromEarlierProbe(_name, names[i]));

            string? geo = TouchReference.GeometryRefusal(reference, starts[i], _settings.MaxDepthMm, _maxCorrection, _maxRise);
            if (geo is not null)
                throw new InvalidOperationException(i == 0 ? geo : TouchSenseText.At(names[i], geo));

            references[i] = reference!;
        }

        // Whether the points are coherent enough to fit, judged from the references alone — the
        // same answer the view reads, before a probe has been spent finding out.
        var pairs = new ProbeSample[count];
        for (int i = 0; i < count; i++)
            pairs[i] = new ProbeSample(starts[i].X, starts[i].Y, references[i].Z, references[i].Z);
        if (!PlaneCorrection.TryFit(pairs, PlaneFitOptions.Default, out _, out string? planeRefusal))
            throw new InvalidOperationException(TouchSenseText.PlaneRefused(_name, planeRefusal));

        var welder = (ITouchSensingWelder)r.Welder;
        await r.SettleWeldBeforeUnattendedAsync().ConfigureAwait(false);
        var samples = new ProbeSample[count];

        IDisposable? lease = null;
        try
        {
            if (r.IsPartialRun)
            {
                int moveRejected = r.Robot.MovePtp(starts[0], Velocity.Percentage(r.ApproachTravelPercent));
                if (moveRejected != 0)
                    throw new TouchProbeException(TouchSenseText.MoveRejected(moveRejected));
            }

            lease = r.LeaseDevices(new object[] { welder, r.Robot });

            // The points are probed one after another, each from its own start.
            for (int i = 0; i < count; i++)
            {
                var result = await TouchProbe.RunAsync(
                    (INonBlockingPoseRobot)r.Robot,
                    (IStoppableRobot)r.Robot,
                    welder,
                    new TouchProbeRequest(
                        starts[i],
                        references[i].FloorFor(_maxCorrection),
                        FloorBound.MaxCorrection,
                        _settings.MaxDepthMm,
                        _maxCorrection,
                        names[i],
                        () => r.DeviceIsCurrent(welder),
                        () => r.DeviceIsCurrent(r.Robot)),
                    _settings,
                    new StepProgress(r, Id),
                    r.RunToken).ConfigureAwait(false);

                double dz = result.ContactZ - references[i].Z;
                if (dz > _maxRise || dz < -_maxCorrection)
                    throw new TouchProbeException(
                        TouchSenseText.At(names[i], TouchSenseText.OverLimit(dz, dz > 0 ? _maxRise : _maxCorrection)));
                // Each sample keeps the start's X and Y with both heights, so the plane fit can
                // compare the taught surface with the measured one point by point.
                samples[i] = new ProbeSample(starts[i].X, starts[i].Y, references[i].Z, result.ContactZ);

                r.Context.Logger.LogInformation(
                    "{Block} ({BlockId}): point {Point} at ({X:F1}, {Y:F1}) dz {Dz:+0.000;-0.000;0.000} mm.",
                    _name, Id, names[i], starts[i].X, starts[i].Y, dz);
            }

            if (!PlaneCorrection.TryFit(
                    samples,
                    PlaneFitOptions.Default with { ResidualWarnMm = _surfaceTolerance },
                    out PlaneCorrection? plane,
                    out string? refusal))
                throw new TouchProbeException(TouchSenseText.PlaneRefused(_name, refusal));

            string? conditioning = plane!.ConditioningWarning;
            if (conditioning is not null)
                r.Context.Logger.LogWarning("{Block} ({BlockId}): {Warning}", _name, Id, conditioning);

            // A residual beyond the tolerance means one of these probes judged a point that is not
            // on the underlying surface — a weld bead, a spatter lump, meltdown — and least squares
            // folds it in no matter how many others agree, because a fourth point overdetermines
            // the plane. Three say nothing: they always fit with zero residual.
            // At three points the residual is always zero, so the check only bites from four
            // points up; the reported start is the one farthest off either plane.
            if (count >= 4 && plane.MaxResidualMm > _surfaceTolerance)
                throw new TouchProbeException(
                    TouchSenseText.PlaneResidualOverLimit(_name, names[WorstResidual(samples, plane)], plane.MaxResidualMm, _surfaceTolerance));

            Apply(r, TouchCorrection.Of(plane), replayed: false);
            return null;
        }
        catch (ArmDidNotStopException ex)
        {
            if (ArmDidNotStop(r, ex, lease))
                lease = null;
            throw;
        }
        catch (Exception ex) when (ex is TouchSensingException or TouchProbeException or TimeoutException)
        {
            // Reported under this step's own title, in the warning style, once. If the caller's
            // exception already says it, no more is said.
            TouchProbeException? failed = ProbeFailed(r, ex);
            if (failed is not null)
                throw failed;

            throw;
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// The probed start whose point lies farthest off the fitted planes, the greater of how far its
    /// reference lies off the reference plane and how far its contact lies off the measured plane.
    /// Reports which start to re-touch, not where a bug lives.
    /// </summary>
    private static int WorstResidual(IReadOnlyList<ProbeSample> samples, PlaneCorrection plane)
    {
        int worst = 0;
        // Starting at -1 makes the first sample win even when every offset is zero, so index 0 is
        // returned when all lie on the planes.
        double worstOffset = -1d;
        for (int i = 0; i < samples.Count; i++)
        {
            var s = samples[i];
            // The larger of the two distances is taken, so a bad taught reference and a bad
            // contact are both found.
            double offset = Math.Max(
                Math.Abs(s.RefZ - plane.ReferencePlane.ZAt(s.X, s.Y)),
                Math.Abs(s.MeasZ - plane.MeasuredPlane.ZAt(s.X, s.Y)));
            if (offset > worstOffset)
            {
                worstOffset = offset;
                worst = i;
            }
        }
        return worst;
    }

    /// <summary>
    /// Returning true lets WhenSwitchedOff reapply the kept correction even when the block is
    /// switched off.
    /// </summary>
    protected override bool ActsWhenSwitchedOff => true;

    /// <summary>
    /// Puts back on a switched-off block the same correction the last running one proposed,
    /// without moving anything — so a lateral offset a weld was run under and then skipped is
    /// still applied the next time.
    /// </summary>
    protected override Task WhenSwitchedOff(RunScope r, Pose3<double>[] points)
    {
        ArgumentNullException.ThrowIfNull(r);

        // A switched-off block still refuses a correction kept along another axis, the same as a
        // running one does.
        if (r.KeptOnOtherAxis(Id, Axis, out string? heldAxis))
            throw new InvalidOperationException(TouchSenseText.KeptOnAnotherAxis(_name, heldAxis!, Axis));

        if (TouchProbeAxes.IsLateral(Axis))
        {
            if (ExtraStarts.Length != 0)
                throw new InvalidOperationException(TouchSenseText.LateralNeedsOnePoint);
            if (!r.TryReplayLateral(Id, Axis, out double remembered))
                throw new InvalidOperationException(TouchSenseText.NothingToReuse(_name));
            ApplyLateral(r, remembered, replayed: true);
            return Task.CompletedTask;
        }

        if (ExtraStarts.Length != 0)
        {
            if (ExtraStarts.Length == 1)
                throw new InvalidOperationException(TouchSenseText.TwoProbesCannotDefineAPlane(_name));
            if (!r.TryReplayCorrection(Id, out TouchCorrection remembered))
                throw new InvalidOperationException(TouchSenseText.NothingToReuse(_name));
            // A remembered single height is no plane, so a plane step refuses to reuse it.
            if (remembered.Plane is null)
                throw new InvalidOperationException(TouchSenseText.NoPlaneToReuse(_name));
            Apply(r, remembered, replayed: true);
            return Task.CompletedTask;
        }

        if (!r.TryReplayHeight(Id, out double dz))
            throw new InvalidOperationException(TouchSenseText.NothingToReuse(_name));

        Apply(r, dz, replayed: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies a kept correction: the fitted plane to every point, or the single height when the
    /// correction holds no plane.
    /// </summary>
    private void Apply(RunScope r, TouchCorrection kept, bool replayed)
    {
        var plane = kept.Plane;
        if (plane is null)
        {
            // Without a plane, the kept correction falls back to the single height, so a replayed
            // height and a fresh one take the same path.
            Apply(r, kept.Dz, replayed);
            return;
        }

        Correction = kept;

        // Each point is corrected from its own taught height.
        foreach (string name in _spanPoints)
            r.SetCorrectedPose(name, kept.Apply(r.Pose(name), r.TaughtZ(name)));

        r.KeepHeight(Id, kept, replayed);
        r.SetHeightOffset(Id, plane);

        r.Detail(Id, TouchSenseText.PlaneResult(
            plane.DzAtCentroid, plane.TiltDegrees, plane.ProbeCount, replayed, plane.ConditioningWarning));
    }

    /// <summary>
    /// Corrects every point in the probed scope by this block's own height, keeps it for a later
    /// replay, and records it as this block's height offset.
    /// </summary>
    private void Apply(RunScope r, double dz, bool replayed)
    {
        Correction = new TouchCorrection(dz);

        // The height is added to the taught Z, not the current one, so a replay sets the same
        // value instead of adding twice.
        foreach (string name in _spanPoints)
            r.SetCorrectedZ(name, r.TaughtZ(name) + dz);

        r.KeepHeight(Id, dz, replayed);

        r.SetHeightOffset(Id, dz);

        r.Detail(Id, TouchSenseText.Result(dz, replayed));
    }

    /// <summary>
    /// Forwards the probe's progress into the step's Detail line as it happens.
    /// </summary>
    private sealed class StepProgress : ITouchProbeProgress
    {
        private readonly RunScope _scope;
        private readonly string _blockId;

        public StepProgress(RunScope scope, string blockId)
        {
            _scope = scope;
            _blockId = blockId;
        }

        public void Phase(string phase, double depthMm, double maxDepthMm)
            => _scope.Detail(_blockId, TouchSenseText.Progress(phase, depthMm, maxDepthMm));
    }
}
