using System;
using System.Globalization;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The fitted local tangent plane of the scanned workpiece: a point on it
/// (<paramref name="OriginX"/>, <paramref name="OriginY"/>, <paramref name="Z0"/>)
/// and its two lateral slopes - the Z increase per millimetre in X and in Y.
/// </summary>
public readonly record struct SurfacePlane(double OriginX, double OriginY, double Z0, double SlopeX, double SlopeY)
{
    /// <summary>The plane's height at a point.</summary>
    public double ZAt(double x, double y) => Z0 + SlopeX * (x - OriginX) + SlopeY * (y - OriginY);

    /// <summary>Unit normal of the fitted plane, with a positive Z component.</summary>
    public Vector3<double> Normal
    {
        get
        {
            // The unnormalised normal is (-SlopeX, -SlopeY, 1); dividing by its length keeps Z
            // positive for every slope. Example: SlopeX 1, SlopeY 0 gives about (-0.707, 0,
            // 0.707).
            var invLen = 1.0 / Math.Sqrt(SlopeX * SlopeX + SlopeY * SlopeY + 1.0);
            return new(-SlopeX * invLen, -SlopeY * invLen, invLen);
        }
    }

    /// <summary>The plane's tilt from horizontal, degrees - the first thing
    /// an operator reads when a correction looks wrong.</summary>
    public double TiltDegrees => Math.Atan(Math.Sqrt(SlopeX * SlopeX + SlopeY * SlopeY)) * 180.0 / Math.PI;
}

/// <summary>Warning thresholds of the plane fit.</summary>
public sealed record PlaneFitOptions
{
    /// <summary>Nominal per-probe Z noise in millimetres; drives the
    /// leverage (extrapolation) warning.</summary>
    public double ProbeSigmaMm { get; init; } = 0.05;

    /// <summary>Largest tilt uncertainty, in degrees, before a warning.</summary>
    public double MaxTiltSigmaDegrees { get; init; } = 10.0 / 60.0;

    /// <summary>Worst plane residual, millimetres, before a correction is shown
    /// as warning.</summary>
    public double ResidualWarnMm { get; init; } = 0.2;

    /// <summary>Surface tilt, in degrees, beyond which a tilted-workpiece
    /// warning applies.</summary>
    public double SurfaceTiltWarnDegrees { get; init; } = 10.0;

    /// <summary>
    /// A shared instance is harmless because the record has only init setters; callers change a
    /// value through a with-expression.
    /// </summary>
    public static readonly PlaneFitOptions Default = new();
}

/// <summary>
/// The tilted-plane correction of a touch sense: the least-squares plane
/// through the probes' reference heights and the one through their measured heights, both about
/// the probes' XY centroid. A point is corrected by the difference of the two planes under it,
/// and its orientation tilted with the surface.
/// </summary>
public sealed class PlaneCorrection
{
    /// <summary>The probes must spread at least this far, in millimetres, about their centroid.</summary>
    private const double MinBaselineMm = 1.0;

    private readonly double _tiltSigmaDegrees;

    private PlaneCorrection(ProbeSample[] samples, SurfacePlane reference, SurfacePlane measured, double tiltSigmaDegrees, PlaneFitOptions options)
    {
        Samples = samples;
        ReferencePlane = reference;
        MeasuredPlane = measured;
        _tiltSigmaDegrees = tiltSigmaDegrees;
        foreach (var s in samples)
            MaxResidualMm = Math.Max(MaxResidualMm, Math.Max(
                Math.Abs(s.RefZ - reference.ZAt(s.X, s.Y)), Math.Abs(s.MeasZ - measured.ZAt(s.X, s.Y))));
        ConditioningWarning = Warning(options);
    }

    /// <summary>The probes the planes were fitted through; enough to fit them again.</summary>
    public IReadOnlyList<ProbeSample> Samples { get; }

    /// <summary>The plane through the reference heights.</summary>
    public SurfacePlane ReferencePlane { get; }

