/*
 * Runs the adaptation block AdaptStep, and its manual form, against TestCell and checks where the
 * named points end up, which fit the run record keeps and when the run is refused. Features are
 * seeded as camera views through cell.Views, the review of the located anchors is answered by a
 * delegate built by Answer, and the per-block values are JSON strings built by Inputs. Several
 * tests first run TouchSenseStep on the same scope, so that a kept height or plane is in place
 * before AdaptStep runs. One test feeds a first run's record into a second run as its replay
 * inputs.
 */
using System.Text.Json;
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;

namespace EvraNix.Automation.Tests;

public class AdaptTests
{
    /// <summary>
    /// The values text lands inside the a1 object right after its array, and the more text lands
    /// after the overrides object, so each must begin with a comma; for example, Inputs(",
    /// \"switchedOff\": true") switches a1 off.
    /// </summary>
    private static string Inputs(string values = "", string more = "") =>
        $$"""{ "rw.run.valueOverrides": { "a1": { "adaptPoints": ["A", "B"] {{values}} }, "t1": { "switchedOff": true } } {{more}} }""";

    /// <summary>A switched-off touch sense t1 replaying a kept height of 2 mm over A and B.</summary>
    private const string Height = """, "rw.run.replayHeights": { "t1": 2.0 }""";

    /// <summary>
    /// The review delegate takes nine arguments and uses only the second, the anchor names that
    /// were found, copying them into found when a list is given before it answers with the fixed
    /// verdict.
    /// </summary>
    private static AdaptReviewWire Answer(AdaptReview verdict, List<string>? found = null) =>
        (_, f, _, _, _, _, _, _, _) => { found?.AddRange(f); return Task.FromResult(verdict); };

    /// <summary>
    /// The angles 180, 0, 0 match the rotation that every taught pose in these tests' expected
    /// command strings carries.
    /// </summary>
    private static Pose3<double> At(double x, double y, double z) => new(x, y, z, 180, 0, 0);

    /// <summary>(x, y) turned by deg about the origin, then slid by (tx, ty).</summary>
    private static (double X, double Y) Turn(double tx, double ty, double deg, double x, double y)
    {
        // The standard 2-D rotation followed by a shift; for example, Turn(5, -3, 90, 1, 0) turns
        // (1, 0) to (0, 1) and slides it to (5, -2).
        double a = deg * Math.PI / 180;
        return (Math.Cos(a) * x - Math.Sin(a) * y + tx, Math.Sin(a) * x + Math.Cos(a) * y + ty);
    }

    /// <summary>
    /// Compares position only, to 1e-6, and ignores the rotation of got.
    /// </summary>
    private static void Near(double x, double y, double z, Pose3<double> got)
    {
        Assert.Equal(x, got.X, 1e-6);
        Assert.Equal(y, got.Y, 1e-6);
        Assert.Equal(z, got.Z, 1e-6);
    }

    /// <summary>
    /// Wraps both vectors as poses with no rotation so that the position overload can compare them.
    /// </summary>
    private static void Near(Vector3<double> want, Vector3<double> got) => Near(want.X, want.Y, want.Z, new(got.X, got.Y, got.Z, 0, 0, 0));

    private static PointFit KeptFit(TestCell cell)
    {
        // The kept fit sits in the run record under Fits, then the block id a1, then "fit", as a
        // flat array of numbers that TryUnpack must accept.
        var packed = cell.Record[RunRecordKeys.Fits]!["a1"]!["fit"]!.AsArray().Select(n => (double)n!).ToArray();
        Assert.True(PointFit.TryUnpack(packed, out var fit));
        return fit;
    }

    /// <summary>A cell whose features A and B were slid by (3, -2) and turned by 1.5° about the origin.</summary>
    private static TestCell Turned(Part? part = null)
    {
        var cell = new TestCell(part);
        foreach (var (name, x) in new[] { ("A", 50.0), ("B", 150.0) })
        {
            // A is taught at (50, 50) and B at (150, 50), so each view is the taught XY moved by
            // the same slide and turn that the tests later expect the fit to find.
            var (fx, fy) = Turn(3, -2, 1.5, x, 50);
            cell.Views.Set(name, At(fx, fy, TestCell.TaughtTop));
        }
        return cell;
    }

