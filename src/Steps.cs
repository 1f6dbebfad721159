/*
 * Defines the block steps a program model runs: spline, point-to-point, joint, corner, circular
 * and circle-around moves, weave on and off, a timed delay and an operator pause. Each step keeps
 * two copies of each adjustable parameter. One is the constructor value (the "seed"), and the
 * other is the value currently in use. Load overwrites the current copies from the RunScope by
 * block Id and parameter name, with the seed as the default, and Step later uses them to issue one
 * robot command. The Destination and ReachedPointNames overrides say which names in the points
 * array are the move's target and which points the move passes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>Spline through the group's named points.</summary>
public sealed class SeamTraceMoveStep : BlockStep
{
    /// <summary>
    /// The names are in travel order, and the last one is the destination. An empty array gives
    /// DestinationOrdinal -1 and a null DestinationPointName.
    /// </summary>
    private readonly string[] _names;
    /// <summary>
    /// The seed is never changed, so every Load starts from the constructed value rather than from
    /// an earlier override.
    /// </summary>
    private readonly Velocity _travelSeed;
    private readonly SplineSmoothness _smoothness;
    private Velocity _travel;

    public SeamTraceMoveStep(string id, string[] names, Velocity travel, SplineSmoothness smoothness) : base(id)
    {
        _names = names;
        _travelSeed = travel;
        _smoothness = smoothness;
        _travel = travel;
    }

    /// <summary>
    /// Until Load runs, _travel holds the constructor value, so Step still has a usable speed
    /// without it.
    /// </summary>
    public override void Load(RunScope r) => _travel = r.ReadVelocity(Id, "travel", _travelSeed);

    /// <summary>
    /// With three names this is 2, which is the slot of _names[^1] in the points array.
    /// </summary>
    protected override int DestinationOrdinal => _names.Length - 1;
    protected override string? DestinationPointName => _names.Length == 0 ? null : _names[^1];
    protected override IEnumerable<string> ReachedPointNames => _names;

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // Use the given points when they match the names one for one;
        // otherwise resolve each name from the scope.
        var route = points.Length == _names.Length ? points : Resolved(r);
        // For example, three points against three names are used as given. Two points against
        // three names are ignored, and all three names are looked up again.
        r.Robot.MoveSpline(route, _travel, _smoothness);
        return NoQueuedWork;
    }

    /// <summary>
    /// Builds the route in name order with one r.Pose lookup per name. An empty _names gives an
    /// empty route.
    /// </summary>
    private Pose3<double>[] Resolved(RunScope r)
    {
        var route = new Pose3<double>[_names.Length];
        for (int i = 0; i < _names.Length; i++) route[i] = r.Pose(_names[i]);
        return route;
    }
}

/// <summary>
/// Weaving on.
/// </summary>
public sealed class WeaveOnStep : BlockStep
{
    private readonly WeaveInstruction _family;
    private readonly WeaveSwingType _swingType;
    private readonly bool _includeDwell;
    private readonly bool _stationaryWait;
    /// <summary>
    /// Each numeric parameter has a readonly seed and a mutable current value, following the same
    /// pattern as the move steps.
    /// </summary>
    private readonly double _frequencyHzSeed;
    private double _frequencyHz;
    private readonly double _amplitudeMmSeed;
    private double _amplitudeMm;
    private readonly int _leftDwellMsSeed;
    private int _leftDwellMs;
    private readonly int _rightDwellMsSeed;
    private int _rightDwellMs;
    private readonly double _azimuthDegSeed;
    private double _azimuthDeg;
    private readonly double _rollDegSeed;
    private double _rollDeg;

    public WeaveOnStep(string id, WeaveInstruction instruction, WeaveSwingType swingType,
        double frequencyHz, double amplitudeMm, bool includeDwell, int leftDwellMs, int rightDwellMs,
        bool stationaryWait, double azimuthDeg, double rollDeg) : base(id)
    {
        _family = instruction;
        _swingType = swingType;
        _includeDwell = includeDwell;
        _stationaryWait = stationaryWait;
        // Each chained assignment sets the seed and the current value to the same number, so Step
        // works before any Load.
        _frequencyHzSeed = _frequencyHz = frequencyHz;
        _amplitudeMmSeed = _amplitudeMm = amplitudeMm;
        _leftDwellMsSeed = _leftDwellMs = leftDwellMs;
        _rightDwellMsSeed = _rightDwellMs = rightDwellMs;
        _azimuthDegSeed = _azimuthDeg = azimuthDeg;
        _rollDegSeed = _rollDeg = rollDeg;
    }

    /// <summary>
    /// Only the six numeric parameters are re-read. The swing type, the family and both flags keep
    /// their constructor values.
    /// </summary>
    public override void Load(RunScope r)
    {
        _frequencyHz = r.ReadNumber(Id, "frequencyHz", _frequencyHzSeed);
        _amplitudeMm = r.ReadNumber(Id, "amplitudeMm", _amplitudeMmSeed);
        _leftDwellMs = r.ReadInteger(Id, "leftDwellMs", _leftDwellMsSeed);
        _rightDwellMs = r.ReadInteger(Id, "rightDwellMs", _rightDwellMsSeed);
        _azimuthDeg = r.ReadNumber(Id, "azimuthDeg", _azimuthDegSeed);
        _rollDeg = r.ReadNumber(Id, "rollDeg", _rollDegSeed);
    }

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        var weaver = Weaver(r);
        // The profile gets stationaryWait true whenever the family is Spin, even if the block's
        // own flag is false.
        var profile = new WeaveProfile(_swingType, _family, _frequencyHz, _amplitudeMm,
            _includeDwell, _leftDwellMs, _rightDwellMs,
            stationaryWait: _stationaryWait || _family == WeaveInstruction.Spin, azimuthDeg: _azimuthDeg, rollDeg: _rollDeg);
        // Any nonzero controller code counts as failure. The step throws instead of returning, so
        // nothing reports the block as done.
        int code = weaver.BeginWeave(profile);
        if (code != 0)
            throw new System.InvalidOperationException(
                $"Weave activation failed (controller code {code}) — refusing to weld a straight bead.");
        return NoQueuedWork;
    }

    /// <summary>
    /// Shared with WeaveOffStep. The cast yields null for robots without IWeavingRobot, and that
    /// turns into an exception naming the Weave block.
    /// </summary>
    internal static IWeavingRobot Weaver(RunScope r) =>
        r.Robot as IWeavingRobot ?? throw new System.InvalidOperationException(
            "This program uses a Weave block but the robot does not support weaving.");
}

/// <summary>Weaving off.</summary>
public sealed class WeaveOffStep : BlockStep
{
    private readonly WeaveInstruction _family;

    public WeaveOffStep(string id, WeaveInstruction family) : base(id) => _family = family;

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // Ends weaving for the same family that was given to this block's constructor.
        WeaveOnStep.Weaver(r).EndWeave(_family);
        return NoQueuedWork;
    }
}

/// <summary>Joint-state PTP to a named point.</summary>
public sealed class MovePtpStep : BlockStep
{
    private readonly string _target;
    private readonly Velocity _travelSeed;
    private Velocity _travel;

    public MovePtpStep(string id, string target, Velocity travel) : base(id)
    {
        _target = target;
        _travelSeed = travel;
        _travel = travel;
    }

    public override void Load(RunScope r) => _travel = r.ReadVelocity(Id, "travel", _travelSeed);

    /// <summary>
    /// The only target is the point in slot 0.
    /// </summary>
    protected override int DestinationOrdinal => 0;
    protected override string? DestinationPointName => _target;

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        r.Robot.MovePtp(At(points, 0, r, _target), _travel);
        return NoQueuedWork;
    }
}

/// <summary>
/// Joint-space PTP to a named point's taught 6-axis posture.
/// </summary>
public sealed class MoveJointsStep : BlockStep
{
    private readonly string _target;

    public MoveJointsStep(string id, string target) : base(id) => _target = target;

    /// <summary>
    /// Exposes the target name to other code in the assembly, without letting it be changed.
    /// </summary>
    internal string Target => _target;

    protected override int DestinationOrdinal => 0;
    protected override string? DestinationPointName => _target;

    /// <summary>
    /// This Load reads no parameters. It checks up front that the target has a taught posture, so a
    /// missing one fails before the move runs.
    /// </summary>
    public override void Load(RunScope r)
    {
        // Blocks for which r.Executes(Id) is false skip the check, so a block that will not run
        // cannot fail the load.
        if (!r.Executes(Id)) return;
        // A point without a taught posture fails the block up front,
        // recorded as started and faulted.
        if (r.TaughtJoints(_target) is null)
        {
            var fault = new System.InvalidOperationException(
                $"Point {_target} carries no recorded arm posture — re-teach the point and save the program.");
            // Started is recorded before Faulted, so progress shows the block as begun and then
            // failed before the exception propagates.
            r.Progress.Started(Id);
            r.Progress.Faulted(Id, fault);
            throw fault;
        }
    }

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // The posture is read again at run time instead of being cached from Load. Because the
        // Load check is skipped for non-executing blocks, the null check here still matters.
        var taught = r.TaughtJoints(_target);
        if (taught is null)
            throw new System.InvalidOperationException(
                $"Point {_target} carries no recorded arm posture — re-teach the point and save the program.");
        // The points array is not used. The robot moves to the stored joint values of the target.
        r.Robot.MoveJoint(taught.Value);
        return NoQueuedWork;
    }
}

/// <summary>Corner move through the entry, destination and exit points.</summary>
public sealed class CornerStep : BlockStep
{
    /// <summary>
    /// The entry, destination and exit map to points slots 0, 1 and 2. That is why
    /// DestinationOrdinal is 1.
    /// </summary>
    private readonly string _entry, _dest, _exit;
    private readonly double _radiusSeed;
    private double _radius;
    private readonly Velocity _turnSeed;
    private Velocity _turn;
    private readonly Velocity _travelSeed;
    private Velocity _travel;

    public CornerStep(string id, string entry, string dest, string exit, double radius,
        Velocity turn, Velocity travel) : base(id)
    {
        _entry = entry;
        _dest = dest;
        _exit = exit;
        _radiusSeed = radius;
        _radius = radius;
        _turnSeed = turn;
        _turn = turn;
        _travelSeed = travel;
        _travel = travel;
    }

    public override void Load(RunScope r)
    {
        // The three adjustable values are the corner radius, the turning speed and the travel
        // speed. The three point names stay fixed.
        _radius = r.ReadNumber(Id, "radius", _radiusSeed);
        _turn = r.ReadVelocity(Id, "turn", _turnSeed);
        _travel = r.ReadVelocity(Id, "travel", _travelSeed);
    }

    protected override int DestinationOrdinal => 1;
    protected override string? DestinationPointName => _dest;
    protected override IEnumerable<string> ReachedPointNames => new[] { _entry, _dest, _exit };

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // The arguments follow ReachedPointNames order: entry, destination, exit.
        r.Robot.MoveCorner(At(points, 0, r, _entry), At(points, 1, r, _dest), At(points, 2, r, _exit), _radius, _turn, _travel);
        return NoQueuedWork;
    }
}

/// <summary>Circular move (one via → target).</summary>
public sealed class CircularStep : BlockStep
{
    /// <summary>
    /// The via point takes slot 0 and the target takes slot 1, which matches DestinationOrdinal 1.
    /// </summary>
    private readonly string _via;
    private readonly string _target;
    private readonly Velocity _travelSeed;
    private Velocity _travel;

    public CircularStep(string id, string via, string target, Velocity travel) : base(id)
    {
        _via = via;
        _target = target;
        _travelSeed = travel;
        _travel = travel;
    }

    public override void Load(RunScope r) => _travel = r.ReadVelocity(Id, "travel", _travelSeed);

    protected override int DestinationOrdinal => 1;
    protected override string? DestinationPointName => _target;
    protected override IEnumerable<string> ReachedPointNames => new[] { _via, _target };

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        r.Robot.MoveCircular(At(points, 0, r, _via), At(points, 1, r, _target), _travel);
        return NoQueuedWork;
    }
}

/// <summary>Circle-around — every MoveCircleAround argument is remembered on the block.</summary>
public sealed class CircleStep : BlockStep
{
    private readonly string _entry;
    private readonly string _target;
    private readonly double _radiusSeed;
    private double _radius;
    private readonly double _tiltLrSeed;
    private double _tiltLr;
    private readonly double _tiltUdSeed;
    private double _tiltUd;
    private readonly double _startSeed;
    private double _start;
    private readonly double _sweepSeed;
    private double _sweep;
    /// <summary>
    /// The clockwise and orbit flags have no seed pair and are not re-read in Load.
    /// </summary>
    private readonly bool _clockwise;
    private readonly bool _orbit;
    private readonly double _travelAngleSeed;
    private double _travelAngle;
    private readonly double _workAngleSeed;
    private double _workAngle;
    private readonly Velocity _travelSeed;
    private Velocity _travel;

    public CircleStep(string id, string entry, string target, double radius, double tiltLr,
        double tiltUd, double start, double sweep, bool clockwise, bool orbit,
        double travelAngle, double workAngle, Velocity travel) : base(id)
    {
        _entry = entry;
        _target = target;
        _radiusSeed = radius;
        _radius = radius;
        _tiltLrSeed = tiltLr;
        _tiltLr = tiltLr;
        _tiltUdSeed = tiltUd;
        _tiltUd = tiltUd;
        _startSeed = start;
        _start = start;
        _sweepSeed = sweep;
        _sweep = sweep;
        _clockwise = clockwise;
        _orbit = orbit;
        _travelAngleSeed = travelAngle;
        _travelAngle = travelAngle;
        _workAngleSeed = workAngle;
        _workAngle = workAngle;
        _travelSeed = travel;
        _travel = travel;
    }

    public override void Load(RunScope r)
    {
        _radius = r.ReadNumber(Id, "radius", _radiusSeed);
        _tiltLr = r.ReadNumber(Id, "tiltLr", _tiltLrSeed);
        _tiltUd = r.ReadNumber(Id, "tiltUd", _tiltUdSeed);
        _start = r.ReadNumber(Id, "start", _startSeed);
        _sweep = r.ReadNumber(Id, "sweep", _sweepSeed);
        _travelAngle = r.ReadNumber(Id, "travelAngle", _travelAngleSeed);
        _workAngle = r.ReadNumber(Id, "workAngle", _workAngleSeed);
        _travel = r.ReadVelocity(Id, "travel", _travelSeed);
    }

    protected override int DestinationOrdinal => 1;
    protected override string? DestinationPointName => _target;
    /// <summary>
    /// Only the target is listed here, although Step also reads the entry point from slot 0.
    /// </summary>
    protected override IEnumerable<string> ReachedPointNames => new[] { _target };

    protected override Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // The circle settings are read from the scope on each Step. They supply the orbit segment
        // sweep and the orbit-enabled flag, and the block Id and target name are passed along with
        // them.
        var circle = r.CircleSettings;
        r.Robot.MoveCircleAround(At(points, 0, r, _entry), At(points, 1, r, _target),
            _radius, _tiltLr, _tiltUd, _start, _sweep, _clockwise, _orbit, _travelAngle, _workAngle, _travel,
            circle.OrbitSegmentSweepDeg, circle.OrbitEnabled, Id, _target);
        return NoQueuedWork;
    }
}

/// <summary>Clock-driven wait of the stored seconds.</summary>
public sealed class DelayStep : BlockStep
{
    private readonly double _secondsSeed;
    private double _seconds;

    public DelayStep(string id, double seconds) : base(id)
    {
        _secondsSeed = seconds;
        _seconds = seconds;
    }

    public override void Load(RunScope r) => _seconds = r.ReadNumber(Id, "seconds", _secondsSeed);

    /// <summary>
    /// A value of 1.5 seconds waits 1500 ms. Cancelling r.RunToken ends the wait early with a
    /// TaskCanceledException.
    /// </summary>
    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        await Task.Delay(System.TimeSpan.FromSeconds(_seconds), r.RunToken);
        // Unlike the move steps, the delay returns null rather than NoQueuedWork.
        return null;
    }
}

/// <summary>Operator prompt; waits for the operator without a time limit.</summary>
public sealed class PauseStep : BlockStep
{
    private readonly string _message;

    public PauseStep(string id, string message) : base(id) => _message = message;

    /// <summary>
    /// The step finishes only when PromptOperatorAsync completes. This code sets no time limit on
    /// it.
    /// </summary>
    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        await r.PromptOperatorAsync(Id, _message);
        return null;
    }
}
