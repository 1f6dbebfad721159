using EvraNix.Drawing;

namespace EvraNix.Automation;

/// <summary>
/// A circle welded around a centre pose: its radius, the tilt of its plane, where
/// it starts, how far it runs and which way round, and the torch's travel and
/// work angles.
/// </summary>
public readonly record struct CircleSpec(
    double RadiusMm,
    double TiltLeftRightDeg,
    double TiltUpDownDeg,
    double StartDeg,
    double SweepDeg,
    bool Clockwise,
    bool Orbit,
    double TravelAngleDeg,
    double WorkAngleDeg);

/// <summary>One stretch of a pass: a Via at its midpoint and a Target at <see cref="EndDeg"/>.</summary>
public readonly record struct CircleSegment(Pose3<double> Via, Pose3<double> Target, double EndDeg);

/// <summary>
/// The planned circle: its centre and plane, the pose the tool starts from, how
/// far it has to travel to get there, and the segments of the pass.
/// </summary>
public readonly record struct CirclePlan(
    Point3<double> Centre,
    Vector3<double> Normal,
    Pose3<double> Start,
    double ApproachMm,
    IReadOnlyList<CircleSegment> Segments,
    CircleRefusal Refusal,
    bool Clockwise,
    bool Orbit)
{
    /// <summary>
    /// The pose of the tool a given number of degrees later along the circle.
    /// </summary>
    public Pose3<double> PoseAt(double deg)
    {
        // A refused plan carries an identity Start, so any pose computed from it would be
        // meaningless.
        if (Refusal != CircleRefusal.None)
            throw new InvalidOperationException($"This circle was refused ({Refusal}); it has no geometry.");

        // Clockwise turns by +deg about Normal and counter-clockwise by -deg, the same sign Plan
        // applies to StartDeg, so degree offsets from Start run in the chosen direction.
        double angle = CircleGeometry.ToRadians(Clockwise ? deg : -deg);
        return new Pose3<double>(
            Centre + CircleGeometry.Rotate(Start.Position - Centre, Normal, angle),
            Orbit ? Turn(Start.Rotation, Normal, angle) : Start.Rotation);
    }

    /// <summary>
    /// The start orientation carried forward by <paramref name="angle"/> about
    /// the circle's axis — the same rotation the tracked point takes, applied to
    /// all three axes. This is what <c>Orbit</c> does and a held circle does not.
    /// </summary>
    internal static Rotation3<double> Turn(Rotation3<double> rotation, Vector3<double> axis, double angle)
    {
        // Each axis of the start orientation turns about the circle's axis, so the torch keeps its
        // lean relative to the moving point.
        return Rotation3<double>.FromMatrix3x3(Matrix3x3<double>.FromColumns(
            CircleGeometry.Rotate(rotation.Rotate(Vector3<double>.EX), axis, angle),
            CircleGeometry.Rotate(rotation.Rotate(Vector3<double>.EY), axis, angle),
            CircleGeometry.Rotate(rotation.Rotate(Vector3<double>.EZ), axis, angle)));
    }
}

/// <summary>Plans circles and the poses along them.</summary>
public static class CircleGeometry
{
    /// <summary>Below this the start would lie on the axis, where the way round is undefined.</summary>
    public const double MinStartRadialMm = 1;

    public const double MinApproachMm = 0.5;

    public const double FarApproachMm = 5.0;

    public const double CoarsestSegmentSweepDeg = 360.0;

    public const double HeldSegmentSweepDeg = 120.0;

    public const double DefaultOrbitSegmentSweepDeg = 2.0;

    /// <summary>
    /// The segment sweep to plan with: a held circle always uses
    /// <see cref="HeldSegmentSweepDeg"/>, an orbit the requested sweep capped by it.
    /// </summary>
    public static double SegmentSweepFor(CircleSpec spec, double orbitSegmentSweepDeg)
    {
        if (!spec.Orbit)
            return HeldSegmentSweepDeg;

        // An orbit may ask for finer segments but never coarser ones than a held circle uses.
        return Math.Min(orbitSegmentSweepDeg, HeldSegmentSweepDeg);
    }

