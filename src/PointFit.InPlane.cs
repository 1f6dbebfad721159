using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

public readonly partial record struct PointFit
{
    /// <summary>
    /// <see cref="Apply"/> for a plane-fit value: the point is taken into the frame, moved
    /// there by the lateral fit and the height, and carried back; its orientation turns by
    /// <see cref="RotationDegrees"/> about the plane's normal. Under a level frame this is the
    /// frameless Apply.
    /// </summary>
    private Pose3<double> ApplyInPlane(Pose3<double> pose)
    {
        var o = _frame.Position;
        var (qx, qy, qz) = _frameRotation.MulT(pose.X - o.X, pose.Y - o.Y, pose.Z - o.Z);
        var q = new Point3<double>(qx, qy, qz);
        var lat = _lateral.Apply(q);
        var (dx, dy, dz) = _frameRotation.Mul(lat.X, lat.Y, qz + HeightAt(q));
        var position = new Point3<double>(o.X + dx, o.Y + dy, o.Z + dz);
        if (RotationDegrees == 0.0)
            return new Pose3<double>(position.X, position.Y, position.Z, pose.Rx, pose.Ry, pose.Rz);

        var (nx, ny, nz) = _frameRotation.Mul(0.0, 0.0, 1.0);
        return new Pose3<double>(position,
            CirclePlan.Turn(pose.Rotation, new Vector3<double>(nx, ny, nz), RotationDegrees * Math.PI / 180.0));
    }

    /// <summary>
    /// The fit as floats, the exact inverse of <see cref="TryUnpack"/>: the marker, the lateral
    /// slide and turn, the height anchors, and — for a plane fit — the frame.
    /// </summary>
    public double[] Pack()
    {
        var (tx, ty) = _lateral.Translation;
        double[] packed =
        [
            FormatMarker, tx, ty, _lateral.RotationDegrees, _heightAnchors,
            _heightStart.X, _heightStart.Y, _heightStart.Z, _heightStartDz,
            _heightEnd.X, _heightEnd.Y, _heightEnd.Z, _heightEndDz,
        ];
        return _inPlane ? [.. packed, _frame.X, _frame.Y, _frame.Z, _frame.Rx, _frame.Ry, _frame.Rz] : packed;
    }
}
