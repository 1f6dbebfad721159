/*
 * Tests PlanarFit, which fits a flat turn and slide from taught points to found points, and
 * PointFit, which adds a height offset ramped between anchors and an optional plane frame to such
 * a fit, and can pack it into a double array and unpack it again. The helpers build points, turn
 * and slide them the way a fit should, and lay anchors along the X axis. Poses are compared by
 * position and by where each rotation sends the X and Z axes. Every case is built from exact
 * numbers, so a correct fit matches to 1e-9.
 */
using EvraNix.Automation.ProgramModel;
using EvraNix.Drawing;

namespace EvraNix.Automation.Tests;

public class FitTests
{
    private static Point3<double> P(double x, double y, double z = 0) => new(x, y, z);

    /// <summary>p turned by deg about the origin, then slid by (tx, ty); Z kept.</summary>
    private static Point3<double> Turn(double tx, double ty, double deg, Point3<double> p)
    {
        // Turn applies the plain 2-D rotation matrix and then the slide; at 90°, (1, 0) goes to
        // (0, 1) before (tx, ty) is added.
        double a = deg * Math.PI / 180;
        return P(Math.Cos(a) * p.X - Math.Sin(a) * p.Y + tx, Math.Sin(a) * p.X + Math.Cos(a) * p.Y + ty, p.Z);
    }

    /// <summary>
    /// The anchor's taught point sits at (x, 0), and its found offset is dz in Z plus an optional
    /// dx in X, tied to one target index.
    /// </summary>
    private static PlanarFit.SpanAnchor Anchor(double x, double dz, int target, double dx = 0) => new(P(x, 0), new(dx, 0, dz), target);

    /// <summary>
    /// Checking where EX and EZ land fixes the whole rotation, because the third axis follows from
    /// those two.
    /// </summary>
    private static void Same(Pose3<double> want, Pose3<double> got)
    {
        Assert.Equal(0, Point3<double>.Distance(want.Position, got.Position), 1e-9);
        foreach (var axis in new[] { Vector3<double>.EX, Vector3<double>.EZ })
            Assert.Equal(0, (want.Rotation.Rotate(axis) - got.Rotation.Rotate(axis)).Length, 1e-9);
    }

    [Fact]
    public void Solve_RecoversSlideAndTurn_OneAnchorIsASlide_BadSetsAreRefused()
    {
        // The corners of a 100 × 50 rectangle, two of them raised in Z, show that heights do not
        // disturb the flat fit.
        Point3<double>[] taught = [P(0, 0), P(100, 0, 5), P(100, 50), P(0, 50, 2)];

        // The found points are the taught ones turned 7° and slid by (4, -3), so Solve has to
        // return exactly those figures.
        var fit = PlanarFit.Solve(taught, taught.Select(p => Turn(4, -3, 7, p)).ToArray());

        Assert.Equal(7, fit.RotationDegrees, 1e-9);
        Assert.Equal(4, fit.Translation.X, 1e-9);
        Assert.Equal(-3, fit.Translation.Y, 1e-9);
        // Apply leaves Z alone: the point's Z of 9 comes back unchanged.
        Assert.Equal(9, fit.Apply(P(1, 2, 9)).Z);
        // One pair gives no turn, only the slide found minus taught: (12 - 10, 9 - 10) = (2, -1).
        var slide = PlanarFit.Solve([P(10, 10)], [P(12, 9)]);
        Assert.Equal((0.0, (2.0, -1.0)), (slide.RotationDegrees, slide.Translation));
        // An empty pair of sets and sets of unequal length are both rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => PlanarFit.Solve([], []));
        Assert.Throws<ArgumentException>(() => PlanarFit.Solve([P(0, 0)], [P(0, 0), P(1, 1)]));
    }

    [Fact]
    public void Nudge_TurnsAboutThePivot_ThenSlides()
    {
        // The fit turns 30° and slides (5, 0); the nudge slides a further (1, 2) and turns 45°
        // about the pivot (5, 0), so the turns add to 75°.
        var nudged = PlanarFit.FromComponents(5, 0, 30).Nudge(1, 2, 45, P(5, 0));

        Assert.Equal(75, nudged.RotationDegrees, 1e-9);
        // The origin went to the pivot, which the extra turn leaves in place.
        Assert.Equal(0, Point3<double>.Distance(P(6, 2), nudged.Apply(P(0, 0))), 1e-9);
        // What went 10 mm along X from the pivot now lies 45° round it.
        var p = Turn(0, 0, -30, P(10, 0));
        // The expected place is 10 mm from the moved pivot (6, 2), at 45°.
        var want = Turn(6, 2, 45, P(10, 0));
        Assert.Equal(0, Point3<double>.Distance(want, nudged.Apply(p)), 1e-9);
    }

