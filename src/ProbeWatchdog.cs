using System.Diagnostics;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Supervisor thread beside the probe: latches a fault and stops the robot when the
/// welder's touch signal stops updating (≤ <see cref="TouchProbe.ArmedStaleLimit"/>
/// while armed, ≤ <see cref="TouchProbe.BaseStaleLimit"/> otherwise) or when the
/// welder or robot binding changes during the probe.
/// The touch clock is <see cref="ITouchSensingWelder.LastSampleTimestamp"/>.
/// </summary>
internal sealed class ProbeWatchdog : IDisposable
{
    private readonly ITouchSensingWelder _welder;
    private readonly StopIssuer _stops;
    private readonly Func<bool> _welderCurrent;
    private readonly Func<bool> _robotCurrent;
    private readonly Thread _thread;
    private volatile Exception? _fault;
    private volatile bool _stopSuppressed;
    private volatile bool _armed;
    private long _maxGapTicks;
    private readonly TaskCompletionSource _faulted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _running = true;

    private TimeSpan Limit => _armed ? TouchProbe.ArmedStaleLimit : TouchProbe.BaseStaleLimit;

    public ProbeWatchdog(ITouchSensingWelder welder, StopIssuer stops,
        Func<bool>? welderCurrent, Func<bool>? robotCurrent, bool armed = true)
    {
        _welder = welder;
        _stops = stops;
        // No binding check = always bound.
        _welderCurrent = welderCurrent ?? (static () => true);
        _robotCurrent = robotCurrent ?? (static () => true);
        _armed = armed;
        _thread = new Thread(Loop) { IsBackground = true, Name = "touch-probe-watchdog" };
        _thread.Start();
    }

    /// <summary>The fault that latched the stop, or null while the probe is healthy.</summary>
    public Exception? Fault => _fault;

    /// <summary>
    /// True when the fault was latched without the watchdog issuing a stop
    /// (the robot binding changed).
    /// </summary>
    public bool StopSuppressed => _stopSuppressed;

    /// <summary>Completed exactly when <see cref="Fault"/> latches.</summary>
    public Task Faulted => _faulted.Task;

    /// <summary>Largest observed gap between consecutive distinct touch updates.</summary>
    public TimeSpan MaxGap => TimeSpan.FromTicks(Interlocked.Read(ref _maxGapTicks));

    public void Armed() => _armed = true;

    public void Halt() => _running = false;

    public void Dispose() => Halt();

    private void Loop()
    {
        long prevTs = 0;

        while (_running && _fault == null)
        {
            // Binding identity first.
            if (!Ask(_welderCurrent))
            {
                Latch(new TouchSensingLostException(TouchSensingLostReason.ConfigurationChanged,
                    TouchSenseText.DeviceChanged), suppressStop: false); _stops.Issue(); return;
            }
            if (!Ask(_robotCurrent))
            {
                Latch(new TouchSensingLostException(TouchSensingLostReason.ConfigurationChanged,
                    TouchSenseText.DeviceChanged), suppressStop: true); return;
            }
            long ts;
            try { ts = _welder.LastSampleTimestamp; }
            catch (Exception)
            {
                // A failed timestamp read is treated as the welder binding changing, and the stop
                // is issued.
                Latch(new TouchSensingLostException(TouchSensingLostReason.ConfigurationChanged,
                    TouchSenseText.DeviceChanged), suppressStop: false); _stops.Issue(); return;
            }

            // A zero timestamp means no sample yet; a gap is recorded only between two distinct
            // non-zero samples.
            if (ts != 0 && ts != prevTs)
            {
                if (prevTs != 0)
                {
                    var gap = Stopwatch.GetElapsedTime(prevTs, ts).Ticks;
                    if (gap > Interlocked.Read(ref _maxGapTicks))
                        Interlocked.Exchange(ref _maxGapTicks, gap);
                }
                prevTs = ts;
            }

            // Not updated for too long → latch the fault and stop the machine.
            if (ts == 0 || Stopwatch.GetElapsedTime(ts) > Limit)
            {
                Latch(new TouchSignalStaleException(TouchSenseText.SignalNotUpdating), suppressStop: false);
                _stops.Issue();
                return;
            }

            Thread.Sleep(TouchProbe.WatchdogPeriod);
        }
    }

    /// <summary>
    /// Latch order: <see cref="StopSuppressed"/> before <see cref="Fault"/>, so anyone
    /// who observes the fault also sees the suppression flag.
    /// </summary>
    private void Latch(Exception fault, bool suppressStop)
    {
        // The flag is written before the volatile fault and completion, so readers of Fault see a
        // consistent StopSuppressed.
        _stopSuppressed = suppressStop;
        _fault = fault;
        _faulted.TrySetResult();
    }

    /// <summary>
    /// Evaluates a binding check; a check that throws is treated as still bound.
    /// </summary>
    private static bool Ask(Func<bool> predicate)
    {
        // A throwing check counts as bound, so a faulty check alone never latches a stop.
        try { return predicate(); }
        catch (Exception)
        { return true; }
    }
}