    [Fact]
    public async Task Adapt_FitsSlideAndTurn_AppliesThemAndKeepsTheFit()
    {
        var cell = Turned();
        var found = new List<string>();
        var scope = cell.Scope(Inputs(), review: Answer(AdaptReview.Accept([]), found));

        // S1 is given to the block along with the anchors, but it has no view, so only A and B are
        // located.
        await TestCell.Run(new AdaptStep("a1", ["A", "B", "S1"]), scope);

        // The review is shown only the anchors it located, in the order given.
        Assert.Equal(["A", "B"], found);
        var (bx, by) = Turn(3, -2, 1.5, 150, 50);
        Near(bx, by, TestCell.TaughtTop, scope.Pose("B"));
        // S1 is no anchor: the fit places it, its Z untouched.
        var (sx, sy) = Turn(3, -2, 1.5, 40, 20);
        // S1 is taught at (40, 20, 20), so the turned XY is expected with Z still 20 and Rz taking
        // the 1.5° turn.
        Near(sx, sy, 20, scope.Pose("S1"));
        Assert.Equal(1.5, scope.Pose("S1").Rz, 1e-6);
        Assert.Equal(1.5, KeptFit(cell).RotationDegrees, 1e-6);
    }

    [Fact]
    public async Task V1Adapt_MeasuresTheGivenNames_WithoutReview()
    {
        // A is seen 2 mm along X and 1 mm along Y from its taught (50, 50), and B is expected to
        // move by the same offset, to (152, 51).
        var cell = new TestCell();
        cell.Views.Set("A", At(52, 51, 10));
        cell.Views.Set("B", At(300, 300, 10)); // not a given name: must not be measured
        var scope = cell.Scope(); // no review wire: a review would end the run

        await TestCell.Run(new AdaptManuallyStep("v1", ["A"], ["A", "B"]), scope);

        Near(152, 51, 10, scope.Pose("B"));
    }

    [Fact]
    public async Task OperatorsOwnFit_ReplacesTheSolvedOne()
    {
        var cell = Turned();
        // The operator's answer [5, -3, 2] is read as a slide of (5, -3) and a 2° turn, and it
        // replaces the fit that the views would give.
        var scope = cell.Scope(Inputs(), review: Answer(AdaptReview.Accept([5, -3, 2])));

        await TestCell.Run(new AdaptStep("a1", ["A", "B"]), scope);

        var (ax, ay) = Turn(5, -3, 2, 50, 50);
        Near(ax, ay, 10, scope.Pose("A"));
        Assert.Equal(2, KeptFit(cell).RotationDegrees, 1e-9);
        Assert.Equal((5.0, -3.0), KeptFit(cell).Lateral.Translation);
    }

    [Theory]
    [InlineData("reject")]
    [InlineData("no wire")]
    public async Task ReviewNotAccepted_StopsTheRunBeforeAnyCorrection(string answer)
    {
        var cell = Turned();
        // With no review wire at all, the run is expected to end as cancelled instead of refused.
        var scope = cell.Scope(Inputs(), review: answer == "reject" ? Answer(AdaptReview.Reject("wrong part")) : null);
        var step = new AdaptStep("a1", ["A", "B"]);
        // Load runs first on its own, so the throw asserted below can only come from Run.
        step.Load(scope);

        if (answer == "reject")
            Assert.Contains("wrong part", (await Assert.ThrowsAsync<InvalidOperationException>(() => step.Run(scope))).Message);
        else
            await Assert.ThrowsAsync<OperationCanceledException>(() => step.Run(scope));

        // A still equals the pose held at TestCell.Points[4], and no fit is recorded, so nothing
        // was corrected before the stop.
        Assert.Equal(TestCell.Points[4].Pose, scope.Pose("A"));
        Assert.Null(cell.Record[RunRecordKeys.Fits]);
    }

