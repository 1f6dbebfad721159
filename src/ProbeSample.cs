namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One measured probe, paired with the Z the scan record predicted there:
/// a <c>RefZ → MeasZ</c> pair, the unit the whole plane correction is stated in.
/// Nothing else.
/// </summary>
public sealed record ProbeSample(double X, double Y, double RefZ, double MeasZ);
