using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;

namespace EvraNix.Automation.Tests;

public class TouchSenseTests
{
    private const string Quick = """ "fastSpeed": {"mmPerSecond": 40}, "fineSpeed": {"mmPerSecond": 5}, "approachSpeed": {"mmPerSecond": 100} """;

    private static string Values(string block) => $$"""{ "rw.run.valueOverrides": { "t1": { {{block}} } } }""";

    private static string HeightReference(double x = 40, double y = 20) =>
        $$""" {{Quick}}, "referenceZ": 10.0, "referenceStartX": {{x}}, "referenceStartY": {{y}} """;

    [Fact]
    public async Task AlongZ_MeasuresTheRaisedTopAndCorrectsTheSpan()
    {
        var cell = new TestCell(new Part(0, 200, 0, 100, 12.4, BottomZ: 0));
        var scope = cell.Scope(Values(HeightReference()));
        var step = new TouchSenseStep("t1", "S1", ["A", "B"]);
        step.Load(scope);

        await step.Run(scope);

        Assert.Equal(2.4, step.Correction.Dz, 0.05);
        Assert.Equal(TestCell.TaughtTop + step.Correction.Dz, scope.Pose("B").Z, 1e-9);
        Assert.Equal(step.Correction.Dz, scope.HeightOffsetMm);
        Assert.Equal(step.Correction.Dz, (double)cell.Record[RunRecordKeys.KeptHeights]!["t1"]!);
    }
}
