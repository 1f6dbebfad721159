#pragma warning disable CS0618 // RunPoint is obsolete, and still has to work.
using System.Text.RegularExpressions;
using EvraNix.Automation.ProgramModel;
using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.Tests;

public class RunTests
{
    /// <summary>
    /// Half is 50 % speed; commanded moves show it as "50 %".
    /// </summary>
    private static readonly Velocity Half = Velocity.Percentage(50);

    /// <summary>
    /// Single throws if the seed list holds no point with that name, or more than one.
    /// </summary>
    private static Pose3<double> Taught(string name) => TestCell.Points.Single(p => p.Name == name).Pose;

    private static Task Move(RunScope scope, string id, string target) => TestCell.Run(new MovePtpStep(id, target, Half), scope);

    [Fact]
    public async Task SwitchedOffAndUnlistedBlocks_DoNotRun()
    {
        var cell = new TestCell();
        // "off" and "t1" are switched off, only "on" and "off" are listed to execute, and t1 has a
        // replay height of 1.5.
        var scope = cell.Scope("""
            { "rw.run.valueOverrides": { "off": { "switchedOff": true }, "t1": { "switchedOff": true } },
              "rw.run.executeBlocks": ["on", "off"], "rw.run.replayHeights": { "t1": 1.5 } }
            """);

        await Move(scope, "on", "B");
        // This block is switched off, and the next one is not in the execute list, so neither
        // commands the robot.
        await Move(scope, "off", "A");
        await Move(scope, "out", "S1");
        // A switched-off block that acts still does so where the run does not execute it.
        await new TouchSenseStep("t1", "S1", ["A"]).Run(scope);

        // Any execute list makes the run partial; a scope with no settings is not.
        Assert.True(scope.IsPartialRun);
        Assert.False(cell.Scope().IsPartialRun);
        Assert.Equal([$"MovePtp {Taught("B")} {Half}"], cell.Robot.Commanded);
        Assert.Equal(1, scope.BlocksStarted);
        Assert.Equal(1.5, scope.HeightOffsetMm);
    }

    [Fact]
    public async Task Pause_HoldsTheNextBlock_AndStopsATurningAxisUntilResumed()
    {
        var cell = new TestCell();
        // Q adds a positioner Tilt of 3 so the paused move would also have to turn an axis.
        var points = TestCell.Points.Append(TestCell.Seed("Q", 60, 40, 30, new TaughtAxisSample("positioner", "Tilt", AxisKind.Revolving, 3))).ToArray();
        var scope = cell.Scope(points: points);
        // The slide is set running at velocity 50 before the pause so that its stop can be seen.
        await new AxisMoveStep("v1", "track", "Slide", "Slide", AxisKind.Linear, AxisOperation.MoveVelocity, 0, 50, false).Run(scope, cell.Slide);
        scope.Paused = true;

        // The move is started but not awaited; the pause must hold it before any command goes out.
        var held = Move(scope, "m1", "Q");
        await Task.Delay(150);
        // Sampling 150 ms in and then 50 ms later shows the slide has stopped rather than simply
        // slowed.
        double stoppedAt = cell.Slide.Offset!.Value.Value;
        await Task.Delay(50);

        Assert.False(held.IsCompleted);
        Assert.Empty(cell.Robot.Commanded);
        // The tilt stays at 0, so the taught axis move was held too.
        Assert.Equal(0.0, (double)cell.Tilt.Angle!.Value);
        Assert.Equal(stoppedAt, cell.Slide.Offset!.Value.Value);
        scope.Paused = false;
        await held.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(cell.Robot.Commanded);
        await Task.Delay(50);
        // After resuming, the slide moves on past where it stopped.
        Assert.True(cell.Slide.Offset!.Value.Value > stoppedAt);
        // The velocity move is stopped so it does not outlive the test.
        await cell.Slide.StopAsync(default);
    }

    [Fact]
    public async Task Run_ReportsEachBlockAsItEnds()
    {
        var states = new List<(string, StepState)>();
        // The list is locked because reports may come from other threads.
        var progress = new DelegateRunProgress((id, s) => { lock (states) states.Add((id, (StepState)s)); });
        using var stop = new CancellationTokenSource();
        var cell = new TestCell();
        // The prompt fails "bad" and cancels the run for any other block, so "cut" ends
        // interrupted.
        var scope = cell.Scope(progress: progress, token: stop.Token, prompt: (id, _, _) =>
        {
            if (id == "bad") return Task.FromException(new InvalidOperationException("no answer"));
            stop.Cancel();
            return Task.CompletedTask;
        });

        await Move(scope, "m1", "B");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new PauseStep("bad", "?").Run(scope));
        await new PauseStep("cut", "?").Run(scope); // the run was stopped while the block waited
        // Once stopped, a new block throws at once and is neither reported nor logged.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Move(scope, "late", "A"));

