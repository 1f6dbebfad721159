using System.Collections.Concurrent;
using System.Diagnostics;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Touch sense.
///
/// With the welder's touch sensing armed, the robot descends along the probe axis in
/// "fast" mode until the wire touches the part, retracts ("retract"), waits for the
/// touch signal to release, then descends again slowly ("fine") to find the contact
/// precisely. Afterwards the welder is disarmed and the robot returns to the start
/// point ("return").
///
/// Every descent ends with a stop that has to be confirmed by a standstill of the
/// robot; a stop that cannot be confirmed raises <see cref="ArmDidNotStopException"/>
/// and no further motion is commanded.
/// </summary>
public static class TouchProbe
{
    /// <summary>How long arming the welder's touch sensing may take.</summary>
    public static readonly TimeSpan ArmTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Timeout for a single touch-signal read.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(1);

    /// <summary>How long the touch signal may stay high after the retract.</summary>
    public static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Poll step while waiting for the release.</summary>
    public static readonly TimeSpan ReleasePollInterval = TimeSpan.FromMilliseconds(5);

    /// <summary>How long a stopped move may take to return before the stop counts as failed.</summary>
    public static readonly TimeSpan JoinTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>Upper bound on waiting for the robot to come to a standstill.</summary>
    public static readonly TimeSpan StandstillMax = TimeSpan.FromMilliseconds(500);

    /// <summary>Touch-signal staleness limit while armed.</summary>
    public static readonly TimeSpan ArmedStaleLimit = TimeSpan.FromMilliseconds(100);

    /// <summary>Touch-signal staleness limit while not armed.</summary>
    public static readonly TimeSpan BaseStaleLimit = TimeSpan.FromMilliseconds(300);

    /// <summary>How often the watchdog evaluates the touch-signal age.</summary>
    public static readonly TimeSpan WatchdogPeriod = TimeSpan.FromMilliseconds(20);

    /// <summary>Axis movement below this counts as standing still.</summary>
    public const double StandstillToleranceMm = 0.005;

    /// <summary>
    /// A descent without contact that stands still farther than this from its target
    /// was stopped from outside.
    /// </summary>
    public const double ExternalStopShortfallMm = 0.5;

    /// <summary>Bound on a single stop call.</summary>
    public static readonly TimeSpan StopCallBound = TimeSpan.FromSeconds(1);

    /// <summary>Re-issue cadence while the stop outcome is open.</summary>
    public static readonly TimeSpan StopReissuePeriod = TimeSpan.FromMilliseconds(100);

    /// <summary>Upper bound for re-issuing a stop during a held move.</summary>
    public static readonly TimeSpan HeldMoveBound = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The repeat bound <see cref="StopIssuer.IssueRepeating"/> uses —
    /// <see cref="HeldMoveBound"/> unless a test shortened it.
    /// </summary>
    internal static TimeSpan StopReissueBound { get; set; } = HeldMoveBound;

    /// <summary>
    /// Standstill observation: the pose must not move for <see cref="StandstillWindow"/>,
    /// sampled every <see cref="StandstillSample"/>.
    /// </summary>
    public static readonly TimeSpan StandstillSample = TimeSpan.FromMilliseconds(5);
    public static readonly TimeSpan StandstillWindow = TimeSpan.FromMilliseconds(20);

    // Progress phase names.
    public const string PhaseApproach = "approach";
    public const string PhaseFast = "fast";
    public const string PhaseRetract = "retract";
    public const string PhaseFine = "fine";
    public const string PhaseReturn = "return";

