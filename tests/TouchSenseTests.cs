using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.Tests;

public class TouchSenseTests
{
    /// <summary>
    /// How far a probed contact may lie past the surface. The stand-in stops where the arm stands when
    /// the stop is called, so on a loaded machine a fine pass at 5 mm/s may stop 60 ms late.
    /// </summary>
    private const double Contact = 0.3;
    /// <summary>
    /// The step's refusal sentences are built with this block name, so expected sentences must use
    /// the same text.
    /// </summary>
    private const string Name = "Touch sense";

    /// <summary>
    /// Direct reference tests build references with this pair and pass the same pair back, so only
    /// the case under test can make the speed check fail.
    /// </summary>
    private static readonly Velocity Fast = Velocity.MmPerSecond(40), Fine = Velocity.MmPerSecond(5);

    /// <summary>
    /// The block's members go under the value overrides for step id "t1". rest is placed after that
    /// object at top level, so it must start with a comma.
    /// </summary>
    private static string Values(string block, string rest = "") =>
        $$"""{ "rw.run.valueOverrides": { "t1": { {{block}} } } {{rest}} }""";

    /// <summary>
    /// Z 10 matches the taught top, and the start (40, 20) is S1's XY, so the reference holds for a
    /// step probing from S1 unless z or the speeds are changed.
    /// </summary>
    private static string HeightReference(string? speeds = null, double z = 10) =>
        $$""" {{speeds ?? TestCell.Probing()}}, "referenceZ": {{z}}, "referenceStartX": 40, "referenceStartY": 20 """;

    private static async Task<RunScope> Run(TestCell cell, string inputs, TouchSenseStep step, TaughtPointSeed[]? points = null)
    {
        // Without points, the scope uses TestCell.Points (S1..S4, A, B).
        var scope = cell.Scope(inputs, points);
        // The step runs with no extra poses; it works only on taught points by name.
        await TestCell.Run(step, scope);
        return scope;
    }

    /// <summary>
    /// Fails the test if the run completes; otherwise hands back the message of whatever was
    /// thrown.
    /// </summary>
    private static async Task<string> Refusal(TestCell cell, string inputs, TouchSenseStep step, TaughtPointSeed[]? points = null) =>
        (await Assert.ThrowsAnyAsync<Exception>(() => Run(cell, inputs, step, points))).Message;

    /// <summary>The sentence with its measured decimals masked, for results a probe measures only to a few tenths.</summary>
    private static string Mask(string sentence) => Regex.Replace(sentence, @"\d+\.\d+", "#");

    /// <summary>
    /// Uses the same orientation as TestCell's seeds, so these poses compare equal to corrected
    /// taught poses.
    /// </summary>
    private static Pose3<double> At(double x, double y, double z) => new(x, y, z, 180, 0, 0);

    /// <summary>
    /// The fourth value equals the third at x 0 and lies 1 above it at x 100, i.e. 10 + 0.01·x with
    /// no Y slope. Its mean difference is (0 + 1 + 1 + 0) / 4 = 0.5.
    /// </summary>
    private static ProbeSample[] Rising =>
        [new(0, 0, 10, 10), new(100, 0, 10, 11), new(100, 100, 10, 11), new(0, 100, 10, 10)];

    /// <summary>
    /// probedAt is added only when given, so an entry without it carries no probedAt member at all.
    /// </summary>
    private static string ExtraReference(string point, double x, double y, double z = 10, string probedAt = "") =>
        $$""" "{{point}}": { "z": {{z}}, "startX": {{x}}, "startY": {{y}} {{(probedAt.Length == 0 ? "" : $", \"probedAt\": \"{probedAt}\"")}} } """;

    // ------------------------------------------------------------------ along Z

    [Fact]
    public async Task AlongZ_MeasuresTheRaisedTopAndCorrectsTheSpan()
    {
        // The top sits at 12.4, 2.4 above the taught 10. S1 at Z 20 starts the probe 7.6 mm above
        // it.
        var cell = new TestCell(new Part(0, 200, 0, 100, 12.4, BottomZ: 0));
        var step = new TouchSenseStep("t1", "S1", ["A", "B"]);

        var scope = await Run(cell, Values(HeightReference()), step);

        Assert.Equal(2.4, step.Correction.Dz, Contact);
        // B moves by exactly the measured correction, not by a separately rounded value.
        Assert.Equal(TestCell.TaughtTop + step.Correction.Dz, scope.Pose("B").Z, 1e-9);
        Assert.Equal(step.Correction.Dz, scope.HeightOffsetMm);
        // The correction is also kept in the record under the step id, for a later run to replay.
        Assert.Equal(step.Correction.Dz, (double)cell.Record[RunRecordKeys.KeptHeights]!["t1"]!);
    }

