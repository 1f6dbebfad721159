/*
 * Tests CircleGeometry, which plans a ring around a centre pose: where the ring starts, the
 * approach to it, the segments and their via points, the pose at any angle, tilts, orbit torch
 * lean and full loops. It also tests CellRoles mapping device types and kinds to role names and
 * resolving devices from a cell, TaughtAxesLabel, AxisDelta, the seed tables, and AxisLeaf reading
 * rotary and linear axes. Every ring is 5 mm from its centre, and most plans get a previous target
 * and a largest segment sweep of 120°.
 */
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Automation.Tests;

public class GeometryTests
{
    /// <summary>A centre at the origin, its Z axis (the ring's normal) up.</summary>
    private static readonly Pose3<double> Origin = Pose3<double>.Identity;
    /// <summary>
    /// East is 10 mm along the centre's X, a previous target that puts the start of the ring on +X.
    /// </summary>
    private static readonly Pose3<double> East = new(10, 0, 0, 0, 0, 0);

    /// <summary>
    /// The first argument, 5, puts every ring point 5 mm from the centre, as the asserted positions
    /// show.
    /// </summary>
    private static CircleSpec Spec(double sweep = 360, bool clockwise = true, bool orbit = false, double start = 0,
        double tiltLr = 0, double tiltUd = 0, double travel = 0, double work = 0) =>
        new(5, tiltLr, tiltUd, start, sweep, clockwise, orbit, travel, work);

    /// <summary>
    /// Near fails with both vectors in the message, so a wrong position is easy to read.
    /// </summary>
    private static void Near(Vector3<double> expected, Vector3<double> actual) =>
        Assert.True((expected - actual).Length < 1e-9, $"expected {expected}, got {actual}");

    private static void Near(double x, double y, double z, Point3<double> actual) => Near(new(x, y, z), (Vector3<double>)actual);

