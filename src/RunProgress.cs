using RocketWelder.SDK.Abstractions;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Port name under which a run's progress is published.
/// </summary>
public static class RunProgressPort
{
    /// <summary>One port per run.</summary>
    public const string Prefix = "rw.run.progress.";
    /// <summary>
    /// The run id is appended straight after the prefix; each prefix ends with a dot, so the id
    /// follows it.
    /// </summary>
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port name under which a run's detail is published.
/// </summary>
public static class RunDetailPort
{
    public const string Prefix = "rw.run.detail.";
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port name under which a run's alert text is published.
/// </summary>
public static class RunAlertPort
{
    public const string Prefix = "rw.run.alert.";
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port name of the flag that holds a run open during its teardown.
/// </summary>
public static class RunTeardownHoldPort
{
    public const string Prefix = "rw.run.hold.";
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port name of the touch-probe lease a run holds.
/// </summary>
public static class TouchProbeLeasePort
{
    public const string Prefix = "rw.run.lease.";
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port name of the device that is current for a run.
/// </summary>
public static class DeviceCurrencyPort
{
    public const string Prefix = "rw.run.device-current.";
    public static string Name(RunId runId) => Prefix + runId;
}

/// <summary>
/// Port names of a run's diagnostics, its clock and its program.
/// </summary>
public static class RunDiagnosticsPort
{
    /// <summary>
    /// The clock and program prefixes extend this one, so a match on this prefix alone also takes
    /// in their names.
    /// </summary>
    public const string Prefix = "rw.run.diag.";

    public const string ClockPrefix = "rw.run.diag.clock.";

    public const string ProgramPrefix = "rw.run.diag.program.";

    /// <summary>One port per run.</summary>
    public static string Name(RunId runId) => Prefix + runId;
    public static string ClockName(RunId runId) => ClockPrefix + runId;
    public static string ProgramName(RunId runId) => ProgramPrefix + runId;
}

/// <summary>The pause switch of a run; the park form holds the run before a block.</summary>
public static class RunPausePort
{
    /// <summary>
    /// The park prefix extends this one, so a match on this prefix alone also takes in park names.
    /// </summary>
    public const string Prefix = "rw.run.pause.";
    public static string Name(RunId runId) => Prefix + runId;
    /// <summary>Port name of the park switch of a run.</summary>
    public const string ParkPrefix = "rw.run.pause.park.";
    public static string ParkName(RunId runId) => ParkPrefix + runId;
}

/// <summary>
/// Port name of the operator's answer to a prompt of a run.
/// </summary>
public static class OperatorPromptPort
{
    public const string Prefix = "rw.run.prompt.";
    public static string Name(RunId runId) => Prefix + runId;
}