    /// <summary>
    /// Every case saves a reference the step must not trust. There is none saved, a fine speed of 2
    /// where the block uses 5, one measured along X+, or a depth of 16.9 where 17 is required.
    /// </summary>
    [Theory]
    [InlineData("", "reference")]                                                    // none saved
    [InlineData("""  "referenceZ": 10, "referenceStartX": 40, "referenceStartY": 20, "referenceFineSpeed": {"mmPerSecond": 2} """, "reference")]
    [InlineData("""  "referenceZ": 10, "referenceStartX": 40, "referenceStartY": 20, "referenceAxis": "X+" """, "reference")] // measured sideways
    [InlineData("""  "referenceZ": 10, "referenceStartX": 40, "referenceStartY": 20, "maxDepthMm": 16.9 """, "depth")] // 10+5+2 needed
    public async Task AlongZ_RefusesBeforeMoving_WithoutAHoldingReferenceOrReachableGeometry(string reference, string expected)
    {
        var cell = new TestCell(new Part(0, 200, 0, 100, 12.4, BottomZ: 0));

        // The comma is added only when a reference is given, so the empty case is still valid
        // JSON.
        string message = await Refusal(cell, Values(TestCell.Probing() + (reference.Length == 0 ? "" : "," + reference)), new TouchSenseStep("t1", "S1", ["B"]));

        Assert.Equal(expected == "reference" ? TouchSenseText.ProbeReferenceFirst(Name) : TouchSenseText.RaiseMaxDepth(17), message);
        // Every refusal happens before the first robot command.
        Assert.Empty(cell.Robot.Commanded);
    }

    [Theory]
    [InlineData(19.0, 10, "rise")]       // 4.5 mm above the reference at 14.5, rise limit 4
    [InlineData(11.45, 2, "lower")]      // 3.05 mm below it, correction limit 3: a fast stop 400 ms late stays 1 mm above the floor
    [InlineData(9.0, 10, "no contact")]  // below the search floor 14.5 - 3 - 2
    public async Task AlongZ_RefusesAPartOutsideItsLimits_AndKeepsNothing(double top, double fast, string expected)
    {
        var cell = new TestCell(new Part(0, 200, 0, 100, top, BottomZ: 0));

        string message = await Refusal(cell, Values(HeightReference(TestCell.Probing(fast), 14.5) + """, "maxRiseMm": 4, "maxCorrectionMm": 3"""),
            new TouchSenseStep("t1", "S1", ["B"]));

        // Both sides are masked, because the message carries a measured difference that is only
        // near 4.5 or -3.05.
        Assert.Equal(expected switch
        {
            "rise" => Mask(TouchSenseText.OverLimit(4.5, 4)),
            "lower" => Mask(TouchSenseText.OverLimit(-3.05, 3)),
            _ => TouchSenseText.NoContactWithinCorrection(3),
        }, Mask(message));
        // Nothing is kept, and touch sensing is left off, even though the arm had already probed.
        Assert.Null(cell.Record[RunRecordKeys.KeptHeights]);
        Assert.False(cell.Welder.TouchSensingActive);
    }

    [Fact]
    public async Task AlongZ_RefusesAWireAlreadyOnThePart()
    {
        // The top lies 0.001 mm under the start: the fast pass touches at once.
        var cell = new TestCell(new Part(0, 200, 0, 100, 19.999, BottomZ: 0));

        string message = await Refusal(cell, Values(HeightReference(TestCell.Probing(0.2))),
            new TouchSenseStep("t1", "S1", ["B"]));

        Assert.Equal(TouchSenseText.WireTouchingAtStart, message);
    }

    /// <summary>
    /// Has only an id and a start flag, so it offers no touch sensing.
    /// </summary>
    private sealed class PlainWelder : IWeldingMachine
    {
        public string Id => "plain welder";
        public bool WeldingStart { get; set; }
    }

