// Stand-in for the geometry library EvraNix.Drawing, which no registry serves: the points,
// vectors, rotations and poses the program model calls, with real vector and rotation math.
// Poses are (x, y, z, rx, ry, rz) in millimetres and degrees, R = Rz(rz)·Ry(ry)·Rx(rx).
using System.Globalization;
using System.Numerics;

namespace EvraNix.Drawing;

/// <summary>An angle in degrees.</summary>
public readonly record struct Degree<T>(T Value) where T : IFloatingPointIeee754<T>
{
    public static implicit operator Degree<T>(T value) => new(value);
    public static explicit operator T(Degree<T> degree) => degree.Value;
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Value:0.###}°");
}

/// <summary>A free vector.</summary>
public readonly record struct Vector3<T>(T X, T Y, T Z) where T : IFloatingPointIeee754<T>
{
    public static Vector3<T> EX => new(T.One, T.Zero, T.Zero);
    public static Vector3<T> EY => new(T.Zero, T.One, T.Zero);
    public static Vector3<T> EZ => new(T.Zero, T.Zero, T.One);

    public T Length => T.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3<T> Normalize() => this * (T.One / Length);

    public static T Dot(Vector3<T> a, Vector3<T> b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3<T> Cross(Vector3<T> a, Vector3<T> b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3<T> operator +(Vector3<T> a, Vector3<T> b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3<T> operator -(Vector3<T> a, Vector3<T> b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3<T> operator -(Vector3<T> v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3<T> operator *(Vector3<T> v, T s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3<T> operator *(T s, Vector3<T> v) => v * s;

    public static explicit operator Point3<T>(Vector3<T> v) => new(v.X, v.Y, v.Z);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.###}, {Y:0.###}, {Z:0.###})");
}

/// <summary>A position.</summary>
public readonly record struct Point3<T>(T X, T Y, T Z) where T : IFloatingPointIeee754<T>
{
    public static T Distance(Point3<T> a, Point3<T> b) => (a - b).Length;

    public static Vector3<T> operator -(Point3<T> a, Point3<T> b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3<T> operator +(Point3<T> p, Vector3<T> v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static explicit operator Vector3<T>(Point3<T> p) => new(p.X, p.Y, p.Z);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.###}, {Y:0.###}, {Z:0.###})");
}

/// <summary>A 3×3 matrix, row-major.</summary>
public readonly record struct Matrix3x3<T>(T M00, T M01, T M02, T M10, T M11, T M12, T M20, T M21, T M22)
    where T : IFloatingPointIeee754<T>
{
    /// <summary>The matrix whose columns are <paramref name="a"/>, <paramref name="b"/> and <paramref name="c"/>.</summary>
    public static Matrix3x3<T> FromColumns(Vector3<T> a, Vector3<T> b, Vector3<T> c) =>
        new(a.X, b.X, c.X, a.Y, b.Y, c.Y, a.Z, b.Z, c.Z);

    public static Matrix3x3<T> operator *(Matrix3x3<T> a, Matrix3x3<T> b) => new(
        a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20, a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21, a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
        a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20, a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21, a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
        a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20, a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21, a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22);
}

/// <summary>An orientation, held as its rotation matrix.</summary>
public readonly record struct Rotation3<T> where T : IFloatingPointIeee754<T>
{
    private Rotation3(Matrix3x3<T> matrix) => Matrix = matrix;

    public Matrix3x3<T> Matrix { get; }

    public static Rotation3<T> FromMatrix3x3(Matrix3x3<T> matrix) => new(matrix);

    /// <summary>R = Rz(rz)·Ry(ry)·Rx(rx), angles in degrees.</summary>
    public static Rotation3<T> FromEuler(T rx, T ry, T rz)
    {
        T k = T.Pi / T.CreateChecked(180);
        T cx = T.Cos(rx * k), sx = T.Sin(rx * k);
        T cy = T.Cos(ry * k), sy = T.Sin(ry * k);
        T cz = T.Cos(rz * k), sz = T.Sin(rz * k);
        return new(new Matrix3x3<T>(
            cz * cy, cz * sy * sx - sz * cx, cz * sy * cx + sz * sx,
            sz * cy, sz * sy * sx + cz * cx, sz * sy * cx - cz * sx,
            -sy, cy * sx, cy * cx));
    }

    /// <summary>The angles (rx, ry, rz) in degrees: ry = asin(-m20), rx = atan2(m21, m22), rz = atan2(m10, m00).</summary>
    public (T Rx, T Ry, T Rz) ToEuler()
    {
        T k = T.CreateChecked(180) / T.Pi;
        var m = Matrix;
        T ry = T.Asin(T.Clamp(-m.M20, -T.One, T.One));
        return (T.Atan2(m.M21, m.M22) * k, ry * k, T.Atan2(m.M10, m.M00) * k);
    }

    /// <summary>R·v.</summary>
    public Vector3<T> Rotate(Vector3<T> v)
    {
        var m = Matrix;
        return new(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                   m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                   m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
    }

    public static Rotation3<T> operator *(Rotation3<T> a, Rotation3<T> b) => new(a.Matrix * b.Matrix);
}

/// <summary>A position and an orientation: (x, y, z) in millimetres, (rx, ry, rz) in degrees.</summary>
public readonly record struct Pose3<T> where T : IFloatingPointIeee754<T>
{
    public Pose3(T x, T y, T z, T rx, T ry, T rz)
    {
        X = x; Y = y; Z = z; Rx = rx; Ry = ry; Rz = rz;
    }

    public Pose3(Point3<T> position, Rotation3<T> rotation)
    {
        (X, Y, Z) = (position.X, position.Y, position.Z);
        (Rx, Ry, Rz) = rotation.ToEuler();
    }

    public static Pose3<T> Identity => new(T.Zero, T.Zero, T.Zero, T.Zero, T.Zero, T.Zero);

    public T X { get; }
    public T Y { get; }
    public T Z { get; }
    public T Rx { get; }
    public T Ry { get; }
    public T Rz { get; }

    public Point3<T> Position => new(X, Y, Z);
    public Rotation3<T> Rotation => Rotation3<T>.FromEuler(Rx, Ry, Rz);

    public void Deconstruct(out Point3<T> position, out Rotation3<T> rotation)
    {
        position = Position;
        rotation = Rotation;
    }

    public void Deconstruct(out double x, out double y, out double z, out double rx, out double ry, out double rz)
    {
        x = double.CreateChecked(X); y = double.CreateChecked(Y); z = double.CreateChecked(Z);
        rx = double.CreateChecked(Rx); ry = double.CreateChecked(Ry); rz = double.CreateChecked(Rz);
    }

    public static implicit operator (T x, T y, T z, T rx, T ry, T rz)(Pose3<T> p) => (p.X, p.Y, p.Z, p.Rx, p.Ry, p.Rz);

    /// <summary>Composition: <paramref name="b"/> expressed in the frame of <paramref name="a"/>.</summary>
    public static Pose3<T> operator *(Pose3<T> a, Pose3<T> b) =>
        new(a.Position + a.Rotation.Rotate((Vector3<T>)b.Position), a.Rotation * b.Rotation);

    public static Pose3<T> operator +(Pose3<T> p, Vector3<T> v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z, p.Rx, p.Ry, p.Rz);
    public static Pose3<T> operator -(Pose3<T> p, Vector3<T> v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z, p.Rx, p.Ry, p.Rz);

    /// <summary>The pose turned by <paramref name="r"/> in its own frame.</summary>
    public static Pose3<T> operator +(Pose3<T> p, Rotation3<T> r) => new(p.Position, p.Rotation * r);

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X:0.###}, {Y:0.###}, {Z:0.###}, {Rx:0.###}, {Ry:0.###}, {Rz:0.###})");
}
