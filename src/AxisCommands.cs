using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using EvraNix.Drawing;
using EvraNix.Drawing.Units;
using MotionDevices = RocketWelder.SDK.Devices.Motion;
using Robot = RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The one place an axis verb maps to its <see cref="MotionDevices.IMotionAxis"/> call. Both the
/// wait (<see cref="AxisMoveStep"/>) and the watch (<see cref="RunScope.RegisterMoving"/>)
/// execute through here, so a verb is one call with one meaning.
/// </summary>
/// <remarks>
/// The verb translates the bare number ONCE, here, into the leaf's typed command: degrees for a
/// rotary axis, millimetres for a linear one, with either a <see cref="Percentage"/> or a physical
/// speed.
/// </remarks>
internal static class AxisCommands
{
    /// <summary><paramref name="target"/> is degrees (rotary), millimetres (linear), or — for Home and Stop — unused;
    /// <paramref name="speed"/> is a percentage when <paramref name="speedIsPercent"/>, otherwise degrees or
    /// millimetres per second.</summary>
    internal static Task ExecuteAsync(MotionDevices.IMotionAxis axis, AxisOperation verb,
                                      double target, double speed, bool speedIsPercent, System.Threading.CancellationToken ct)
        => verb switch
        {
            AxisOperation.Home => axis.HomeAsync(ct),
            AxisOperation.Stop => axis.StopAsync(ct),
            _ when axis is MotionDevices.IRotaryAxis rotary => Rotary(rotary, verb, target, speed, speedIsPercent, ct),
            _ when axis is MotionDevices.ILinearAxis linear => Linear(linear, verb, target, speed, speedIsPercent, ct),
            _ => throw new System.NotSupportedException(
                $"Axis '{axis.Name}' implements no typed leaf, so it has no unit to command in."),
        };

    /// <summary>
    /// The bare number becomes a typed degree or degree-per-second value here; a percent speed is
    /// narrowed to float.
    /// </summary>
    private static Task Rotary(MotionDevices.IRotaryAxis axis, AxisOperation verb, double target, double speed, bool percent,
                               System.Threading.CancellationToken ct)
        => verb switch
        {
            AxisOperation.MoveAbsolute => percent
                ? axis.MoveAbsoluteAsync((Degree<double>)target, new Percentage((float)speed), ct: ct)
                : axis.MoveAbsoluteAsync((Degree<double>)target, new AngularSpeed<double, DegreePerSecond<double>>(speed), ct: ct),
            AxisOperation.MoveRelative => percent
                ? axis.MoveRelativeAsync((Degree<double>)target, new Percentage((float)speed), ct)
                : axis.MoveRelativeAsync((Degree<double>)target, new AngularSpeed<double, DegreePerSecond<double>>(speed), ct),
            AxisOperation.MoveVelocity => axis.MoveVelocityAsync(new AngularSpeed<double, DegreePerSecond<double>>(speed), ct),
            _ => throw new System.NotSupportedException($"{verb} is not a rotary motion verb."),
        };

    /// <summary>
    /// Millimetres and millimetres per second for a linear axis; any verb but the three moves is
    /// refused.
    /// </summary>
    private static Task Linear(MotionDevices.ILinearAxis axis, AxisOperation verb, double target, double speed, bool percent,
                               System.Threading.CancellationToken ct)
        => verb switch
        {
            AxisOperation.MoveAbsolute => percent
                ? axis.MoveAbsoluteAsync(new Length<double, Millimetre<double>>(target), new Percentage((float)speed), ct)
                : axis.MoveAbsoluteAsync(new Length<double, Millimetre<double>>(target), new Speed<double, MillimetrePerSecond<double>>(speed), ct),
            AxisOperation.MoveRelative => percent
                ? axis.MoveRelativeAsync(new Length<double, Millimetre<double>>(target), new Percentage((float)speed), ct)
                : axis.MoveRelativeAsync(new Length<double, Millimetre<double>>(target), new Speed<double, MillimetrePerSecond<double>>(speed), ct),
            AxisOperation.MoveVelocity => axis.MoveVelocityAsync(new Speed<double, MillimetrePerSecond<double>>(speed), ct),
            _ => throw new System.NotSupportedException($"{verb} is not a linear motion verb."),
        };
}