    [Theory]
    [InlineData(true, "does not support touch sensing.")]
    [InlineData(false, "cannot stop a move on touch.")]
    public async Task AlongZ_RefusesAWelderOrRobotThatCannotTouchSense(bool plainWelder, string sentenceEnd)
    {
        var cell = new TestCell();
        var context = new StandInProgramContext(new RunId("t"), cell.Log, false,
            plainWelder ? cell.Robot : new PlainRobot(), plainWelder ? new PlainWelder() : cell.Welder);
        var scope = new RunScope(context, TestCell.Points, JsonDocument.Parse(Values(HeightReference())).RootElement, new JsonObject());
        var step = new TouchSenseStep("t1", "S1", ["B"]);
        step.Load(scope);

        // Only Load ran beforehand; Run itself must throw.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => step.Run(scope));

        Assert.IsType<InvalidOperationException>(ex);
        Assert.EndsWith(sentenceEnd, ex.Message);
        // cell.Robot is in the context only when the welder is the plain one; with PlainRobot its
        // command list would prove nothing.
        if (plainWelder)
            Assert.Empty(cell.Robot.Commanded);
    }

    [Fact]
    public async Task AlongZ_DryRun_VisitsTheStartButMeasuresAndKeepsNothing()
    {
        // Dry run: same raised part as the measuring test, so any measurement would show as 2.4.
        var cell = new TestCell(new Part(0, 200, 0, 100, 12.4, BottomZ: 0), dryRun: true);
        var step = new TouchSenseStep("t1", "S1", ["B"]);

        var scope = await Run(cell, Values(HeightReference()), step);

        // The arm still travels to the probe start, S1 at (40, 20, 20).
        Assert.Equal(At(40, 20, 20).Position, cell.Robot.Pose.Position);
        // No correction, height offset or kept height comes from a dry run.
        Assert.Equal(TouchCorrection.None, step.Correction);
        Assert.Equal(TestCell.TaughtTop, scope.Pose("B").Z);
        Assert.Null(scope.HeightOffsetMm);
        Assert.Null(cell.Record[RunRecordKeys.KeptHeights]);
    }

    // ------------------------------------------------------------------ sideways

    [Theory]
    [InlineData("X+", 20, 50, 32, -2)]  // the face at X 30 was taught at 32: 2 mm toward the start
    [InlineData("Y-", 50, 110, 100, -2)] // the face at Y 98 was taught at 100: 2 mm away from the start
    public async Task Sideways_MovesTheSpanByTheShiftOfTheFace(string label, double x, double y, double taughtFace, double d)
    {
        // Checks that each label parses before it is used as an axis.
        Assert.True(TouchProbeAxes.TryParse(label, out var axis));
        // The part spans X 30..170 and Y 0..98 with its top at 10. A start at Z 5 therefore meets
        // a side face.
        var cell = new TestCell(new Part(30, 170, 0, 98, 10, BottomZ: 0));
        // L is the probe start for this test, placed outside the part at Z 5.
        TaughtPointSeed[] points = [.. TestCell.Points, TestCell.Seed("L", x, y, 5)];
        var step = new TouchSenseStep("t1", "L", ["A"]) { Axis = axis };

        // The reference is stored under the axis's own key and holds the taught face coordinate.
        // It was probed from L's exact XYZ, and maxCorrectionMm 8 widens the search.
        var scope = await Run(cell, Values($$""" {{TestCell.Probing()}}, "maxCorrectionMm": 8, "referenceAxis": "{{label}}" """ +
            $$""", "{{TouchSenseKeys.ReferenceKeyFor(axis)}}": {{taughtFace}}, "referenceStartX": {{x}}, "referenceStartY": {{y}}, "referenceStartZ": 5"""), step, points);

        var a = scope.Pose("A");
        Assert.Equal(d, step.Lateral.D, Contact);
        // A moves along the probing axis by exactly the measured shift.
        Assert.Equal(TouchProbeAxes.Along(axis, At(50, 50, 10)) + step.Lateral.D, TouchProbeAxes.Along(axis, a), 1e-9);
        // Only the probed coordinate changes. With X probed (coordinate 0), Y and Z stay at 50 and
        // 10.
        Assert.Equal((50.0, 10.0), (TouchProbeAxes.Coordinate(axis) == 0 ? a.Y : a.X, a.Z));
        Assert.Equal(label, (string?)cell.Record[RunRecordKeys.KeptAxes]!["t1"]!["axis"]);
        // Reloaded after its reference was cleared, the step refuses rather than probe against the old one.
        Assert.Equal(TouchSenseText.ProbeReferenceFirst(Name), await Refusal(cell, Values(TestCell.Probing()), step, points));
    }

