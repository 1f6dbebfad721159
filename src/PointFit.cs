using System;
using System.Collections.Generic;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The correction a taught point carries. It has up to three parts. The first is a
/// <see cref="PlanarFit"/> doing X, Y and rotation about Z on
/// <c>taughtPose.Position</c>. The second, optional, is a height - the
/// <c>dZ</c> of one scan anchor, or the value interpolated between two
/// anchors. Without height, <see cref="Apply"/> carries
/// <c>taughtPose.Position.Z</c> through unchanged.
///
/// <para>
/// The third part belongs to a plane-fit point
/// (<see cref="From(PlanarFit, IReadOnlyList{PlanarFit.SpanAnchor}, Pose3{double}?)"/>
/// with a frame), which packs to 19 floats. Such a fit is expressed in that
/// frame - see <c>ApplyInPlane</c>.
/// </para>
/// </summary>
public readonly partial record struct PointFit : IEquatable<PointFit>
{
    /// <summary>
    /// The layout marker - packed[0]. A pack whose first float is anything
    /// else is not a PointFit, so a legacy blob of raw path samples is
    /// refused rather than reinterpreted as a correction.
    /// </summary>
    public const double FormatMarker = 1e9;

    /// <summary>
    /// Slots: marker, three lateral components, anchor count, start point and dZ, end point and dZ.
    /// </summary>
    private const int PackedLength = 13;

    // packed[13..19] appended to the legacy 13: the plane-fit frame at the
    // taught position, origin (13..15) then ROBOT-API rx, ry, rz (16..18).
    // Frame-based packing is purely additive - a 13-float pack unpacks to a
    // fit without a frame, whose Apply is the pre-frame Apply.
    private const int PackedLengthInPlane = 19;

    /// <summary>The empty fit: what every point is until a correction is applied.</summary>
    public static readonly PointFit Identity = new(PlanarFit.Identity, 0, default, 0.0, default, 0.0);

    /// <summary>
    /// HasHeight and IsMeasurement read the dZ fields, so an anchor count above zero with both dZ
    /// at zero counts as no height.
    /// </summary>
    private readonly PlanarFit _lateral;
    private readonly int _heightAnchors;  // 0 | 1 | 2
    private readonly Point3<double> _heightStart, _heightEnd;
    private readonly double _heightStartDz, _heightEndDz;

    // Plane-fit part: the taught pose's ROBOT-API rotation is part of the fit,
    // and the map is expressed in this frame. Absent, every value of Apply is
    // exactly the pre-frame one.
    private readonly bool _inPlane;
    private readonly Pose3<double> _frame;
    private readonly PlaneCorrection.M3 _frameRotation;

    private PointFit(
        PlanarFit lateral, int heightAnchors,
        Point3<double> heightStart, double heightStartDz,
        Point3<double> heightEnd, double heightEndDz)
    {
        _lateral = lateral; _heightAnchors = heightAnchors;
        _heightStart = heightStart; _heightStartDz = heightStartDz;
        _heightEnd = heightEnd; _heightEndDz = heightEndDz;
    }

    private PointFit(
        PlanarFit lateral, int heightAnchors,
        Point3<double> heightStart, double heightStartDz,
        Point3<double> heightEnd, double heightEndDz,
        Pose3<double>? planeFrame)
        : this(lateral, heightAnchors, heightStart, heightStartDz, heightEnd, heightEndDz)
    {
        // Without a frame, _inPlane stays false and _frame and _frameRotation keep their defaults,
        // which are read only when _inPlane is true.
        if (planeFrame is not { } frame)
            return;
        _inPlane = true;
        _frame = frame;
        // The frame rotation is computed once here so that every later Apply reuses it.
        _frameRotation = PlaneCorrection.M3.FromPose(frame);
    }

    /// <summary>The position-and-rotation fit this value wraps; its Z is ignored - height is <see cref="OffsetAt"/>'s.</summary>
    public PlanarFit Lateral => _lateral;

    /// <summary>The fit's rotation about Z, in degrees.</summary>
    public double RotationDegrees => _lateral.RotationDegrees;

    /// <summary>True for <see cref="Identity"/> only: no fit, only defaults.</summary>
    public bool IsIdentity => this == Identity;

    /// <summary>True when this fit carries a non-zero per-point height.</summary>
    public bool HasHeight => _heightAnchors > 0 && (_heightStartDz != 0.0 || _heightEndDz != 0.0);

    /// <summary>The plane-fit frame - <c>null</c> for a fit that has none.</summary>
    public Pose3<double>? PlaneFrame => _inPlane ? _frame : null;

    /// <summary>
    /// This fit without its height - what the fitter first composes a point
    /// with, before the two-pass fit has given the trajectory its span. A
    /// plane-fit frame survives - only the height is deferred.
    /// </summary>
    public PointFit WithoutHeight() => new(_lateral, 0, default, 0.0, default, 0.0, PlaneFrame);

    /// <summary>
    /// The fit at one trajectory point, from its span's anchors - the taught
    /// position and measured offset of the first and last anchor that has a
    /// target - and the lateral fit. One such anchor gives a constant height,
    /// two a ramp between them. No anchors is the lateral fit and no height -
    /// the sentinel the fitter fills once the trajectory has been read.
    /// </summary>
    public static PointFit From(PlanarFit lateral, IReadOnlyList<PlanarFit.SpanAnchor> anchors) =>
        From(lateral, anchors, null);

    /// <summary>As <see cref="From(PlanarFit, IReadOnlyList{PlanarFit.SpanAnchor})"/>, with, for a plane
    /// fit, the frame the fit is expressed in - the local one at the taught
    /// position.</summary>
    public static PointFit From(
        PlanarFit lateral, IReadOnlyList<PlanarFit.SpanAnchor> anchors, Pose3<double>? planeFrame)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        PlanarFit.SpanAnchor? first = null, last = null;
        foreach (var anchor in anchors)
            if (anchor.TargetIndex >= 0)
            {
                first ??= anchor;
                last = anchor;
            }

        // Anchors with a negative TargetIndex are skipped, so a list with no targeted anchor is
        // treated like an empty one.
        if (first is not { } start)
            return new PointFit(lateral, 0, default, 0.0, default, 0.0, planeFrame);
        var end = last!.Value;
        // Anchors are compared by TargetIndex, so a single targeted anchor, or first and last
        // being the same target, yields a constant height rather than a ramp.
        var n = first.Value.TargetIndex == end.TargetIndex ? 1 : 2;
        return new PointFit(lateral, n, start.Taught, start.Offset.Z, end.Taught, end.Offset.Z, planeFrame);
    }

    /// <summary>
    /// The robot's answer <c>P = A∘Pt</c>, given the pose the robot is driven
    /// to: <c>A = S(0, t) ∘ R(θ)</c> about the fit's origin, plus the height
    /// <c>Pt.Z + dZ</c>. Without height the Z is the taught one.
    /// </summary>
    public Pose3<double> Apply(Pose3<double> pose)
    {
        // A plane-fit value handles lateral, rotation and height itself in ApplyInPlane; the code
        // below runs only for values without a frame.
        if (_inPlane)
            return ApplyInPlane(pose);

        var taught = pose.Position;
        var lat = _lateral.Apply(taught);
        // Rx and Ry keep the taught tilt; Rz turns by the fit's rotation, and
        // Z takes the interpolated height offset.
        return new Pose3<double>(
            new Point3<double>(lat.X, lat.Y, taught.Z + HeightAt(taught)),
            new Pose3<double>(0.0, 0.0, 0.0, pose.Rx, pose.Ry, pose.Rz + RotationDegrees).Rotation);
    }

    /// <summary>
    /// <c>Apply(p) - p</c> at a raw taught position: the correction's effect. A
    /// plane-fit value gives it a Z.
    /// </summary>
    public Vector3<double> OffsetAt(Point3<double> taught)
    {
        if (_inPlane)
        {
            // A zero rotation pose is used because only the position shift is wanted here; the
            // offset is the difference in all three axes.
            var p = ApplyInPlane(new Pose3<double>(taught.X, taught.Y, taught.Z, 0.0, 0.0, 0.0)).Position;
            return new(p.X - taught.X, p.Y - taught.Y, p.Z - taught.Z);
        }

        var lat = _lateral.Apply(taught);
        // Without a frame the Z of the offset is the height alone, because Apply adds it to the
        // taught Z.
        return new Vector3<double>(lat.X - taught.X, lat.Y - taught.Y, HeightAt(taught));
    }

    // dZ at a taught point: 0 without height; the single anchor's dZ with one;
    // with two, a ramp between them along their axis, clamped at the ends.
    private double HeightAt(Point3<double> p)
    {
        if (_heightAnchors == 0)
            return 0.0;
        if (_heightAnchors == 1)
            return _heightStartDz;

        var axis = _heightEnd - _heightStart;
        var lenSq = axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z;
        // A zero-length axis means both anchors share a taught position, so no ramp direction
        // exists; the start dZ stands in rather than dividing by zero.
        if (lenSq <= 1e-9)
            return _heightStartDz;
        var w = p - _heightStart;
        // t is the projection of the point onto the anchor axis as a fraction of its length,
        // clamped so points beyond either anchor hold that anchor's dZ. Example: anchors at x=0
        // (dZ 0.2) and x=100 (dZ 0.6), point at x=25 gives t=0.25 and dZ 0.3; at x=150, t=1 and dZ
        // 0.6.
        var t = Math.Clamp((w.X * axis.X + w.Y * axis.Y + w.Z * axis.Z) / lenSq, 0.0, 1.0);
        return _heightStartDz + t * (_heightEndDz - _heightStartDz);
    }

    /// <summary>
    /// Unpacks a float blob into a fit; <see langword="false"/> when the blob
    /// carries no recognised format marker - a legacy path, or one this build
    /// cannot read - leaving <paramref name="fit"/> at <see cref="Identity"/>.
    /// </summary>
    public static bool TryUnpack(double[]? packed, out PointFit fit)
    {
        fit = Identity;
        // Only the two known lengths are accepted; any other length, or a first float that is not
        // the marker, leaves fit at Identity.
        if (packed is not ({ Length: PackedLength } or { Length: PackedLengthInPlane }) || packed[0] != FormatMarker)
            return false;
        // A corrupt pack must not decay into a plausible-looking point with NaN
        // placed in it, or one whose rotation spins to no end.
        foreach (var w in packed)
            if (double.IsNaN(w) || double.IsInfinity(w))
                return false;
        // The anchor count is a float in the blob; the cast truncates, so 1.5 reads as 1, and
        // anything outside 0 to 2 is refused.
        var n = (int)packed[4];
        if (n is not (0 or 1 or 2))
            return false;
        // A 19-float pack carries the frame pose in slots 13 to 18; a 13-float pack gives no
        // frame, and Apply then takes the non-frame path.
        Pose3<double>? frame = packed.Length == PackedLengthInPlane
            ? new Pose3<double>(packed[13], packed[14], packed[15], packed[16], packed[17], packed[18])
            : null;
        fit = new PointFit(
            PlanarFit.FromComponents(packed[1], packed[2], packed[3]),
            n, new Point3<double>(packed[5], packed[6], packed[7]), packed[8],
            new Point3<double>(packed[9], packed[10], packed[11]), packed[12],
            frame);
        return true;
    }

    /// <summary>True when the blob decodes to a fit that would actually move the point.</summary>
    public static bool IsMeasurement(double[]? packed) =>
        TryUnpack(packed, out var fit) && (fit._lateral.Translation.X != 0.0 || fit._lateral.Translation.Y != 0.0
            || fit.RotationDegrees != 0.0 || fit._heightStartDz != 0.0 || fit._heightEndDz != 0.0);
}