    /// <summary>
    /// Plans the circle from where the tool last stood: the start lies on the
    /// circle in the direction of that point, turned on by <c>StartDeg</c>.
    /// </summary>
    public static CirclePlan Plan(Pose3<double> centre, CircleSpec spec, Pose3<double>? previousTarget, double segmentSweepDeg)
    {
        // A zero sweep would make BuildSegments divide by zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentSweepDeg);

        Vector3<double> normal = PlaneNormal(centre, spec);
        if (previousTarget is not { } from)
            return Refused(centre, normal, spec, CircleRefusal.NoStartPoint);

        // The offset to the last target is projected into the plane, so a previous point above or
        // below the plane still picks the start direction. Only its in-plane distance must reach
        // MinStartRadialMm.
        Vector3<double> toCurrent = InPlane(from.Position - centre.Position, normal);
        if (toCurrent.Length < MinStartRadialMm)
            return Refused(centre, normal, spec, CircleRefusal.NoStartPoint);

        double sign = Sign(spec);
        Vector3<double> outward = Rotate(toCurrent.Normalize(), normal, ToRadians(sign * spec.StartDeg));
        Point3<double> position = centre.Position + outward * spec.RadiusMm;
        Pose3<double> start = new Pose3<double>(position, spec.Orbit
            ? WeldRotation(normal, outward, sign, spec)
            : centre.Rotation);

        // The approach is the straight-line distance from the previous target to the start pose.
        // Segments are added afterwards because they are computed from this plan's PoseAt.
        CirclePlan plan = new CirclePlan(centre.Position, normal, start,
            Point3<double>.Distance(from.Position, position),
            Array.Empty<CircleSegment>(), CircleRefusal.None, spec.Clockwise, spec.Orbit);
        return plan with { Segments = BuildSegments(plan, spec.SweepDeg, segmentSweepDeg) };
    }

