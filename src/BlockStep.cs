using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvraNix.Drawing;
namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// One block of the program: runs its body of work and reports its progress, the wait it is in and its outcome.
/// </summary>
public abstract class BlockStep(string id)
{
    public string Id { get; } = id;

    /// <summary>
    /// A completed step with no queued work, cached for blocks that queue none.
    /// </summary>
    protected static readonly Task<Task?> NoQueuedWork = Task.FromResult<Task?>(null);

    /// <summary>
    /// Runs the block, unless it is switched off or not executed in this run.
    /// </summary>
    /// <param name="points">The named poses of the enclosing graph, read by ordinal; empty where it names none.</param>
    public async Task Run(RunScope scope, params Pose3<double>[] points)
    {
        // Switched-off is checked before Executes, so a switched-off block can act even where it
        // would not be executed.
        if (scope.IsSwitchedOff(Id))
        {
            // A switched-off block runs only its WhenSwitchedOff, and only where it acts at all.
            if (!ActsWhenSwitchedOff) return;
            // A stopped run does not replay a switched-off block either.
            scope.RunToken.ThrowIfCancellationRequested();
            scope.Progress.Started(Id);
            try { await WhenSwitchedOff(scope, points); }
            catch (OperationCanceledException) { scope.Progress.Interrupted(Id); throw; }
            catch (Exception ex) { scope.Progress.Faulted(Id, ex); throw; }
            // A switched-off block reports completion with no queued work.
            scope.Progress.CompleteWhen(Id, null);
            return;
        }
        if (!scope.Executes(Id)) return;            // not executed in this run
        scope.RunToken.ThrowIfCancellationRequested();   // a stopped run does not start one more block
        // The pause is honoured before axes are taught, so nothing reaches the device while
        // paused.
        await scope.PauseIfRequestedAsync(Id);      // the operator's pause, honoured before the device is commanded
        // Make sure every point this block reaches has taught axes.
        try
        {
            foreach (var point in ReachedPointNames)
                await scope.EnsureTaughtAxesAsync(point);
        }
        catch (Exception ex)
        {
            // Reported and logged as a block that started and faulted, or was interrupted when a
            // stop ended the axis move.
            bool stopped = ex is OperationCanceledException;
            scope.Progress.Started(Id);
            // Started is reported first, so the progress never sees a fault for a block that did
            // not start.
            if (stopped) scope.Progress.Interrupted(Id); else scope.Progress.Faulted(Id, ex);
            var failedLabel = GetType().Name;
            var failedAt = scope.Clock.GetTimestamp();
            // Counted as a started block even though its body never ran.
            scope.NoteBlockStarted();
            scope.Diagnostics.LogInformation("run {RunId} block {BlockId} [{BlockType}] started",
                scope.Context.RunId, Id, failedLabel);
            scope.Diagnostics.LogInformation("run {RunId} block {BlockId} [{BlockType}] {Outcome} in {ElapsedMs:0} ms",
                scope.Context.RunId, Id, failedLabel, stopped ? "interrupted" : "faulted", scope.Clock.GetElapsedTime(failedAt).TotalMilliseconds);
            throw;
        }

        // Note the pose the block heads for.
        var ordinal = DestinationOrdinal;
        var destination = DestinationPointName;
        // The ordinal is range-checked against points; a block whose points do not reach it simply
        // notes no pose.
        if (ordinal >= 0 && ordinal < points.Length && destination is { Length: > 0 })
            scope.NoteBodyPose(destination, points[ordinal]);

        // Entered before the block is started, so the stretch exists while the block runs.
        await scope.EnterStretchIfStart(Id);

        scope.Progress.Started(Id);
        var blockLabel = GetType().Name;
        var clock = scope.Clock;
        var blockEnteredAt = clock.GetTimestamp();
        // The block is entered before its call is noted, because EnterBlock clears any call.
        scope.Waits.EnterBlock(Id, blockLabel, blockEnteredAt);
        scope.NoteBlockStarted();
        // The block itself is the call the run waits in, until the block notes a more specific one.
        scope.Waits.NoteCall(blockLabel, destination, blockEnteredAt);
        scope.Diagnostics.LogInformation("run {RunId} block {BlockId} [{BlockType}] started",
            scope.Context.RunId, Id, blockLabel);
        // Starts as faulted, so an exception leaves this value in the finally log.
        var outcome = "faulted";
        var lead = scope.ArmArcOffLead(Id);
        try
        {
            var rest = await Step(scope, points);
            // A step that returns normally after cancellation is reported as interrupted, not
            // completed.
            if (scope.RunToken.IsCancellationRequested)
            {
                scope.Progress.Interrupted(Id);          // cancelled during the step: not a completion
                outcome = "interrupted";
            }
            else
            {
                scope.Progress.CompleteWhen(Id, rest);
                outcome = "completed";
                // Only completed blocks are counted; interrupted and faulted ones are not.
                scope.NoteBlockCompleted();
            }
        }
        catch (OperationCanceledException)
        {
            // A step that throws on a stop is interrupted too, not faulted.
            scope.Progress.Interrupted(Id);
            outcome = "interrupted";
            throw;
        }
        catch (Exception ex)
        {
            scope.Progress.Faulted(Id, ex);
            throw;
        }
        finally
        {
            // The lead may be null where none is armed.
            lead?.Dispose();        // the run is out of this block, however it ended
            // The stretch is left before the wait slot is cleared, however the step ended.
            await scope.LeaveStretchIfEnd(Id);
            scope.Waits.LeaveBlock();
            scope.Diagnostics.LogInformation("run {RunId} block {BlockId} [{BlockType}] {Outcome} in {ElapsedMs:0} ms",
                scope.Context.RunId, Id, blockLabel, outcome, clock.GetElapsedTime(blockEnteredAt).TotalMilliseconds);
        }
    }