    [Fact]
    public void SpanAt_SlidesEveryTarget_RampsHeightBetweenFirstAndLastAnchor_ClampedBeyond()
    {
        // Targets at X 0, 50, 75, 100 and 150 reach past the anchors on both sides, so clamping
        // can be seen.
        Vector3<double>[] targets = [new(0, 0, 0), new(50, 0, 0), new(75, 0, 0), new(100, 0, 0), new(150, 0, 0)];

        // With no given transform the fit comes from the anchors themselves, and they all agree on
        // a 2 mm slide in X; the heights are 0.4, 9 and 0.8 on targets 1, 2 and 3.
        var span = PlanarFit.SpanAt(null, targets, [Anchor(50, 0.4, 1, dx: 2), Anchor(75, 9, 2, dx: 2), Anchor(100, 0.8, 3, dx: 2)]);

        Assert.All(span.Offsets, o => Assert.Equal((2.0, 0.0), (Math.Round(o.X, 9), Math.Round(o.Y, 9))));
        // Heights run straight from 0.4 at target 1 to 0.8 at target 3, giving 0.6 halfway at X
        // 75. The middle anchor's 9 has no effect, and targets 0 and 4 clamp to 0.4 and 0.8.
        Assert.Equal([0.4, 0.4, 0.6, 0.8, 0.8], span.Offsets.Select(o => Math.Round(o.Z, 9)));
    }

