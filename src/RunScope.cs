using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvraNix.Drawing;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.AdaptivePoints;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;
using RocketWelder.SDK.Runtime;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Shows the operator what an adaptation found and returns their verdict; an unanswered window
/// comes back as <see cref="AdaptReview.NoWindow"/>.
/// </summary>
public delegate Task<AdaptReview> AdaptReviewWire(string blockId,
    IReadOnlyList<string> foundNames, IReadOnlyList<Vector3<double>> foundTaught, IReadOnlyList<Vector3<double>> foundMeasured,
    IReadOnlyList<string> missingNames, IReadOnlyList<string> missingReasons, IReadOnlyList<Vector3<double>> missingTaught,
    string state, CancellationToken ct);

/// <summary>
/// One run of a program, as every block sees it: the devices, the block values and the run
/// inputs the host gave, the taught and the corrected poses, what the run keeps for the next one
/// and what it replays from the last, and the run's flow — pause, weld stretches, prompts and
/// device leases.
/// </summary>
public sealed class RunScope
{
    private static readonly TimeSpan PausePoll = TimeSpan.FromMilliseconds(20);
    /// <summary>How often the arc-off lead samples the arm; long enough that a late sample does not read as a spurt.</summary>
    private static readonly TimeSpan LeadPoll = TimeSpan.FromMilliseconds(20);
    private static readonly string RobotRole = CellRoles.RoleOf(nameof(IRobot));

    /// <summary>The devices leased by a running probe, across every scope.</summary>
    private static readonly ConcurrentDictionary<object, RunScope> Leased = new(ReferenceEqualityComparer.Instance);

    private readonly IReadOnlyDictionary<string, Pose3<double>> _taught;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<TaughtAxisSample>> _taughtAxes;
    private readonly ConcurrentDictionary<string, Pose3<double>> _run;
    private readonly ConcurrentDictionary<string, Pose3<double>> _noted = new(StringComparer.Ordinal);
    private readonly JsonElement _inputs;
    private readonly JsonObject _record;
    private readonly OperatorPromptWire? _prompt;
    private readonly AdaptReviewWire? _review;
    private readonly HashSet<string>? _executes;
    private readonly HashSet<string> _stretchStarts, _stretchEnds;
    private readonly bool _skipWeldPaths;
    private readonly ConcurrentDictionary<(string Role, string Axis), IMotionAxis> _bound = new();
    private readonly ConcurrentDictionary<IMotionAxis, Func<CancellationToken, Task>> _moving = new();
    private readonly ConcurrentDictionary<string, (string[] Span, Pose3<double>[] Original)> _fitSpans = new(StringComparer.Ordinal);
    private Pose3<double>? _lastNoted;
    private int _started, _completed;
    private volatile bool _paused;

