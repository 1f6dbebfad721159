namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One row of a timed step's sync table: once the axis has passed the previous row's position, the
/// arm moves linearly to the pose named <see cref="Target"/>, paced to arrive as the axis reaches
/// <see cref="Until"/>. <see cref="SpeedPercent"/> is the arm speed used when no pacing can be
/// derived. Rows ascend by <see cref="Until"/>.
/// </summary>
public readonly record struct AxisSyncRow(double Until, string Target, double SpeedPercent);
