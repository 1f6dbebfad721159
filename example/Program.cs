// The host's part: builds the stand-in cell and a RunScope over it, creates the blocks the way an
// emitted program does and runs them; then runs the program again with the first run's record
// carried into the replay inputs and the touch sense and adaptation switched off.
using System.Text.Json;
using System.Text.Json.Nodes;
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;

// The cell: the part's top was taught at Z 10 and now lies at 12.4; its features moved 2 mm in X.
var robot = new StandInRobot("arm", new Pose3<double>(0, 0, 80, 180, 0, 0));
var welder = new StandInWelder("welder", robot, new Part(0, 200, 0, 100, 12.4, BottomZ: 0));
var tilt = new StandInRotaryAxis("Tilt", 90);
var slide = new StandInLinearAxis("Slide", 100);
// Views are set for A and C only, not B. Each lies 2 mm in X and 2.4 mm in Z from its taught pose,
// so A, taught at 50, 50, 10, is seen at 52, 50, 12.4.
var views = new StandInAdaptivePoints();
views.Set("A", Taught(52, 50, 12.4));
views.Set("C", Taught(152, 50, 12.4));

// Q carries a positioner sample, which EnsureTaughtAxesAsync drives to its taught value when it
// stands farther off than its tolerance. J carries six joint samples, the exact count TaughtJoints
// needs before it returns a posture.
TaughtPointSeed[] points =
[
    Seed("Q", 20, 20, 40) with { Axes = [new TaughtAxisSample("positioner", "Tilt", AxisKind.Revolving, 15)] },
    Seed("J", 20, 20, 60) with { Axes = Joints(0, -30, 45, 0, 75, 0) },
    Seed("S1", 40, 20, 20),
    Seed("A", 50, 50, 10), Seed("B", 100, 50, 10), Seed("C", 150, 50, 10),
    Seed("E", 140, 80, 10), Seed("X", 180, 80, 10), Seed("M", 120, 80, 10),
];

// Each block is a closure that loads its step against the scope it is given and then runs it. The
// same step objects therefore serve both runs, loaded again for each run's scope.
var blocks = new List<Func<RunScope, Task>>();
void Add(BlockStep step) => blocks.Add(scope => { step.Load(scope); return step.Run(scope); });
// An axis step gets its axis passed directly rather than looked up through the scope.
void AddAxis(AxisMoveStep step, IMotionAxis axis) => blocks.Add(scope => { step.Load(scope); return step.Run(scope, axis); });

Add(new MovePtpStep("b1", "Q", Velocity.Percentage(50)));
Add(new MoveJointsStep("b2", "J"));
Add(new TouchSenseStep("b3", "S1", ["A", "B", "C"], "Height"));
Add(new AdaptStep("b4", ["A", "B", "C"]));
Add(new WeaveOnStep("b5", WeaveInstruction.Pendulum, WeaveSwingType.Sine, 2, 3, false, 0, 0, false, 0, 0));
Add(new SeamTraceMoveStep("b6", ["A", "B", "C"], Velocity.MmPerSecond(8), SplineSmoothness.Smooth));
Add(new WeaveOffStep("b7", WeaveInstruction.Pendulum));
Add(new CornerStep("b8", "C", "E", "X", 5, Velocity.Percentage(20), Velocity.MmPerSecond(10)));
Add(new CircularStep("b9", "E", "X", Velocity.MmPerSecond(10)));
Add(new CircleStep("b10", "X", "M", 20, 0, 0, 0, 360, true, false, 0, 0, Velocity.MmPerSecond(50)));
AddAxis(new AxisMoveStep("b11", "positioner", "Tilt", "Tilt", AxisKind.Rotary, AxisOperation.MoveAbsolute, 30, 45, false), tilt);
AddAxis(new AxisMoveStep("b12", "linearTrack", "Slide", "Slide", AxisKind.Linear, AxisOperation.MoveRelative, 100, 50, false)
{
    Rows = [new AxisSyncRow(50, "B", 20), new AxisSyncRow(100, "C", 20)],
}, slide);
Add(new DelayStep("b13", 0.2));
Add(new PauseStep("b14", "Check the bead, then continue."));

// b4's stored adaptPoints narrow the block's A, B, C to A and C through RunScope.AdaptPoints. This
// same text goes into both runs' value overrides.
var values = """
    {
      "b3": { "referenceZ": 10.0, "referenceStartX": 40, "referenceStartY": 20 },
      "b4": { "adaptPoints": ["A", "C"] }
    }
    """;
