using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Planar (2-D, rotation + translation) fit that maps taught positions onto
/// where the part actually is now.
///
/// Deliberately NOT a general rigid-body solve: the part lies on a near-planar
/// hand-placed fixture, so rotation is kept in the XY plane and Z passes through
/// unchanged. Out-of-plane motion is carried as recorded HEIGHT OFFSETS instead
/// (see <see cref="SpanCorrection.Offsets"/>).
/// </summary>
public readonly record struct PlanarFit
{
    /// <summary>The do-nothing fit. <c>new PlanarFit()</c> is the WRONG way to get
    /// identity: it zero-initialises (cos=0, sin=0), mapping every XY onto (0,0).</summary>
    public static readonly PlanarFit Identity = new(1, 0, 0, 0);

    // x' = cos·x − sin·y + tx
    // y' = sin·x + cos·y + ty
    //
    // Stored as components rather than an angle so <see cref="Nudge"/> can compose
    // by angle-addition trig instead of accumulating an angle.
    private readonly double _cos;
    private readonly double _sin;
    private readonly double _tx;
    private readonly double _ty;

    private PlanarFit(double cos, double sin, double tx, double ty)
    {
        _cos = cos;
        _sin = sin;
        _tx = tx;
        _ty = ty;
    }

    /// <summary>Rotation in degrees, recovered from the components.</summary>
    public double RotationDegrees => Math.Atan2(_sin, _cos) * 180.0 / Math.PI;

    /// <summary>Translation (x, y).</summary>
    public (double X, double Y) Translation => (_tx, _ty);

    /// <summary>A fit with the given translation and rotation. Carries no history —
    /// for hand-set values and tests.</summary>
    public static PlanarFit FromComponents(double tx, double ty, double rotationDegrees)
    {
        // Degrees in and out; the components always stay on the unit circle here, which
        // RotationDegrees relies on for Atan2.
        double rad = rotationDegrees * Math.PI / 180.0;
        return new PlanarFit(Math.Cos(rad), Math.Sin(rad), tx, ty);
    }

    /// <summary>
    /// Returns this fit with an <em>additional</em> rotation and translation
    /// <em>accumulated</em> onto it. The additional rotation pivots about
    /// <paramref name="about"/>, then the translation (<paramref name="dx"/>,
    /// <paramref name="dy"/>) is added.
    /// </summary>
    public PlanarFit Nudge(double dx, double dy, double dRotationDegrees, Point3<double> about)
    {
        // Components compose by angle addition: cos(a+b)=cos·cos−sin·sin and
        // sin(a+b)=sin·cos+cos·sin, so no angle is stored and rewrapped.
        double rad = dRotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        // The old translation is taken relative to the pivot, rotated, then moved back, so the
        // pivot point itself stays fixed under the extra rotation.
        double rx = _tx - about.X;
        double ry = _ty - about.Y;
        return new PlanarFit(
            cos * _cos - sin * _sin,
            sin * _cos + cos * _sin,
            cos * rx - sin * ry + about.X + dx,
            sin * rx + cos * ry + about.Y + dy);
    }

    /// <summary>Maps a taught point onto the found part.</summary>
    public Point3<double> Apply(Point3<double> p) =>
        new(_cos * p.X - _sin * p.Y + _tx, _sin * p.X + _cos * p.Y + _ty, p.Z);

    /// <summary>
    /// Least-squares 2-D fit over corresponding points: taught (where the path was
    /// generated) → current (where the search found the part now).
    /// </summary>
    public static PlanarFit Solve(IReadOnlyList<Point3<double>> taught, IReadOnlyList<Point3<double>> current)
    {
        ArgumentNullException.ThrowIfNull(taught);
        ArgumentNullException.ThrowIfNull(current);
        if (taught.Count != current.Count)
            throw new ArgumentException($"Correspondence sets must be equal length (taught={taught.Count}, current={current.Count}).");
        // An empty set would divide the sums by zero and return NaN components.
        if (taught.Count == 0)
            throw new ArgumentException("A fit needs at least one anchor correspondence.", nameof(taught));

        int n = taught.Count;
        double ax = 0, ay = 0, bx = 0, by = 0;
        for (int i = 0; i < n; i++)
        {
            ax += taught[i].X; ay += taught[i].Y;
            bx += current[i].X; by += current[i].Y;
        }
        // Centring on the means separates translation from rotation, so the angle comes from the
        // shape of the point sets alone.
        ax /= n; ay /= n; bx /= n; by /= n;

        double num = 0, den = 0;
        for (int i = 0; i < n; i++)
        {
            double px = taught[i].X - ax, py = taught[i].Y - ay;
            double qx = current[i].X - bx, qy = current[i].Y - by;
            // num sums the cross products and den the dot products of the centred pairs, so
            // Atan2(num, den) gives the least-squares rotation angle. With a single correspondence
            // both stay 0 and Atan2(0,0) is 0, so the fit is a pure shift.
            num += px * qy - py * qx;
            den += px * qx + py * qy;
        }

        double theta = Math.Atan2(num, den);
        double c = Math.Cos(theta), s = Math.Sin(theta);
        // Translation makes the mean taught point land on the mean current point: t = b̄ − R·ā.
        // Example: ā=(1,0), b̄=(0,1), θ=90° gives R·ā=(0,1), so t=(0,0).
        return new PlanarFit(c, s, bx - (c * ax - s * ay), by - (s * ax + c * ay));
    }

    /// <summary>
    /// One anchor of an adaptive span: its taught position, its measured offset
    /// and the index of the target it belongs to.
    /// </summary>
    public readonly record struct SpanAnchor(Point3<double> Taught, Vector3<double> Offset, int TargetIndex)
    {
        /// <summary>The anchor's MEASURED location: the taught position carried
        /// over by the measured offset.</summary>
        public Point3<double> Found => Taught + Offset;
    }

    /// <summary>
    /// The transform a guard applied to a span: per-target offsets, the fit's
    /// rotation, the <em>anchor residual</em> — the largest XY distance between
    /// a mapped taught anchor and its measured location — and the fit applied.
    /// </summary>
    public readonly record struct SpanCorrection(
        Vector3<double>[] Offsets,
        double RotationDegrees,
        double ResidualMm,
        PlanarFit? Transform = null);

    /// <summary>
    /// Translation + rotation ONLY, inside ONE adaptive span, with the fit
    /// derived from the anchors.
    /// </summary>
    public static SpanCorrection SolveSpan(
        IReadOnlyList<Vector3<double>> taught,
        IReadOnlyList<bool> isAnchor,
        IReadOnlyList<Vector3<double>> anchorOffsets) =>
        SpanAt(null, taught, isAnchor, anchorOffsets);

    /// <summary>
    /// Translation + rotation ONLY, inside ONE adaptive span,
    /// <paramref name="fit"/> optional as in the targets overload.
    /// </summary>
    /// <param name="fit">The planar transform to apply, or <c>null</c> to derive
    /// one from the anchors.</param>
    /// <param name="taught">Taught path, one point per target.</param>
    /// <param name="isAnchor">Per taught point: whether it is an anchor.</param>
    /// <param name="anchorOffsets">Per taught point; anchors = <c>found − taught</c>.</param>
    public static SpanCorrection SpanAt(
        PlanarFit? fit,
        IReadOnlyList<Vector3<double>> taught,
        IReadOnlyList<bool> isAnchor,
        IReadOnlyList<Vector3<double>> anchorOffsets)
    {
        ArgumentNullException.ThrowIfNull(taught);
        ArgumentNullException.ThrowIfNull(isAnchor);
        ArgumentNullException.ThrowIfNull(anchorOffsets);
        if (taught.Count != isAnchor.Count || taught.Count != anchorOffsets.Count)
            throw new ArgumentException(
                $"Span arrays must be equal length (taught={taught.Count}, isAnchor={isAnchor.Count}, " +
                $"anchorOffsets={anchorOffsets.Count}).");

        var anchors = new List<SpanAnchor>();
        for (int i = 0; i < taught.Count; i++)
            if (isAnchor[i])
                anchors.Add(new SpanAnchor((Point3<double>)taught[i], anchorOffsets[i], i));
        return SpanAt(fit, taught, anchors);
    }

    /// <summary>
    /// The span correction in <b>target space</b> — one output per target,
    /// anchors mapped by <see cref="SpanAnchor.TargetIndex"/>. XY offsets come
    /// from the planar fit; the Z offset is the anchors' height offset,
    /// interpolated along the taught path.
    /// </summary>
    /// <param name="fit">The planar transform to apply, or <c>null</c> to derive
    /// one from the anchors.</param>
    /// <param name="targets">Taught path, one point per target.</param>
    /// <param name="anchors">The span's anchors.</param>
    public static SpanCorrection SpanAt(
        PlanarFit? fit,
        IReadOnlyList<Vector3<double>> targets,
        IReadOnlyList<SpanAnchor> anchors)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(anchors);

        // Full-length target space throughout — NO row indirection.
        var anchorAt = new List<int>();
        var taughtAnchors = new List<Point3<double>>();
        var foundAnchors = new List<Point3<double>>();
        var targetOffsets = new Vector3<double>[targets.Count];
        foreach (var a in anchors)
        {
            taughtAnchors.Add(a.Taught);
            foundAnchors.Add(a.Found);
            // Anchors whose TargetIndex lies outside the target list still feed the fit and the
            // residual, but they give no height offset. With duplicate indices the later offset
            // overwrites the earlier one.
            if (a.TargetIndex >= 0 && a.TargetIndex < targets.Count)
            {
                anchorAt.Add(a.TargetIndex);
                targetOffsets[a.TargetIndex] = a.Offset;
            }
        }

        var offsets = new Vector3<double>[targets.Count];

        // No anchor AND no transform: correct nothing.
        if (taughtAnchors.Count == 0 && fit is null)
            return new SpanCorrection(offsets, 0.0, 0.0);

        // The fit to record AND apply is the caller's, if given.
        var f = fit ?? Solve(taughtAnchors, foundAnchors);

        for (int i = 0; i < targets.Count; i++)
        {
            Point3<double> p = (Point3<double>)targets[i];
            // Only X and Y change under Apply, so delta.Z is always 0, and Z is filled from the
            // anchors' height offsets instead.
            Vector3<double> delta = f.Apply(p) - p;
            offsets[i] = new Vector3<double>(delta.X, delta.Y, HeightOffset(targets, targetOffsets, anchorAt, i));
        }

        // The ANCHOR residual: the largest XY miss of a mapped taught anchor.
        double residual = 0.0;
        for (int i = 0; i < anchors.Count; i++)
        {
            // The residual is the worst single anchor, not the average, and it checks XY only. Z
            // misses do not count.
            var mapped = f.Apply(anchors[i].Taught);
            var dx = mapped.X - anchors[i].Found.X;
            var dy = mapped.Y - anchors[i].Found.Y;
            double xy = Math.Sqrt(dx * dx + dy * dy);
            if (xy > residual) residual = xy;
        }

        return new SpanCorrection(offsets, f.RotationDegrees, residual, f);
    }

    /// <summary>
    /// The span's height step at one target, interpolated along the taught path
    /// from its first to its last anchor's offset. Single-anchor spans take the
    /// anchor's own offset.
    /// </summary>
    private static double HeightOffset(
        IReadOnlyList<Vector3<double>> taught,
        IReadOnlyList<Vector3<double>> anchorOffsets,
        List<int> anchorAt,
        int target)
    {
        // With no anchor in range there is no height step, even when a caller fit moves XY.
        if (anchorAt.Count == 0) return 0.0;
        if (anchorAt.Count == 1) return anchorOffsets[anchorAt[0]].Z;

        // Only the first and last in-range anchors in list order set the height ramp. Any anchors
        // between them are ignored for Z.
        int from = anchorAt[0];
        int to = anchorAt[anchorAt.Count - 1];
        var span = taught[to] - taught[from];
        // Squared length, so no square root is needed; the projection below divides by it
        // directly.
        double len2 = span.X * span.X + span.Y * span.Y + span.Z * span.Z;
        // Coincident/degenerate taught span: no gap to interpolate across.
        if (len2 <= 1e-9) return anchorOffsets[from].Z;
        var rel = taught[target] - taught[from];
        double t = Math.Clamp(
            (rel.X * span.X + rel.Y * span.Y + rel.Z * span.Z) / len2, 0.0, 1.0);
        return anchorOffsets[from].Z + t * (anchorOffsets[to].Z - anchorOffsets[from].Z);
    }
}