        Assert.Equal(
        [
            ("m1", StepState.Running), ("m1", StepState.Done), ("bad", StepState.Running), ("bad", StepState.Faulted),
            ("cut", StepState.Running), ("cut", StepState.Interrupted),
        ], states);
        // Three blocks started (m1, bad, cut) but only m1 completed; "late" is not counted.
        Assert.Equal((3, 1), (scope.BlocksStarted, scope.BlocksCompleted));
        Assert.True(cell.Log.Has("run test block m1 [MovePtpStep] started"));
        foreach (var (id, type, outcome) in new[] { ("m1", "MovePtpStep", "completed"), ("bad", "PauseStep", "faulted"), ("cut", "PauseStep", "interrupted") })
            Assert.Contains(cell.Log.Lines, l => Regex.IsMatch(l, $@"^run test block {id} \[{type}\] {outcome} in \d+ ms$"));
        Assert.DoesNotContain(cell.Log.Lines, l => l.Contains("block late"));

        // Queued work reports when it ends; the drain waits for it.
        var queued = new TaskCompletionSource();
        // CompleteWhen ties "q" to a pending task. The drain waits for that task, and its
        // exception is reported as Faulted.
        progress.CompleteWhen("q", queued.Task);
        var drained = progress.DrainAsync();
        Assert.False(drained.IsCompleted);
        queued.SetException(new IOException());
        await drained;
        Assert.Equal(("q", StepState.Faulted), states[^1]);

        // A block whose device wait throws on the run's stop is interrupted, not faulted.
        using var halt = new CancellationTokenSource();
        // A new cell and token keep this case apart from the run already stopped above.
        var moving = new List<(string, StepState)>();
        var slow = new TestCell();
        var axisRun = slow.Scope(token: halt.Token, progress: new DelegateRunProgress((id, s) =>
        {
            moving.Add((id, (StepState)s));
            // The stop comes 100 ms after the block reports Running, while a 1000 mm move at speed
            // 10 is still under way.
            if (s == (int)StepState.Running) halt.CancelAfter(100);
        }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TestCell.Run(
            new AxisMoveStep("y", "track", "Slide", "Slide", AxisKind.Linear, AxisOperation.MoveAbsolute, 1000, 10, false), axisRun, slow.Slide));
        Assert.Equal([("y", StepState.Running), ("y", StepState.Interrupted)], moving);
        Assert.True(slow.Log.Has("block y [AxisMoveStep] interrupted"));

        // A sink that is gone never fails the run.
        var gone = new TestCell();
        // The progress sink throws as though disposed, yet the move is still commanded.
        await Move(gone.Scope(progress: new DelegateRunProgress((_, _) => throw new ObjectDisposedException("sink"))), "m1", "B");
        Assert.Single(gone.Robot.Commanded);
    }

    [Fact]
    public async Task WaitSlot_NamesTheBlockWhileItRuns()
    {
        // The scope is declared first so the prompt lambda can read its wait slot while the block
        // runs.
        RunScope scope = null!;
        RunWait during = default;
        bool read = false;
        scope = new TestCell().Scope(prompt: (_, _, _) =>
        {
            read = scope.Waits.TryRead(out during);
            return Task.CompletedTask;
        });

        await new PauseStep("p1", "?").Run(scope);

        Assert.True(read);
        Assert.Equal(("p1", "PauseStep", "PauseStep"), (during.Block, during.BlockType, during.Call));
        // Once the block ends, the wait slot is empty again.
        Assert.False(scope.Waits.TryRead(out _));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WeldStretch_ArcOnThroughItsBlocks_OffAfterItHoweverItEnded(bool skipWeldPaths)
    {
        var arc = new List<bool>();
        var cell = new TestCell();
        // The stretch runs from p1 to p2. The prompt records the welder's state in each block, and
        // p2 fails.
        var scope = cell.Scope($$"""
            { "rw.run.stretchStarts": ["p1"], "rw.run.stretchEnds": ["p2"], "rw.run.skipWeldPaths": {{(skipWeldPaths ? "true" : "false")}} }
            """, prompt: (id, _, _) =>
        {
            arc.Add(cell.Welder.WeldingStart);
            return id == "p2" ? Task.FromException(new InvalidOperationException("torch")) : Task.CompletedTask;
        });

        await new PauseStep("p1", "?").Run(scope);
        await new PauseStep("mid", "?").Run(scope);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new PauseStep("p2", "?").Run(scope));

        // The arc is on in all three blocks unless weld paths are skipped, and it is off after the
        // stretch even though p2 failed.
        Assert.Equal([!skipWeldPaths, !skipWeldPaths, !skipWeldPaths], arc);
        Assert.False(cell.Welder.WeldingStart);
    }