    [Fact]
    public void Plan_StartsTowardsThePreviousTargetInThePlane_AndSplitsTheSweepEvenly()
    {
        // The previous target (10, 0, 5) lies along +X in the plane, so the start is (5, 0, 0).
        // The approach runs from (10, 0, 5) to there: √(5² + 5²) = √50. A 250° sweep in pieces of
        // at most 120° needs 3 segments of 83.3° each.
        var plan = CircleGeometry.Plan(Origin, Spec(250), new Pose3<double>(10, 0, 5, 0, 0, 0), 120);
        Near(5, 0, 0, plan.Start.Position);
        Assert.Equal(Math.Sqrt(50), plan.ApproachMm, 9);
        Assert.Equal(3, plan.Segments.Count);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal((i + 1) * 250 / 3.0, plan.Segments[i].EndDeg, 9);
            // Each via point lies at the middle of its segment, and each target at the segment's
            // end angle.
            Near((Vector3<double>)plan.PoseAt((i + 0.5) * 250 / 3).Position, (Vector3<double>)plan.Segments[i].Via.Position);
            Near((Vector3<double>)plan.PoseAt(plan.Segments[i].EndDeg).Position, (Vector3<double>)plan.Segments[i].Target.Position);
        }
        // The last end angle must equal 250 exactly, with no drift from adding the pieces.
        Assert.Equal(250, plan.Segments[^1].EndDeg);
        Assert.Empty(CircleGeometry.Plan(Origin, Spec(0), East, 120).Segments);
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, -5)]
    public void PoseAt_TurnsTheWayStartDegDoes_AndAHeldRingKeepsTheCentresOrientation(bool clockwise, double y)
    {
        // Clockwise puts 90° at +Y and counter-clockwise at -Y. A start of 90° lands where a 90°
        // sweep ends, and without orbit the torch's X axis stays on the centre's X.
        var plan = CircleGeometry.Plan(Origin, Spec(90, clockwise), East, 120);
        Near(0, y, 0, plan.PoseAt(90).Position);
        Near(0, y, 0, CircleGeometry.Plan(Origin, Spec(90, clockwise, start: 90), East, 120).Start.Position);
        Near(0, y, 0, plan.Segments[^1].Target.Position);
        Near(Vector3<double>.EX, plan.PoseAt(90).Rotation.Rotate(Vector3<double>.EX));
    }

    [Theory]
    [InlineData(true, 0, 0)]
    [InlineData(false, 20, 30)]
    [InlineData(true, 90, 0)]   // the torch along the tangent: its X falls back to inward
    public void Orbit_LeansTheTorchByTravelAndWorkAngles_AndPoseAtTurnsItWithTheRing(bool clockwise, double travel, double work)
    {
        var plan = CircleGeometry.Plan(Origin, Spec(90, clockwise, orbit: true, travel: travel, work: work), East, 120);
        // t and w are the travel and work angles in radians. With both at 0 the torch's Z axis
        // stays on +Z at every angle.
        double s = clockwise ? 1 : -1, t = travel * Math.PI / 180, w = work * Math.PI / 180;
        // At the start: outward +X, tangent s·Y, inward -X.
        Near(new(-Math.Cos(t) * Math.Sin(w), s * Math.Sin(t), Math.Cos(t) * Math.Cos(w)), plan.Start.Rotation.Rotate(Vector3<double>.EZ));
        // 90° on: outward s·Y, tangent -X, inward -s·Y.
        Near(new(-Math.Sin(t), -s * Math.Cos(t) * Math.Sin(w), Math.Cos(t) * Math.Cos(w)), plan.PoseAt(90).Rotation.Rotate(Vector3<double>.EZ));
    }

    [Fact]
    public void Plan_TiltsUpDownAboutX_ThenLeftRightAboutTheUntiltedY()
    {
        // Up-down 90° sends the normal to -Y and left-right 90° sends it to -X. With both, up-down
        // goes first, and the later turn about the untilted Y leaves -Y where it is.
        Near(new(0, -1, 0), CircleGeometry.Plan(Origin, Spec(tiltUd: 90), East, 120).Normal);
        Near(new(-1, 0, 0), CircleGeometry.Plan(Origin, Spec(tiltLr: 90), East, 120).Normal);
        Near(new(0, -1, 0), CircleGeometry.Plan(Origin, Spec(tiltLr: 90, tiltUd: 90), East, 120).Normal);
    }

    [Fact]
    public void Plan_RefusesAStartOnTheAxis()
    {
        // There is no start without a previous target. A target 0.5 mm off the axis is refused and
        // one 1 mm off is accepted.
        Assert.Equal(CircleRefusal.NoStartPoint, CircleGeometry.Plan(Origin, Spec(), null, 120).Refusal);
        var onAxis = CircleGeometry.Plan(Origin, Spec(), new Pose3<double>(0.5, 0, 30, 0, 0, 0), 120);
        Assert.Equal(CircleRefusal.NoStartPoint, onAxis.Refusal);
        Assert.Empty(onAxis.Segments);
        // A refused plan has no ring, so asking it for a pose throws.
        Assert.Throws<InvalidOperationException>(() => onAxis.PoseAt(0));
        Assert.Equal(CircleRefusal.None, CircleGeometry.Plan(Origin, Spec(), new Pose3<double>(1, 0, 30, 0, 0, 0), 120).Refusal);
        // A largest segment sweep of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => CircleGeometry.Plan(Origin, Spec(), East, 0));
    }

    /// <summary>
    /// A held ring always uses 120°. An orbit uses the requested sweep, so 2 stays 2 and 200 is cut
    /// to 120.
    /// </summary>
    [Theory]
    [InlineData(false, 2, 120)]
    [InlineData(true, 2, 2)]
    [InlineData(true, 200, 120)]
    public void SegmentSweepFor_HeldUses120_AnOrbitItsRequestCappedBy120(bool orbit, double requested, double expected) =>
        Assert.Equal(expected, CircleGeometry.SegmentSweepFor(Spec(orbit: orbit), requested));

    [Fact]
    public void FullLoop_StartsOnTheCentresX_ElseItsY_AndNeverRepeatsTheStart()
    {
        // Steps of 7° give points at 0°, 7° … 357° (52 of them); the next, 364°, would pass the
        // start again, so the loop stops.
        var loop = CircleGeometry.FullLoop(Origin, Spec(), 7);
        Assert.Equal(52, loop.Count);
        Near(5, 0, 0, loop[0].Position);
        Near(5 * Math.Cos(357 * Math.PI / 180), 5 * Math.Sin(357 * Math.PI / 180), 0, loop[^1].Position);
        // Steps of 90° give exactly 4 points: 0°, 90°, 180° and 270°.
        Assert.Equal(4, CircleGeometry.FullLoop(Origin, Spec(), 90).Count);
        // After a 90° left-right tilt the centre's X runs along the normal, so the loop starts on
        // its Y, at (0, 5, 0).
        Near(0, 5, 0, CircleGeometry.FullLoop(Origin, Spec(tiltLr: 90), 90)[0].Position);
        Assert.Throws<ArgumentOutOfRangeException>(() => CircleGeometry.FullLoop(Origin, Spec(), 0));
    }

    [Theory]
    [InlineData("IRobot", "robot")]
    [InlineData("ILinearTrack", "linearTrack")]
    [InlineData("Item", "item")]
    [InlineData("I", "i")]
    public void RoleOf_DropsOneInterfaceI_AndDecapitalizes(string type, string role) =>
        Assert.Equal(role, CellRoles.RoleOf(type));

    [Fact]
    public void CellRoles_MapKindsAndRoles_AndResolveTheCellsDevice()
    {
        // A blank type name is refused. RoleFor throws on an undefined kind value, and TryKindOf
        // matches case-sensitively, so "Positioner" fails.
        Assert.Throws<ArgumentException>(() => CellRoles.RoleOf(" "));
        Assert.Equal("positioner", CellRoles.RoleFor(MotionDeviceKind.Positioner));
        Assert.Throws<ArgumentOutOfRangeException>(() => CellRoles.RoleFor((MotionDeviceKind)9));
        Assert.True(CellRoles.TryKindOf("linearTrack", out var kind));
        Assert.Equal(MotionDeviceKind.LinearTrack, kind);
        Assert.False(CellRoles.TryKindOf("Positioner", out _));

        // TestCell's context holds a positioner and a linear track. Resolve returns null there for
        // "robot" and for a null role.
        var context = new TestCell().Context;
        var positioner = context.GetDevice<IPositioner>()!;
        Assert.True(CellRoles.TryFor(positioner, out var role));
        Assert.Equal("positioner", role);
        // A device of an undefined kind gets no role, and the role comes back empty.
        Assert.False(CellRoles.TryFor(new OddDevice(), out role));
        Assert.Equal("", role);
        Assert.False(CellRoles.TryFor(null!, out _));
        Assert.Same(positioner, CellRoles.Resolve(context, "positioner"));
        Assert.Same(context.GetDevice<ILinearTrack>(), CellRoles.Resolve(context, "linearTrack"));
        Assert.Null(CellRoles.Resolve(context, "robot"));
        Assert.Null(CellRoles.Resolve(context, null!));
    }

    [Fact]
    public void TaughtAxesLabel_ListsEachAxisInOrderWithItsUnit()
    {
        // Entries are joined with " · "; turning axes show °, linear ones mm. Values are rounded
        // to two places, so 4.126 shows as 4.13, and the name "*" is used as it stands.
        Assert.Equal("Base 12.4° · * 9 mm · X 4.13 mm", TaughtAxesLabel.Of([new("robot", "Base", AxisKind.Revolving, 12.4),
            new("track", "*", AxisKind.Linear, 9), new("track", "X", AxisKind.Linear, 4.126)]));
        Assert.Equal("", TaughtAxesLabel.Of([]));
        Assert.Throws<ArgumentNullException>(() => TaughtAxesLabel.Of(null!));
    }

    /// <summary>
    /// From 350 to 10 the short way is +20 when the axis manages its direction, and -370 counts as
    /// -10, so -370 to 0 is 10. Wraps alone, or a linear axis, gives the plain 340.
    /// </summary>
    [Theory]
    [InlineData(350, 10, AxisKind.Revolving, AxisCapabilities.ManagesDirection, 20)]
    [InlineData(-370, 0, AxisKind.Revolving, AxisCapabilities.ManagesDirection, 10)]
    [InlineData(350, 10, AxisKind.Revolving, AxisCapabilities.Wraps, 340)]
    [InlineData(350, 10, AxisKind.Linear, AxisCapabilities.ManagesDirection, 340)]
    public void AxisDelta_TakesTheShorterArcOnlyWhereTheAxisManagesItsDirection(double a, double b, AxisKind kind, AxisCapabilities caps, double expected) =>
        Assert.Equal(expected, TaughtAxisSample.AxisDelta(a, b, kind, caps), 9);

    [Fact]
    public void TaughtPointSeed_TablesKeyByNameOrdinally_TheLaterSeedWinning()
    {
        // "P" and "p" are separate keys. The third seed replaces the first "P" even with another
        // Var and Id, and it brings the Tilt axis.
        TaughtAxisSample tilt = new("positioner", "Tilt", AxisKind.Revolving, 5);
        TaughtPointSeed[] seeds = [TestCell.Seed("P", 1, 0, 0), TestCell.Seed("p", 2, 0, 0), TestCell.Seed("P", 3, 0, 0, tilt) with { Var = "v", Id = "i" }];
        var poses = TaughtPointSeed.Table(seeds);
        var axes = TaughtPointSeed.AxisTable(seeds);
        Assert.Equal((3.0, 2.0, 2), (poses["P"].X, poses["p"].X, poses.Count));
        Assert.Equal([tilt], axes["P"]);
        Assert.Empty(axes["p"]);
    }

    [Fact]
    public async Task AxisLeaf_ReadsAnAxisOnlyAsItsOwnKind()
    {
        // Tilt wraps with tolerance 0.2; Slide has tolerance 0.4 and no capabilities.
        var tilt = new StandInRotaryAxis("Tilt", 90, AxisCapabilities.Wraps, tolerance: 0.2);
        var slide = new StandInLinearAxis("Slide", 200, tolerance: 0.4);
        Assert.Equal(new AxisReading(true, 0, 0.2, AxisCapabilities.Wraps), AxisLeaf.Read(tilt, AxisKind.Rotary));
        // Read as the wrong kind, an axis gives no value, yet its tolerance and capabilities still
        // come back.
        Assert.Equal(new AxisReading(false, null, 0.2, AxisCapabilities.Wraps), AxisLeaf.Read(tilt, AxisKind.Linear));
        Assert.Equal(new AxisReading(true, 0, 0.4, AxisCapabilities.None), await AxisLeaf.ReadAsync(slide, AxisKind.Linear, default));
        Assert.Equal(new AxisReading(false, null, 0, AxisCapabilities.None), AxisLeaf.Read(new BareAxis(), AxisKind.Rotary));
        // A NaN rest tolerance still counts as present and reads as 0.
        Assert.True(AxisLeaf.TryRestTolerance(new StandInLinearAxis("N", 1, tolerance: double.NaN), out var rest));
        Assert.Equal(0, rest);
        Assert.False(AxisLeaf.TryRestTolerance(new BareAxis(), out _));
    }

    /// <summary>
    /// OddDevice reports a kind value outside the defined ones and has no axes.
    /// </summary>
    private sealed class OddDevice : IMotionDevice
    {
        public MotionDeviceKind Kind => (MotionDeviceKind)9;
        public IReadOnlyList<IMotionAxis> Axes => [];
    }

    /// <summary>
    /// BareAxis implements only the base axis interface: no position and no tolerance, so reads
    /// fail and the tolerance is 0.
    /// </summary>
    private sealed class BareAxis : IMotionAxis
    {
        public string Name => "Bare";
        public AxisCapabilities Capabilities => AxisCapabilities.None;
        public Task HomeAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