    [Fact]
    public void SpanAt_ResidualIsTheWorstAnchor_FeaturesFitWithoutHeight_NothingGivesNothing()
    {
        Vector3<double>[] targets = [new(0, 0, 0), new(50, 0, 0), new(100, 0, 0)];
        // The end anchors want no change, and the middle one wants 3 in Y. The best slide is the
        // mean, 1 in Y, which leaves the ends 1 mm out and the middle 2 mm out.
        PlanarFit.SpanAnchor[] disagree = [new(P(0, 0), new(0, 0, 0), 0), new(P(100, 0), new(0, 0, 0), 2), new(P(50, 0), new(0, 3, 0), 1)];

        Assert.Equal(2, PlanarFit.SpanAt(null, targets, disagree).ResidualMm, 1e-9);

        // An anchor with target -1 moves every offset by its 1 in X, but its height of 5 is
        // dropped.
        var feature = PlanarFit.SpanAt(null, targets, [new(P(10, 10), new(1, 0, 5), -1)]);
        Assert.All(feature.Offsets, o => Assert.Equal(new Vector3<double>(1, 0, 0), o));

        var none = PlanarFit.SpanAt(null, targets, []);
        Assert.Null(none.Transform);
        Assert.All(none.Offsets, o => Assert.Equal(default, o));
        // With no anchors, a given transform still slides every offset, here by (0, 4, 0).
        var given = PlanarFit.SpanAt(PlanarFit.FromComponents(0, 4, 0), targets, []);
        Assert.All(given.Offsets, o => Assert.Equal(new Vector3<double>(0, 4, 0), o));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PackAndUnpack_ApplyIdentically(bool inPlane)
    {
        // The frame sits at (100, 50, 11) with nonzero angles, so the framed case covers a tilted
        // plane.
        Pose3<double>? frame = inPlane ? new Pose3<double>(100, 50, 11, 6, -4, 0) : null;
        var fit = PointFit.From(PlanarFit.FromComponents(2, -1, 3), [Anchor(0, 0.2, 0), Anchor(100, 0.6, 1)], frame);

        var packed = fit.Pack();

        // The framed blob is 6 slots longer than the frameless one: 13 against 19.
        Assert.Equal(inPlane ? 19 : 13, packed.Length);
        Assert.True(PointFit.TryUnpack(packed, out var back));
        Assert.Equal(frame, back.PlaneFrame);
        // One tool pose points straight down and the other is turned on all three axes. The
        // unpacked fit must match the original on both pose and offset.
        foreach (var pose in new[] { new Pose3<double>(30, 40, 10, 180, 0, 0), new Pose3<double>(120, 60, 14, 170, 5, 30) })
        {
            Same(fit.Apply(pose), back.Apply(pose));
            Assert.Equal(0, (fit.OffsetAt(pose.Position) - back.OffsetAt(pose.Position)).Length, 1e-9);
        }
    }

    [Fact]
    public void UnderALevelFrame_ApplyEqualsTheFramelessFit()
    {
        // The frame origin o is level, with no rotation, so local coordinates are the world ones
        // shifted by o.
        var o = P(100, 50, 11);
        Point3<double>[] taught = [P(50, 50, 10), P(150, 50, 10)];
        // Each offset is how far the taught point moves under a 2° turn and a (3, 1) slide, plus a
        // height of 0.4 or 0.8.
        Vector3<double>[] offsets = [Turn(3, 1, 2, taught[0]) - taught[0] + new Vector3<double>(0, 0, 0.4), Turn(3, 1, 2, taught[1]) - taught[1] + new Vector3<double>(0, 0, 0.8)];
        var local = taught.Select(t => P(t.X - o.X, t.Y - o.Y, t.Z - o.Z)).ToArray();
        PlanarFit.SpanAnchor[] worldAnchors = [new(taught[0], offsets[0], 0), new(taught[1], offsets[1], 1)];
        PlanarFit.SpanAnchor[] localAnchors = [new(local[0], offsets[0], 0), new(local[1], offsets[1], 1)];

        // The framed fit is solved on local points and the frameless fit on world points; both
        // must give the same answer for one world pose.
        var framed = PointFit.From(PlanarFit.Solve(local, localAnchors.Select(a => a.Found).ToArray()), localAnchors, new Pose3<double>(o, Rotation3<double>.FromEuler(0, 0, 0)));
        var frameless = PointFit.From(PlanarFit.Solve(taught, worldAnchors.Select(a => a.Found).ToArray()), worldAnchors);

        var pose = new Pose3<double>(80, 60, 10, 180, 0, 30);
        Same(frameless.Apply(pose), framed.Apply(pose));
        Assert.Equal(0, (frameless.OffsetAt(pose.Position) - framed.OffsetAt(pose.Position)).Length, 1e-9);
    }

    [Fact]
    public void TryUnpack_RefusesBadBlobs()
    {
        var good = PointFit.From(PlanarFit.FromComponents(1, 2, 3), [Anchor(0, 0.5, 0)]).Pack();
        // With copies the good blob and spoils one slot, so each bad case differs from it in a
        // single place.
        double[] With(int slot, double value) { var b = (double[])good.Clone(); b[slot] = value; return b; }

        // The bad cases are null, a blob cut to 12 slots, one or six extra slots (the six-slot one
        // ending in NaN), and the good blob with slot 0, 2, 4 or 6 changed.
        double[]?[] bad = [null, good[..12], [.. good, 0], [.. good, 0, 0, 0, 0, 0, double.NaN], With(0, 0), With(2, double.NaN),
            With(6, double.PositiveInfinity), With(4, 3), With(4, -1)];

        Assert.True(PointFit.TryUnpack(good, out _));
        foreach (var blob in bad)
        {
            Assert.False(PointFit.TryUnpack(blob, out var fit));
            // A refused unpack still hands back a fit, and that fit is the identity.
            Assert.True(fit.IsIdentity);
        }
    }

    [Fact]
    public void Height_TwoAnchorsRampAndClamp_OneIsConstant_WithoutHeightDropsIt()
    {
        // Target 0 at X 0 has height 0.2, and target 3 at X 100 has 0.6; the fit also slides 1 in
        // X.
        var ramp = PointFit.From(PlanarFit.FromComponents(1, 0, 0), [Anchor(0, 0.2, 0), Anchor(100, 0.6, 3)]);

        // At X 25, a quarter of the way, the height is 0.2 + 0.25 · 0.4 = 0.3. X -50 clamps to 0.2
        // and X 150 to 0.6.
        Assert.Equal([0.2, 0.3, 0.6, 0.6], new[] { -50.0, 25, 100, 150 }.Select(x => Math.Round(ramp.OffsetAt(P(x, 0)).Z, 9)));
        // The pose's Z of 10 plus the 0.3 ramp at X 25 gives 10.3.
        Assert.Equal(10.3, ramp.Apply(new Pose3<double>(25, 0, 10, 180, 0, 0)).Z, 1e-9);
        // One target twice, or a feature with none, gives no ramp.
        var same = PointFit.From(PlanarFit.Identity, [Anchor(0, 0.2, 1), Anchor(100, 0.6, 1)]);
        // Both anchors share target 1, so the first height, 0.2, holds even at X 100.
        Assert.Equal(0.2, same.OffsetAt(P(100, 0)).Z, 1e-9);
        var feature = PointFit.From(PlanarFit.Identity, [Anchor(0, 5, -1), Anchor(100, 0.6, 2)]);
        // The anchor at X 0 has target -1, so its height of 5 is ignored and 0.6 holds there too.
        Assert.Equal(0.6, feature.OffsetAt(P(0, 0)).Z, 1e-9);

        // WithoutHeight keeps the 1 mm slide in X, sets Z to 0 and keeps any plane frame.
        var flat = ramp.WithoutHeight();
        Assert.Equal(new Vector3<double>(1, 0, 0), flat.OffsetAt(P(25, 0)));
        var frame = new Pose3<double>(1, 2, 3, 4, 5, 6);
        Assert.Equal(frame, PointFit.From(PlanarFit.Identity, [Anchor(0, 1, 0)], frame).WithoutHeight().PlaneFrame);

        // A packed fit counts as a measurement if a height or a slide is present; an all-zero
        // anchor on the identity does not count.
        Assert.True(PointFit.IsMeasurement(PointFit.From(PlanarFit.Identity, [Anchor(0, 0.2, 0)]).Pack()));
        Assert.True(PointFit.IsMeasurement(flat.Pack()));
        Assert.False(PointFit.IsMeasurement(PointFit.From(PlanarFit.Identity, [Anchor(0, 0, 0)]).Pack()));
        Assert.False(PointFit.IsMeasurement(PointFit.Identity.Pack()));
    }
}
