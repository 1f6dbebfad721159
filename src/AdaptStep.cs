using System.Threading.Tasks;
using EvraNix.Drawing;
namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Fits the taught points onto the actual situation, renaming the fitted points automatically, and records the fit.
/// When switched off, it replays the recorded fit instead.
/// </summary>
public sealed class AdaptStep(string id, string[] occurrences, string[] spanPoints, string[] heldPoints, string[] perPointNames) : BlockStep(id)
{
    readonly string[] _occurrences = occurrences;
    /// <summary>
    /// A null span list falls back to the occurrences, so the fit spans every occurrence.
    /// </summary>
    readonly string[] _spanPoints = spanPoints ?? occurrences;
    /// <summary>
    /// Held points fall back to the span points, then to the occurrences, the same chain as the
    /// span list.
    /// </summary>
    readonly string[] _heldPoints = heldPoints ?? (spanPoints ?? occurrences);
    /// <summary>
    /// A null list of per-point names becomes empty, so the runtime is never handed null here.
    /// </summary>
    readonly string[] _perPointNames = perPointNames ?? [];
    /// <summary>The fit last recorded for this block, or identity where none has been recorded.</summary>
    public PointFit Fit { get; private set; } = PointFit.Identity;

    /// <summary>
    /// Occurrences double as span and held points when only occurrences are given.
    /// </summary>
    public AdaptStep(string id, string[] occurrences) : this(id, occurrences, occurrences) { }
    public AdaptStep(string id, string[] occurrences, string[] spanPoints) : this(id, occurrences, spanPoints, spanPoints) { }
    /// <summary>
    /// Passes an empty per-point name list, so the primary constructor's null fallback is not
    /// needed here.
    /// </summary>
    public AdaptStep(string id, string[] occurrences, string[] spanPoints, string[] heldPoints) : this(id, occurrences, spanPoints, heldPoints, []) { }

    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // The fit that comes back replaces Fit, so a later switched-off run replays the fit
        // recorded here.
        Fit = await AdaptRuntime.RunAsync(r, Id, r.AdaptPoints(Id), _occurrences, review: true, _spanPoints, _heldPoints, points, _perPointNames);
        // An adapt queues no work; its effect is finished once the fit returns.
        return null;
    }

    /// <summary>
    /// An adapt still acts when switched off: it replays its recorded fit.
    /// </summary>
    protected override bool ActsWhenSwitchedOff => true;

    /// <summary>
    /// Replays the recorded fit onto the held points.
    /// </summary>
    protected override Task WhenSwitchedOff(RunScope r) => WhenSwitchedOff(r, []);
    /// <summary>
    /// Replay also overwrites Fit, so the recorded fit stays the one last applied.
    /// </summary>
    protected override async Task WhenSwitchedOff(RunScope r, Pose3<double>[] points)
        => Fit = await AdaptRuntime.ReplayAsync(r, Id, _occurrences, _heldPoints, points);
}

/// <summary>
/// Fits the taught poses onto the actual situation on the named points, without renaming them.
/// </summary>
public abstract class V1AdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints, string[] heldPoints) : BlockStep(id)
{
    readonly string[] _names = names;
    readonly string[] _occurrences = occurrences;
    /// <summary>
    /// A null span list falls back to the occurrences.
    /// </summary>
    readonly string[] _spanPoints = spanPoints ?? occurrences;
    /// <summary>
    /// Held points fall back to the span points, then to the occurrences.
    /// </summary>
    readonly string[] _heldPoints = heldPoints ?? (spanPoints ?? occurrences);
    /// <summary>The fit last recorded for this block, or identity where none has been recorded.</summary>
    public PointFit Fit { get; private set; } = PointFit.Identity;

    protected V1AdaptStep(string id, string[] names, string[] occurrences) : this(id, names, occurrences, occurrences) { }
    protected V1AdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints) : this(id, names, occurrences, spanPoints, spanPoints) { }

    protected override async Task<Task?> Step(RunScope r, Pose3<double>[] points)
    {
        // V1 applies the fit on the given names, without renaming (review: false).
        Fit = await AdaptRuntime.RunAsync(r, Id, _names, _occurrences, review: false, _spanPoints, _heldPoints, points, null);
        return null;
    }

    protected override bool ActsWhenSwitchedOff => true;
    protected override Task WhenSwitchedOff(RunScope r) => WhenSwitchedOff(r, []);
    /// <summary>
    /// Unlike AdaptStep, the V1 step does not replay a recorded fit when switched off; it runs the
    /// full fit again, with the same arguments as Step.
    /// </summary>
    protected override async Task WhenSwitchedOff(RunScope r, Pose3<double>[] points)
        => Fit = await AdaptRuntime.RunAsync(r, Id, _names, _occurrences, review: false, _spanPoints, _heldPoints, points, null);
}

/// <summary>
/// Adds only constructors; its behaviour is all in V1AdaptStep.
/// </summary>
public sealed class AdaptManuallyStep : V1AdaptStep
{
    public AdaptManuallyStep(string id, string[] names, string[] occurrences) : base(id, names, occurrences) { }
    public AdaptManuallyStep(string id, string[] names, string[] occurrences, string[] spanPoints) : base(id, names, occurrences, spanPoints) { }
    public AdaptManuallyStep(string id, string[] names, string[] occurrences, string[] spanPoints, string[] heldPoints) : base(id, names, occurrences, spanPoints, heldPoints) { }
}

public sealed class AutoAdaptStep : V1AdaptStep
{
    public AutoAdaptStep(string id, string[] names, string[] occurrences) : base(id, names, occurrences) { }
    public AutoAdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints) : base(id, names, occurrences, spanPoints) { }
    public AutoAdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints, string[] heldPoints) : base(id, names, occurrences, spanPoints, heldPoints) { }
}

public sealed class FullAutoAdaptStep : V1AdaptStep
{
    public FullAutoAdaptStep(string id, string[] names, string[] occurrences) : base(id, names, occurrences) { }
    public FullAutoAdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints) : base(id, names, occurrences, spanPoints) { }
    public FullAutoAdaptStep(string id, string[] names, string[] occurrences, string[] spanPoints, string[] heldPoints) : base(id, names, occurrences, spanPoints, heldPoints) { }
}