    [Fact]
    public async Task ArcOffLead_SwitchesTheArcOffThatLongBeforeTheArmArrives()
    {
        var cell = new TestCell();
        // The stretch is m0 to m1, with the arc going off 500 ms before m1 arrives.
        var scope = cell.Scope("""
            { "rw.run.stretchStarts": ["m0"], "rw.run.stretchEnds": ["m1"], "rw.run.stretchTiming": { "arcOffLeadMs": 500 } }
            """);
        // After the first block of the stretch, the arc is on.
        await new MovePtpStep("m0", "A", Half).Run(scope, Taught("A"));
        Assert.True(cell.Welder.WeldingStart);

        // The arm travels the 100 mm from A to B at 100 mm/s: the arc goes off about 50 mm short of B.
        double? leftWhenOff = null;
        // The thread polls every millisecond until the arc goes off, then records how far the arm
        // still is from B.
        var watch = new Thread(() =>
        {
            while (cell.Welder.WeldingStart) Thread.Sleep(1);
            leftWhenOff = Point3<double>.Distance(cell.Robot.Pose.Position, Taught("B").Position);
        });
        watch.Start();
        await new MovePtpStep("m1", "B", Velocity.MmPerSecond(100)).Run(scope, Taught("B"));
        watch.Join();

        Assert.NotNull(leftWhenOff);
        // 20 to 80 mm around the expected 50 mm allows for timing jitter.
        Assert.InRange(leftWhenOff!.Value, 20, 80);
    }

    [Fact]
    public async Task TaughtAxes_MovedBeforeTheBlock_RefusedWhereTheCellHasNone()
    {
        var cell = new TestCell();
        // Q carries a robot joint, a positioner Tilt and a track Slide. R carries a positioner
        // Turn axis that the test cell does not have.
        TaughtPointSeed[] points =
        [
            TestCell.Seed("Q", 60, 40, 30, new TaughtAxisSample("robot", "J1", AxisKind.Revolving, 10),
                new TaughtAxisSample("positioner", "Tilt", AxisKind.Revolving, 4), new TaughtAxisSample("linearTrack", "Slide", AxisKind.Linear, 8)),
            TestCell.Seed("R", 60, 40, 30, new TaughtAxisSample("positioner", "Turn", AxisKind.Revolving, 4)),
        ];
        var scope = cell.Scope(points: points);

        await Move(scope, "m1", "Q");
        var refused = await Assert.ThrowsAsync<TaughtAxisRefusedException>(() => Move(scope, "m2", "R"));

        // Q's Tilt of 4 and Slide of 8 were reached. R was refused before its move, so only Q's
        // command went out.
        Assert.Equal(4, (double)cell.Tilt.Angle!.Value, 1e-6);
        Assert.Equal(8, cell.Slide.Offset!.Value.Value, 1e-6);
        Assert.Equal(("R", "positioner", "Turn"), (refused.PointName, refused.DeviceRole, refused.AxisName));
        Assert.Single(cell.Robot.Commanded);
    }

    [Fact]
    public void DeviceLease_RefusesADeviceAnotherScopeHolds()
    {
        var cell = new TestCell();
        // Two scopes share one cell's devices.
        var (one, two) = (cell.Scope(), cell.Scope());
        using (one.LeaseDevices([cell.Robot]))
        {
            var refused = Assert.Throws<InvalidOperationException>(() => two.LeaseDevices([cell.Welder, cell.Robot]));
            // The refusal names the robot as "arm".
            Assert.Equal(TouchSenseText.DeviceInUse("arm"), refused.Message);
            two.LeaseDevices([cell.Welder]).Dispose(); // what the refused lease had taken is given back
        }
        // Once the first lease is disposed, the robot is free for the other scope.
        two.LeaseDevices([cell.Robot]).Dispose();
    }

    [Fact]
    public async Task Load_ReadsStoredValues_FallsBackToTheSeedOnMissingOrCorrupt()
    {
        var cell = new TestCell();
        var m3 = new MovePtpStep("m3", "B", Half);
        // The first run loads 120 mm/s for m3 from its override.
        await TestCell.Run(m3, cell.Scope("""{ "rw.run.valueOverrides": { "m3": { "travel": { "mmPerSecond": 120 } } } }"""));
        // m1 gets a valid 33 mm/s. m3's bare 33 and ax's string "7" are not in the stored form, so
        // both are corrupt.
        var scope = cell.Scope("""
            { "rw.run.valueOverrides": { "m1": { "travel": { "mmPerSecond": 33 } }, "m3": { "travel": 33 }, "ax": { "target": "7" } } }
            """);

        await Move(scope, "m1", "B");
        await Move(scope, "m2", "B");
        await TestCell.Run(m3, scope); // reloaded: the seed, not the value it last loaded
        await TestCell.Run(new AxisMoveStep("ax", "track", "Slide", "Slide", AxisKind.Linear, AxisOperation.MoveAbsolute, 2, 100, true), scope, cell.Slide);

        // The speed is the text after the last ")" and its space: m3 at 120, m1 at 33, then m2 and
        // the reloaded m3 at the seed 50 %.
        Assert.Equal(["120 mm/s", "33 mm/s", "50 %", "50 %"], cell.Robot.Commanded.Select(c => c[(c.LastIndexOf(')') + 2)..]));
        // The corrupt target "7" is ignored and the seed target of 2 is used.
        Assert.Equal(2, cell.Slide.Offset!.Value.Value, 1e-6);
        Assert.True(cell.Log.Has("block m3: the stored value 'travel' is corrupt"));
        Assert.True(cell.Log.Has("block ax: the stored value 'target' is corrupt"));
        Assert.False(cell.Log.Has("block m1: the stored value"));
    }

