using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

using EvraNix.Drawing;
using EvraNix.Drawing.Units;
using MotionDevices = RocketWelder.SDK.Devices.Motion;
using Robot = RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>An axis-owning motion block: MoveAbsolute / MoveRelative / MoveVelocity / Home / Stop.
/// The parameters <b>live on the step</b> (<see cref="_target"/>, <see cref="_speed"/>);
/// <see cref="Load"/> seeds them from the control state.
///
/// A plain move is one wait — the leaf's own command through <see cref="AxisCommands"/>. With a sync
/// table (<see cref="Rows"/>) an absolute or relative move paces the arm's linear moves along the
/// axis's travel.</summary>
public sealed class AxisMoveStep : BlockStep
{
    private readonly AxisOperation _verb;
    private readonly double _targetSeed;
    private readonly double _speedSeed;
    private readonly bool _speedIsPercent;

    /// <summary>The control parameter, seeded from the authored target.</summary>
    private double _target;
    /// <summary>The control speed, seeded from the authored speed. Control parameter like <see cref="_target"/>.</summary>
    private double _speed;

    /// <summary>Bound by the facade method (<c>Run(r, axis)</c>) — every emitted statement calls it; the
    /// axis is named durably (<see cref="DeviceRole"/>, <see cref="AxisName"/>).</summary>
    private MotionDevices.IMotionAxis? _axis;

    /// <summary>Sync headroom: the arm runs a shade faster than the axis so it reaches each row's pose
    /// before the axis reaches the row's position.</summary>
    private const double Headroom = 0.9;
    /// <summary>Conversion from the arm's linear speed to its speed percentage.</summary>
    private const double MmPerSecondPerPercent = 1.0;
    /// <summary>The axis-reading poll cadence while pacing the sync table.</summary>
    private const int PollMilliseconds = 75;

    public MotionDevices.AxisKind Kind { get; }
    /// <summary>Its device role, name and marker, captured when the step was built.</summary>
    public string DeviceRole { get; } = "";
    public string AxisName { get; } = "";
    public string Marker { get; } = "";
    /// <summary>Sync rows, ascending by <see cref="AxisSyncRow.Until"/>. Empty for a plain move.</summary>
    public IReadOnlyList<AxisSyncRow> Rows { get; init; } = Array.Empty<AxisSyncRow>();

    public AxisMoveStep(string id,
                        string deviceRole, string axisName, string marker,
                        MotionDevices.AxisKind kind, AxisOperation verb,
                        double target, double speed, bool speedIsPercent)
        : base(id)
    {
        DeviceRole = deviceRole; AxisName = axisName; Marker = marker; Kind = kind;
        _verb = verb;
        _targetSeed = target;
        _target = target;
        _speedSeed = speed;
        _speed = speed;
        _speedIsPercent = speedIsPercent;
    }
    /// <summary>The facade calls this — <c>Run(r, Positioner.Tilt)</c> — binding the axis and
    /// running the step with no points.</summary>
    public Task Run(RunScope scope, MotionDevices.IMotionAxis axis)
    {
        _axis = axis ?? throw new ArgumentNullException(nameof(axis));
        return base.Run(scope, Array.Empty<Pose3<double>>());
    }

    /// <summary>The form with points — the poses the sync table's rows resolve against.</summary>
    public Task Run(RunScope scope, MotionDevices.IMotionAxis axis,
                    params Pose3<double>[] points)
    {
        _axis = axis ?? throw new ArgumentNullException(nameof(axis));
        return base.Run(scope, points);
    }

    /// <summary>Override — re-reads the control table.</summary>
    public override void Load(RunScope r)
    {
        _target = r.ReadNumber(Id, "target", _targetSeed);
        _speed  = r.ReadNumber(Id, "speed", _speedSeed);
    }

    /// <summary>
    /// Returns null on every path: the move, or the whole paced sequence, has finished before the
    /// step completes, so there is no pending task to hand back.
    /// </summary>
    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // The axis arrives with the call — the facade method binds it.
        var axis = _axis ?? throw new InvalidOperationException(
            $"AxisMoveStep '{Id}' requires its axis — call Run(scope, axis); emitted programs do this via the facade, e.g. Run(__run, Positioner.Tilt).");
        // Binding happens before any command runs, so the role and name resolve to this axis even
        // when the move itself faults.
        r.Bind(DeviceRole, AxisName, axis);

        // Velocity-mode axis motion is registered as moving, so it can be stopped later.
        if (_verb == AxisOperation.MoveVelocity)
            r.RegisterMoving(axis, ct => AxisCommands.ExecuteAsync(axis, AxisOperation.MoveVelocity, _target, _speed, _speedIsPercent, ct));