    /// <summary>The plane through the measured heights.</summary>
    public SurfacePlane MeasuredPlane { get; }

    public int ProbeCount => Samples.Count;

    /// <summary>How far the measured plane lies above the reference one at the probes' centroid.</summary>
    public double DzAtCentroid => MeasuredPlane.Z0 - ReferencePlane.Z0;

    /// <summary>The angle, in degrees, between the reference and the measured plane.</summary>
    public double TiltDegrees => AngleDegrees(ReferencePlane.Normal, MeasuredPlane.Normal);

    /// <summary>The worst vertical distance of a probe off its plane, reference or measured.</summary>
    public double MaxResidualMm { get; }

    /// <summary>Null, or the one sentence saying why the fit should be looked at.</summary>
    public string? ConditioningWarning { get; }

    /// <summary>
    /// The measured plane's own frame: its origin on the plane above the probes' centroid, its Z
    /// axis the plane's normal and its X axis world X laid into the plane; identity when level.
    /// </summary>
    public Pose3<double> MeasuredPlaneFrame
    {
        get
        {
            var n = MeasuredPlane.Normal;
            var x = (Vector3<double>.EX - n * Vector3<double>.Dot(n, Vector3<double>.EX)).Normalize();
            return new Pose3<double>(new Point3<double>(MeasuredPlane.OriginX, MeasuredPlane.OriginY, MeasuredPlane.Z0),
                Rotation3<double>.FromMatrix3x3(Matrix3x3<double>.FromColumns(x, Vector3<double>.Cross(n, x), n)));
        }
    }