    /// <summary>Prepares the block for a run; does nothing by default.</summary>
    public virtual void Load(RunScope r) { }

    /// <summary>
    /// Whether this block acts at all when it is switched off. By default it does nothing.
    /// </summary>
    protected virtual bool ActsWhenSwitchedOff => false;

    /// <summary>
    /// Empty default, so a block that sets ActsWhenSwitchedOff but overrides neither overload does
    /// nothing.
    /// </summary>
    protected virtual Task WhenSwitchedOff(RunScope r) => Task.CompletedTask;

    /// <summary>
    /// What this block does when it is switched off; by default the overload without points.
    /// </summary>
    protected virtual Task WhenSwitchedOff(RunScope r, Pose3<double>[] points) => WhenSwitchedOff(r);

    /// <summary>One execution's body of work. Returns any work that was <i>queued</i> rather than performed.</summary>
    protected virtual Task<Task?> Step(RunScope r, Pose3<double>[] points) => Step(r);

    /// <summary>
    /// One execution's body of work, for a block that needs no points. A block must override one of the two overloads.
    /// </summary>
    protected virtual Task<Task?> Step(RunScope r) => throw new NotImplementedException(GetType().Name + " overrides neither Step(RunScope, Pose3<double>[]) nor Step(RunScope).");

    /// <summary>The pose at that ordinal, or the run's pose of that name where the points do not reach it.</summary>
    protected static Pose3<double> At(Pose3<double>[] points, int ordinal, RunScope r, string name)
        => ordinal < points.Length ? points[ordinal] : r.Pose(name);

    /// <summary>
    /// Position in the enclosing graph's <c>points</c>, or <c>-1</c> where this block names no destination.
    /// </summary>
    protected virtual int DestinationOrdinal => -1;

    /// <summary>The name of the point at <see cref="DestinationOrdinal"/>, or <c>null</c> where the block names none.</summary>
    protected virtual string? DestinationPointName => null;

    /// <summary>The named points this block reaches: its destination, where it names one.</summary>
    protected virtual IEnumerable<string> ReachedPointNames
        => DestinationPointName is { Length: > 0 } name ? [name] : [];
}