        // The paced path takes only the MoveAbsolute / MoveRelative verbs; the others have no
        // destination to pace across and run plain.
        if (Rows.Count > 0 && _verb is AxisOperation.MoveAbsolute or AxisOperation.MoveRelative)
        {
            await RunPacedAsync(r, axis, points);
            return null;
        }

        // The noted call carries the target so the wait display can show progress toward it;
        // ClearCall in the finally removes it even on a fault or cancellation.
        r.Waits.NoteCall(_verb.ToString(),
            $"{axis.Name} → {_target.ToString("0.###", CultureInfo.InvariantCulture)} (speed {_speed.ToString("0.###", CultureInfo.InvariantCulture)}{(_speedIsPercent ? " %" : "")})",
            r.Clock.GetTimestamp(), axis, _target);
        try
        {
            await AxisCommands.ExecuteAsync(axis, _verb, _target, _speed, _speedIsPercent, r.RunToken);
        }
        finally
        {
            r.Waits.ClearCall();
        }

        // A Stop releases this axis's registered motion (if any).
        if (_verb == AxisOperation.Stop)
        {
            // Release only after the stop command returns, so a registered velocity motion is
            // never dropped while the axis is still running.
            r.ReleaseMoving(axis);
        }

        return null;
    }

    /// <summary>Starts the axis move, then for each sync row waits until the axis has passed the
    /// previous row's position and moves the arm linearly to the row's pose, paced to arrive as the
    /// axis reaches the row's <see cref="AxisSyncRow.Until"/>.</summary>
    private async Task RunPacedAsync(RunScope r, MotionDevices.IMotionAxis axis, Pose3<double>[] points)
    {
        // The paced path needs a starting position: every row position is measured as travel from
        // this reading, so an unhomed or mismatched axis is refused before anything moves.
        var reading = await AxisLeaf.ReadAsync(axis, Kind, r.RunToken);
        if (!reading.KindMatches || reading.Value is not { } startValue)
            throw new InvalidOperationException(axis.Name + ": sync table needs a readable, homed axis position.");

        double start = startValue;
        // A rotary axis that wraps is tracked by shortest-arc steps between readings.
        bool continuous = Kind == MotionDevices.AxisKind.Rotary
                          && (reading.Capabilities & MotionDevices.AxisCapabilities.Wraps) != 0;
        // Track is the signed travel since start, in block units; for a wrapping axis it can pass
        // 360 where the raw readings cannot.
        double track = 0.0;
        double last = start;
        long lastAt = r.Clock.GetTimestamp();
        bool bridging = false;
        // Example: a wrapping rotary axis at 350 with an absolute target of 10 gives a target
        // travel of 20, not -340, so dir is +1.
        double targetTrack = TravelTo(_target);
        // A dir of zero (target equal to start) disables all waiting; every row then runs at once
        // at its own SpeedPercent.
        int dir = Math.Sign(targetTrack);
        bool readFailed = false;

        string call = $"{axis.Name} → {_target.ToString("0.###", CultureInfo.InvariantCulture)} (speed {_speed.ToString("0.###", CultureInfo.InvariantCulture)}{(_speedIsPercent ? " %" : "")})";
        r.Waits.NoteCall(_verb.ToString(), call, r.Clock.GetTimestamp(), axis, _target);
        // The axis move is started but not awaited, so the arm rows run while the axis travels; it
        // is awaited once after the last row.
        Task move = AxisCommands.ExecuteAsync(axis, _verb, _target, _speed, _speedIsPercent, r.RunToken);
        // Observe a fault of the axis move so it is never left unobserved.
        _ = move.ContinueWith(t => t.Exception, CancellationToken.None,
                              TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        try
        {
            for (int k = 0; k < Rows.Count; k++)
            {
                var row = Rows[k];
                // The first row starts at zero travel and never waits; each later row waits for
                // the previous row's Until.
                double rowStart = k != 0 ? TravelTo(Rows[k - 1].Until) : 0.0;

                // Re-note the axis call only when a wait is about to happen, so the display shows
                // the axis as the thing being waited on.
                if (k > 0 && dir != 0 && !readFailed && !move.IsCompleted && track * dir < rowStart * dir)
                    r.Waits.NoteCall(_verb.ToString(), call, r.Clock.GetTimestamp(), axis, _target);

                // Wait until the axis has passed the previous row's position.
                while (dir != 0 && !readFailed && !move.IsCompleted && track * dir < rowStart * dir)
                {
                    await Task.Delay(PollMilliseconds, r.RunToken);
                    var polled = await AxisLeaf.ReadAsync(axis, Kind, r.RunToken);
                    if (polled.Value is not { } value)
                    {
                        // Once a read fails, all later rows stop waiting and pacing and fall back
                        // to their SpeedPercent.
                        readFailed = true;
                        break;
                    }
                    ObserveAxisReading(value);
                }

                if (k > 0 && dir != 0 && !readFailed && !move.IsCompleted)
                {
                    // A fresh reading just before the arm move makes the pacing time start from
                    // the current axis position, not one up to a poll interval old.
                    var reread = await AxisLeaf.ReadAsync(axis, Kind, r.RunToken);
                    if (reread.Value is { } value)
                        ObserveAxisReading(value);
                    else
                        readFailed = true;
                }

                // A failed axis move surfaces here, before the arm moves on.
                if (move.IsCompleted && !move.IsCompletedSuccessfully)
                    await move;

                r.RunToken.ThrowIfCancellationRequested();

                var pose = At(points, k, r, row.Target);
                double rowEnd = TravelTo(row.Until);
                // Example: rowEnd 90, track 30, speed 20 per second gives 3 s; the clamp keeps the
                // row end from going past the target travel. A percentage speed gives no units per
                // second, so the row runs at its SpeedPercent.
                double seconds = dir == 0 || readFailed || move.IsCompleted || _speedIsPercent
                    ? 0.0
                    : (Math.Clamp(rowEnd * dir, 0.0, targetTrack * dir) - track * dir) / Math.Abs(_speed);

                double percent;
                if (seconds <= 0.0)
                {
                    percent = row.SpeedPercent;
                }
                else
                {
                    Pose3<double> actual = default;
                    // With no actual arm pose the distance is zero, which falls back to the row's
                    // SpeedPercent.
                    double distance = r.Robot.TryGetActualPose(ref actual)
                        ? (pose.Position - actual.Position).Length
                        : 0.0;
                    // Example: 45 mm over 3 s with Headroom 0.9 gives 45 / 2.7, about 16.7 %; the
                    // smaller time budget makes the arm a shade faster.
                    percent = distance <= 0.0
                        ? row.SpeedPercent
                        : distance / (seconds * Headroom) / MmPerSecondPerPercent;
                }

                r.Waits.NoteCall("MoveLin",
                    $"{row.Target} ≤ {axis.Name} @ {row.Until.ToString("0.###", CultureInfo.InvariantCulture)} ({percent.ToString("0.##", CultureInfo.InvariantCulture)} %)",
                    r.Clock.GetTimestamp(), axis, row.Until);
                r.Robot.MoveLin(pose, Robot.Velocity.Percentage(percent));
                // Marks that the arm moved since the last reading, so the next reading may follow
                // a long gap and needs the unwrap in ObserveAxisReading.
                bridging = true;
            }

            await move;
        }
        finally
        {
            r.Waits.ClearCall();
        }

        double TravelBetween(double from, double to)
        {
            if (!continuous)
                return to - from;
            // Shortest arc in (-180, 180]: from 350 to 10 gives +20, from 10 to 350 gives -20.
            return Mod360(to - from + 540.0) - 180.0;
        }

        // A relative target is already a displacement; an absolute one is measured from the start.
        double TravelTo(double position)
            => _verb != AxisOperation.MoveRelative
                ? TravelBetween(start, position)
                : position;

        // While the arm was moving between polls, the axis may have covered more than half a turn;
        // the step is then taken as the one nearest to what the axis could reach in the direction
        // of the move since the last reading. A percentage speed gives no rate to reach by, so the
        // step stays the shortest arc.
        void ObserveAxisReading(double value)
        {
            double step = TravelBetween(last, value);
            if (continuous && bridging && dir != 0 && !_speedIsPercent)
            {
                // The farthest the axis could have turned since the last reading at the commanded
                // speed, capped by the travel still left.
                double reachable = Math.Abs(_speed) * r.Clock.GetElapsedTime(lastAt).TotalSeconds;
                double expected = dir * Math.Min(reachable, Math.Abs(targetTrack - track));
                // Adds whole turns so the step lands nearest the expected travel: expected 370
                // with a raw step of 10 becomes 370.
                step += 360.0 * Math.Round((expected - step) / 360.0);
            }

            track = track + step;
            last = value;
            lastAt = r.Clock.GetTimestamp();
            bridging = false;
        }
    }

    /// <summary>
    /// Keeps the result in [0, 360) for negative input too, since C# % keeps the sign of the
    /// dividend.
    /// </summary>
    private static double Mod360(double value) => ((value % 360.0) + 360.0) % 360.0;
}
