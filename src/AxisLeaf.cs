using System.Threading.Tasks;
using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Reads one axis of a device by the kind of axis it is: rotary or linear.
/// </summary>
public static class AxisLeaf
{
    /// <summary>
    /// Reads a device axis of a known kind.
    /// </summary>
    /// <param name="axis">The axis to read.</param>
    /// <param name="expected">The kind the consumer needs; nothing is read where the axis is not of that kind.</param>
    /// <param name="value">The axis's current position in its unit; <c>null</c> where it has none.</param>
    /// <returns>Whether the axis is of the expected kind.</returns>
    public static bool TryRead(IMotionAxis axis, AxisKind expected, out double? value)
    {
        // Cleared first, so a kind mismatch always leaves value null.
        value = null;
        switch (expected)
        {
            // The case matches only when the requested kind and the runtime type agree; a rotary
            // axis asked for as linear falls to default.
            case AxisKind.Rotary when axis is IRotaryAxis rotary:
                // An axis of the right kind with no angle still returns true, with a null value.
                value = rotary.Angle is { } angle ? (double)angle : null;
                return true;
            case AxisKind.Linear when axis is ILinearAxis linear:
                // The offset may be absent; that gives a null value but still counts as a match.
                value = linear.Offset?.Value;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether a device axis is of the given kind.
    /// </summary>
    public static bool PresentsKind(IMotionAxis axis, AxisKind expected) =>
        expected switch
        {
            AxisKind.Rotary => axis is IRotaryAxis,
            AxisKind.Linear => axis is ILinearAxis,
            _ => false,
        };

    /// <summary>
    /// Reads a device axis of a known kind on a worker thread, so the caller is not blocked by the device.
    /// </summary>
    public static Task<AxisReading> ReadAsync(IMotionAxis axis, AxisKind expected, System.Threading.CancellationToken ct) =>
        Task.Run(() => Read(axis, expected), ct).WaitAsync(ct);

    /// <summary>
    /// Reads a device axis of a known kind — its position, its tolerance, and its capabilities, from one reference.
    /// </summary>
    public static AxisReading Read(IMotionAxis axis, AxisKind expected)
    {
        var present = TryRead(axis, expected, out var value);
        // The tolerance is read whatever the kind match, and is 0 for an axis that is neither
        // rotary nor linear.
        return new AxisReading(present, value, TryTolerance(axis, out var tolerance) ? tolerance : 0.0, axis.Capabilities);
    }

    /// <summary>
    /// The axis's positioning tolerance, in its own unit; 0 where the axis is neither rotary nor linear.
    /// </summary>
    public static bool TryTolerance(IMotionAxis axis, out double tolerance)
    {
        // Matched by the axis's own type, not by an expected kind; rotary is checked first for an
        // axis that is both.
        switch (axis)
        {
            case IRotaryAxis rotary:
                tolerance = (double)rotary.Tolerance;
                return true;
            case ILinearAxis linear:
                tolerance = linear.Tolerance.Value;
                return true;
            default:
                tolerance = 0.0;
                return false;
        }
    }

    /// <summary>
    /// The axis's resting repeatability, in its own unit; 0 where it is not a positive finite figure, or where the axis
    /// is neither rotary nor linear.
    /// </summary>
    public static bool TryRestTolerance(IMotionAxis axis, out double restTolerance)
    {
        double repeat;
        switch (axis)
        {
            case IRotaryAxis rotary:
                repeat = (double)rotary.RestTolerance;
                break;
            case ILinearAxis linear:
                repeat = linear.RestTolerance.Value;
                break;
            default:
                restTolerance = 0.0;
                return false;
        }

        // NaN, infinity, zero and negative figures all become 0, yet the method still returns true
        // because the axis kind is known.
        restTolerance = double.IsFinite(repeat) && repeat > 0.0 ? repeat : 0.0;
        return true;
    }
}

/// <summary>
/// One reading of a device axis — whether its kind matched what was asked, the value if it had one,
/// the axis's tolerance in its own unit, and its capabilities, all read from the same reference.
/// </summary>
public readonly record struct AxisReading(bool KindMatches, double? Value, double Tolerance, AxisCapabilities Capabilities);
