using System;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One engaged single-axis touch probe's reference: its axis, contact, and the cell's captured off-axis start. The start
/// is cell-specific, so the reference must never be applied to another cell.
/// </summary>
public sealed record TouchAxisReference(
    TouchProbeAxis Axis, double Contact, double StartX, double StartY, double StartZ,
    Velocity FastSpeed, Velocity FineSpeed)
{
    /// <summary>The stored off-axis start coordinates reduced to the probe's orthogonal plane.</summary>
    public (double U, double V) StoredOrthogonal => TouchProbeAxes.Coordinate(Axis) switch
    {
        0 => (StartY, StartZ),
        1 => (StartX, StartZ),
        _ => (StartX, StartY),
    };

    /// <summary>
    /// True when the reference must NOT be reused: a different axis, an off-axis-start distance over
    /// 0.5 mm, or a changed speed profile. The contact needs no comparison —
    /// it lives on the held axis, and holding that axis implies the contact did not change.
    /// </summary>
    public static bool IsStale(TouchAxisReference? reference, TouchProbeAxis axis, Pose3<double> start, Velocity fast, Velocity fine)
    {
        // No stored reference is reported as not stale; the refusal gate treats null separately
        // and still refuses.
        if (reference is null) return false;
        if (reference.Axis != axis) return true;
        var (u, v) = TouchProbeAxes.Orthogonal(axis, start);
        var (srcU, srcV) = reference.StoredOrthogonal;
        var du = u - srcU;
        var dv = v - srcV;
        // The negated form also treats a NaN distance as stale, so a non-finite start never passes
        // as within 0.5 mm.
        if (!(Math.Sqrt(du * du + dv * dv) <= 0.5)) return true;
        return !TouchReference.SameSpeed(reference.FastSpeed, fast) || !TouchReference.SameSpeed(reference.FineSpeed, fine);
    }

    /// <summary>The single gate for replay refusal — also what the decision pins and <see cref="TouchSnapshot"/> verify.</summary>
    public static string? Refusal(TouchAxisReference? reference, TouchProbeAxis axis, Pose3<double> start, Velocity fast, Velocity fine, string blockName) =>
        reference is not null && !IsStale(reference, axis, start, fast, fine)
            ? null
            : TouchSenseText.ProbeReferenceFirst(blockName);

    /// <summary>
    /// True when the held contact is unreachable from depth 0: the remaining travel is under the permitted rise plus 1 mm or past the maximum
    /// depth plus the permitted correction and 2 mm, so the corrective search cannot reach it. The one replay
    /// geometry gate, shared with both depth decisions and with <see cref="TouchSnapshot.Verify"/>.
    /// </summary>
    public static string? GeometryRefusal(TouchAxisReference? reference, Pose3<double> start, double maxDepthMm, double maxCorrectionMm, double maxRiseMm)
    {
        // Without a reference there is no contact to measure, so geometry imposes nothing here.
        if (reference is null) return null;
        var axis = reference.Axis;
        // Signed so positive travel means the contact lies ahead of the start in the probe's
        // travel direction, whatever that axis's direction is.
        var travel = TouchProbeAxes.TravelSign(axis) * (reference.Contact - TouchProbeAxes.Along(axis, start));
        var minimumTravel = maxRiseMm + 1;
        // Too little travel means the start sits at or past the contact; e.g. a permitted rise of
        // 2 needs at least 3 mm of travel.
        if (travel < minimumTravel) return axis == TouchProbeAxis.Z ? TouchSenseText.RaiseStartPoint(minimumTravel) : TouchSenseText.MoveStartAway(axis, minimumTravel);
        var required = travel + maxCorrectionMm + 2;
        // Compared so a NaN depth or travel falls through to refusal rather than acceptance; e.g.
        // travel 10, correction 3 gives required 15, so a maximum depth of 14 refuses.
        if (maxDepthMm >= required) return null;
        return axis == TouchProbeAxis.Z ? TouchSenseText.RaiseMaxDepth(required) : TouchSenseText.RaiseMaxTravel(required);
    }

    /// <summary>The abstract beyond-the-line guard: the screen-downward limit — contact plus correction plus 2 mm.</summary>
    public double SearchLimitFor(double maxCorrectionMm) => Contact + TouchProbeAxes.TravelSign(Axis) * (maxCorrectionMm + 2);
}
