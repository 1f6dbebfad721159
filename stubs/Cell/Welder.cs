// Stand-in for the cell's welding machine with touch sensing: the wire touches while the robot's
// tool centre point is inside the part, read from the robot's pose at that moment.
using System.Diagnostics;
using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.StandIn;

/// <summary>A welder that senses touch against <see cref="Part"/> through the robot's current pose.</summary>
public sealed class StandInWelder : ITouchSensingWelder, IDevice
{
    private readonly object _gate = new();
    private readonly INonBlockingPoseRobot _robot;
    private readonly Part _part;
    private bool _armed;

    public StandInWelder(string id, INonBlockingPoseRobot robot, Part part)
    {
        Id = id;
        _robot = robot;
        _part = part;
    }

    public string Id { get; }

    /// <summary>The arc switch.</summary>
    public bool WeldingStart { get; set; }

    /// <summary>The signal is live: its last sample is now.</summary>
    public long LastSampleTimestamp => Stopwatch.GetTimestamp();

    /// <summary>Whether touch sensing is armed.</summary>
    public bool TouchSensingActive
    {
        get { lock (_gate) return _armed; }
    }

    /// <summary>Whether the wire touches the part now.</summary>
    public Task<bool> ReadTouchAsync(TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Touching());
    }

    /// <summary>
    /// True once the wire touches; false when <paramref name="timeout"/> passes first. The signal is
    /// watched on a thread of its own, as a welder's fieldbus reports it, so a busy thread pool
    /// does not delay the touch.
    /// </summary>
    public Task<bool> WaitForTouchAsync(TimeSpan timeout, CancellationToken ct) => Task.Factory.StartNew(() =>
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (Touching())
                return true;
            if (timeout != Timeout.InfiniteTimeSpan && clock.Elapsed >= timeout)
                return false;
            Thread.Sleep(1);
        }
    }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>Arms touch sensing; refused while the arc is on.</summary>
    public Task ArmTouchSensingAsync(TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (WeldingStart)
            throw new TouchSensingNotReadyException("the arc is on");
        lock (_gate)
            _armed = true;
        return Task.CompletedTask;
    }

    public Task DisarmTouchSensingAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
            _armed = false;
        return Task.CompletedTask;
    }

    private bool Touching()
    {
        var pose = Pose3<double>.Identity;
        return _robot.TryGetActualPoseNow(ref pose) && _part.Contains(pose.X, pose.Y, pose.Z);
    }
}
