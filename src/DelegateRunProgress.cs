using System.Threading.Tasks;

namespace EvraNix.Automation.ProgramModel;

/// <summary>The progress surface over one report delegate: a step id and its state as a
/// <see cref="StepState"/> integer.</summary>
public sealed class DelegateRunProgress : IRunProgress
{
    private readonly System.Action<string, int> _sink;
    /// <summary>Every queued step's completion report, awaited before the run's audit ships
    /// (<see cref="DrainAsync"/>), so a step whose window outlives its move is not read as
    /// in-progress.</summary>
    private readonly System.Collections.Generic.List<Task> _reports = new();

    public DelegateRunProgress(System.Action<string, int> sink)
    {
        _sink = sink ?? throw new System.ArgumentNullException(nameof(sink));
    }

    /// <summary>
    /// Every state reaches the sink as a StepState cast to int, so the sink and the StepState
    /// values have to agree.
    /// </summary>
    public void Started(string id) => Report(id, StepState.Running);

    public void CompleteWhen(string id, Task? queued)
    {
        // With no queued activity, the step counts as done at once.
        if (queued is null)
        {
            Report(id, StepState.Done);
            return;
        }

        // Reports on the queued activity's own completion without blocking the run here; the
        // report runs synchronously on the completing thread.
        var report = queued.ContinueWith(
            t => Report(id, t.IsCompletedSuccessfully ? StepState.Done : StepState.Faulted),
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // DrainAsync reads and clears this under the same lock.
        lock (_reports)
            _reports.Add(report);
    }

    /// <summary>Awaits and clears every report queued so far — the audit boundary, so its outcome can
    /// never be captured while a queued step's own completion is still to land.</summary>
    public async Task DrainAsync()
    {
        Task[] pending;

        // Copying and clearing inside the lock lets steps keep queuing while the drain awaits.
        // Reports added after the snapshot wait for the next drain.
        lock (_reports)
        {
            pending = _reports.ToArray();
            _reports.Clear();
        }

        // The continuations never throw, because Report swallows sink errors, so awaiting them
        // does not fail the drain.
        foreach (var report in pending)
            await report;
    }

    public void Faulted(string id, System.Exception ex) => Report(id, StepState.Faulted);
    public void Interrupted(string id) => Report(id, StepState.Interrupted);

    private void Report(string id, StepState state)
    {
        // A disposed event sink must never surface as a run failure.
        try { _sink(id, (int)state); } catch { }
    }
}
