using System;
using System.Numerics;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Lateral scalar centroid correction for a <see cref="TouchProbeAxis"/> X or Y touch: the
/// surface position the probe found, displaced from the taught position by its lateral
/// centroid offset <see cref="D"/>. The lateral analogue of the vertical Z depth correction a
/// <see cref="TouchCorrection"/> carries.
///
/// <para>An un-corrected default (<c>default(TouchLateralCorrection)</c> / <see cref="None"/>)
/// leaves the pose unchanged. A correction's <see cref="Axis"/> must be one
/// <see cref="TouchProbeAxes.IsLateral"/> accepts; <see cref="IsSet"/> is false otherwise,
/// and then the pose is left unchanged. A correction that is set must not be applied to its
/// other axis: an X correction never displaces Y, and a Y one never X.</para>
/// </summary>
/// <param name="Axis">Which probe moved here; must be an X or Y axis for a correction to apply.</param>
/// <param name="D">The lateral centroid displacement a successful touch attributes to
/// the taught position.</param>
public readonly record struct TouchLateralCorrection(TouchProbeAxis Axis, double D)
{
    /// <summary>No lateral correction, mirroring <see cref="TouchCorrection.None"/>.</summary>
    public static readonly TouchLateralCorrection None = default;

    /// <summary>
    /// True when <see cref="Axis"/> names an X or Y probe direction (the only ones this
    /// correction applies to); false otherwise, which leaves a pose unchanged.
    /// </summary>
    public bool IsSet => TouchProbeAxes.IsLateral(Axis);

    /// <summary>
    /// Replaces <paramref name="current"/>'s X with <c>taughtX + <see cref="D"/></c>. Y, Z and
    /// the rotations are unchanged. Returns <paramref name="current"/> when the correction is
    /// not set; throws <see cref="InvalidOperationException"/> when <see cref="Axis"/> is not
    /// an X axis.
    /// </summary>
    public Pose3<double> ApplyX(Pose3<double> current, double taughtX)
    {
        // Default and None carry an axis that IsLateral rejects, so an unset correction returns
        // the pose untouched rather than throwing.
        if (!IsSet)
            return current;
        // Coordinate 0 is the X slot; a Y-axis correction reaching here is refused instead of
        // shifting the wrong coordinate.
        if (TouchProbeAxes.Coordinate(Axis) != 0)
            throw new InvalidOperationException(
                $"A {TouchProbeAxes.Label(Axis)} touch correction cannot be applied to X.");
        // XPlus only picks the X coordinate to replace; the sign of the probed direction is
        // already folded into D, so XMinus and XPlus write the same way.
        return TouchProbeAxes.With(TouchProbeAxis.XPlus, current, taughtX + D);
    }

    /// <summary>
    /// Replaces <paramref name="current"/>'s Y with <c>taughtY + <see cref="D"/></c>. X, Z and
    /// the rotations are unchanged. Returns <paramref name="current"/> when the correction is
    /// not set; throws <see cref="InvalidOperationException"/> when <see cref="Axis"/> is not
    /// a Y axis.
    /// </summary>
    public Pose3<double> ApplyY(Pose3<double> current, double taughtY)
    {
        if (!IsSet)
            return current;
        // Coordinate 1 is the Y slot; an X-axis correction is refused here, keeping the rule that
        // X never displaces Y.
        if (TouchProbeAxes.Coordinate(Axis) != 1)
            throw new InvalidOperationException(
                $"A {TouchProbeAxes.Label(Axis)} touch correction cannot be applied to Y.");
        // YPlus only selects the Y coordinate; for example taughtY 120.0 with D -0.8 gives Y 119.2
        // whichever Y direction probed.
        return TouchProbeAxes.With(TouchProbeAxis.YPlus, current, taughtY + D);
    }
}
