// Stand-in for the program context the cell's runtime gives a run: its run id, logger, dry-run
// flag and the devices bound to the cell.
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Runtime;

namespace EvraNix.Automation.StandIn;

/// <summary>A program context over a list of bound devices.</summary>
public sealed class StandInProgramContext : IProgramContext
{
    private readonly object[] _devices;

    public StandInProgramContext(RunId runId, ILogger logger, bool isDryRun, params object[] devices)
    {
        RunId = runId;
        Logger = logger;
        IsDryRun = isDryRun;
        _devices = devices;
    }

    public RunId RunId { get; }
    public bool IsDryRun { get; }
    public ILogger Logger { get; }

    /// <summary>The first bound device that is a <typeparamref name="T"/>, or null.</summary>
    public T? GetDevice<T>() where T : class
    {
        foreach (object device in _devices)
        {
            if (device is T match)
                return match;
        }
        return null;
    }

    public T GetRequiredDevice<T>() where T : class =>
        GetDevice<T>() ?? throw new InvalidOperationException($"No device of type {typeof(T).FullName} is bound.");
}