    // ------------------------------------------------------------------ plane

    [Fact]
    public async Task Plane_FitsTheTiltedTopAndCorrectsTheSpanAlongIt()
    {
        // The top is 8.4 + 0.04·x: 10 at S1 (x 40) and 14.8 at S2 and S3 (x 160).
        var cell = new TestCell(new Part(0, 200, 0, 100, 8.4, SlopeX: 0.04, BottomZ: 0));
        var step = new TouchSenseStep("t1", "S1", ["A", "B"]) { ExtraStarts = ["S2", "S3"] };

        // All three references are level at Z 10, taken from each start's own XY.
        var scope = await Run(cell, Values(HeightReference() +
            $$""", "extraReferences": { {{ExtraReference("S2", 160, 20)}}, {{ExtraReference("S3", 160, 80)}} } """), step);

        // Top z = 8.4 + 0.04·x: probes at 10, 14.8, 14.8 against a level reference at 10; a single
        // height would put A and B both at 13.2.
        Assert.Equal(3.2, step.Correction.Dz, Contact);
        // A at x 50: 8.4 + 2 = 10.4. B at x 150: 8.4 + 6 = 14.4.
        Assert.Equal(10.4, scope.Pose("A").Z, Contact);
        Assert.Equal(14.4, scope.Pose("B").Z, Contact);
        // The tool's Z axis tips by the 0.04 slope along X.
        var toolZ = scope.Pose("A").Rotation.Rotate(Vector3<double>.EZ);
        Assert.Equal(0.04, toolZ.X, 0.005);
        // The scope holds the step's own plane object, not a copy of it.
        Assert.Same(step.Correction.Plane, scope.HeightPlane);
        // One sample each from S1, S2 and S3.
        Assert.Equal(3, cell.Record[RunRecordKeys.KeptPlanes]!["t1"]!["samples"]!.AsArray().Count);
    }

    /// <summary>
    /// The cases are: one extra start only; S2 twice; S3 without a reference; S2 probed with the
    /// camera while the main reference was probed with the torch; and extraReferences that is a
    /// number, not an object.
    /// </summary>
    [Theory]
    [InlineData("S2", "", "two")]
    [InlineData("S2,S2", "S2", "collinear")]
    [InlineData("S2,S3", "S2", "missing S3")]
    [InlineData("S2,S3", "S2@camera,S3@torch", "earlier S2")]
    [InlineData("S2,S3", "corrupt", "missing S2")]
    public async Task Plane_RefusesBeforeProbing_WhenItsReferencesCannotHold(string extras, string kept, string expected)
    {
        var cell = new TestCell();
        // Each kept entry is "name" or "name@probedAt". S3 sits at Y 80 and the others at Y 20,
        // and "corrupt" stores the number 5.
        string references = kept == "corrupt" ? "5" : "{" + string.Join(",", kept.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Split('@')).Select(k => ExtraReference(k[0], 160, k[0] == "S3" ? 80 : 20, 10, k.Length > 1 ? k[1] : ""))) + "}";
        var step = new TouchSenseStep("t1", "S1", ["B"]) { ExtraStarts = extras.Split(',') };

        string message = await Refusal(cell, Values(HeightReference() +
            $$""", "referenceProbedAt": "torch", "extraReferences": {{references}} """), step);