    /// <summary>
    /// Poses around the whole circle, one every <paramref name="stepDeg"/>,
    /// starting from the centre's own X axis (or Y where X is along the normal).
    /// </summary>
    public static IReadOnlyList<Pose3<double>> FullLoop(Pose3<double> centre, CircleSpec spec, double stepDeg)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stepDeg);

        Vector3<double> normal = PlaneNormal(centre, spec);
        Vector3<double> reference = InPlane(centre.Rotation.Rotate(Vector3<double>.EX), normal);
        // If the centre's X axis lies along the normal, its in-plane part vanishes, so Y gives the
        // reference instead.
        if (reference.Length < 1e-9)
            reference = InPlane(centre.Rotation.Rotate(Vector3<double>.EY), normal);

        double sign = Sign(spec);
        Vector3<double> outward = Rotate(reference.Normalize(), normal, ToRadians(sign * spec.StartDeg));
        Pose3<double> start = new Pose3<double>(centre.Position + outward * spec.RadiusMm,
            spec.Orbit ? WeldRotation(normal, outward, sign, spec) : centre.Rotation);
        CirclePlan plan = new CirclePlan(centre.Position, normal, start, 0.0,
            Array.Empty<CircleSegment>(), CircleRefusal.None, spec.Clockwise, spec.Orbit);

        // The loop covers 360° without repeating the start. A step of 7° gives 52 poses, the last
        // at 357°. A step that divides 360 evenly never produces a pose at 360°.
        int count = (int)Math.Ceiling(CoarsestSegmentSweepDeg / stepDeg);
        Pose3<double>[] poses = new Pose3<double>[count];
        for (int i = 0; i < count; i++)
            poses[i] = plan.PoseAt(i * stepDeg);
        return poses;
    }

    internal static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>Rotates <paramref name="v"/> by <paramref name="angle"/> radians about the unit <paramref name="axis"/>.</summary>
    public static Vector3<double> Rotate(Vector3<double> v, Vector3<double> axis, double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Rodrigues' rotation formula. It holds only for a unit axis, and a vector along the axis
        // comes back unchanged.
        return v * cos + Vector3<double>.Cross(axis, v) * sin + axis * (Vector3<double>.Dot(axis, v) * (1.0 - cos));
    }

    static double Sign(CircleSpec spec) => spec.Clockwise ? 1.0 : -1.0;

    static CirclePlan Refused(Pose3<double> centre, Vector3<double> normal, CircleSpec spec, CircleRefusal refusal)
    {
        return new CirclePlan(centre.Position, normal, Pose3<double>.Identity, 0.0,
            Array.Empty<CircleSegment>(), refusal, spec.Clockwise, spec.Orbit);
    }

    /// <summary>
    /// The centre's Z axis, tilted up/down about its X axis and then left/right
    /// about its Y axis.
    /// </summary>
    static Vector3<double> PlaneNormal(Pose3<double> centre, CircleSpec spec)
    {
        Vector3<double> xAxis = centre.Rotation.Rotate(Vector3<double>.EX);
        Vector3<double> yAxis = centre.Rotation.Rotate(Vector3<double>.EY);
        Vector3<double> zAxis = centre.Rotation.Rotate(Vector3<double>.EZ);
        zAxis = Rotate(zAxis, xAxis, ToRadians(spec.TiltUpDownDeg));
        // The left/right tilt turns about the centre's untilted Y axis, after the up/down tilt.
        // Swapping the two steps changes the normal whenever both tilts are non-zero.
        zAxis = Rotate(zAxis, yAxis, ToRadians(-spec.TiltLeftRightDeg));
        return zAxis.Normalize();
    }

    static Vector3<double> InPlane(Vector3<double> v, Vector3<double> normal)
    {
        return v - normal * Vector3<double>.Dot(v, normal);
    }

    /// <summary>
    /// The torch orientation at a point of the circle: its Z axis leans along the
    /// direction of travel by the travel angle and outward by the work angle.
    /// </summary>
    static Rotation3<double> WeldRotation(Vector3<double> normal, Vector3<double> outward, double sign, CircleSpec spec)
    {
        // The tangent takes the same sign as PoseAt's rotation, so the travel angle leans with the
        // direction of motion.
        Vector3<double> tangent = sign * Vector3<double>.Cross(normal, outward);
        Vector3<double> inward = -outward;
        double travel = ToRadians(spec.TravelAngleDeg);
        double work = ToRadians(spec.WorkAngleDeg);
        Vector3<double> zAxis = (Math.Sin(travel) * tangent
            + Math.Cos(travel) * (Math.Cos(work) * normal + Math.Sin(work) * inward)).Normalize();
        Vector3<double> xAxis = InPlane(tangent, zAxis);
        // At a travel angle of ±90° the torch Z lies along the tangent, leaving no in-plane
        // tangent to use for X. The inward direction is used instead.
        xAxis = xAxis.Length < 1e-9 ? InPlane(inward, zAxis).Normalize() : xAxis.Normalize();
        return Rotation3<double>.FromMatrix3x3(Matrix3x3<double>.FromColumns(
            xAxis, Vector3<double>.Cross(zAxis, xAxis), zAxis));
    }

    static IReadOnlyList<CircleSegment> BuildSegments(CirclePlan plan, double sweepDeg, double segmentSweepDeg)
    {
        // A zero or negative sweep gives a plan with a start pose and no segments, not a refusal.
        if (sweepDeg <= 0.0)
            return Array.Empty<CircleSegment>();

        // Splits the sweep into equal steps no wider than segmentSweepDeg. For example, 250° at
        // 120° gives count 3 and step 83.33°, with Vias at 41.67°, 125° and 208.33° and Targets at
        // 83.33°, 166.67° and 250°.
        int count = (int)Math.Ceiling(sweepDeg / segmentSweepDeg);
        double step = sweepDeg / count;
        CircleSegment[] segments = new CircleSegment[count];
        for (int i = 0; i < count; i++)
        {
            // The last Target takes sweepDeg itself rather than count * step, so rounding never
            // leaves the pass short of or past the requested end.
            double endDeg = i == count - 1 ? sweepDeg : (i + 1) * step;
            segments[i] = new CircleSegment(plan.PoseAt(i * step + step / 2.0), plan.PoseAt(endDeg), endDeg);
        }
        return segments;
    }
}
