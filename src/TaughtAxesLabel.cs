using System;
using System.Linq;
using System.Collections.Generic;
using RocketWelder.SDK.Devices.Motion;
namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Controller-agnostic description of a taught point: every axis the operator
/// recorded, in the order given. Nothing here assumes six axes or even that
/// each device has only one.
/// </summary>
public static class TaughtAxesLabel
{
    /// <summary>"Base 12.4° · * 9 mm · X 4 mm". Empty when nothing was sampled.</summary>
    public static string Of(IEnumerable<TaughtAxisSample> samples)
    {
        // A null sequence throws at once instead of failing lazily inside the join.
        ArgumentNullException.ThrowIfNull(samples);
        // Samples keep their given order and each keeps its own device role out of the text; an
        // empty sequence joins to an empty string, not a separator.
        return string.Join(" · ", samples.Select(a => $"{a.AxisName} {a.Label}"));
    }
}

/// <summary>
/// A taught axis value the controller reports unreachable for a point.
/// </summary>
public sealed class TaughtAxisRefusedException : InvalidOperationException
{
    /// <summary>
    /// The message goes to the base exception as given; the point, role and axis are kept
    /// separately for callers.
    /// </summary>
    public TaughtAxisRefusedException(string pointName, string deviceRole, string axisName, string message)
        : base(message)
    {
        PointName = pointName; DeviceRole = deviceRole; AxisName = axisName;
    }
    public string PointName { get; }
    public string DeviceRole { get; }
    public string AxisName { get; }
    /// <summary>
    /// Same "role.axis" form as TaughtAxisSample.Qualified, so a refusal can be matched to the
    /// sample that caused it.
    /// </summary>
    public string Qualified => $"{DeviceRole}.{AxisName}";
}
