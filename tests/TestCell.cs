using System.Text.Json;
using System.Text.Json.Nodes;
using EvraNix.Automation.ProgramModel;
using EvraNix.Automation.StandIn;
using EvraNix.Drawing;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.Tests;

/// <summary>The stand-in cell a test runs blocks against: a part whose top was taught at Z 10.</summary>
internal sealed class TestCell
{
    public const double TaughtTop = 10.0;

    public static readonly Pose3<double> Home = new(100, 50, 60, 180, 0, 0);

    /// <summary>The taught points: S1..S4 probe starts 10 mm above the part, A and B weld points on it.</summary>
    public static readonly TaughtPointSeed[] Points =
    [
        Seed("S1", 40, 20, 20), Seed("S2", 160, 20, 20), Seed("S3", 160, 80, 20), Seed("S4", 40, 80, 20),
        Seed("A", 50, 50, TaughtTop), Seed("B", 150, 50, TaughtTop),
    ];

    public TestCell(Part? part = null, bool dryRun = false)
    {
        Robot = new StandInRobot("arm", Home);
        Welder = new StandInWelder("welder", Robot, part ?? new Part(0, 200, 0, 100, TaughtTop, BottomZ: 0));
        Tilt = new StandInRotaryAxis("Tilt", 90);
        Slide = new StandInLinearAxis("Slide", 200);
        Context = new StandInProgramContext(new RunId("test"), Log, dryRun, Robot, Welder,
            new StandInPositioner(Tilt), new StandInTrack(Slide), Views);
    }

    public StandInRobot Robot { get; }
    public StandInWelder Welder { get; }
    public StandInRotaryAxis Tilt { get; }
    public StandInLinearAxis Slide { get; }
    public StandInAdaptivePoints Views { get; } = new();
    public StandInProgramContext Context { get; }
    public ListLogger Log { get; } = new();
    public JsonObject Record { get; } = new();

    public static TaughtPointSeed Seed(string name, double x, double y, double z, params TaughtAxisSample[] axes) =>
        new(name, name, 0, name, new Pose3<double>(x, y, z, 180, 0, 0)) { Axes = axes };

    /// <summary>
    /// The stored speeds of a touch sense that must complete on a loaded machine: a fast pass whose
    /// stop, even 400 ms late, is cleared by the retract, and a quick approach between starts.
    /// </summary>
    public static string Probing(double fast = 10) =>
        $$""" "fastSpeed": {"mmPerSecond": {{fast}}}, "fineSpeed": {"mmPerSecond": 5}, "approachSpeed": {"mmPerSecond": 400}, "retractMm": 5 """;

    /// <summary>Loads <paramref name="step"/> and runs it, as an emitted program does.</summary>
    public static async Task Run(BlockStep step, RunScope scope, params Pose3<double>[] points)
    {
        step.Load(scope);
        await step.Run(scope, points);
    }

    public static async Task Run(AxisMoveStep step, RunScope scope, IMotionAxis axis)
    {
        step.Load(scope);
        await step.Run(scope, axis);
    }

    /// <summary>A run over this cell with the given run inputs (JSON).</summary>
    public RunScope Scope(string inputs = "{}", IReadOnlyList<TaughtPointSeed>? points = null, AdaptReviewWire? review = null,
        OperatorPromptWire? prompt = null, IRunProgress? progress = null, CancellationToken token = default) =>
        new(Context, points ?? Points, JsonDocument.Parse(inputs).RootElement, Record, progress, prompt, review, token);
}

/// <summary>Keeps every formatted log line.</summary>
internal sealed class ListLogger : ILogger
{
    private readonly List<string> _lines = [];

    public IReadOnlyList<string> Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public bool Has(string text) => Lines.Any(l => l.Contains(text, StringComparison.Ordinal));

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (_lines) _lines.Add(formatter(state, exception));
    }
}

/// <summary>An arm that can neither weave nor stop a move on touch, with a native ring; its ring and arcs answer as told.</summary>
internal sealed class PlainRobot : IRobot, IFullCircleRobot
{
    private int _arcs;
    public Func<int> Ring { get; init; } = () => 0;
    public Func<int, int> Arc { get; init; } = _ => 0;
    public string Id => "plain robot";
    public int MoveLin(Pose3<double> target, Velocity velocity) => 0;
    public int MovePtp(Pose3<double> target, Velocity velocity) => 0;
    public int MoveCircular(Pose3<double> via, Pose3<double> target, Velocity velocity) => Arc(++_arcs);
    public int MoveSpline(Pose3<double>[] route, Velocity velocity, SplineSmoothness smoothness) => 0;
    public int MoveCorner(Pose3<double> entry, Pose3<double> destination, Pose3<double> exit, double radius, Velocity turn, Velocity travel) => 0;
    public int MoveJoint(Joints joints) => 0;
    public bool TryGetActualPose(ref Pose3<double> pose) => false;
    public int MoveFullCircle(Pose3<double> p1, Pose3<double> p2, Velocity travel) => Ring();
}