        // Repeats the fit the step would make with S2 twice: two coincident samples. This yields
        // the exact collinear sentence the step must report.
        PlaneCorrection.TryFit([new(40, 20, 10, 10), new(160, 20, 10, 10), new(160, 20, 10, 10)], PlaneFitOptions.Default, out _, out var onALine);
        Assert.Equal(expected switch
        {
            "two" => TouchSenseText.TwoProbesCannotDefineAPlane(Name),
            "collinear" => TouchSenseText.PlaneRefused(Name, onALine!),
            "earlier S2" => TouchSenseText.ReferenceFromEarlierProbe(Name, "S2"),
            _ => TouchSenseText.ProbeReferenceFirstAt(Name, expected[^2..]),
        }, message);
        // The corrupt value is logged, and only in that case.
        Assert.Equal(kept == "corrupt", cell.Log.Has("'extraReferences' is corrupt"));
        Assert.Empty(cell.Robot.Commanded);
    }

    [Fact]
    public async Task Plane_RefusesAProbeOffThePlaneOfTheOthers()
    {
        // P's reference lies 0.75 mm above the plane of the others, which leaves it 0.5 mm off the
        // fitted one (the others 0.25): over the block's 0.35 mm tolerance.
        var cell = new TestCell();
        // P lies at the part's centre, inside the triangle S1, S2, S4.
        TaughtPointSeed[] points = [.. TestCell.Points, TestCell.Seed("P", 100, 50, 20)];
        // Four probes, one more than a plane needs, so one can be found off the fit.
        var step = new TouchSenseStep("t1", "S1", ["B"]) { ExtraStarts = ["S2", "S4", "P"] };

        string message = await Refusal(cell, Values(HeightReference() + """, "surfaceToleranceMm": 0.35, "extraReferences": {""" +
            $$"""{{ExtraReference("S2", 160, 20)}}, {{ExtraReference("S4", 40, 80)}}, {{ExtraReference("P", 100, 50, 10.75)}} }"""), step, points);

        Assert.Equal(TouchSenseText.PlaneResidualOverLimit(Name, "P", 0.5, 0.35), message);
        Assert.Null(cell.Record[RunRecordKeys.KeptPlanes]);
    }

    // ------------------------------------------------------------------ switched off

    [Fact]
    public async Task SwitchedOff_ReappliesKeptHeightPlaneAndShift_WithoutMoving()
    {
        var cell = new TestCell();
        // Three switched-off blocks, each replaying a different kind of kept result. h keeps
        // height 1.5, p keeps samples rising 0.01 per mm in X (10.4 at x 40, 11.6 at x 160), and x
        // keeps an X+ shift of 2.
        var scope = cell.Scope($$"""
            { "{{RunInputKeys.ValueOverrides}}": { "h": {"switchedOff": true}, "p": {"switchedOff": true}, "x": {"switchedOff": true} },
              "{{RunInputKeys.ReplayHeights}}": { "h": 1.5 },
              "{{RunInputKeys.ReplayPlanes}}": { "p": { "samples": [[40, 20, 10, 10.4], [160, 20, 10, 11.6], [160, 80, 10, 11.6]] } },
              "{{RunInputKeys.ReplayAxes}}": { "x": { "axis": "X+", "d": 2 } } }
            """);
        TouchSenseStep[] steps =
        [
            new("h", "S1", ["A"]),
            new("p", "S1", ["B"]) { ExtraStarts = ["S2", "S3"] },
            new("x", "S1", ["A"]) { Axis = TouchProbeAxis.XPlus },
        ];

        // All steps share one scope and run in order, so each one's correction lands on the poses
        // it names.
        foreach (var step in steps)
            await TestCell.Run(step, scope);

        // A: X 50 + 2 from step x, Z 10 + 1.5 from step h, Y untouched.
        Assert.Equal((52.0, 50.0, 11.5), (scope.Pose("A").X, scope.Pose("A").Y, scope.Pose("A").Z));
        // B at x 150 on the replayed plane: 10 + 0.01·150 = 11.5.
        Assert.Equal(11.5, scope.Pose("B").Z, 1e-9);
        Assert.Equal(0.01, scope.Pose("B").Rotation.Rotate(Vector3<double>.EZ).X, 1e-4);
        // A replayed height is recorded separately from a measured one.
        Assert.Equal(1.5, (double)cell.Record[RunRecordKeys.ReplayedHeights]!["h"]!);
        Assert.Empty(cell.Robot.Commanded);
    }

    [Theory]
    [InlineData("Z", false, "", "nothing")]
    [InlineData("Z", true, "", "nothing")]
    [InlineData("Z", true, "height", "no plane")]
    [InlineData("Z", true, "height", "no plane, running")] // switched on, the plane step refuses it too
    [InlineData("Z", false, "shift", "X+")]
    [InlineData("X+", false, "height", "Z")]
    [InlineData("X+", false, "", "nothing")]
    public async Task SwitchedOff_RefusesWhatItCannotReuse(string label, bool plane, string kept, string expected)
    {
        TouchProbeAxes.TryParse(label, out var axis);
        // The replay is offered under step id "t1" as the Values rest.
        string replay = kept switch
        {
            "height" => $$""", "{{RunInputKeys.ReplayHeights}}": { "t1": 1.5 }""",
            "shift" => $$""", "{{RunInputKeys.ReplayAxes}}": { "t1": { "axis": "X+", "d": 2 } }""",
            _ => "",
        };
        // The step is a plane step only when plane is set; otherwise ExtraStarts is empty.
        var step = new TouchSenseStep("t1", "S1", ["B"]) { Axis = axis, ExtraStarts = plane ? ["S2", "S3"] : [] };

        // In the "running" case the block is not switched off, yet a kept height is still offered
        // to its plane step.
        string message = await Refusal(new TestCell(), Values(expected.EndsWith("running") ? "" : """ "switchedOff": true """, replay), step);

        Assert.Equal(expected switch
        {
            "nothing" => TouchSenseText.NothingToReuse(Name),
            "no plane" => TouchSenseText.NoPlaneToReuse(Name),
            "no plane, running" => TouchSenseText.KeptHeightIsNoPlane(Name),
            _ => TouchSenseText.KeptOnAnotherAxis(Name, expected, axis),
        }, message);
    }

    // ------------------------------------------------------------------ texts and corrections

    [Fact]
    public void Of_GivesEachProbeFailureItsSentence()
    {
        (Exception? Failure, string Sentence)[] cases =
        [
            (null, ""),
            (new ArmDidNotStopException(Task.CompletedTask), TouchSenseText.ArmDidNotStop),
            (new TouchSensingNotReadyException(" busy. "), "The welder is not ready for touch sensing: busy."),
            (new TouchSensingNotReadyException(" "), "The welder is not ready for touch sensing: the welder gave no reason."),
            (new TouchSignalStaleException("stale"), TouchSenseText.SignalNotUpdating),
            (new TouchSensingLostException(TouchSensingLostReason.ConfigurationChanged, "lost"), TouchSenseText.DeviceChanged),
            (new TouchSensingLostException(TouchSensingLostReason.DeviceChanged, "lost"), TouchSenseText.DeviceChanged),
            (new TouchSensingLostException((TouchSensingLostReason)7, "lost"), TouchSenseText.SwitchedOffDuringProbe),
            (new TimeoutException(), TouchSenseText.SignalNotUpdating),
            (new TouchProbeException(TouchSenseText.NoContactWithinCorrection(2.5)),
                "No contact down to 2.5 mm below the reference height — the part is more than 2.5 mm lower than when it was probed."),
            (new TaskCanceledException(), TouchSenseText.StoppedExternally),
            (new InvalidOperationException("Plain."), "Plain."),
        ];

        // A null failure gives an empty sentence. A not-ready reason is trimmed, and a blank one
        // is replaced by a stock phrase. ConfigurationChanged and DeviceChanged share one
        // sentence, while an unlisted reason (7) reads as switched off. An exception outside the
        // list keeps its own message.
        foreach (var (failure, sentence) in cases)
            Assert.Equal(sentence, TouchSenseText.Of(failure!));
    }

    [Fact]
    public void Correction_AddsItsHeightToTheTaughtZ_OrAppliesItsPlane()
    {
        // Z 99 shows that Apply ignores the current Z and starts from the taught Z passed in.
        var current = At(20, 30, 99);
        PlaneCorrection.TryFit(Rising, PlaneFitOptions.Default, out var plane, out _);

        // Taught 10 + 2.5 = 12.5, with X, Y and orientation from the current pose.
        Assert.Equal(At(20, 30, 12.5), new TouchCorrection(2.5).Apply(current, 10));
        var byPlane = TouchCorrection.Of(plane!).Apply(current, 10);
        Assert.Equal(plane!.ApplyToPoint(At(20, 30, 10)), byPlane);
        // At x 20 the Rising plane lies 0.01·20 = 0.2 above the reference, so 10 becomes 10.2.
        Assert.Equal(10.2, byPlane.Z, 1e-9);
    }

    [Fact]
    public void LateralCorrection_MovesOnlyItsOwnCoordinate()
    {
        var at = At(5, 6, 7);

        // ApplyX replaces X with the taught 120 plus D, whatever the current X: 120 - 1.5 = 118.5.
        Assert.Equal(At(118.5, 6, 7), new TouchLateralCorrection(TouchProbeAxis.XMinus, -1.5).ApplyX(at, 120));
        Assert.Equal(At(5, 120.25, 7), new TouchLateralCorrection(TouchProbeAxis.YPlus, 0.25).ApplyY(at, 120));
        // A correction for one coordinate throws when applied to the other.
        Assert.Throws<InvalidOperationException>(() => new TouchLateralCorrection(TouchProbeAxis.XPlus, 1).ApplyY(at, 120));
        Assert.Throws<InvalidOperationException>(() => new TouchLateralCorrection(TouchProbeAxis.YMinus, 1).ApplyX(at, 120));
        Assert.Equal(at, TouchLateralCorrection.None.ApplyX(at, 120));
        // A Z correction leaves X and Y alone.
        Assert.Equal(at, new TouchLateralCorrection(TouchProbeAxis.Z, 3).ApplyY(at, 120));
    }

    [Fact]
    public void Plane_FitsARisingTop_AndTiltsThePointsWithIt()
    {
        Assert.True(PlaneCorrection.TryFit(Rising, PlaneFitOptions.Default, out var plane, out var refusal));

        Assert.Null(refusal);
        // A slope of 0.01 per mm gives atan(0.01) ≈ 0.5729°.
        Assert.Equal(0.5729, plane!.TiltDegrees, 4);
        Assert.Equal(0.5, plane.DzAtCentroid, 1e-12);
        Assert.Null(plane.ConditioningWarning);
        var moved = plane.ApplyToPoint(At(20, 30, 7));
        Assert.Equal((20.0, 30.0), (moved.X, moved.Y));
        // At x 20 the plane adds 0.2, so taught 7 becomes 7.2.
        Assert.Equal(7.2, moved.Z, 1e-9);
        // The tool, pointing down the reference normal, now points down the measured one.
        var toolZ = moved.Rotation.Rotate(Vector3<double>.EZ);
        // Length of the measured normal (0.01, 0, 1): √(1 + 0.01²).
        double length = Math.Sqrt(1.0001);
        Assert.Equal(0.01 / length, toolZ.X, 1e-9);
        Assert.Equal(0, toolZ.Y, 1e-9);
        Assert.Equal(-1 / length, toolZ.Z, 1e-9);
    }

    [Fact]
    public void Plane_RefusesProbesThatFixNone_EachWithOneSentence()
    {
        static string Refused(params ProbeSample[] samples)
        {
            Assert.False(PlaneCorrection.TryFit(samples, PlaneFitOptions.Default, out var plane, out var refusal));
            Assert.Null(plane);
            // Exactly one sentence: no full stop until the closing one.
            Assert.Matches(@"^[^.]+\.$", refusal);
            return refusal!;
        }

        // The cases are: two probes; three in a line along X; a NaN measurement; and three within
        // 0.5 mm of each other.
        string[] refusals =
        [
            Refused(new(0, 0, 10, 10), new(100, 0, 10, 11)),
            Refused(new(0, 0, 10, 10), new(50, 0, 10, 10.5), new(100, 0, 10, 11)),
            Refused(new(0, 0, 10, 10), new(100, 0, 10, 11), new(0, 100, 10, double.NaN)),
            Refused(new(0, 0, 10, 10), new(0.5, 0, 10, 10), new(0, 0.5, 10, 10)),
        ];

        // Each case gets its own sentence.
        Assert.Equal(refusals.Length, refusals.Distinct().Count());
    }

    [Fact]
    public void Plane_LevelProbesCloseTogether_GiveAnUprightFrameAndAWarning()
    {
        // Three level probes 3 mm apart still fit, but with a warning.
        Assert.True(PlaneCorrection.TryFit([new(0, 0, 10, 11), new(3, 0, 10, 11), new(0, 3, 10, 11)], PlaneFitOptions.Default,
            out var plane, out _));

        // The frame sits at the probes' centroid (1, 1) on the measured height 11, unrotated
        // because the probes are level.
        var frame = plane!.MeasuredPlaneFrame;
        foreach (var (expected, actual) in new[] { (1.0, frame.X), (1.0, frame.Y), (11.0, frame.Z), (0.0, frame.Rx), (0.0, frame.Ry), (0.0, frame.Rz) })
            Assert.Equal(expected, actual, 1e-9);
        Assert.StartsWith("the probes are close together", plane.ConditioningWarning);
    }

    [Fact]
    public void Reference_HoldsOnlyFromItsOwnStartAtItsOwnSpeeds()
    {
        var reference = new TouchReference(10, 40, 20, Fast, Fine);
        string refused = TouchSenseText.ProbeReferenceFirst(Name);

        // Within 0.5 mm in XY it holds, measured as a distance: (0.3, 0.4) and (0.5, 0) hold, (0.5, 0.0625) does not.
        Assert.Null(TouchReference.Refusal(reference, At(40.3, 20.4, 20), Fast, Fine, Name));
        Assert.Null(TouchReference.Refusal(reference, At(40.5, 20, 99), Fast, Fine, Name));
        Assert.Equal(refused, TouchReference.Refusal(reference, At(40.5, 20.0625, 20), Fast, Fine, Name));
        Assert.Equal(refused, TouchReference.Refusal(null, At(40, 20, 20), Fast, Fine, Name));
        // A percentage fine speed differs from the stored 5 mm/s, so the reference is refused.
        Assert.Equal(refused, TouchReference.Refusal(reference, At(40, 20, 20), Fast, Velocity.Percentage(5), Name));
        Assert.Equal(refused, TouchReference.Refusal(reference with { StartX = double.NaN }, At(40, 20, 20), Fast, Fine, Name));
        // Sideways, the start may differ along the probing axis, not off it.
        var side = new TouchAxisReference(TouchProbeAxis.XPlus, 28, 20, 50, 5, Fast, Fine);
        // Start X may differ (0), but Z 6 or the opposite direction is refused.
        Assert.Null(TouchAxisReference.Refusal(side, TouchProbeAxis.XPlus, At(0, 50, 5), Fast, Fine, Name));
        Assert.Equal(refused, TouchAxisReference.Refusal(side, TouchProbeAxis.XPlus, At(20, 50, 6), Fast, Fine, Name));
        Assert.Equal(refused, TouchAxisReference.Refusal(side, TouchProbeAxis.XMinus, At(20, 50, 5), Fast, Fine, Name));
        // The search goes past the reference by the correction and 2 mm, in the travel direction.
        Assert.Equal(3, reference.FloorFor(5));
        Assert.Equal(35, side.SearchLimitFor(5));
        Assert.Equal(21, (side with { Axis = TouchProbeAxis.XMinus }).SearchLimitFor(5));
    }

    /// <summary>
    /// Z starts need room above 10 + 5 + 1 = 16. X+ starts must lie at or below 28 - 6 = 22, and X-
    /// starts at or above 34. NaN depth is refused like a short one.
    /// </summary>
    [Theory]
    [InlineData("Z", 16.0, 13.0, "ok")]      // travel 6 = rise 5 + 1; depth 13 = 6 + 5 + 2
    [InlineData("Z", 15.9, 25.0, "start")]
    [InlineData("Z", 16.0, 12.9, "depth")]
    [InlineData("Z", 16.0, double.NaN, "depth")]
    [InlineData("X+", 22.0, 13.0, "ok")]
    [InlineData("X+", 22.1, 25.0, "start")]
    [InlineData("X+", 22.0, 12.9, "depth")]
    [InlineData("X-", 34.0, 13.0, "ok")]
    [InlineData("X-", 33.9, 25.0, "start")]
    public void Geometry_NeedsRoomAboveTheRiseAndDepthPastTheCorrection(string label, double start, double maxDepth, string expected)
    {
        TouchProbeAxes.TryParse(label, out var axis);
        // Puts start into the pose's probing coordinate, leaving the other coordinates of (40, 20,
        // 20).
        var from = TouchProbeAxes.With(axis, At(40, 20, 20), start);

        string? refusal = axis == TouchProbeAxis.Z
            ? TouchReference.GeometryRefusal(new TouchReference(10, 40, 20, Fast, Fine), from, maxDepth, 5, 5)
            : TouchAxisReference.GeometryRefusal(new TouchAxisReference(axis, 28, 20, 20, 20, Fast, Fine), from, maxDepth, 5, 5);

        Assert.Equal(expected switch
        {
            "ok" => null,
            "start" => axis == TouchProbeAxis.Z ? TouchSenseText.RaiseStartPoint(6) : TouchSenseText.MoveStartAway(axis, 6),
            _ => axis == TouchProbeAxis.Z ? TouchSenseText.RaiseMaxDepth(13) : TouchSenseText.RaiseMaxTravel(13),
        }, refusal);
        // With no saved reference there is nothing to check the geometry against, so no refusal.
        Assert.Null(TouchAxisReference.GeometryRefusal(null, from, maxDepth, 5, 5));
    }
}
