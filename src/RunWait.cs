using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The wait a run is in at this moment, as read from its <see cref="RunWaitSlot"/>.
/// </summary>
/// <remarks>
/// <see cref="Block"/> is the block the run entered last, with its type and the timestamp it was entered at;
/// <see cref="Call"/> is the call the run is waiting in, with its detail and timestamp, and the axis and target
/// it moves toward, where it named them.
/// </remarks>
public readonly record struct RunWait(
    string? Block, string? BlockType, long BlockAt, string? Call, string? Detail, long CallAt, IMotionAxis? Axis, double Target);
