// Stand-in for the cell's robot: an arm whose tool centre point really travels a linear or
// point-to-point move at the commanded speed in real time and can be stopped part-way; the other
// moves end at their target at once. It keeps a list of everything it was commanded.
using System.Diagnostics;
using System.Globalization;
using EvraNix.Automation.ProgramModel;
using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.StandIn;

/// <summary>A robot whose tool centre point moves in real time; its pose can be read and its moves stopped while it moves.</summary>
public sealed class StandInRobot : IRobot, INonBlockingPoseRobot, IStoppableRobot, IWeavingRobot, IFullCircleRobot, IDevice
{
    /// <summary>The controller's code for a move refused for its speed.</summary>
    private const int BadSpeed = 31;
    /// <summary>The controller's code for a weave pattern it refuses.</summary>
    private const int BadWeave = 17;

    private readonly object _gate = new();
    private readonly List<string> _commanded = [];
    private readonly double _topSpeed;
    // The pose the arm stood at when its move in progress (toward _target, at _speed, since
    // _since) began, or where it stands. The pose of the moment is worked out when it is read, so
    // it does not wait for the moving thread to run.
    private Pose3<double> _pose;
    private Pose3<double>? _target;
    private double _speed;
    private long _since;
    private long _stopGeneration;

    /// <summary>
    /// An arm standing at <paramref name="home"/>; a percentage speed is of <paramref name="topSpeedMmPerSecond"/>,
    /// by default the 1 mm/s per percent the program model paces with.
    /// </summary>
    public StandInRobot(string id, Pose3<double> home, double topSpeedMmPerSecond = 100)
    {
        Id = id;
        _pose = home;
        _topSpeed = topSpeedMmPerSecond;
    }

    public string Id { get; }

    /// <summary>Where the tool centre point is now.</summary>
    public Pose3<double> Pose
    {
        get { lock (_gate) return At(Stopwatch.GetTimestamp()); }
    }

    /// <summary>Where the arm is at <paramref name="now"/> on its move in progress; call under the lock.</summary>
    private Pose3<double> At(long now)
    {
        if (_target is not { } target)
            return _pose;
        Vector3<double> way = target.Position - _pose.Position;
        double travelled = _speed * Stopwatch.GetElapsedTime(_since, now).TotalSeconds;
        if (travelled >= way.Length)
            return target;
        Point3<double> at = _pose.Position + way * (travelled / way.Length);
        return new Pose3<double>(at.X, at.Y, at.Z, target.Rx, target.Ry, target.Rz);
    }

    /// <summary>Stands the arm at <paramref name="pose"/>; call under the lock.</summary>
    private void StandAt(Pose3<double> pose)
    {
        _pose = pose;
        _target = null;
    }

    /// <summary>What the robot was commanded, oldest first.</summary>
    public IReadOnlyList<string> Commanded
    {
        get { lock (_gate) return _commanded.ToArray(); }
    }

    /// <summary>Moves in a straight line at the commanded speed; ends early, standing where it is, when stopped.</summary>
    public int MoveLin(Pose3<double> target, Velocity velocity) => Travel("MoveLin", target, velocity);

    /// <summary>Travels to <paramref name="target"/> as <see cref="MoveLin"/> does (the stand-in has no joint space).</summary>
    public int MovePtp(Pose3<double> target, Velocity velocity) => Travel("MovePtp", target, velocity);

    private int Travel(string verb, Pose3<double> target, Velocity velocity)
    {
        double speed = velocity.Kind == VelocityKind.Percentage ? velocity.Value / 100.0 * _topSpeed : velocity.Value;
        long generation;
        lock (_gate)
        {
            if (!(speed > 0) || !double.IsFinite(speed))
            {
                _commanded.Add($"{verb} {target} {velocity} refused ({BadSpeed})");
                return BadSpeed;
            }
            _commanded.Add($"{verb} {target} {velocity}");
            long now = Stopwatch.GetTimestamp();
            StandAt(At(now));
            (_target, _speed, _since) = (target, speed, now);
            generation = _stopGeneration;
        }

        while (true)
        {
            lock (_gate)
            {
                if (_stopGeneration != generation)
                    return 0;
                if (At(Stopwatch.GetTimestamp()) == target)
                {
                    StandAt(target);
                    return 0;
                }
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>Ends at <paramref name="target"/> at once.</summary>
    public int MoveCircular(Pose3<double> via, Pose3<double> target, Velocity velocity) =>
        Jump($"MoveCircular via {via} → {target} {velocity}", target);

    /// <summary>Ends at the route's last point at once.</summary>
    public int MoveSpline(Pose3<double>[] route, Velocity velocity, SplineSmoothness smoothness) =>
        Jump($"MoveSpline {smoothness} {string.Join(" → ", route)} {velocity}", route.Length > 0 ? route[^1] : null);

    /// <summary>Goes entry → destination → exit; ends at <paramref name="exit"/> at once.</summary>
    public int MoveCorner(Pose3<double> entry, Pose3<double> destination, Pose3<double> exit, double radius, Velocity turn, Velocity travel) =>
        Jump(string.Create(CultureInfo.InvariantCulture,
            $"MoveCorner {entry} → {destination} → {exit} radius {radius:0.###} mm turn {turn} travel {travel}"), exit);

    /// <summary>Goes round the circle through <paramref name="p1"/> and <paramref name="p2"/>; ends back where it started.</summary>
    public int MoveFullCircle(Pose3<double> p1, Pose3<double> p2, Velocity travel) =>
        Jump($"MoveFullCircle via {p1} → {p2} {travel}", null);

    /// <summary>Records the joint command; the pose stays as it is (the stand-in has no kinematics).</summary>
    public int MoveJoint(Joints joints) =>
        Jump(string.Create(CultureInfo.InvariantCulture,
            $"MoveJoint ({joints.J1:0.###}, {joints.J2:0.###}, {joints.J3:0.###}, {joints.J4:0.###}, {joints.J5:0.###}, {joints.J6:0.###})"), null);

    public bool TryGetActualPose(ref Pose3<double> pose)
    {
        pose = Pose;
        return true;
    }

    public bool TryGetActualPoseNow(ref Pose3<double> pose)
    {
        pose = Pose;
        return true;
    }

    /// <summary>Ends the move in progress where the arm stands; a later move is not affected.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            StandAt(At(Stopwatch.GetTimestamp()));
            _stopGeneration++;
            _commanded.Add("Stop");
        }
    }

    /// <summary>Starts weaving if the controller accepts the pattern (a positive frequency, an amplitude not negative).</summary>
    public int BeginWeave(WeaveProfile profile)
    {
        string line = string.Create(CultureInfo.InvariantCulture,
            $"BeginWeave {profile.SwingType} {profile.FrequencyHz:0.###} Hz {profile.AmplitudeMm:0.###} mm");
        lock (_gate)
        {
            if (!(profile.FrequencyHz > 0) || !(profile.AmplitudeMm >= 0))
            {
                _commanded.Add($"{line} refused ({BadWeave})");
                return BadWeave;
            }
            _commanded.Add(line);
            return 0;
        }
    }

    public void EndWeave(WeaveInstruction instruction)
    {
        lock (_gate)
            _commanded.Add($"EndWeave {instruction}");
    }

    /// <summary>Records <paramref name="line"/> and puts the arm at <paramref name="end"/> (or leaves it, when null).</summary>
    private int Jump(string line, Pose3<double>? end)
    {
        lock (_gate)
        {
            _commanded.Add(line);
            StandAt(end ?? At(Stopwatch.GetTimestamp()));
        }
        return 0;
    }
}
