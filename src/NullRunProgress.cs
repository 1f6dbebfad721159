using System.Threading.Tasks;

namespace EvraNix.Automation.ProgramModel;

/// <summary>A progress that keeps no record and ignores every report.</summary>
public sealed class NullRunProgress : IRunProgress
{
    /// <summary>
    /// The single instance; the private constructor prevents others.
    /// </summary>
    public static readonly NullRunProgress Instance = new();
    NullRunProgress() { }
    public void Started(string id) { }
    public void CompleteWhen(string id, Task? queued) { }
    public void Faulted(string id, Exception ex) { }
    public void Interrupted(string id) { }
}
