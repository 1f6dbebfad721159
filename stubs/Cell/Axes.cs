// Stand-in for the cell's motion devices: the positioner and linear track and their rotary and
// linear axes. An axis really travels at its commanded speed in real time, from 0 (homed).
using System.Diagnostics;
using EvraNix.Drawing;
using EvraNix.Drawing.Units;
using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Automation.StandIn;

/// <summary>
/// The motion of one axis, in its units (degrees or millimetres): a segment that starts at a
/// position and runs at a signed rate, up to a target or on without end. Position is computed
/// from the real time elapsed. Every command starts a new segment, which ends a move in progress.
/// </summary>
internal sealed class AxisMotion(double topSpeed, double? period)
{
    private readonly object _gate = new();
    private double _origin;
    private double _rate;
    private double? _target;
    private long _since = Stopwatch.GetTimestamp();
    private long _generation;

    public double TopSpeed => topSpeed;

    /// <summary>Where the axis is now; unfolded for a wrapping axis.</summary>
    public double Position
    {
        get { lock (_gate) return PositionAt(Stopwatch.GetTimestamp()); }
    }

    public double SpeedOf(Percentage speed) => topSpeed * speed.Value / 100.0;

    /// <summary>Moves to <paramref name="target"/>; a wrapping axis goes the shorter way round.</summary>
    public Task MoveToAsync(double target, double speed, CancellationToken ct) =>
        RunAsync(here => period is { } p ? here + Fold(target - here + p / 2, p) - p / 2 : target, speed, ct);

    public Task MoveByAsync(double distance, double speed, CancellationToken ct) =>
        RunAsync(here => here + distance, speed, ct);

    /// <summary>Starts running at <paramref name="rate"/> (signed) and returns at once.</summary>
    public Task RunAt(double rate, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!double.IsFinite(rate))
            throw new ArgumentOutOfRangeException(nameof(rate), rate, "A velocity must be finite.");
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            Start(PositionAt(now), rate, null, now);
        }
        return Task.CompletedTask;
    }

    /// <summary>Stands the axis still where it is.</summary>
    public Task Freeze(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            Start(PositionAt(now), 0, null, now);
        }
        return Task.CompletedTask;
    }

    /// <summary><paramref name="value"/> folded into [0, <paramref name="p"/>).</summary>
    public static double Fold(double value, double p)
    {
        double r = value % p;
        return r < 0 ? r + p : r;
    }

    /// <summary>
    /// Runs to the target chosen from the position at the start; returns on arrival, or when a
    /// later command takes over the axis. Cancelling stands the axis where it is.
    /// </summary>
    private async Task RunAsync(Func<double, double> targetFrom, double speed, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!(speed > 0) || !double.IsFinite(speed))
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "A move needs a positive speed.");
        double target;
        long generation;
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            double here = PositionAt(now);
            target = targetFrom(here);
            Start(here, target >= here ? speed : -speed, target, now);
            generation = _generation;
        }

        try
        {
            while (true)
            {
                lock (_gate)
                {
                    if (_generation != generation)
                        return;
                    long now = Stopwatch.GetTimestamp();
                    if (PositionAt(now) == target)
                    {
                        Start(target, 0, null, now);
                        return;
                    }
                }
                await Task.Delay(5, ct);
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                if (_generation == generation)
                {
                    long now = Stopwatch.GetTimestamp();
                    Start(PositionAt(now), 0, null, now);
                }
            }
            throw;
        }
    }

    private void Start(double origin, double rate, double? target, long now)
    {
        (_origin, _rate, _target, _since) = (origin, rate, target, now);
        _generation++;
    }

    private double PositionAt(long now)
    {
        double p = _origin + _rate * Stopwatch.GetElapsedTime(_since, now).TotalSeconds;
        if (_target is { } t && (_rate >= 0 ? p >= t : p <= t))
            return t;
        return p;
    }
}

/// <summary>A rotary axis in degrees; with <see cref="AxisCapabilities.Wraps"/> it reads within [0, 360).</summary>
public sealed class StandInRotaryAxis : IRotaryAxis
{
    private readonly AxisMotion _motion;
    private readonly double _tolerance;