    /// <summary>
    /// Runs the probe from <paramref name="request"/><c>.Start</c> along
    /// <paramref name="request"/><c>.Axis</c>. On success the welder has been disarmed
    /// and the robot is back at the start point.
    /// </summary>
    public static async Task<TouchProbeResult> RunAsync(
        INonBlockingPoseRobot robot,
        IStoppableRobot stopper,
        ITouchSensingWelder welder,
        TouchProbeRequest request,
        TouchProbeSettings s,
        ITouchProbeProgress progress,
        CancellationToken ct)
    {
        System.ArgumentNullException.ThrowIfNull(robot);
        System.ArgumentNullException.ThrowIfNull(stopper);
        System.ArgumentNullException.ThrowIfNull(welder);
        System.ArgumentNullException.ThrowIfNull(request);
        System.ArgumentNullException.ThrowIfNull(s);

        var started = Stopwatch.GetTimestamp();
        var start = request.Start;
        var axis = request.Axis;
        var sigma = TouchProbeAxes.TravelSign(axis);

        ct.ThrowIfCancellationRequested();

        // A probe must not start while the arc is on.
        if (welder.WeldingStart)
            throw new TouchProbeException(TouchSenseText.ArcIsOn);

        Report(progress, PhaseApproach, depthMm: 0, s.MaxDepthMm);
        Move(robot, start, s.ApproachSpeed);

        ct.ThrowIfCancellationRequested();

        // The touch signal must read low before arming.
        if (await welder.ReadTouchAsync(ReadTimeout, ct).ConfigureAwait(false))
            throw new TouchProbeException(TouchSenseText.SignalStuckHigh);

        await TouchSensingHoldOff.WaitAsync(welder, ct).ConfigureAwait(false);

        StopIssuer stops = null;
        ProbeWatchdog dog = null;
        bool success = false;
        bool returnToStart = false;
        try
        {
            try
            {
                await welder.ArmTouchSensingAsync(ArmTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException te)
            {
                throw new TouchProbeException(TouchSenseText.ArmNotAccepted, te);
            }

            stops = new StopIssuer(stopper);
            dog = new ProbeWatchdog(welder, stops, request.WelderCurrent, request.RobotCurrent);
            returnToStart = true;

            // Armed and still at the start point: a touch here means the wire already
            // rests on the part.
            if (await welder.ReadTouchAsync(ReadTimeout, ct).ConfigureAwait(false))
                throw new TouchProbeException(AtStartText(axis));

            // --- Fast pass.
            Report(progress, PhaseFast, depthMm: 0, s.MaxDepthMm);
            // The fast pass may run as far as the request limit; depth is measured from start
            // along the probe axis.
            var fast = await DescendAsync(robot, stops, welder, dog,
                    TouchProbeAxes.With(axis, start, request.Limit), s.FastSpeed, start, axis, progress, PhaseFast, s.MaxDepthMm, ct)
                .ConfigureAwait(false);
            if (!fast.Touched)
            {
                // One final read: a touch may have arrived together with the end of the move.
                if (!await welder.ReadTouchAsync(ReadTimeout, ct).ConfigureAwait(false))
                    throw new TouchProbeException(FloorText(request));
            }
            var fastStop = TouchProbeAxes.Along(axis, fast.Pose);
            // Stopping within 1 mm of the limit counts as reaching the floor.
            if (sigma * (request.Limit - fastStop) < TouchProbeSettings.LimitMarginMm)
                throw new TouchProbeException(FloorText(request));
            // Less than 0.1 mm of travel means contact came almost at once, so the wire already
            // rested on the part.
            if (TouchProbeAxes.Travel(axis, start, fast.Pose) < TouchProbeSettings.AtStartMm)
                throw new TouchProbeException(AtStartText(axis));

            // --- Retract from the fast stop.
            Report(progress, PhaseRetract, depthMm: TouchProbeAxes.Travel(axis, start, fast.Pose), s.MaxDepthMm);
            ThrowIfWatchdogFaulted(dog, Task.CompletedTask);
            ct.ThrowIfCancellationRequested();
            // The retract moves against the travel direction: example fastStop -30, sigma -1,
            // RetractMm 2 gives a target of -28.
            Move(robot, TouchProbeAxes.With(axis, start, fastStop - sigma * s.RetractMm), s.FineSpeed);

            await WaitForReleaseAsync(welder, ct).ConfigureAwait(false);

            // --- Fine pass, limited to 0.5 mm beyond the fast stop.
            Report(progress, PhaseFine, depthMm: TouchProbeAxes.Travel(axis, start, fast.Pose), s.MaxDepthMm);
            // The fine target is only 0.5 mm past the fast stop, so a fine pass that finds nothing
            // ends close to the first contact instead of running deep.
            var fine = await DescendAsync(robot, stops, welder, dog,
                    TouchProbeAxes.With(axis, start, fastStop + sigma * TouchProbeSettings.FineOvertravelMm), s.FineSpeed, start, axis, progress, PhaseFine, s.MaxDepthMm, ct)
                .ConfigureAwait(false);
            if (!fine.Touched)
                throw new TouchProbeException(TouchSenseText.NoContactInFinePass);

            success = true;
            var result = new TouchProbeResult(fine.Pose.Z, fast.Pose.Z, Stopwatch.GetElapsedTime(started), dog.MaxGap)
            {
                Axis = axis,
                Contact = TouchProbeAxes.Along(axis, fine.Pose),
                FastStop = fastStop,
            };

            // Stop supervision and disarm before the return move.
            dog.Halt();
            // Supervision stops before the return move, so a stale signal after disarming cannot
            // latch a stop during the travel back.
            stops.Dispose();
            await DisarmAsync(welder).ConfigureAwait(false);

            // --- Travel back to the start pose.
            Report(progress, PhaseReturn, depthMm: TouchProbeAxes.Travel(axis, start, fine.Pose), s.MaxDepthMm);
            Move(robot, start, s.ApproachSpeed);

            return result;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the robot is left where it stands; no return move is commanded.
            returnToStart = false;
            throw;
        }
        catch (ArmDidNotStopException)
        {
            // The machine is not trusted to obey a stop → no motion on the way out.
            returnToStart = false;
            throw;
        }
        finally
        {
            dog?.Halt();
            stops?.Dispose();
            if (!success)
            {
                // Disarm always runs on failure, before any return move, so the robot never
                // travels back with the touch circuit armed.
                await DisarmAsync(welder).ConfigureAwait(false);
                if (returnToStart)
                {
                    // Best effort: the probe's exception must not be replaced.
                    try { robot.MoveLin(start, s.ApproachSpeed); }
                    catch (Exception) { }
                }
            }

            // Reads the fault so it counts as observed even when the probe ended another way.
            _ = dog?.Fault;
        }
    }

    /// <summary>
    /// One descent from the current position to <paramref name="target"/>: the move
    /// races against the welder's touch signal and the watchdog. Whatever ends the race,
    /// the robot has to be confirmed standing still before the pose is returned.
    /// </summary>
    private static async Task<Descent> DescendAsync(
        INonBlockingPoseRobot robot, StopIssuer stops, ITouchSensingWelder welder,
        ProbeWatchdog dog, Pose3<double> target, Velocity speed,
        Pose3<double> start, TouchProbeAxis axis,
        ITouchProbeProgress progress, string phase, double maxDepthMm,
        CancellationToken ct)
    {
        // Supervisor first, so no motion is commanded after latching.
        ct.ThrowIfCancellationRequested();
        ThrowIfWatchdogFaulted(dog, Task.CompletedTask);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<bool> touch;
        try
        {
            touch = welder.WaitForTouchAsync(Timeout.InfiniteTimeSpan, linked.Token);
        }
        catch (Exception e)
        {
            touch = Task.FromException<bool>(e);
        }
        // The touch task may lose the race and never be awaited, so its fault is observed here to
        // keep it unobserved-exception free.
        Observe(touch);
        // A touch wait that failed or was cancelled on creation throws here, before any motion is
        // commanded.
        if (touch.IsFaulted || touch.IsCanceled)
            await touch.ConfigureAwait(false);

        int rc = 0;
        // MoveLin blocks until the move ends, so it runs on the thread pool while the touch wait
        // and watchdog race against it; rc is read only after the move task ends.
        var move = Task.Run(() => { rc = robot.MoveLin(target, speed); }, CancellationToken.None);
        // Settled completes however the move ends and goes into ArmDidNotStopException, so a
        // caller can tell when a runaway move finally returns.
        var settled = Settled(move);

        // Live depth readout for the whole descent.
        var reporting = ReportDepthAsync(robot, start, axis, progress, phase, maxDepthMm, linked.Token);

        try
        {
            Task completed = await Task.WhenAny(move, touch, dog.Faulted).ConfigureAwait(false);

            if (dog.Fault != null)
            {
                linked.Cancel();
                if (dog.StopSuppressed)
                {
                    // A suppressed stop means the robot binding changed, so no stop goes to it and
                    // no standstill is awaited; the probe disarms and gives up at once.
                    await DisarmAsync(welder).ConfigureAwait(false);
                    throw new ArmDidNotStopException(settled);
                }
                // The stop is confirmed before the fault is rethrown, so the caller never sees the
                // fault while the arm may still be moving.
                await StopAndJoinAsync(robot, stops, welder, move, settled, axis, ct).ConfigureAwait(false);
                throw dog.Fault!;
            }

            if (ReferenceEquals(completed, touch))
            {
                bool contact;
                try
                {
                    contact = await touch.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    linked.Cancel();
                    // The touch wait failed, so the move is stopped with no cancellation token;
                    // the standstill check has to finish before the failure is rethrown.
                    await StopAndJoinAsync(robot, stops, welder, move, settled, axis, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
                linked.Cancel();
                var measured = await StopAndJoinAsync(robot, stops, welder, move, settled, axis, ct).ConfigureAwait(false);
                return new Descent(contact, measured);
            }

            // The move ended without a touch.
            linked.Cancel();
            try
            {
                await move.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }

            if (rc != 0)
                throw new TouchProbeException(TouchSenseText.MoveRejected(rc));
            ct.ThrowIfCancellationRequested();
            // The move ended with no touch, so standstill is still confirmed before the pose is
            // trusted.
            if (!TryStandstill(robot, axis, out var r))
                throw new ArmDidNotStopException(settled);
            // Standing still short of the target: the move was stopped from outside.
            if (Distance(r, target) > ExternalStopShortfallMm)
            {
                await DisarmAsync(welder).ConfigureAwait(false);
                throw new OperationCanceledException(TouchSenseText.StoppedExternally);
            }
            return new Descent(false, r);
        }
        finally
        {
            // The depth readout shares the linked token, so it stops on every exit path and its
            // errors are swallowed.
            linked.Cancel();
            try { await reporting.ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Issues a stop and waits (bounded by <see cref="JoinTimeout"/>) for the move to
    /// return, then for a standstill. A move that does not return, a robot that does not
    /// stand still or a stop call that did not return disarms the welder, keeps issuing
    /// the stop and throws <see cref="ArmDidNotStopException"/>.
    /// </summary>
    private static async Task<Pose3<double>> StopAndJoinAsync(INonBlockingPoseRobot robot,
        StopIssuer stops, ITouchSensingWelder welder,
        Task move, Task settled, TouchProbeAxis axis, CancellationToken ct)
    {
        stops.Issue();
        bool stopped = true;
        try
        {
            // The join uses no cancellation token, so a cancelled probe still waits up to
            // JoinTimeout for the move to return before the stop is judged.
            await move.WaitAsync(JoinTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            stopped = false;
        }
        catch (Exception)
        {
        }

        Pose3<double> r = default;
        // Standstill is sampled only after the move returned; a pose taken mid-motion would give a
        // wrong contact.
        if (stopped && !TryStandstill(robot, axis, out r))
            stopped = false;
        if (!stopped || stops.StopDidNotReturn)
        {
            await DisarmAsync(welder).ConfigureAwait(false);
            // Stops keep being reissued until the move settles or the repeat bound runs out, and
            // the welder is disarmed first so no touch circuit stays live.
            stops.IssueRepeating(settled);
            throw new ArmDidNotStopException(settled);
        }
        // Cancellation is honoured only after the stop is confirmed, so a cancelled probe never
        // leaves the arm moving.
        ct.ThrowIfCancellationRequested();
        return r;
    }

    /// <summary>Wait (bounded) for the touch signal to release after the retract.</summary>
    private static async Task WaitForReleaseAsync(ITouchSensingWelder welder, CancellationToken ct)
    {
        var since = Stopwatch.GetTimestamp();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!await welder.ReadTouchAsync(ReadTimeout, ct).ConfigureAwait(false))
                return;              // released

            // A touch that will not let go is a stuck or bent wire.
            if (Stopwatch.GetElapsedTime(since) > ReleaseTimeout)
                throw new TouchProbeException(TouchSenseText.SignalStaysHighAfterRetract);

            await Task.Delay(ReleasePollInterval, ct).ConfigureAwait(false);
        }
    }

    private static void Move(IRobot robot, Pose3<double> target, Velocity speed)
    {
        var rc = robot.MoveLin(target, speed);
        if (rc != 0)
            throw new TouchProbeException(TouchSenseText.MoveRejected(rc));
    }

    /// <summary>
    /// "Settled" = the pose along the axis stays within
    /// <see cref="StandstillToleranceMm"/> for <see cref="StandstillWindow"/>,
    /// observed for at most <see cref="StandstillMax"/>.
    /// </summary>
    internal static bool TryStandstill(INonBlockingPoseRobot robot, out Pose3<double> pose) =>
        TryStandstill(robot, TouchProbeAxis.Z, out pose);

    internal static bool TryStandstill(
        INonBlockingPoseRobot robot, TouchProbeAxis axis, out Pose3<double> pose)
    {
        pose = default;
        var sampleSince = Stopwatch.GetTimestamp();

        bool haveFirst = false;
        double first = 0;
        long firstAt = 0;
        Pose3<double> sample = default;
        while (Stopwatch.GetElapsedTime(sampleSince) <= StandstillMax)
        {
            if (robot.TryGetActualPoseNow(ref sample))
            {
                pose = sample;
                var v = TouchProbeAxes.Along(axis, sample);
                // The reference point restarts whenever the axis moves 0.005 mm or more, so
                // standstill needs 20 ms of uninterrupted stillness within 500 ms.
                if (!haveFirst || Math.Abs(v - first) >= StandstillToleranceMm)
                {
                    haveFirst = true;
                    first = v;
                    firstAt = Stopwatch.GetTimestamp();
                }
                else if (Stopwatch.GetElapsedTime(firstAt) >= StandstillWindow)
                {
                    return true;
                }
            }
            // This blocks the calling thread, so a standstill check can hold its caller for up to
            // about StandstillMax.
            Thread.Sleep(StandstillSample);
        }
        return false;
    }

    private static double Distance(Pose3<double> a, Pose3<double> b)
    {
        var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>The message for the no-contact fallback of whichever axis was probed.</summary>
    private static string FloorText(TouchProbeRequest request)
    {
        if (request.Axis != TouchProbeAxis.Z)
        {
            if (request.Bound != default)
                return TouchSenseText.NoContactPastReference(request.Axis, request.MaxCorrectionMm);
            return TouchSenseText.NoContactWithinTravel(request.Axis, request.DepthMm, request.StartName);
        }
        if (request.Bound != default)
            return TouchSenseText.NoContactWithinCorrection(request.MaxCorrectionMm);
        return TouchSenseText.NoContactWithinDepth(request.DepthMm, request.StartName);
    }

    private static string AtStartText(TouchProbeAxis axis) =>
        axis == TouchProbeAxis.Z
            ? TouchSenseText.WireTouchingAtStart
            : TouchSenseText.WireTouchingAtStartAlong(axis);

    private static void ThrowIfWatchdogFaulted(ProbeWatchdog dog, Task moveEnded)
    {
        var fault = dog.Fault;
        if (fault is null) return;
        if (dog.StopSuppressed)
            throw new ArmDidNotStopException(moveEnded);
        throw fault;
    }

    /// <summary>Best-effort: the caller's outcome wins over a disarm failure.</summary>
    private static async Task DisarmAsync(ITouchSensingWelder welder)
    {
        try { await welder.DisarmTouchSensingAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }

    private static void Report(ITouchProbeProgress? progress, string phase, double depthMm, double maxDepthMm)
    {
        if (progress is null) return;
        try { progress.Phase(phase, depthMm, maxDepthMm); }
        catch (Exception) { }
    }

    /// <summary>
    /// Current depth while the move runs, every 100 ms. Tolerates a pose that is
    /// briefly unavailable; cancellation ends the readout.
    /// </summary>
    private static async Task ReportDepthAsync(INonBlockingPoseRobot robot, Pose3<double> start, TouchProbeAxis axis,
        ITouchProbeProgress progress, string phase, double maxDepthMm, CancellationToken ct)
    {
        if (progress is null) return;
        Pose3<double> p = default;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), ct).ConfigureAwait(false);
                if (robot.TryGetActualPoseNow(ref p))
                    Report(progress, phase, TouchProbeAxes.Travel(axis, start, p), maxDepthMm);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// A task that completes when <paramref name="move"/> has ended, however it ended.
    /// </summary>
    private static Task Settled(Task move) =>
        move.ContinueWith(static t => { _ = t.Exception; }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Observes a fault of a task that may never be awaited.
    /// </summary>
    private static void Observe(Task task) =>
        task.ContinueWith(static t => { _ = t.Exception; }, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// The outcome of one descent: whether the wire touched, and the pose where the
    /// robot stood still afterwards.
    /// </summary>
    private readonly record struct Descent(bool Touched, Pose3<double> Pose);
}