    [Fact]
    public async Task NothingLocated_StopsTheRun()
    {
        // No view sees A or B.
        var cell = new TestCell();
        var scope = cell.Scope(Inputs(), review: Answer(AdaptReview.Accept([])));
        var step = new AdaptStep("a1", ["A", "B"]);
        step.Load(scope);

        var stop = await Assert.ThrowsAsync<InvalidOperationException>(() => step.Run(scope));

        Assert.Contains("nothing located the part", stop.Message);
        Assert.Equal(TestCell.Points[4].Pose, scope.Pose("A"));
        Assert.Null(cell.Record[RunRecordKeys.Fits]);

        // Under a touch-sensed height an adaptation with no views is refused as such.
        var heightCell = new TestCell();
        // The t1 replay in Height gives a kept height, so AdaptStep is refused with the
        // touch-sense text instead of the generic one.
        var height = heightCell.Scope(Inputs(more: Height),
            review: Answer(AdaptReview.Accept([])));
        await new TouchSenseStep("t1", "S1", ["A", "B"]).Run(height);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new AdaptStep("a1", ["A", "B"]).Run(height));
        Assert.Equal(TouchSenseText.AdaptationHasNoViews("Adaptation"), refused.Message);
    }

    [Fact]
    public async Task UnderATouchSensedHeight_DepthStaysOnTheTaughtZPlusTheHeight()
    {
        var cell = new TestCell();
        // Both views read Z 15, but the expected Z is 12, the taught 10 plus the replayed 2 mm
        // height; the views' depth is not used.
        cell.Views.Set("A", At(52, 51, 15));
        cell.Views.Set("B", At(152, 51, 15));
        var scope = cell.Scope(Inputs(more: Height),
            review: Answer(AdaptReview.Accept([])));
        await new TouchSenseStep("t1", "S1", ["A", "B"]).Run(scope);

        await TestCell.Run(new AdaptStep("a1", ["A", "B"]), scope);

        Near(52, 51, 12, scope.Pose("A"));
        Near(152, 51, 12, scope.Pose("B"));
    }

    [Fact]
    public async Task UnderATouchSensedPlane_SlidesInThePlaneAndTurnsAboutItsNormal()
    {
        // The measured plane rises 0.1 mm per mm of Y and lies 1 mm up at its centre (100, 50).
        const string planes = """
            , "rw.run.replayPlanes": { "t1": { "samples": [[40, 20, 10, 8], [160, 20, 10, 8], [160, 80, 10, 14], [40, 80, 10, 14]] } }
            """;
        // k is the length of (0, 0.1, 1), so normal and planeY are unit vectors; their dot product
        // is -0.1/k² + 0.1/k² = 0.
        double k = Math.Sqrt(1.01);
        var normal = new Vector3<double>(0, -0.1 / k, 1 / k);
        var planeY = new Vector3<double>(0, 1 / k, 0.1 / k);
        // Maps plane coordinates to world coordinates, measured from the plane's centre (100, 50,
        // 11) along world X and along planeY, which rises 0.1 mm per mm.
        Point3<double> World((double X, double Y) local) => new Point3<double>(100, 50, 11) + Vector3<double>.EX * local.X + planeY * local.Y;
        const double deg = 2;
        var cell = new TestCell();
        // The views also read 0.5 mm off the plane: depth is the touch sense's, not theirs.
        cell.Views.Set("A", new Pose3<double>(World(Turn(4, 3, deg, -50, 0)) + normal * 0.5, Rotation3<double>.FromEuler(180, 0, 0)));
        cell.Views.Set("B", new Pose3<double>(World(Turn(4, 3, deg, 50, 0)) + normal * 0.5, Rotation3<double>.FromEuler(180, 0, 0)));
        var scope = cell.Scope(Inputs(more: planes), review: Answer(AdaptReview.Accept([])));
        // The plane replay feeds four samples whose last value climbs from 8 at Y 20 to 14 at Y
        // 80, the 0.1 mm per mm slope that normal and planeY describe.
        await new TouchSenseStep("t1", "S1", ["A", "B"]) { ExtraStarts = ["S2", "S3"] }.Run(scope);

        await TestCell.Run(new AdaptStep("a1", ["A", "B"]), scope);

        var a = scope.Pose("A");
        var want = World(Turn(4, 3, deg, -50, 0));
        Near(want.X, want.Y, want.Z, a);
        // The torch stays square to the plane, and turns about its normal.
        double r = deg * Math.PI / 180;
        // The torch's Z axis must point into the plane (-normal), and its X axis must be world X
        // turned 2° about the normal inside the plane.
        Near(-normal, a.Rotation.Rotate(Vector3<double>.EZ));
        Near(Vector3<double>.EX * Math.Cos(r) + planeY * Math.Sin(r), a.Rotation.Rotate(Vector3<double>.EX));
        Assert.NotNull(KeptFit(cell).PlaneFrame);
    }

    [Fact]
    public async Task SwitchedOff_ReplaysTheKeptHeightAndFit_WithoutProbingOrMeasuring()
    {
        // Run 1 probes a top raised 2.4 mm, then adapts; its record becomes run 2's replay inputs.
        string probe = $$""" "t1": { {{TestCell.Probing()}}, "referenceZ": 10.0, "referenceStartX": 40, "referenceStartY": 20 """;
        var first = Turned(new Part(0, 200, 0, 100, 12.4, BottomZ: 0));
        var measuring = first.Scope($$"""{ "rw.run.valueOverrides": { "a1": { "adaptPoints": ["A", "B"] }, {{probe}} } } }""",
            review: Answer(AdaptReview.Accept([])));
        await TestCell.Run(new TouchSenseStep("t1", "S1", ["A", "B"]), measuring);
        await TestCell.Run(new AdaptStep("a1", ["A", "B"]), measuring);

        // The second cell has no views and no part: nothing is probed or measured again.
        var second = new TestCell(new Part(0, 0, 0, 0, 0));
        // The second run's replay inputs are the first run's KeptHeights and Fits copied verbatim
        // as JSON.
        var replay = second.Scope($$"""
            { "rw.run.valueOverrides": { "a1": { "switchedOff": true }, {{probe}}, "switchedOff": true } },
              "rw.run.replayHeights": {{first.Record[RunRecordKeys.KeptHeights]!.ToJsonString()}},
              "rw.run.replayFits": {{first.Record[RunRecordKeys.Fits]!.ToJsonString()}} }
            """);
        await TestCell.Run(new TouchSenseStep("t1", "S1", ["A", "B"]), replay);
        await TestCell.Run(new AdaptStep("a1", ["A", "B"]), replay);

        foreach (var name in new[] { "A", "B" })
        {
            Near(measuring.Pose(name).X, measuring.Pose(name).Y, measuring.Pose(name).Z, replay.Pose(name));
            Assert.Equal(measuring.Pose(name).Rz, replay.Pose(name).Rz, 1e-6);
        }
        Assert.Equal(12.4, replay.Pose("A").Z, 0.3);
        // An empty command list shows that the replaying run moved the arm neither to probe nor to
        // measure.
        Assert.Empty(second.Robot.Commanded);
        Assert.NotNull(second.Record[RunRecordKeys.ReplayedFits]!["a1"]);
        // The replaying run records its reuse under ReplayedFits and keeps no fit of its own under
        // Fits.
        Assert.Null(second.Record[RunRecordKeys.Fits]);
    }

    [Theory]
    [InlineData("none kept")]
    [InlineData("other poses")]
    [InlineData("kept under a plane")]
    public async Task SwitchedOff_RefusesAFitItCannotReuse(string kept)
    {
        // The three rows differ in one thing each: no kept fit at all, a kept original pose for A
        // at X 51 where A is taught at 50, or a fit kept with a plane frame.
        double ax = kept == "other poses" ? 51 : 50;
        Pose3<double>? frame = kept == "kept under a plane" ? new Pose3<double>(100, 50, 11, 5, 0, 0) : null;
        var fit = JsonSerializer.Serialize(PointFit.From(PlanarFit.FromComponents(1, 0, 0), [], frame).Pack());
        var replay = kept == "none kept" ? "" : $$"""
            , "rw.run.replayFits": { "a1": { "span": ["A", "B"],
              "original": [[{{ax}}, 50, 10, 180, 0, 0], [150, 50, 10, 180, 0, 0]], "fit": {{fit}} } }
            """;
        var cell = new TestCell();
        var scope = cell.Scope(Inputs(""", "switchedOff": true""", replay));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new AdaptStep("a1", ["A", "B"]).Run(scope));

        Assert.Equal(AdaptRuntime.NothingToReuse, refused.Message);
        Assert.Equal(TestCell.Points[4].Pose, scope.Pose("A"));
        // The frame message is logged only in the plane row, while all three rows share the same
        // refusal text.
        Assert.Equal(frame is not null, cell.Log.Has(TouchSenseText.KeptFitInAnotherFrame(true)));
    }
}
