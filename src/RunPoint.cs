#pragma warning disable CS0618 // RunPoint is the obsolete handle; its internals still name it.

using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;

namespace EvraNix.Automation.ProgramModel;

/// <summary>A named handle onto the run's pose table, kept for programs emitted by an older host.</summary>
[Obsolete("A RunPoint reads and writes the run's pose table, which a program built by this host no longer drives from — a point is a variable and motion reads the variable. Use the point's own variable instead (t1). This still works for a program emitted by an older host.", error: false)]
public sealed class RunPoint
{
    private readonly RunScope _scope;

    public RunPoint(RunScope scope, string name)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // The pose this lookup returns is not kept, so every later read goes back to the scope.
        scope.Pose(name);
    }

    public string Name { get; }

    /// <summary>What the run's pose table holds for this point.</summary>
    public Pose3<double> Pose
    {
        [Obsolete("Reading a point through this handle returns the run's pose table, which a program built by this host no longer drives from — a point is a variable and motion reads the variable, so this answers with the seed. Use the point's own variable instead (t1). This still works for a program emitted by an older host.", error: false)]
        get => _scope.Pose(Name);
        [Obsolete("Assigning a point through this handle writes the run's pose table, which no longer steers motion in a program built by this host. Assign the point's own variable instead (t1 = somePose). This still works for a program emitted by an older host.", error: false)]
        set => _scope.SetTablePoseForObsoleteHandle(Name, value);
    }

    public static implicit operator Pose3<double>(RunPoint point) => point.Pose;

    /// <summary>
    /// Each of these reads Pose separately, so reading X and then Y can see two different table
    /// states if the point is assigned in between.
    /// </summary>
    public Point3<double> Position => Pose.Position;
    public Rotation3<double> Rotation => Pose.Rotation;
    public double X => Pose.X;
    public double Y => Pose.Y;
    public double Z => Pose.Z;
    public Degree<double> Rx => Pose.Rx;
    public Degree<double> Ry => Pose.Ry;
    public Degree<double> Rz => Pose.Rz;

    public void Deconstruct(out Point3<double> position, out Rotation3<double> rotation)
        => Pose.Deconstruct(out position, out rotation);

    public void Deconstruct(out double x, out double y, out double z, out double rx, out double ry, out double rz)
        => Pose.Deconstruct(out x, out y, out z, out rx, out ry, out rz);

    /// <summary>
    /// Relies on Pose3's own implicit conversion to the six-value tuple.
    /// </summary>
    public static implicit operator (double x, double y, double z, double rx, double ry, double rz)(RunPoint point)
        => point.Pose;

    /// <summary>
    /// Two null handles are equal, and handles with different names but the same pose also compare
    /// equal.
    /// </summary>
    public static bool operator ==(RunPoint? left, RunPoint? right)
    {
        if (left is null) return right is null;
        return right is not null && left.Pose.Equals(right.Pose);
    }

    public static bool operator !=(RunPoint? left, RunPoint? right) => !(left == right);

    /// <summary>
    /// The results are plain poses, so combining points never writes back to the table.
    /// </summary>
    public static Pose3<double> operator *(RunPoint left, RunPoint right) => left.Pose * right.Pose;
    public static Pose3<double> operator +(RunPoint point, Vector3<double> offset) => point.Pose + offset;
    public static Pose3<double> operator -(RunPoint point, Vector3<double> offset) => point.Pose - offset;
    public static Pose3<double> operator +(RunPoint point, Rotation3<double> rotation) => point.Pose + rotation;

    /// <summary>
    /// The hash tracks the table entry, so it changes whenever the pose is reassigned.
    /// </summary>
    public override bool Equals(object? obj) => obj is RunPoint point && Pose.Equals(point.Pose);
    public override int GetHashCode() => Pose.GetHashCode();
    public override string ToString() => Pose.ToString();
}
#pragma warning restore CS0618
