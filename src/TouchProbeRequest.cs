using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One probe: from <see cref="Start"/> along <see cref="Axis"/> no farther than the absolute
/// coordinate <see cref="Limit"/>, which <see cref="Bound"/> says where it came from.
/// <see cref="WelderCurrent"/> and <see cref="RobotCurrent"/> tell the watchdog the devices are
/// still the ones bound.
/// </summary>
public sealed record TouchProbeRequest(
    Pose3<double> Start,
    double Limit,
    FloorBound Bound,
    double DepthMm,
    double MaxCorrectionMm,
    string StartName,
    Func<bool>? WelderCurrent = null,
    Func<bool>? RobotCurrent = null)
{
    public TouchProbeAxis Axis { get; init; } = TouchProbeAxis.Z;

    /// <summary>The same request along a lateral axis.</summary>
    public static TouchProbeRequest Along(TouchProbeAxis axis, Pose3<double> start, double limit, FloorBound bound,
        double depthMm, double maxCorrectionMm, string startName, Func<bool>? welderCurrent = null, Func<bool>? robotCurrent = null) =>
        new(start, limit, bound, depthMm, maxCorrectionMm, startName, welderCurrent, robotCurrent) { Axis = axis };
}

/// <summary>
/// What a probe found: the Z of the fine contact and of the fast stop, how long it took and the
/// largest gap between touch samples; along a lateral axis, <see cref="Contact"/> and
/// <see cref="FastStop"/> are that axis's coordinate.
/// </summary>
public sealed record TouchProbeResult(double ContactZ, double FastStopZ, TimeSpan Elapsed, TimeSpan MaxSampleGap)
{
    public TouchProbeAxis Axis { get; init; }
    public double Contact { get; init; }
    public double FastStop { get; init; }
}

/// <summary>A probe that failed; the message is the operator's sentence.</summary>
public class TouchProbeException : Exception
{
    public TouchProbeException(string message) : base(message) { }
    public TouchProbeException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>
/// The arm did not confirm a stop. <see cref="MoveEnded"/> completes once the runaway move has
/// returned, however it ended.
/// </summary>
public sealed class ArmDidNotStopException(Task moveEnded) : TouchProbeException(TouchSenseText.ArmDidNotStop)
{
    public Task MoveEnded { get; } = moveEnded;
}
