/*
 * Records start and completion times for up to four named branches and their steps during a
 * multi-sheet nesting, checks that those times are ordered, and projects when the branches in one
 * snapshot would end. BranchEnd pairs a partly finished snapshot with a finished one that has the
 * same branch layout. It takes the remaining durations from the finished snapshot, scales them by
 * previousElapsedSeconds and adds them to the earlier marks. Sequential branches chain their ends,
 * while parallel ones take the latest end.
 */
using System.Text.Json.Serialization;

namespace RalveTo.Nesting;

/// <summary>
/// Timing mark for one whole multi-sheet nesting.
/// </summary>
public sealed record NestingTimeStageSnapshot(
    double StartedSeconds,
    bool ParallelBranches,
    NestingTimeStageBranch[] Branches,
    bool Invalidated = false)
{
    /// <summary>
    /// A null snapshot counts as valid here.
    /// </summary>
    public static bool IsValid(NestingTimeStageSnapshot? snapshot) =>
        NestingTimeStageEstimate.IsSnapshotValid(snapshot);

    /// <summary>
    /// True once at least one branch other than the final summary exists and every such branch has
    /// a completion time, whatever the state of the final summary.
    /// </summary>
    [JsonIgnore]
    public bool Finishing => Branches.Any(static b => b.Name != NestingTimeStageNames.FinalSummary)
        && Branches.Where(static b => b.Name != NestingTimeStageNames.FinalSummary)
            .All(static b => b.CompletedSeconds.HasValue);
}

internal static class NestingTimeStageEstimate
{
    /// <summary>
    /// Returns null when the earlier snapshot fails validation, either snapshot is invalidated, the
    /// parallel flag or ordered branch names differ, or the current snapshot is not final.
    /// </summary>
    internal static double? BranchEnd(
        NestingTimeStageSnapshot previous,
        NestingTimeStageSnapshot current,
        double previousElapsedSeconds)
    {
        if (!IsSnapshotValid(previous) || previous.Invalidated || current.Invalidated ||
            previous.ParallelBranches != current.ParallelBranches ||
            !previous.Branches.Select(static b => b.Name).SequenceEqual(
                current.Branches.Select(static b => b.Name)) || !IsFinal(current))
            return null;
        // known is the running projected end in the previous snapshot's timeline; completed is the
        // current snapshot's end of the preceding branch, which is the reference point for
        // sequential branches.
        double known = previous.StartedSeconds, completed = current.StartedSeconds;
        for (int i = 0; i < previous.Branches.Length; i++)
        {
            var a = previous.Branches[i]; var b = current.Branches[i];
            bool parallel = previous.ParallelBranches && a.Name != NestingTimeStageNames.FinalSummary;
            double end;
            if (a.CompletedSeconds is { } completedValue) end = completedValue;
            else if (a.StartedSeconds is not { } started)
            {
                // For a branch not yet started earlier: sequential with known 20, preceding branch
                // completed at 2, b started at 3 and completed at 5, and scale 1.5 gives 20 + (1 +
                // 2) × 1.5 = 24.5. The Max treats a start before the reference as zero delay.
                double reference = parallel ? current.StartedSeconds : completed;
                double duration = Math.Max(0, b.StartedSeconds!.Value - reference);
                double baseline = parallel ? previous.StartedSeconds : known;
                end = baseline + (duration + b.CompletedSeconds!.Value - b.StartedSeconds!.Value) * previousElapsedSeconds;
            }
            else
            {
                // A started branch needs at least one step, and its step names must be a prefix of
                // the current branch's names, so the last earlier step has a matching step.
                if (a.Steps.Length == 0 || b.Steps.Length < a.Steps.Length ||
                    !a.Steps.Select(static s => s.Name).SequenceEqual(
                        b.Steps.Take(a.Steps.Length).Select(static s => s.Name))) return null;
                var last = a.Steps[^1]; var matched = b.Steps[a.Steps.Length - 1];
                // Projects from the last earlier step's start the current snapshot's time from the
                // matching step to branch completion.
                end = last.StartedSeconds + (b.CompletedSeconds!.Value - matched.StartedSeconds) * previousElapsedSeconds;
            }
            // Parallel branches end at the latest of them, while sequential ones chain one after
            // another.
            known = parallel ? Math.Max(known, end) : end;
            completed = parallel
                ? Math.Max(completed, b.CompletedSeconds!.Value)
                : b.CompletedSeconds!.Value;
        }
        return double.IsFinite(known) ? known : null;
    }

    internal static bool IsFinal(NestingTimeStageSnapshot? snapshot) =>
        IsSnapshotValid(snapshot) && !snapshot!.Invalidated &&
        snapshot.Branches.All(static b => b.CompletedSeconds.HasValue && b.Steps.Length != 0);

    internal static bool IsSnapshotValid(NestingTimeStageSnapshot? snapshot)
    {
        if (snapshot is null) return true;
        // Accepts one to four non-null branches with distinct names and a finite, non-negative
        // snapshot start.
        if (!double.IsFinite(snapshot.StartedSeconds) || snapshot.StartedSeconds < 0 ||
            snapshot.Branches is null || snapshot.Branches.Length == 0 ||
            snapshot.Branches.Length > 4 || snapshot.Branches.Any(static b => b is null) ||
            snapshot.Branches.Select(static b => b.Name).Distinct().Count() != snapshot.Branches.Length)
            return false;
        foreach (var branch in snapshot.Branches)
        {
            if (branch.Steps is null || branch.Steps.Length > 16 || string.IsNullOrWhiteSpace(branch.Name))
                return false;
            double end;
            // A branch without a start passes only if it also has no completion and no steps.
            if (branch.StartedSeconds is { } started) end = started;
            else if (branch.CompletedSeconds is null && branch.Steps.Length == 0) continue;
            else return false;
            if (!double.IsFinite(end) || end < snapshot.StartedSeconds) return false;
            // prior is the earliest time the next step may start: first the branch start, then
            // each completed step's end.
            var prior = end;
            for (int i = 0; i < branch.Steps.Length; i++)
            {
                var step = branch.Steps[i];
                if (step is null || string.IsNullOrWhiteSpace(step.Name) ||
                    !double.IsFinite(step.StartedSeconds) || step.StartedSeconds < prior)
                    return false;
                // Only the last step may lack a completion, and only while the branch itself has
                // none.
                if (step.CompletedSeconds is { } completed)
                {
                    if (!double.IsFinite(completed) || completed < step.StartedSeconds)
                        return false;
                    prior = completed;
                }
                else if (i != branch.Steps.Length - 1 || branch.CompletedSeconds is not null) return false;
            }
            if (branch.CompletedSeconds is { } branchCompleted &&
                (!double.IsFinite(branchCompleted) || branchCompleted < prior))
                return false;
        }
        return true;
    }
}

/// <summary>Names of stage branches with a fixed meaning.</summary>
internal static class NestingTimeStageNames
{
    /// <summary>The closing summary branch, which runs after the others and is never parallel.</summary>
    public const string FinalSummary = "final summary";
}
