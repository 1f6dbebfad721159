using System.Diagnostics;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Issues the probe's stops to the robot from any thread. Each stop call is bounded by
/// <see cref="TouchProbe.StopCallBound"/>; one that does not return latches
/// <see cref="StopDidNotReturn"/>. After <see cref="Dispose"/> a single stop is no longer issued,
/// but a repeating one (<see cref="IssueRepeating"/>) goes on until its move has settled.
/// </summary>
internal sealed class StopIssuer(IStoppableRobot robot) : IDisposable
{
    private readonly object _gate = new();
    private bool _disposed;
    private volatile bool _stopDidNotReturn;

    /// <summary>True once a stop call did not return within its bound.</summary>
    public bool StopDidNotReturn => _stopDidNotReturn;

    /// <summary>One stop call, unless the issuer is disposed.</summary>
    public void Issue()
    {
        lock (_gate)
        {
            if (_disposed) return;
        }
        Call();
    }

    /// <summary>
    /// Re-issues the stop every <see cref="TouchProbe.StopReissuePeriod"/> until
    /// <paramref name="settled"/> completes or <see cref="TouchProbe.StopReissueBound"/> runs out.
    /// </summary>
    public void IssueRepeating(Task settled) => _ = Task.Run(async () =>
    {
        var since = Stopwatch.GetTimestamp();
        while (!settled.IsCompleted && Stopwatch.GetElapsedTime(since) < TouchProbe.StopReissueBound)
        {
            Call();
            await Task.WhenAny(settled, Task.Delay(TouchProbe.StopReissuePeriod)).ConfigureAwait(false);
        }
    });

    private void Call()
    {
        // On a thread of its own: the caller blocks on it, and a pool kept busy by the move must
        // not hold the stop back.
        var call = Task.Factory.StartNew(robot.Stop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        try
        {
            if (!call.Wait(TouchProbe.StopCallBound))
                _stopDidNotReturn = true;
        }
        // A stop that throws has returned; only one that hangs is latched.
        catch (AggregateException) { }
    }

    public void Dispose()
    {
        lock (_gate)
            _disposed = true;
    }
}