    /// <param name="context">The program context: run id, dry run, logger and the cell's devices.</param>
    /// <param name="points">The program's taught points.</param>
    /// <param name="inputs">The run inputs, a JSON object keyed by <see cref="RunInputKeys"/>.</param>
    /// <param name="record">The run's record, written under <see cref="RunRecordKeys"/>.</param>
    public RunScope(IProgramContext context, IReadOnlyList<TaughtPointSeed> points, JsonElement inputs, JsonObject record,
        IRunProgress? progress = null, OperatorPromptWire? prompt = null, AdaptReviewWire? review = null,
        CancellationToken runToken = default)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _taught = TaughtPointSeed.Table(points);
        _taughtAxes = TaughtPointSeed.AxisTable(points);
        _run = new ConcurrentDictionary<string, Pose3<double>>(_taught, StringComparer.Ordinal);
        _inputs = inputs.ValueKind == JsonValueKind.Object ? inputs.Clone() : default;
        _record = record ?? throw new ArgumentNullException(nameof(record));
        Progress = progress ?? NullRunProgress.Instance;
        _prompt = prompt;
        _review = review;
        RunToken = runToken;
        Robot = context.GetRequiredDevice<IRobot>();
        Welder = context.GetDevice<IWeldingMachine>();
        _executes = Input(RunInputKeys.ExecuteBlocks) is { ValueKind: JsonValueKind.Array } executes ? Names(executes) : null;
        _stretchStarts = Names(Input(RunInputKeys.StretchStarts));
        _stretchEnds = Names(Input(RunInputKeys.StretchEnds));
        _skipWeldPaths = Input(RunInputKeys.SkipWeldPaths) is { ValueKind: JsonValueKind.True };
        CircleSettings = CircleSettings.From(InputText(CircleSettings.OrbitEnabledKey), InputText(CircleSettings.SegmentSweepKey));
        RunToken.Register(StopMoving);
    }

    public IProgramContext Context { get; }
    public CancellationToken RunToken { get; }
    public IRunProgress Progress { get; }
    public RunWaitSlot Waits { get; } = new();
    public TimeProvider Clock { get; } = TimeProvider.System;
    public ILogger Diagnostics => Context.Logger;
    public IRobot Robot { get; }
    public IWeldingMachine? Welder { get; }
    public CircleSettings CircleSettings { get; }

    /// <summary>The speed, in percent, of the move that brings a partial run to a probe's start.</summary>
    public double ApproachTravelPercent => RunInputKeys.DefaultApproachTravelPercent;

    /// <summary>The host's pause switch: while it is on, the run waits before its next block.</summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>Blocks started and completed so far in this run.</summary>
    public int BlocksStarted => Volatile.Read(ref _started);
    public int BlocksCompleted => Volatile.Read(ref _completed);

    /// <summary>The touch-sensed height the run's points are corrected by, or null where none was probed.</summary>
    public double? HeightOffsetMm { get; private set; }

    /// <summary>The touch-sensed plane the run's points are corrected by, or null where none was fitted.</summary>
    public PlaneCorrection? HeightPlane { get; private set; }

    /// <summary>False once the context's binding for <paramref name="device"/> has changed.</summary>
    public bool DeviceIsCurrent(object device) => device switch
    {
        IRobot => ReferenceEquals(Context.GetDevice<IRobot>(), device),
        IWeldingMachine => ReferenceEquals(Context.GetDevice<IWeldingMachine>(), device),
        _ => true,
    };

    // ------------------------------------------------------------------ block values

    /// <summary>The block's stored value of <paramref name="key"/>, from the run input <see cref="RunInputKeys.ValueOverrides"/>.</summary>
    public bool TryReadValue(string id, string key, out JsonElement value)
    {
        value = default;
        return Input(RunInputKeys.ValueOverrides) is { ValueKind: JsonValueKind.Object } values
            && values.TryGetProperty(id, out var block) && block.ValueKind == JsonValueKind.Object
            && block.TryGetProperty(key, out value);
    }

    public double ReadNumber(string id, string key, double fallback) =>
        !TryReadValue(id, key, out var value) ? fallback
        : value.ValueKind == JsonValueKind.Number ? value.GetDouble() : Corrupt(id, key, fallback);

    public int ReadInteger(string id, string key, int fallback) =>
        !TryReadValue(id, key, out var value) ? fallback
        : value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : Corrupt(id, key, fallback);

    /// <summary>A velocity stored as <c>{"mmPerSecond": n}</c> or <c>{"percent": n}</c>.</summary>
    public Velocity ReadVelocity(string id, string key, Velocity fallback)
    {
        if (!TryReadValue(id, key, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("mmPerSecond", out var mm) && mm.ValueKind == JsonValueKind.Number)
                return Velocity.MmPerSecond(mm.GetDouble());
            if (value.TryGetProperty("percent", out var percent) && percent.ValueKind == JsonValueKind.Number)
                return Velocity.Percentage(percent.GetDouble());
        }
        return Corrupt(id, key, fallback);
    }

    /// <summary>A stored value that cannot be read: logged, and the block keeps its own.</summary>
    public void MarkCorrupt(string id, string key) =>
        Diagnostics.LogWarning("run {RunId} block {BlockId}: the stored value '{Key}' is corrupt, so the block's own value is used.",
            Context.RunId, id, key);

    private T Corrupt<T>(string id, string key, T fallback)
    {
        MarkCorrupt(id, key);
        return fallback;
    }

    public bool IsSwitchedOff(string id) => TryReadValue(id, "switchedOff", out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>Whether this run executes the block: every block, unless <see cref="RunInputKeys.ExecuteBlocks"/> names some.</summary>
    public bool Executes(string id) => _executes is null || _executes.Contains(id);

    public bool IsPartialRun => _executes is not null;

    // ------------------------------------------------------------------ poses

    /// <summary>The run's pose of the point; throws naming a point that is neither taught nor noted.</summary>
    public Pose3<double> Pose(string name) => TryGetPose(name, out var pose) ? pose : throw NotTaught(name);

    /// <summary>The run's pose table, then the poses noted for points that are not taught.</summary>
    public bool TryGetPose(string name, out Pose3<double> pose) => _run.TryGetValue(name, out pose) || _noted.TryGetValue(name, out pose);

    public bool TryGetTaughtPose(string name, out Pose3<double> pose) => _taught.TryGetValue(name, out pose);

    /// <summary>The taught Z, never a corrected one, so a correction is not applied twice.</summary>
    public double TaughtZ(string name) => Taught(name).Z;

    public double TaughtAlong(string name, TouchProbeAxis axis) => TouchProbeAxes.Along(axis, Taught(name));

    /// <summary>The point's taught arm posture: its axes of the robot's role, or null where it has none.</summary>
    public Joints? TaughtJoints(string name)
    {
        if (!_taughtAxes.TryGetValue(name, out var axes)) return null;
        var j = axes.Where(a => a.DeviceRole == RobotRole).Select(a => a.Value).ToArray();
        if (j.Length != 6) return null;
        return new Joints(j[0], j[1], j[2], j[3], j[4], j[5]);
    }

    private Pose3<double> Taught(string name) => _taught.TryGetValue(name, out var pose) ? pose : throw NotTaught(name);

    private static InvalidOperationException NotTaught(string name) =>
        new($"Point {name} is not taught in this program — teach it and save the program.");

    public void SetCorrectedZ(string name, double z)
    {
        var p = Pose(name);
        _run[name] = new Pose3<double>(p.X, p.Y, z, p.Rx, p.Ry, p.Rz);
    }

    public void SetCorrectedPose(string name, Pose3<double> pose) => _run[name] = pose;

    public void SetCorrectedAxis(string name, TouchProbeAxis axis, double value) =>
        _run[name] = TouchProbeAxes.With(axis, Pose(name), value);

    public void ApplyCorrectedPose(string name, Pose3<double> pose) => SetCorrectedPose(name, pose);

    public void SetTablePoseForObsoleteHandle(string name, Pose3<double> pose) => SetCorrectedPose(name, pose);

    /// <summary>The pose a block heads for, under its point's name.</summary>
    public void NoteBodyPose(string name, Pose3<double> pose)
    {
        _noted[name] = pose;
        _lastNoted = pose;
    }

    // ------------------------------------------------------------------ heights

    public void SetHeightOffset(string id, double dz)
    {
        HeightOffsetMm = dz;
        HeightPlane = null;
        Diagnostics.LogDebug("run {RunId} block {BlockId}: height offset {Dz:0.000} mm", Context.RunId, id, dz);
    }

    public void SetHeightOffset(string id, PlaneCorrection plane)
    {
        HeightPlane = plane;
        HeightOffsetMm = plane.DzAtCentroid;
        Diagnostics.LogDebug("run {RunId} block {BlockId}: height plane, {Dz:0.000} mm at its centre", Context.RunId, id, plane.DzAtCentroid);
    }

    // ------------------------------------------------------------------ keep and replay

    public void KeepHeight(string id, double dz, bool replayed) =>
        Keep(replayed ? RunRecordKeys.ReplayedHeights : RunRecordKeys.KeptHeights, id, dz);

    /// <summary>A fitted plane is kept as its probes, so a later run fits it again.</summary>
    public void KeepHeight(string id, TouchCorrection correction, bool replayed)
    {
        if (replayed || correction.Plane is not { } plane)
        {
            KeepHeight(id, correction.Dz, replayed);
            return;
        }
        Keep(RunRecordKeys.KeptPlanes, id, new JsonObject
        {
            ["samples"] = new JsonArray(plane.Samples.Select(s => (JsonNode?)new JsonArray(s.X, s.Y, s.RefZ, s.MeasZ)).ToArray()),
        });
    }

    /// <summary>A measured shift is kept; a replayed one is already in the replay inputs.</summary>
    public void KeepLateral(string id, TouchProbeAxis axis, double d, bool replayed)
    {
        if (!replayed)
            Keep(RunRecordKeys.KeptAxes, id, new JsonObject { ["axis"] = TouchProbeAxes.Label(axis), ["d"] = d });
    }

    public bool TryReplayHeight(string id, out double dz)
    {
        bool kept = TryReplay(RunInputKeys.ReplayHeights, id, out var value) && value.ValueKind == JsonValueKind.Number;
        dz = kept ? value.GetDouble() : 0.0;
        return kept;
    }

    /// <summary>The kept plane, fitted again from its probes, else the kept single height with no plane.</summary>
    public bool TryReplayCorrection(string id, out TouchCorrection correction)
    {
        if (TryReplay(RunInputKeys.ReplayPlanes, id, out var kept) && TrySamples(kept, out var samples)
            && PlaneCorrection.TryFit(samples, PlaneFitOptions.Default, out var plane, out _))
        {
            correction = TouchCorrection.Of(plane!);
            return true;
        }
        correction = TouchCorrection.None;
        if (!TryReplayHeight(id, out double dz)) return false;
        correction = new TouchCorrection(dz);
        return true;
    }

    public bool TryReplayLateral(string id, TouchProbeAxis axis, out double d)
    {
        d = 0.0;
        if (KeptAxis(id) != TouchProbeAxes.Label(axis)
            || !TryReplay(RunInputKeys.ReplayAxes, id, out var kept) || !kept.TryGetProperty("d", out var value)
            || value.ValueKind != JsonValueKind.Number)
            return false;
        d = value.GetDouble();
        return true;
    }

    /// <summary>Whether the value kept for the block was measured along another axis; a height counts as Z.</summary>
    public bool KeptOnOtherAxis(string id, TouchProbeAxis axis, out string? heldAxis)
    {
        heldAxis = KeptAxis(id)
            ?? (TryReplay(RunInputKeys.ReplayHeights, id, out _) || TryReplay(RunInputKeys.ReplayPlanes, id, out _)
                ? TouchProbeAxes.Label(TouchProbeAxis.Z) : null);
        return heldAxis is not null && heldAxis != TouchProbeAxes.Label(axis);
    }

    private string? KeptAxis(string id) =>
        TryReplay(RunInputKeys.ReplayAxes, id, out var kept) && kept.ValueKind == JsonValueKind.Object
        && kept.TryGetProperty("axis", out var axis)
            ? axis.ValueKind == JsonValueKind.String ? axis.GetString() : axis.GetRawText()
            : null;

    /// <summary>
    /// The fit kept for the block, where it was measured over the same span from the same poses and
    /// in the same kind of frame: applied to the span's points and recorded as replayed.
    /// </summary>
    public bool TryReplayFit(string blockId, string[] span, Pose3<double>[] original, out PointFit fit)
    {
        fit = PointFit.Identity;
        // Kept until KeepFit records the fit this span is about to get.
        _fitSpans[blockId] = (span, original);
        if (!TryReplay(RunInputKeys.ReplayFits, blockId, out var kept) || !TryFitNode(kept, out var keptSpan, out var keptOriginal, out var packed)
            || !keptSpan.SequenceEqual(span, StringComparer.Ordinal) || !SamePoses(keptOriginal, original)
            || !PointFit.TryUnpack(packed, out var replay))
            return false;
        if (replay.PlaneFrame is not null != HeightPlane is not null)
        {
            Diagnostics.LogWarning("run {RunId} block {BlockId}: {Text}", Context.RunId, blockId,
                TouchSenseText.KeptFitInAnotherFrame(replay.PlaneFrame is not null));
            return false;
        }
        var applied = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < span.Length; i++)
            if (applied.Add(span[i]))
                ApplyCorrectedPose(span[i], replay.Apply(original[i]));
        Keep(RunRecordKeys.ReplayedFits, blockId, FitNode(span, original, packed));
        fit = replay;
        return true;
    }

    /// <summary>Keeps the fit for the span the block last asked to replay, with what its features measured.</summary>
    public void KeepFit(string blockId, PointFit fit, IReadOnlyDictionary<string, Vector3<double>> anchorMeasurements)
    {
        var (span, original) = _fitSpans.TryGetValue(blockId, out var asked) ? asked : ([], []);
        Keep(RunRecordKeys.Fits, blockId, FitNode(span, original, fit.Pack()));
        var measured = new JsonObject();
        foreach (var (name, offset) in anchorMeasurements)
            measured[name] = new JsonArray(offset.X, offset.Y, offset.Z);
        Keep(RunRecordKeys.AnchorMeasurements, blockId, measured);
    }

    private static JsonObject FitNode(string[] span, Pose3<double>[] original, double[] packed) => new()
    {
        ["span"] = new JsonArray(span.Select(n => (JsonNode?)n).ToArray()),
        ["original"] = new JsonArray(original.Select(p => (JsonNode?)new JsonArray(p.X, p.Y, p.Z, p.Rx, p.Ry, p.Rz)).ToArray()),
        ["fit"] = new JsonArray(packed.Select(v => (JsonNode?)v).ToArray()),
    };

    private static bool TryFitNode(JsonElement kept, out string[] span, out Pose3<double>[] original, out double[] packed)
    {
        span = []; original = []; packed = [];
        if (kept.ValueKind != JsonValueKind.Object
            || !kept.TryGetProperty("span", out var s) || !kept.TryGetProperty("original", out var o) || !kept.TryGetProperty("fit", out var f)
            || !TryNumbers(f, out packed) || s.ValueKind != JsonValueKind.Array || o.ValueKind != JsonValueKind.Array)
            return false;
        span = s.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : "").ToArray();
        var poses = new List<Pose3<double>>();
        foreach (var e in o.EnumerateArray())
        {
            if (!TryNumbers(e, out var p) || p.Length != 6) return false;
            poses.Add(new Pose3<double>(p[0], p[1], p[2], p[3], p[4], p[5]));
        }
        original = poses.ToArray();
        return true;
    }

    private static bool TrySamples(JsonElement kept, out ProbeSample[] samples)
    {
        samples = [];
        if (kept.ValueKind != JsonValueKind.Object || !kept.TryGetProperty("samples", out var s) || s.ValueKind != JsonValueKind.Array)
            return false;
        var read = new List<ProbeSample>();
        foreach (var e in s.EnumerateArray())
        {
            if (!TryNumbers(e, out var v) || v.Length != 4) return false;
            read.Add(new ProbeSample(v[0], v[1], v[2], v[3]));
        }
        samples = read.ToArray();
        return true;
    }

    private static bool TryNumbers(JsonElement e, out double[] values)
    {
        values = [];
        if (e.ValueKind != JsonValueKind.Array || e.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number)) return false;
        values = e.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        return true;
    }

    private static bool SamePoses(Pose3<double>[] a, Pose3<double>[] b)
    {
        const double tolerance = 1e-6;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            var (p, q) = (a[i], b[i]);
            if (Math.Abs(p.X - q.X) > tolerance || Math.Abs(p.Y - q.Y) > tolerance || Math.Abs(p.Z - q.Z) > tolerance
                || Math.Abs(p.Rx - q.Rx) > tolerance || Math.Abs(p.Ry - q.Ry) > tolerance || Math.Abs(p.Rz - q.Rz) > tolerance)
                return false;
        }
        return true;
    }

    private void Keep(string key, string id, JsonNode? value)
    {
        lock (_record)
        {
            if (_record[key] is not JsonObject kept)
                _record[key] = kept = new JsonObject();
            kept[id] = value;
        }
    }

    private bool TryReplay(string key, string id, out JsonElement value)
    {
        value = default;
        return Input(key) is { ValueKind: JsonValueKind.Object } kept && kept.TryGetProperty(id, out value);
    }

    private JsonElement? Input(string key) =>
        _inputs.ValueKind == JsonValueKind.Object && _inputs.TryGetProperty(key, out var value) ? value : null;

    private string? InputText(string key) =>
        Input(key) is { } value ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText() : null;

    private static HashSet<string> Names(JsonElement? names) =>
        names is { ValueKind: JsonValueKind.Array } list
            ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    // ------------------------------------------------------------------ adaptation

    /// <summary>The anchors stored on the block as "adaptPoints", else none.</summary>
    public string[] AdaptPoints(string id)
    {
        if (!TryReadValue(id, "adaptPoints", out var value)) return [];
        if (value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String))
            return value.EnumerateArray().Select(e => e.GetString()!).ToArray();
        return Corrupt(id, "adaptPoints", Array.Empty<string>());
    }

    /// <summary>
    /// Resolves every anchor among <paramref name="viewNames"/> that the cell's adaptive points
    /// hold: its offset is where it was found less its pose in this run. False when no anchor has a view.
    /// </summary>
    public async Task<bool> TryWalkViewsAsync(string blockId, string[] names, string[] viewNames, Vector3<double>[] offsets,
        bool[] walked, IReadOnlyDictionary<string, Pose3<double>> held)
    {
        if (Context.GetDevice<IAdaptivePointService>() is not { } views) return false;
        var anchors = new HashSet<string>(names, StringComparer.Ordinal);
        bool any = false;
        for (int i = 0; i < viewNames.Length; i++)
        {
            var name = viewNames[i];
            if (!anchors.Contains(name) || views.Get(name) is not { } view) continue;
            any = true;
            if (await view.ResolveAsync(RunToken).ConfigureAwait(false) is AdaptResult.Ok found
                && (held.TryGetValue(name, out var at) || TryGetPose(name, out at)))
            {
                offsets[i] = found.Pose.Position - at.Position;
                walked[i] = true;
            }
            Diagnostics.LogInformation("run {RunId} block {BlockId}: view {Name} {Outcome}", Context.RunId, blockId, name,
                walked[i] ? "found the point " + offsets[i] + " off" : "did not resolve");
        }
        return any;
    }

    public void ReportAdaptOpened(string blockId, string[] names) =>
        Diagnostics.LogInformation("run {RunId} block {BlockId}: adaptation opened, looking for [{Anchors}]",
            Context.RunId, blockId, string.Join(", ", names));

    public void ReportAdaptPoint(string blockId, string name, bool found, string reason) =>
        Diagnostics.LogInformation("run {RunId} block {BlockId}: point {Name} {Outcome}", Context.RunId, blockId, name,
            found ? "found" + (reason.Length == 0 ? "" : " — " + reason) : "missing — " + reason);

    public void ReportAdaptFit(string blockId, string[] targets, Vector3<double>[] offsets, bool[] applied, int anchorCount,
        IReadOnlyDictionary<string, Vector3<double>> features)
    {
        for (int i = 0; i < targets.Length; i++)
            Diagnostics.LogInformation("run {RunId} block {BlockId}: target {Name} moves by {Offset}{Applied}", Context.RunId, blockId,
                targets[i], offsets[i], applied[i] ? "" : " (not applied)");
        Diagnostics.LogInformation("run {RunId} block {BlockId}: fit from {Count} anchor(s) and {Features} feature(s)",
            Context.RunId, blockId, anchorCount, features.Count);
    }

    public void ReportAdaptClosed(string blockId) =>
        Diagnostics.LogInformation("run {RunId} block {BlockId}: adaptation closed", Context.RunId, blockId);

    /// <summary>The operator's verdict; a window closed unanswered ends the run as interrupted.</summary>
    public async Task<AdaptReview> ReviewAdaptationAsync(string blockId,
        IReadOnlyList<string> foundNames, IReadOnlyList<Vector3<double>> foundTaught, IReadOnlyList<Vector3<double>> foundMeasured,
        IReadOnlyList<string> missingNames, IReadOnlyList<string> missingReasons, IReadOnlyList<Vector3<double>> missingTaught,
        string state, CancellationToken ct)
    {
        var review = _review is null ? AdaptReview.NoWindow
            : await _review(blockId, foundNames, foundTaught, foundMeasured, missingNames, missingReasons, missingTaught, state, ct).ConfigureAwait(false);
        if (!review.Answered)
            throw new OperationCanceledException("The adaptation's review window closed without an answer, so the run is interrupted.");
        return review;
    }

    // ------------------------------------------------------------------ flow

    /// <summary>The block's line of what it is doing.</summary>
    public void Detail(string id, string text) =>
        Diagnostics.LogInformation("run {RunId} block {BlockId}: {Detail}", Context.RunId, id, text);

    /// <summary>The banner: what the operator at the cell must see at once.</summary>
    public void Alert(string id, string text) =>
        Diagnostics.LogCritical("run {RunId} block {BlockId} ALERT: {Alert}", Context.RunId, id, text);

    public void NoteBlockStarted() => Interlocked.Increment(ref _started);

    public void NoteBlockCompleted() => Interlocked.Increment(ref _completed);

    /// <summary>
    /// Waits while the host's pause switch is on; an axis turning under a velocity move stops for
    /// the pause and is started again after it.
    /// </summary>
    public async Task PauseIfRequestedAsync(string id)
    {
        if (!Paused) return;
        Diagnostics.LogInformation("run {RunId}: paused before block {BlockId}", Context.RunId, id);
        var moving = _moving.ToArray();
        foreach (var (axis, _) in moving)
            await AxisCommands.ExecuteAsync(axis, AxisOperation.Stop, 0, 0, false, RunToken).ConfigureAwait(false);
        while (Paused)
            await Task.Delay(PausePoll, RunToken).ConfigureAwait(false);
        foreach (var (_, move) in moving)
            await move(RunToken).ConfigureAwait(false);
        Diagnostics.LogInformation("run {RunId}: resumed at block {BlockId}", Context.RunId, id);
    }

    /// <summary>The arc goes on at the first block of a weld stretch, unless the run skips weld paths.</summary>
    public Task EnterStretchIfStart(string id)
    {
        if (_stretchStarts.Contains(id) && !_skipWeldPaths && Welder is { } welder)
        {
            welder.WeldingStart = true;
            Diagnostics.LogInformation("run {RunId} block {BlockId}: arc on", Context.RunId, id);
        }
        return Task.CompletedTask;
    }

    /// <summary>The arc goes off after the last block of a weld stretch, however it ended.</summary>
    public Task LeaveStretchIfEnd(string id)
    {
        if (_stretchEnds.Contains(id) && Welder is { } welder)
        {
            welder.WeldingStart = false;
            Diagnostics.LogInformation("run {RunId} block {BlockId}: arc off", Context.RunId, id);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// For the last block of a stretch with an arc-off lead (<see cref="RunInputKeys.StretchTimingByBlock"/>,
    /// else <see cref="RunInputKeys.StretchTiming"/>, as <c>{"arcOffLeadMs": n}</c>): switches the arc off
    /// that long before the arm reaches the pose the block heads for. Null where none applies.
    /// </summary>
    public IDisposable? ArmArcOffLead(string id)
    {
        // The pose this block noted, never one an earlier block noted.
        var noted = _lastNoted;
        _lastNoted = null;
        if (!_stretchEnds.Contains(id) || Welder is not { } welder || noted is not { } target) return null;
        double leadMs = LeadMs(Input(RunInputKeys.StretchTimingByBlock) is { ValueKind: JsonValueKind.Object } byBlock
            && byBlock.TryGetProperty(id, out var own) ? own : Input(RunInputKeys.StretchTiming));
        return leadMs > 0 ? new ArcOffLead(this, id, welder, target, TimeSpan.FromMilliseconds(leadMs)) : null;
    }

    private static double LeadMs(JsonElement? timing) =>
        timing is { ValueKind: JsonValueKind.Object } t && t.TryGetProperty("arcOffLeadMs", out var ms) && ms.ValueKind == JsonValueKind.Number
            ? ms.GetDouble() : 0.0;

    /// <summary>
    /// Watches the arm's approach to the block's pose and switches the arc off once it is the lead
    /// away — on a thread of its own, beside a move that holds the block's thread.
    /// </summary>
    private sealed class ArcOffLead : IDisposable
    {
        private volatile bool _done;

        public ArcOffLead(RunScope scope, string id, IWeldingMachine welder, Pose3<double> target, TimeSpan lead) =>
            new Thread(() =>
            {
                Pose3<double> pose = default;
                Point3<double>? last = null;
                long lastAt = 0;
                while (!_done && scope.Robot.TryGetActualPose(ref pose))
                {
                    long now = scope.Clock.GetTimestamp();
                    double speed = last is { } p ? Point3<double>.Distance(p, pose.Position) / scope.Clock.GetElapsedTime(lastAt, now).TotalSeconds : 0;
                    double left = Point3<double>.Distance(pose.Position, target.Position);
                    if (speed > 0 && left / speed <= lead.TotalSeconds)
                    {
                        welder.WeldingStart = false;
                        scope.Diagnostics.LogInformation("run {RunId} block {BlockId}: arc off {Lead:0} ms ahead of the pose",
                            scope.Context.RunId, id, lead.TotalMilliseconds);
                        return;
                    }
                    (last, lastAt) = (pose.Position, now);
                    Thread.Sleep(LeadPoll);
                }
            }) { IsBackground = true, Name = "arc-off-lead" }.Start();

        public void Dispose() => _done = true;
    }

    /// <summary>Switches the arc off before the run moves without an operator acting on it.</summary>
    public Task SettleWeldBeforeUnattendedAsync()
    {
        if (Welder is { WeldingStart: true } welder)
        {
            welder.WeldingStart = false;
            Diagnostics.LogInformation("run {RunId}: arc off before unattended motion", Context.RunId);
        }
        return Task.CompletedTask;
    }

    /// <summary>Shows the operator the block's message and waits, with no time limit, for their answer.</summary>
    public Task PromptOperatorAsync(string id, string message)
    {
        var prompt = _prompt ?? throw new InvalidOperationException(
            $"Block {id} waits for the operator, and this run has no operator prompt.");
        Detail(id, message);
        return prompt(id, message, RunToken);
    }

    /// <summary>Takes the devices for this run alone; one that another probe holds is refused.</summary>
    public IDisposable LeaseDevices(object[] devices)
    {
        var taken = new List<object>();
        foreach (var device in devices)
        {
            if (!Leased.TryAdd(device, this))
            {
                foreach (var t in taken) Leased.TryRemove(t, out _);
                throw new InvalidOperationException(TouchSenseText.DeviceInUse((device as IDevice)?.Id ?? device.GetType().Name));
            }
            taken.Add(device);
        }
        return new Lease(taken);
    }

    private sealed class Lease(List<object> devices) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                foreach (var device in devices) Leased.TryRemove(device, out _);
        }
    }

    /// <summary>Keeps the lease until the move that did not stop has ended, then frees it; true when it took the lease.</summary>
    public bool HoldHostTeardownUntil(Task moveEnded, IDisposable? lease)
    {
        if (lease is null) return false;
        Diagnostics.LogCritical("run {RunId}: the devices stay leased until the move that did not stop has ended", Context.RunId);
        _ = moveEnded.ContinueWith(_ => lease.Dispose(), TaskScheduler.Default);
        return true;
    }

    // ------------------------------------------------------------------ axes

    /// <summary>Names <paramref name="axis"/> as the cell's axis <paramref name="axisName"/> of <paramref name="role"/>.</summary>
    public void Bind(string role, string axisName, IMotionAxis axis) => _bound[(role, axisName)] = axis;

    /// <summary>An axis under a velocity move, with the call that starts it, until its Stop.</summary>
    public void RegisterMoving(IMotionAxis axis, Func<CancellationToken, Task> move) => _moving[axis] = move;

    public void ReleaseMoving(IMotionAxis axis) => _moving.TryRemove(axis, out _);

    private void StopMoving()
    {
        foreach (var axis in _moving.Keys)
            _ = AxisCommands.ExecuteAsync(axis, AxisOperation.Stop, 0, 0, false, CancellationToken.None);
        _moving.Clear();
    }

    /// <summary>
    /// Moves each positioner or track axis the point was taught with to its taught value, where it
    /// stands farther off than its tolerance.
    /// </summary>
    public async Task EnsureTaughtAxesAsync(string point)
    {
        if (!_taughtAxes.TryGetValue(point, out var samples)) return;
        foreach (var sample in samples.Where(s => s.DeviceRole != RobotRole))
        {
            TaughtAxisRefusedException Refused(string why) => new(point, sample.DeviceRole, sample.AxisName,
                $"Point {point} was taught with {sample.Qualified} at {sample.Label}, and {why}.");

            var axis = _bound.TryGetValue((sample.DeviceRole, sample.AxisName), out var bound) ? bound
                : CellRoles.Resolve(Context, sample.DeviceRole)?.Axes.FirstOrDefault(a => a.Name == sample.AxisName);
            if (axis is null) throw Refused("this cell has no such axis");
            var kind = sample.Kind == AxisKind.Linear ? AxisKind.Linear : AxisKind.Rotary;
            var reading = await AxisLeaf.ReadAsync(axis, kind, RunToken).ConfigureAwait(false);
            if (!reading.KindMatches || reading.Value is not { } value) throw Refused("that axis cannot be read");
            if (TaughtAxisSample.AxisDelta(sample.Value, value, sample.Kind, reading.Capabilities) <= reading.Tolerance) continue;
            Diagnostics.LogInformation("run {RunId}: {Axis} to {Value} for point {Point}", Context.RunId, sample.Qualified, sample.Label, point);
            try
            {
                await AxisCommands.ExecuteAsync(axis, AxisOperation.MoveAbsolute, sample.Value, ApproachTravelPercent, true, RunToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw Refused("the axis refused the move: " + ex.Message);
            }
        }
    }
}
