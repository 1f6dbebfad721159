using System;
using System.Globalization;
using System.Text.Json.Serialization;
using RocketWelder.SDK.Devices.Motion;
namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One axis's value when the operator taught a point: the controller-agnostic record of a
/// pose taught by powering axes individually.
/// </summary>
/// <param name="DeviceRole">Which program device (e.g. "robot")</param>
/// <param name="AxisName">Controller-owned name within the device (e.g. "Base", "*", "X")</param>
/// <param name="Kind">Whether the axis is revolving or linear</param>
/// <param name="Value">Degrees for revolving; millimetres for linear</param>
public readonly record struct TaughtAxisSample(
    string DeviceRole,
    string AxisName,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] AxisKind Kind,
    double Value)
{
    /// <summary>Which controller axis this names, fully qualified ⇒ <c>"robot.Base"</c>.</summary>
    public string Qualified => $"{DeviceRole}.{AxisName}";

    /// <summary>A revolving axis reads in degrees, any other in millimetres.</summary>
    public string Label => Kind == AxisKind.Revolving
        ? Value.ToString("0.##", CultureInfo.InvariantCulture) + "°"
        : Value.ToString("0.##", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// How far apart two pose axes are: the shorter arc for a revolving axis that manages its
    /// direction and wraps at 360°, the absolute difference for everything else.
    /// </summary>
    public static double AxisDelta(double a, double b, AxisKind kind, AxisCapabilities caps)
    {
        // Sign does not matter here; both branches return a non-negative distance.
        double d = a - b;
        if (kind == AxisKind.Revolving && caps.HasFlag(AxisCapabilities.ManagesDirection))
        {
            // The double modulo folds any difference, including negatives and multiples of 360,
            // into 0..360: -370 % 360 is -10, plus 360 is 350, % 360 stays 350.
            d = ((d % 360) + 360) % 360;
            // The shorter way round wins, so 350 becomes 10 and 180 stays 180; the result never
            // exceeds 180.
            return Math.Min(d, 360 - d);
        }
        // Linear axes, and revolving ones without ManagesDirection, are compared without wrapping,
        // so 350° and 10° read as 340 apart.
        return Math.Abs(d);
    }
}
