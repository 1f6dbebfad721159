/*
 * Runs the motion, circle, weave, delay, pause and axis blocks one at a time and checks the
 * command strings that the cell's robot records, or the exception each refusal raises. Most tests
 * use TestCell, whose scope takes per-block JSON values built by Values. Some use Scope over a
 * PlainRobot, whose delegates inject station codes and faults, or which cannot weave. Several
 * tests show that a stored value replaces the value given to the block's constructor, and that
 * poses passed to TestCell.Run replace the named points. The axis tests read the axis back through
 * AxisLeaf.Read and pace the arm's rows by the track's progress.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;
using EvraNix.Drawing.Units;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.Tests;

public class BlockTests
{
    /// <summary>
    /// Passed to TestCell.Run as an explicit pose, so the commanded line shows (1, 2, 3) wherever
    /// it takes the place of a named point.
    /// </summary>
    private static readonly Pose3<double> P123 = new(1, 2, 3, 180, 0, 0);

    /// <summary>
    /// Builds a value-override document holding one block's values; for example, Values("d",
    /// "\"seconds\": 0.01") overrides block d.
    /// </summary>
    private static string Values(string id, string block) => $$"""{ "rw.run.valueOverrides": { "{{id}}": { {{block}} } } }""";

    private static string[] Lines(TestCell cell, string verb) => cell.Robot.Commanded.Where(l => l.StartsWith(verb)).ToArray();

    /// <summary>
    /// Takes the number just before the last token, for example 400 from "MoveLin (130, 50, 10,
    /// 180, 0, 0) 400 mm/s"; InvariantCulture keeps the decimal point parseable under any locale.
    /// </summary>
    private static double Percent(string moveLin) => double.Parse(moveLin.Split(' ')[^2], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A run whose arm is <paramref name="robot"/>.</summary>
    private static RunScope Scope(IRobot robot) =>
        new(new StandInProgramContext(new RunId("t"), new ListLogger(), false, robot), TestCell.Points, JsonDocument.Parse("{}").RootElement, new JsonObject());

    /// <summary>
    /// The ring is centred on B at a 20 mm radius; entry picks the side the ring starts from, and
    /// sweep, orbit and speed are the values the circle tests vary.
    /// </summary>
    private static CircleStep Circle(double sweep, bool orbit = false, double speed = 400, string entry = "A") =>
        new("c", entry, "B", 20, 0, 0, 0, sweep, true, orbit, 0, 0, Velocity.MmPerSecond(speed));

    /// <summary>
    /// Weave_BeginsWithTheStoredProfile_AndEnds expects "4 Hz 3 mm" once frequencyHz 4 is stored,
    /// so the stored frequency replaces a constructor value while the 3 shows up as the 3 mm.
    /// </summary>
    private static WeaveOnStep WeaveOn() => new("w", WeaveInstruction.Pendulum, WeaveSwingType.Sine, 2, 3, false, 0, 0, false, 0, 0);

    [Fact]
    public async Task MovePtp_GoesToTheNamedPoint_AtTheStoredTravel()
    {
        var cell = new TestCell();
        var step = new MovePtpStep("p", "A", Velocity.Percentage(50));
        // The step is built with 50 % of travel, but the stored 120 mm/s wins, as the expected
        // line shows.
        await TestCell.Run(step, cell.Scope(Values("p", """ "travel": {"mmPerSecond": 120} """)));
        Assert.Equal(["MovePtp (50, 50, 10, 180, 0, 0) 120 mm/s"], cell.Robot.Commanded);
    }

    [Fact]
    public async Task MoveJoints_CommandsTheTaughtArmPosture()
    {
        var cell = new TestCell();
        // All six joints J1 to J6 are recorded, and MoveJoint is expected to carry exactly those
        // degrees in order.
        TaughtPointSeed[] points = [TestCell.Seed("J", 20, 20, 60,
            [.. new[] { 10.0, -30, 45, 0, 90, -5 }.Select((deg, i) => new TaughtAxisSample("robot", $"J{i + 1}", AxisKind.Revolving, deg))])];
        await TestCell.Run(new MoveJointsStep("j", "J"), cell.Scope(points: points));
        Assert.Equal("MoveJoint (10, -30, 45, 0, 90, -5)", Assert.Single(cell.Robot.Commanded));
    }

    [Fact]
    public async Task MoveJoints_ToAPointWithoutAWholePosture_FailsAtLoad_StartedAndFaulted()
    {
        var cell = new TestCell();
        var states = new List<(string, StepState)>();
        var progress = new DelegateRunProgress((id, s) => states.Add((id, (StepState)s)));
        // Point J records only J1 and J2, which is not a whole posture.
        TaughtPointSeed[] points = [.. TestCell.Points, TestCell.Seed("J", 20, 20, 60, new("robot", "J1", AxisKind.Revolving, 10),
            new("robot", "J2", AxisKind.Revolving, -30))];
        var step = new MoveJointsStep("j", "J");
        var ex = Assert.Throws<InvalidOperationException>(() => step.Load(cell.Scope(points: points, progress: progress)));
        Assert.Contains("Point J carries no recorded arm posture", ex.Message);
        // The refusal at Load still reports the block as Running and then Faulted.
        Assert.Equal([("j", StepState.Running), ("j", StepState.Faulted)], states);
        // Not executed in this run: no check at Load, no motion.
        var skipped = cell.Scope("""{ "rw.run.executeBlocks": ["other"] }""", points, progress: progress);
        await TestCell.Run(step, skipped);
        Assert.Equal(2, states.Count);
        // Run without Load still refuses.
        var ex2 = await Assert.ThrowsAsync<InvalidOperationException>(() => step.Run(cell.Scope(points: points)));
        Assert.Contains("carries no recorded arm posture", ex2.Message);
        Assert.Empty(cell.Robot.Commanded);
    }

    [Fact]
    public async Task SeamTrace_SplinesThroughTheGivenPoints_ElseResolvesTheNames()
    {
        var cell = new TestCell();
        var step = new SeamTraceMoveStep("s", ["A", "B"], Velocity.MmPerSecond(8), SplineSmoothness.Smooth);
        var scope = cell.Scope();
        // Two explicit poses for two names are used as given.
        await TestCell.Run(step, scope, P123, new(4, 5, 6, 180, 0, 0));
        scope.SetCorrectedZ("B", 12);
        // A single pose does not cover both names, so both are resolved from the taught points,
        // with B taking the Z of 12 corrected earlier on this scope.
        await TestCell.Run(step, scope, P123);   // one point for two names: both resolved, as corrected in this run
        Assert.Equal([
            "MoveSpline Smooth (1, 2, 3, 180, 0, 0) → (4, 5, 6, 180, 0, 0) 8 mm/s",
            "MoveSpline Smooth (50, 50, 10, 180, 0, 0) → (150, 50, 12, 180, 0, 0) 8 mm/s"], cell.Robot.Commanded);
    }

    [Fact]
    public async Task CornerAndCircular_GoThroughTheirPoints_GivenByOrdinalElseByName()
    {
        var cell = new TestCell();
        var scope = cell.Scope(Values("k", """ "radius": 7, "turn": {"percent": 30} """));
        // P123 replaces the first name A, and the stored radius 7 and turn 30 % replace the
        // constructor's 5 and 20 %.
        await TestCell.Run(new CornerStep("k", "A", "B", "S1", 5, Velocity.Percentage(20), Velocity.MmPerSecond(10)), scope, P123);
        await TestCell.Run(new CircularStep("c", "S2", "A", Velocity.MmPerSecond(10)), scope);
        Assert.Equal([
            "MoveCorner (1, 2, 3, 180, 0, 0) → (150, 50, 10, 180, 0, 0) → (40, 20, 20, 180, 0, 0) radius 7 mm turn 30 % travel 10 mm/s",
            "MoveCircular via (160, 20, 20, 180, 0, 0) → (50, 50, 10, 180, 0, 0) 10 mm/s"], cell.Robot.Commanded);
    }

    [Fact]
    public async Task Circle_CutsAPartRingAsArcs_FromItsPointNearestTheEntry()
    {
        var cell = new TestCell();
        await TestCell.Run(Circle(250), cell.Scope());
        // A lies west of the centre B: the ring starts 20 mm west of B and runs 250° clockwise seen from above, in 3 arcs.
        Assert.Equal("MoveLin (130, 50, 10, 180, 0, 0) 400 mm/s", Assert.Single(Lines(cell, "MoveLin")));
        Assert.Equal(3, Lines(cell, "MoveCircular").Length);
        Assert.Empty(Lines(cell, "MoveFullCircle"));
        // Starting due west of B at 180° and going 250° clockwise ends at 180 - 250 = -70°, that
        // is (150 + 20·cos 70°, 50 - 20·sin 70°), about (156.84, 31.21).
        double rad = 70 * Math.PI / 180;
        Assert.Equal(150 + 20 * Math.Cos(rad), cell.Robot.Pose.X, 1e-6);
        Assert.Equal(50 - 20 * Math.Sin(rad), cell.Robot.Pose.Y, 1e-6);
    }

    [Fact]
    public async Task Circle_WholeHeldRing_GoesToTheNativeFullCircle()
    {
        var cell = new TestCell();
        await TestCell.Run(Circle(360), cell.Scope());
        // From the start at 180°, the via point is at 60°, (150 + 10, 50 + 17.321), and the end is
        // at -60°, which splits the whole ring into two stretches.
        Assert.Equal("MoveFullCircle via (160, 67.321, 10, 180, 0, 0) → (160, 32.679, 10, 180, 0, 0) 400 mm/s", Assert.Single(Lines(cell, "MoveFullCircle")));
        Assert.Empty(Lines(cell, "MoveCircular"));
    }

    [Fact]
    public async Task Circle_OrbitingTorch_CutsSegmentsTurningWithTheRing()
    {
        var cell = new TestCell();
        // A segment sweep of 90° cuts the 360° ring into 360 / 90 = 4 arcs, and OrbitEnabled lets
        // the torch turn with them.
        await TestCell.Run(Circle(360, orbit: true), cell.Scope("""{ "Circle:OrbitEnabled": "true", "Circle:SegmentSweepDeg": 90 }"""));
        var arcs = Lines(cell, "MoveCircular");
        Assert.Equal(4, arcs.Length);
        Assert.Empty(Lines(cell, "MoveFullCircle"));
        // The torch starts tangent to the ring (Rz 90) and half way round has turned with it by 180°.
        Assert.Equal("MoveLin (130, 50, 10, 180, 0, 90) 400 mm/s", Assert.Single(Lines(cell, "MoveLin")));
        // The second arc ends at (170, 50), due east of B and half way round from the start at
        // (130, 50).
        Assert.Contains("→ (170, 50, 10, 180, ", arcs[1]);
        Assert.EndsWith(", -90) 400 mm/s", arcs[1]);   // half way round the torch has turned 180° from Rz 90
    }

    [Theory]
    [InlineData("A", 360, true, 400, "the torch orbit is not enabled")]
    [InlineData("Top", 360, false, 400, "ends on the ring's centre line")]
    [InlineData("A", 0, false, 400, "how far round is 0°, so there is no arc to cut")]
    [InlineData("A", 360, false, 0, "move onto the ring was rejected by the station (code 31)")]
    public async Task Circle_RefusesBeforeMotion(string entry, double sweep, bool orbit, double speed, string why)
    {
        var cell = new TestCell();
        // Top is taught straight above B at Z 40, which puts that entry on the ring's centre line.
        var scope = cell.Scope(points: [.. TestCell.Points, TestCell.Seed("Top", 150, 50, 40)]);
        var ex = await Assert.ThrowsAsync<CircleRefusedException>(() => TestCell.Run(Circle(sweep, orbit, speed, entry), scope));
        Assert.StartsWith("Move circle round B: ", ex.Message);
        Assert.Contains(why, ex.Message);
        Assert.EndsWith("Nothing of the ring was cut.", ex.Message);
        // Each refusal row reports 0° to 0° with no motion possibly under way, and the station is
        // never sent an arc or a full circle.
        Assert.Equal(("c", 0.0, 0.0, false), (ex.BlockId, ex.FromDeg, ex.ToDeg, ex.MayStillBeMoving));
        Assert.DoesNotContain(cell.Robot.Commanded, l => l.StartsWith("MoveCircular") || l.StartsWith("MoveFullCircle"));
    }

    [Theory]
    [InlineData(FullCircleOutcome.RefusedBeforeMotion, 0, false)]
    [InlineData(FullCircleOutcome.FaultedMidMotion, 360, false)]
    [InlineData(FullCircleOutcome.ReturnedTooSoon, 360, true)]
    [InlineData(null, 360, false)]   // a non-zero code, returned
    public async Task Circle_NativeRingFault_SaysHowMuchOfTheRingMayBeCut(FullCircleOutcome? outcome, double toDeg, bool mayStillMove)
    {
        // Ring either throws the fault with the row's outcome or returns station code 5; the rows
        // pin how far round each case may have cut and whether the arm may still be moving.
        var robot = new PlainRobot { Ring = () => outcome is { } o ? throw new FullCircleFaultException(o, "station fault") : 5 };
        var ex = await Assert.ThrowsAsync<CircleRefusedException>(() => TestCell.Run(Circle(360), Scope(robot)));
        Assert.Equal((0.0, toDeg, mayStillMove), (ex.FromDeg, ex.ToDeg, ex.MayStillBeMoving));
        Assert.Contains(outcome is null ? "The station rejected the circle (code 5)." : "station fault", ex.Message);
    }

    [Fact]
    public async Task Circle_ArcRejected_ReportsTheStretchItStoppedIn()
    {
        // Arc returns 9 for the call numbered 2; the 300° ring is cut in 100° arcs, and the
        // refused stretch is reported as 100° to 200°.
        var robot = new PlainRobot { Arc = n => n == 2 ? 9 : 0 };
        var ex = await Assert.ThrowsAsync<CircleRefusedException>(() => TestCell.Run(Circle(300), Scope(robot)));
        Assert.Equal((100.0, 200.0), (ex.FromDeg, ex.ToDeg));
        Assert.Contains("rejected the arc ending 200° round the ring (code 9)", ex.Message);
    }

    [Fact]
    public async Task Weave_BeginsWithTheStoredProfile_AndEnds()
    {
        var cell = new TestCell();
        var scope = cell.Scope(Values("w", """ "frequencyHz": 4 """));
        await TestCell.Run(WeaveOn(), scope);
        await TestCell.Run(new WeaveOffStep("o", WeaveInstruction.Pendulum), scope);
        Assert.Equal(["BeginWeave Sine 4 Hz 3 mm", "EndWeave Pendulum"], cell.Robot.Commanded);
    }

    [Fact]
    public async Task Weave_RefusesAControllerCode_AndARobotThatCannotWeave()
    {
        var cell = new TestCell();
        // A stored frequency of 0 is turned down with controller code 17.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TestCell.Run(WeaveOn(), cell.Scope(Values("w", """ "frequencyHz": 0 """))));
        Assert.Contains("controller code 17", ex.Message);
        var plain = Scope(new PlainRobot());
        // PlainRobot cannot weave, so both starting and ending a weave are refused.
        foreach (var step in new BlockStep[] { WeaveOn(), new WeaveOffStep("o", WeaveInstruction.Pendulum) })
            Assert.Contains("does not support weaving", (await Assert.ThrowsAsync<InvalidOperationException>(() => TestCell.Run(step, plain))).Message);
    }

    [Fact]
    public async Task Delay_WaitsTheStoredSeconds_AndEndsEarlyWhenTheRunStops()
    {
        var cell = new TestCell();
        // The stored 0.01 s replaces the 60 s; the 10 s WaitAsync only bounds the test if the
        // override were ignored.
        await TestCell.Run(new DelayStep("d", 60), cell.Scope(Values("d", """ "seconds": 0.01 """))).WaitAsync(TimeSpan.FromSeconds(10));
        using var stop = new CancellationTokenSource();
        // The token is cancelled while the 60 s delay is still waiting, and the block is expected
        // to end at once with a cancellation.
        var waiting = TestCell.Run(new DelayStep("d", 60), cell.Scope(token: stop.Token));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Pause_WaitsForTheOperatorsAnswer()
    {
        var cell = new TestCell();
        var answer = new TaskCompletionSource();
        string? asked = null;
        // The prompt records the block id and message, then completes only when the test sets the
        // answer.
        var scope = cell.Scope(prompt: (id, message, ct) => { asked = $"{id}: {message}"; return answer.Task; });
        var pause = TestCell.Run(new PauseStep("p", "Check the bead."), scope);
        Assert.Equal("p: Check the bead.", asked);
        Assert.False(pause.IsCompleted);
        answer.SetResult();
        await pause;
        // One block completed, counted only after the operator's answer.
        Assert.Equal(1, scope.BlocksCompleted);
        // A scope built without a prompt refuses the pause.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TestCell.Run(new PauseStep("p", "x"), cell.Scope()));
        Assert.Contains("has no operator prompt", ex.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AxisMove_AbsoluteRelativeVelocityStopHome(bool linear)
    {
        var cell = new TestCell();
        IMotionAxis axis = linear ? cell.Slide : cell.Tilt;
        var (role, kind) = linear ? ("track", AxisKind.Linear) : ("positioner", AxisKind.Rotary);
        var scope = cell.Scope(Values("a", """ "target": 30 """));
        double At() => AxisLeaf.Read(axis, kind).Value!.Value;
        Task Move(string id, AxisOperation op, double target, double speed, bool percent = false) =>
            TestCell.Run(new AxisMoveStep(id, role, axis.Name, axis.Name, kind, op, target, speed, percent), scope, axis);

        // The stored target 30 replaces the 5; the relative move of -10 then gives 20, and the
        // percent flag reads the speed as a share of top speed.
        await Move("a", AxisOperation.MoveAbsolute, 5, 1000);   // the stored target wins
        Assert.Equal(30, At(), 1e-6);
        await Move("r", AxisOperation.MoveRelative, -10, 100, percent: true);
        Assert.Equal(20, At(), 1e-6);
        await Move("v", AxisOperation.MoveVelocity, 0, 50);
        await Task.Delay(50);
        await Move("s", AxisOperation.Stop, 0, 0);
        double stopped = At();
        // After 50 ms at velocity the axis must have moved past 20, and the next read 30 ms later
        // must match, so Stop held it.
        Assert.True(stopped > 20);
        await Task.Delay(30);
        Assert.Equal(stopped, At());
        await Move("h", AxisOperation.Home, 0, 0);
        Assert.Equal(0, At(), 1e-6);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // 25 % of the track's top speed gives no millimetres per second to pace by: each row keeps its 20 %
    public async Task AxisSync_PacesTheArmsRowsAlongTheTrack(bool percent)
    {
        var cell = new TestCell();
        // The track moves 200 mm; row 1 sends the arm to B once the track passes 50, and row 2
        // sends it to A once the track passes 200.
        var step = new AxisMoveStep("y", "track", "Slide", "Slide", AxisKind.Linear, AxisOperation.MoveRelative, 200, percent ? 25 : 50, percent)
        {
            Rows = [new AxisSyncRow(50, "B", 20), new AxisSyncRow(200, "A", 20)],
        };
        await TestCell.Run(step, cell.Scope(), cell.Slide);
        var rows = Lines(cell, "MoveLin");
        Assert.Equal(2, rows.Length);
        // Row 1: 70.71 mm from home to B while the track covers 50 mm at 50 mm/s, with 10 % headroom.
        Assert.StartsWith("MoveLin (150, 50, 10, 180, 0, 0)", rows[0]);
        // B is 70.71 mm away and the track needs 50 mm / 50 mm/s = 1 s, so the pace is 70.71 / (1
        // × 0.9) ≈ 78.57 with 10 % headroom.
        Assert.Equal(percent ? 20 : Math.Sqrt(5000) / 0.9, Percent(rows[0]), 0.01);
        // Row 2 waits for the track to pass 50, so 100 mm to A in at most the last 3 s.
        Assert.StartsWith("MoveLin (50, 50, 10, 180, 0, 0)", rows[1]);
        // The track's last 150 mm take 3 s, and A is 100 mm from B, so at least 100 / (3 × 0.9) ≈
        // 37.04.
        Assert.True(percent ? Percent(rows[1]) == 20 : Percent(rows[1]) >= 100 / (3 * 0.9) - 0.01, rows[1]);
        Assert.Equal(200, cell.Slide.Offset!.Value.Value, 1e-6);
    }

    [Fact]
    public async Task AxisSync_OnAWrappingRotary_PacesOverTheShortestArc()
    {
        var cell = new TestCell();
        var spin = new StandInRotaryAxis("Spin", 360, AxisCapabilities.Wraps);
        // 3600°/s moves Spin to 350° quickly before the synced move starts.
        await spin.MoveAbsoluteAsync(350, new AngularSpeed<double, DegreePerSecond<double>>(3600));
        var step = new AxisMoveStep("z", "positioner", "Spin", "Spin", AxisKind.Rotary, AxisOperation.MoveAbsolute, 10, 40, false)
        {
            Rows = [new AxisSyncRow(10, "B", 20)],
        };
        await TestCell.Run(step, cell.Scope(), spin);
        // 350° → 10° is 20° (0.5 s at 40°/s), not 340°.
        Assert.Equal(Math.Sqrt(5000) / (0.5 * 0.9), Percent(Assert.Single(Lines(cell, "MoveLin"))), 0.01);
        Assert.Equal(10, spin.Angle!.Value.Value, 1e-6);
    }
}