    [Fact]
    public async Task RunPoint_ReadsAndWritesTheRunsPoseTable()
    {
        var cell = new TestCell();
        // t1 is switched off but replays a height of 2.0, which shifts the run's poses.
        var scope = cell.Scope("""{ "rw.run.valueOverrides": { "t1": { "switchedOff": true } }, "rw.run.replayHeights": { "t1": 2.0 } }""");
        var a = new RunPoint(scope, "A");
        await new TouchSenseStep("t1", "S1", ["A"]).Run(scope);

        // Read through RunPoint, A reflects that shift, giving Z 12.
        Assert.Equal(12, a.Pose.Z);
        var moved = new Pose3<double>(55, 45, 12, 180, 0, 0);
        // Setting the pose writes the run's table, and the next move to A uses it.
        a.Pose = moved;
        Assert.Equal(moved, scope.Pose("A"));
        await Move(scope, "m1", "A");
        Assert.Equal($"MovePtp {moved} {Half}", cell.Robot.Commanded[^1]);
        // A name not in the table is refused.
        Assert.Throws<InvalidOperationException>(() => new RunPoint(scope, "nowhere"));
    }

    [Fact]
    public void RecordMeasurements_CircleSettings_AndPortNames()
    {
        Assert.False(RunRecordKeys.IsMeasurement([1e9, 1, 0, 0])); // tagged: PointFit decides, not the count
        // Four untagged slots count only if some value is nonzero. All zeros, a NaN or a wrong
        // slot count is not a measurement.
        Assert.True(RunRecordKeys.IsMeasurement([0, 0, 1, 0]));
        Assert.False(RunRecordKeys.IsMeasurement([0, 0, 0, 0]));
        Assert.False(RunRecordKeys.IsMeasurement([1, double.NaN, 0, 0]));
        Assert.False(RunRecordKeys.IsMeasurement([1, 2, 3]));

        // Scope settings feed CircleSettings: a sweep of "0" becomes 2, "yes" is not read as true,
        // "True" is, and a NaN sweep gives the default.
        Assert.Equal(new CircleSettings(true, 2), new TestCell().Scope("""{ "Circle:OrbitEnabled": true, "Circle:SegmentSweepDeg": "0" }""").CircleSettings);
        Assert.Equal(new CircleSettings(false, 360), CircleSettings.From("yes", "360"));
        Assert.Equal(new CircleSettings(true, 1.5), CircleSettings.From("True", "1.5"));
        Assert.Equal(CircleSettings.Default, CircleSettings.From(null, "NaN"));

        // Names lists every port name that a run id yields.
        string[] Names(RunId id) =>
        [
            AdaptWindowPort.Name(id), AdaptWindowPort.ProgressName(id), AdaptWalkPort.Name(id), AdaptWalkPort.HeightAwareName(id),
            AdaptWalkPort.PlaneAwareName(id), AdaptPointsPort.Name(id), RunProgressPort.Name(id), RunDetailPort.Name(id),
            RunAlertPort.Name(id), RunTeardownHoldPort.Name(id), TouchProbeLeasePort.Name(id), DeviceCurrencyPort.Name(id),
            RunDiagnosticsPort.Name(id), RunDiagnosticsPort.ClockName(id), RunDiagnosticsPort.ProgramName(id),
            RunPausePort.Name(id), RunPausePort.ParkName(id), OperatorPromptPort.Name(id), CircleSettingsPort.Name(id),
        ];
        var names = Names(new RunId("r1")).Concat(Names(new RunId("r2"))).ToArray();
        // No two names clash, across ports or across runs.
        Assert.Equal(names.Length, names.Distinct().Count());
        // Each name is "rw.run.", lower-case letters, dots or dashes, then the run id.
        Assert.All(Names(new RunId("r1")), n => Assert.Matches(@"^rw\.run\.[a-z.-]+\.r1$", n));
    }
}