// b6 is both the first and the last block of the only weld stretch, the two sets that
// EnterStretchIfStart and LeaveStretchIfEnd check.
var first = await RunAsync("run-1", $$"""{ "rw.run.valueOverrides": {{values}}, "rw.run.stretchStarts": ["b6"], "rw.run.stretchEnds": ["b6"] }""");

// The host carries what the first run kept into the second run's replay inputs.
var replay = JsonNode.Parse($$"""{ "rw.run.valueOverrides": {{values}} }""")!.AsObject();
// DeepClone is needed because a JsonNode can belong to only one parent. Where the first run kept
// nothing, the key holds null, which TryReplay passes over since it reads only an object.
replay[RunInputKeys.ReplayHeights] = first[RunRecordKeys.KeptHeights]?.DeepClone();
// The second run applies this fit only if its span and original poses match within 1e-6 and its
// frame kind matches the run's height plane.
replay[RunInputKeys.ReplayFits] = first[RunRecordKeys.Fits]?.DeepClone();
replay[RunInputKeys.ReplayAnchorMeasurements] = first[RunRecordKeys.AnchorMeasurements]?.DeepClone();
// IsSwitchedOff reads this flag per block, so b3 and b4 are marked off for the second run.
replay[RunInputKeys.ValueOverrides]!["b3"]!["switchedOff"] = true;
replay[RunInputKeys.ValueOverrides]!["b4"]!["switchedOff"] = true;
var second = await RunAsync("run-2", replay.ToJsonString());
// The exit code is 1 when the second run recorded no replayed height or no replayed fit, else 0.
return second[RunRecordKeys.ReplayedHeights] is null || second[RunRecordKeys.ReplayedFits] is null ? 1 : 0;

async Task<JsonObject> RunAsync(string runId, string inputs)
{
    Console.WriteLine($"=== {runId}");
    var logger = new ConsoleLogger();
    var context = new StandInProgramContext(new RunId(runId), logger, false,
        robot, welder, new StandInPositioner(tilt), new StandInTrack(slide), views);
    var record = new JsonObject();
    // The robot is shared by both runs, so only the commands after this count belong to this run.
    int commandedBefore = robot.Commanded.Count;
    var scope = new RunScope(context, points, JsonDocument.Parse(inputs).RootElement, record,
        new DelegateRunProgress((id, state) => Console.WriteLine($"  {id}: {(StepState)state}")),
        (id, message, ct) =>
        {
            // This prompt returns at once, so a block that waits on the operator carries on
            // without stopping.
            Console.WriteLine($"  operator, at {id}: {message} — continuing");
            return Task.CompletedTask;
        },
        (id, found, taught, measured, missing, reasons, missingTaught, state, ct) =>
        {
            Console.WriteLine($"  operator reviews {id} ({state}): found {string.Join(", ", found)}; missing {string.Join(", ", missing)} — accepted");
            // ReviewAdaptationAsync interrupts the run on any verdict that is not Answered, so
            // this review accepts at once.
            return Task.FromResult(AdaptReview.Accept([]));
        });
    // Blocks run strictly one after another, and an exception from any of them ends RunAsync
    // there.
    foreach (var block in blocks)
        await block(scope);
    Console.WriteLine($"  {scope.BlocksCompleted} of {scope.BlocksStarted} blocks completed; the robot was commanded:");
    foreach (var line in robot.Commanded.Skip(commandedBefore))
        Console.WriteLine("    " + line);
    Console.WriteLine($"  record: {record.ToJsonString()}");
    return record;
}

static Pose3<double> Taught(double x, double y, double z) => new(x, y, z, 180, 0, 0);

static TaughtPointSeed Seed(string name, double x, double y, double z) => new(name, name, 0, name, Taught(x, y, z));

// The index gives the names J1 to J6, in the order the angles are given.
static TaughtAxisSample[] Joints(params double[] angles) =>
    angles.Select((a, i) => new TaughtAxisSample("robot", "J" + (i + 1), AxisKind.Revolving, a)).ToArray();

/// <summary>Prints each log line, marked by its level.</summary>
sealed class ConsoleLogger : ILogger
{
    /// <summary>
    /// Nothing opens a scope, and only Information and above is printed, so SetHeightOffset's Debug
    /// lines are dropped.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel))
            Console.WriteLine($"  [{logLevel}] {formatter(state, exception)}");
    }
}