    public StandInRotaryAxis(string name, double topSpeed, AxisCapabilities capabilities = AxisCapabilities.None, double tolerance = 0.05)
    {
        Name = name;
        Capabilities = capabilities;
        _tolerance = tolerance;
        _motion = new AxisMotion(topSpeed, Wraps ? 360 : null);
    }

    public string Name { get; }
    public AxisCapabilities Capabilities { get; }

    public Degree<double>? Angle => Wraps ? AxisMotion.Fold(_motion.Position, 360) : _motion.Position;
    public Degree<double> Tolerance => _tolerance;
    public Degree<double> RestTolerance => _tolerance / 2;

    private bool Wraps => (Capabilities & AxisCapabilities.Wraps) != 0;

    public Task MoveAbsoluteAsync(Degree<double> target, Percentage speed, CancellationToken ct = default) =>
        _motion.MoveToAsync(target.Value, _motion.SpeedOf(speed), ct);

    public Task MoveAbsoluteAsync(Degree<double> target, AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.MoveToAsync(target.Value, speed.Value, ct);

    public Task MoveRelativeAsync(Degree<double> distance, Percentage speed, CancellationToken ct = default) =>
        _motion.MoveByAsync(distance.Value, _motion.SpeedOf(speed), ct);

    public Task MoveRelativeAsync(Degree<double> distance, AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.MoveByAsync(distance.Value, speed.Value, ct);

    public Task MoveVelocityAsync(AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.RunAt(speed.Value, ct);

    public Task HomeAsync(CancellationToken ct) => _motion.MoveToAsync(0, _motion.TopSpeed, ct);

    public Task StopAsync(CancellationToken ct) => _motion.Freeze(ct);
}

/// <summary>A linear axis in millimetres.</summary>
public sealed class StandInLinearAxis : ILinearAxis
{
    private readonly AxisMotion _motion;
    private readonly double _tolerance;

    public StandInLinearAxis(string name, double topSpeed, AxisCapabilities capabilities = AxisCapabilities.None, double tolerance = 0.05)
    {
        Name = name;
        Capabilities = capabilities;
        _tolerance = tolerance;
        _motion = new AxisMotion(topSpeed, null);
    }

    public string Name { get; }
    public AxisCapabilities Capabilities { get; }

    public Length<double, Millimetre<double>>? Offset => new Length<double, Millimetre<double>>(_motion.Position);
    public Length<double, Millimetre<double>> Tolerance => new(_tolerance);
    public Length<double, Millimetre<double>> RestTolerance => new(_tolerance / 2);

    public Task MoveAbsoluteAsync(Length<double, Millimetre<double>> target, Percentage speed, CancellationToken ct = default) =>
        _motion.MoveToAsync(target.Value, _motion.SpeedOf(speed), ct);

    public Task MoveAbsoluteAsync(Length<double, Millimetre<double>> target, Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.MoveToAsync(target.Value, speed.Value, ct);

    public Task MoveRelativeAsync(Length<double, Millimetre<double>> distance, Percentage speed, CancellationToken ct = default) =>
        _motion.MoveByAsync(distance.Value, _motion.SpeedOf(speed), ct);

    public Task MoveRelativeAsync(Length<double, Millimetre<double>> distance, Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.MoveByAsync(distance.Value, speed.Value, ct);

    public Task MoveVelocityAsync(Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default) =>
        _motion.RunAt(speed.Value, ct);

    public Task HomeAsync(CancellationToken ct) => _motion.MoveToAsync(0, _motion.TopSpeed, ct);

    public Task StopAsync(CancellationToken ct) => _motion.Freeze(ct);
}

/// <summary>A positioner owning the given axes.</summary>
public sealed class StandInPositioner(params IMotionAxis[] axes) : IPositioner
{
    public MotionDeviceKind Kind => MotionDeviceKind.Positioner;
    public IReadOnlyList<IMotionAxis> Axes { get; } = axes.ToArray();
}

/// <summary>A linear track owning the given axes.</summary>
public sealed class StandInTrack(params IMotionAxis[] axes) : ILinearTrack
{
    public MotionDeviceKind Kind => MotionDeviceKind.LinearTrack;
    public IReadOnlyList<IMotionAxis> Axes { get; } = axes.ToArray();
}