    /// <summary>
    /// Fits both planes; false, with the one-sentence <paramref name="refusal"/>, when the probes
    /// cannot fix a plane (<see cref="PlaneRefusal"/>).
    /// </summary>
    public static bool TryFit(IReadOnlyList<ProbeSample> samples, PlaneFitOptions options,
        out PlaneCorrection? plane, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(options);
        plane = null;
        int n = samples.Count;
        PlaneRefusal? refused = null;
        double cx = 0, cy = 0, sxx = 0, syy = 0, sxy = 0, lmin = 0;
        if (n < 3)
            refused = PlaneRefusal.TooFewProbes;
        else if (samples.Any(s => !double.IsFinite(s.X) || !double.IsFinite(s.Y) || !double.IsFinite(s.RefZ) || !double.IsFinite(s.MeasZ)))
            refused = PlaneRefusal.NonFinite;
        else
        {
            cx = samples.Average(s => s.X);
            cy = samples.Average(s => s.Y);
            foreach (var s in samples)
            {
                double dx = s.X - cx, dy = s.Y - cy;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            // The spread of the probes about their centroid along its widest and narrowest direction.
            double half = (sxx + syy) / 2, root = Math.Sqrt((sxx - syy) * (sxx - syy) / 4 + sxy * sxy);
            double lmax = half + root;
            lmin = half - root;
            if (Math.Sqrt(lmax / n) < MinBaselineMm)
                refused = PlaneRefusal.BaselineTooSmall;
            else if (lmin <= 1e-6 * lmax)
                refused = PlaneRefusal.Collinear;
        }
        if (refused is { } kind)
        {
            refusal = Text(kind);
            return false;
        }

        double det = sxx * syy - sxy * sxy;
        SurfacePlane Fit(Func<ProbeSample, double> z)
        {
            double mean = samples.Average(z), sxz = 0, syz = 0;
            foreach (var s in samples)
            {
                sxz += (s.X - cx) * (z(s) - mean);
                syz += (s.Y - cy) * (z(s) - mean);
            }
            return new SurfacePlane(cx, cy, mean, (syy * sxz - sxy * syz) / det, (sxx * syz - sxy * sxz) / det);
        }

        // A probe's noise moves the slope most across the narrowest spread.
        double tiltSigma = Math.Atan(options.ProbeSigmaMm / Math.Sqrt(lmin)) * 180.0 / Math.PI;
        plane = new PlaneCorrection(samples.ToArray(), Fit(s => s.RefZ), Fit(s => s.MeasZ), tiltSigma, options);
        refusal = null;
        return true;
    }

    private static string Text(PlaneRefusal kind) => kind switch
    {
        PlaneRefusal.TooFewProbes => "a plane needs at least three probes.",
        PlaneRefusal.NonFinite => "a probe height is not a number — probe again.",
        PlaneRefusal.BaselineTooSmall => string.Create(CultureInfo.InvariantCulture,
            $"the probes are too close together to fix a plane — spread them at least {MinBaselineMm:0.#} mm apart."),
        _ => "the probes lie on one line, which fixes no plane — move one of them off that line.",
    };

    private string? Warning(PlaneFitOptions options)
    {
        if (MaxResidualMm > options.ResidualWarnMm)
            return string.Create(CultureInfo.InvariantCulture,
                $"a probe lies {MaxResidualMm:0.00} mm off the fitted plane, so the surface may not be flat.");
        if (_tiltSigmaDegrees > options.MaxTiltSigmaDegrees)
            return string.Create(CultureInfo.InvariantCulture,
                $"the probes are close together, so the tilt is known only to ±{_tiltSigmaDegrees:0.00}° — spread them farther apart.");
        if (MeasuredPlane.TiltDegrees > options.SurfaceTiltWarnDegrees)
            return string.Create(CultureInfo.InvariantCulture,
                $"the surface is tilted {MeasuredPlane.TiltDegrees:0.0}° — check that the part is seated.");
        return null;
    }

    /// <summary>
    /// The point raised by the measured plane's height over the reference plane's at its XY, its
    /// orientation tilted by the turn that takes the reference normal onto the measured one.
    /// </summary>
    public Pose3<double> ApplyToPoint(Pose3<double> pose)
    {
        double z = pose.Z + MeasuredPlane.ZAt(pose.X, pose.Y) - ReferencePlane.ZAt(pose.X, pose.Y);
        var from = ReferencePlane.Normal;
        var to = MeasuredPlane.Normal;
        var axis = Vector3<double>.Cross(from, to);
        if (axis.Length < 1e-12)
            return new Pose3<double>(pose.X, pose.Y, z, pose.Rx, pose.Ry, pose.Rz);
        return new Pose3<double>(new Point3<double>(pose.X, pose.Y, z),
            CirclePlan.Turn(pose.Rotation, axis.Normalize(), AngleDegrees(from, to) * Math.PI / 180.0));
    }

    private static double AngleDegrees(Vector3<double> a, Vector3<double> b) =>
        Math.Atan2(Vector3<double>.Cross(a, b).Length, Vector3<double>.Dot(a, b)) * 180.0 / Math.PI;

    /// <summary>
    /// A pose's rotation as a matrix whose columns are the pose's axes: <see cref="Mul"/> takes a
    /// vector from the pose's frame into world, <see cref="MulT"/> from world into the frame.
    /// </summary>
    public readonly record struct M3
    {
        private readonly Vector3<double> _x, _y, _z;

        private M3(Vector3<double> x, Vector3<double> y, Vector3<double> z)
        {
            _x = x; _y = y; _z = z;
        }

        public static M3 FromPose(Pose3<double> pose)
        {
            var r = pose.Rotation;
            return new M3(r.Rotate(Vector3<double>.EX), r.Rotate(Vector3<double>.EY), r.Rotate(Vector3<double>.EZ));
        }

        /// <summary>R·v.</summary>
        public (double X, double Y, double Z) Mul(double x, double y, double z) =>
            (_x.X * x + _y.X * y + _z.X * z, _x.Y * x + _y.Y * y + _z.Y * z, _x.Z * x + _y.Z * y + _z.Z * z);

        /// <summary>Rᵀ·v.</summary>
        public (double X, double Y, double Z) MulT(double x, double y, double z)
        {
            var v = new Vector3<double>(x, y, z);
            return (Vector3<double>.Dot(_x, v), Vector3<double>.Dot(_y, v), Vector3<double>.Dot(_z, v));
        }
    }
}
