/*
 * Collects timing, progress and stage branches for a nesting run through an ambient instance held
 * in AsyncLocal. Activate installs it, and each internal static entry point looks it up and does
 * nothing when none is set. All mutable state is guarded by gate, and the public properties read
 * it under the same lock. ReportProgress accumulates batch totals and estimates the remaining copy
 * time from the rate that CopyProgress last measured. Stage branches are declared once, and each
 * is started at most once, then stepped and completed; any irregularity invalidates the whole
 * snapshot rather than guessing.
 */
namespace RalveTo.Nesting;

using System.Diagnostics;

/// <summary>
/// Ambient collector of timing, progress and stage branches for a nesting run.
/// </summary>
public sealed class NestingTimeObservation
{
    private readonly object gate = new();

    /// <summary>Makes this observation ambient until the returned scope is disposed.</summary>
    public IDisposable Activate()
    {
        // Restarting the clock makes every recorded second relative to activation. The previous
        // ambient values are saved so that a nested activation restores the outer observation when
        // its scope is disposed.
        clock.Restart();
        var old = Ambient.Value;
        var oldBranch = ActiveStageBranch.Value;
        var oldDepth = PipelineDepth.Value;
        Ambient.Value = this;
        ActiveStageBranch.Value = null;
        PipelineDepth.Value = 0;
        // Scope runs this restore at most once, even if it is disposed twice.
        return new Scope(() =>
        {
            Ambient.Value = old;
            ActiveStageBranch.Value = oldBranch;
            PipelineDepth.Value = oldDepth;
        });
    }

    /// <summary>Switches the completed-work counter, keeping the total of the previous one.</summary>
    internal static void Track(Func<long> readCompletedWorkItems)
    {
        var active = Ambient.Value;
        if (active is null) return;
        lock (active.gate)
        {
            // Adds the old counter's final reading to previous before switching, so
            // CompletedWorkItems does not drop. For example, if the old counter reads 40 and the
            // new one later reads 5, the total is 45.
            active.previous += active.read?.Invoke() ?? 0;
            active.read = readCompletedWorkItems;
        }
    }

    /// <summary>
    /// A null route enables the observation for every route; see Enabled.
    /// </summary>
    private readonly string? route;
    private bool? usedCoreNestingV2;
    private string? routeReason;
    private Func<long>? read;
    private long previous;
    private readonly Stopwatch clock = new();
    private NestingTimeProgress? progress;
    private NestingTimeStageSnapshot? stages;
    /// <summary>
    /// copyRate is in seconds per byte and starts at one microsecond per byte until CopyProgress
    /// measures a rate, so 2,000,000 remaining bytes are first estimated at 2 seconds.
    /// </summary>
    private double measuredSeconds, completedUnits, copyRate = 1 / 1_000_000.0;
    private int batches;

    /// <summary>
    /// These values are per async flow: work started after Activate sees them, and changes made
    /// inside a child flow do not leak back to its caller.
    /// </summary>
    private static readonly AsyncLocal<NestingTimeObservation?> Ambient = new();
    private static readonly AsyncLocal<int> PipelineDepth = new();
    private static readonly AsyncLocal<StageBranch?> ActiveStageBranch = new();

    public NestingTimeObservation(string? route = null) => this.route = route;

    public NestingTimeProgress? Progress
    {
        get { lock (gate) return progress; }
    }

    public long CompletedWorkItems
    {
        // The counter delegate is invoked while gate is held.
        get { lock (gate) return previous + (read?.Invoke() ?? 0); }
    }

    public NestingTimeStageSnapshot? Stages
    {
        get { lock (gate) return stages; }
    }

    /// <summary>Whether the production router used Core v2, once it has decided.</summary>
    public bool? UsedCoreNestingV2
    {
        get { lock (gate) return usedCoreNestingV2; }
    }

    /// <summary>Why the router did not use Core v2; empty after a Core v2 run.</summary>
    public string? RouteReason
    {
        get { lock (gate) return routeReason; }
    }

    /// <summary>Records the router's engine choice on the ambient observation.</summary>
    internal static void Set(bool usedCoreNestingV2, string reason)
    {
        var active = Ambient.Value;
        if (active is null) return;
        lock (active.gate)
        {
            active.usedCoreNestingV2 = usedCoreNestingV2;
            active.routeReason = reason;
        }
    }

    internal static bool Enabled(string route)
    {
        var active = Ambient.Value;
        return active is not null && (active.route is null || active.route == route);
    }

    internal static IDisposable? StageSingleParticipant(out bool isTopLevel)
    {
        var active = Ambient.Value;
        // isTopLevel is true only for the outermost pipeline call outside any stage branch. The
        // depth increment makes nested calls report false until this scope restores the saved
        // depth.
        isTopLevel = active is not null && PipelineDepth.Value == 0 && ActiveStageBranch.Value is null;
        if (active is null) return null;
        var previous = PipelineDepth.Value;
        PipelineDepth.Value = previous + 1;
        return new Scope(() => PipelineDepth.Value = previous);
    }

    /// <summary>Installs immutable participant shapes in attempt order.</summary>
    internal static void StageParticipants(bool isParallel, params string[] branchNames)
    {
        var active = Ambient.Value;
        // Calls made inside a running branch are ignored, so a nested pipeline cannot redeclare
        // the branch shape.
        if (active is null || ActiveStageBranch.Value is not null) return;
        lock (active.gate)
        {
            // The first declaration wins, and later calls keep the existing snapshot.
            if (active.stages is not null) return;
            // CopyPaths is always included. Distinct keeps the first occurrence, so
            // ["A","CopyPaths","B"] stays A, CopyPaths, B with nothing appended.
            var order = branchNames.Append("CopyPaths").Distinct().ToArray();
            active.stages = new NestingTimeStageSnapshot(active.clock.Elapsed.TotalSeconds,
                isParallel, order.Select(name => new NestingTimeStageBranch(name, null, null, [])).ToArray());
        }
    }

    internal static void ParallelStages(bool isParallel)
    {
        var active = Ambient.Value;
        if (active is null || ActiveStageBranch.Value is not null) return;
        lock (active.gate)
            if (active.stages is not null)
                active.stages = active.stages with { ParallelBranches = isParallel };
    }

    /// <summary>Starts one pre-declared branch, or returns null if unavailable.</summary>
    internal static StageBranch? BeginStageBranch(string name)
    {
        var active = Ambient.Value;
        if (active is null || ActiveStageBranch.Value is not null) return null;
        lock (active.gate)
        {
            // With no snapshot the search runs on an empty array and returns -1, so the stages!
            // dereference below is reached only when stages exists.
            var index = Array.FindIndex(active.stages?.Branches ?? [], branch => branch.Name == name);
            // Returns null for an undeclared name, an invalidated snapshot or a branch that has
            // already started, so each branch runs at most once.
            if (index < 0 || active.stages!.Invalidated || active.stages.Branches[index].StartedSeconds is not null)
                return null;
            active.WithStageBranch(index, active.stages.Branches[index] with
            {
                StartedSeconds = active.clock.Elapsed.TotalSeconds
            });
            var started = new StageBranch(active, index);
            // Recording the branch in this flow lets Stage route steps to it and makes nested
            // BeginStageBranch calls return null.
            ActiveStageBranch.Value = started;
            return started;
        }
    }

    /// <summary>Marks an unknown branch set as incomplete, without inventing one.</summary>
    internal static void Invalidate()
    {
        var active = Ambient.Value;
        if (active is null) return;
        lock (active.gate)
            if (active.stages is not null)
                active.stages = active.stages with { Invalidated = true };
    }

    private void WithStageBranch(int index, NestingTimeStageBranch branch)
    {
        // The array is copied and the record replaced, so a snapshot already returned by Stages
        // never changes afterwards.
        var branches = stages!.Branches.ToArray();
        branches[index] = branch;
        stages = stages with { Branches = branches };
    }

    internal sealed class StageBranch : IDisposable
    {
        private readonly NestingTimeObservation observation;
        private readonly int index;
        private bool complete;
        private bool disposed;

        public StageBranch(NestingTimeObservation observation, int index)
        { this.observation = observation; this.index = index; }

        internal void Step(string name)
        {
            lock (observation.gate)
            {
                // Steps are ignored after Complete, after Dispose, or once any branch has
                // invalidated the snapshot.
                if (complete || disposed || observation.stages!.Invalidated) return;
                var branch = observation.stages.Branches[index];
                // Repeating the current step name is a no-op, so repeated Stage calls in the same
                // phase add only one step.
                if (branch.Steps.LastOrDefault()?.Name == name) return;
                // Reaching the sixteen-step cap invalidates the whole snapshot instead of
                // truncating the branch.
                if (branch.Steps.Length >= 16)
                {
                    observation.stages = observation.stages with { Invalidated = true };
                    return;
                }
                var at = observation.clock.Elapsed.TotalSeconds;
                var steps = branch.Steps.ToArray();
                // The previous step ends at the moment the new step begins.
                if (steps.Length != 0)
                    steps[^1] = steps[^1] with { CompletedSeconds = at };
                observation.WithStageBranch(index, branch with
                {
                    Steps = [.. steps, new NestingTimeStage(name, at, null)]
                });
            }
        }

        internal void Complete()
        {
            lock (observation.gate)
            {
                // The last open step and the branch itself are closed with the same timestamp.
                if (complete || disposed) return;
                var at = observation.clock.Elapsed.TotalSeconds;
                var branch = observation.stages!.Branches[index];
                var steps = branch.Steps.ToArray();
                if (steps.Length != 0)
                    steps[^1] = steps[^1] with { CompletedSeconds = at };
                observation.WithStageBranch(index, branch with
                {
                    CompletedSeconds = at,
                    Steps = steps
                });
                complete = true;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            // A branch disposed without Complete marks the snapshot invalidated.
            if (!complete)
                lock (observation.gate)
                    observation.stages = observation.stages! with { Invalidated = true };
            disposed = true;
            // The ambient slot is cleared only while it still points at this branch.
            if (ActiveStageBranch.Value == this) ActiveStageBranch.Value = null;
        }
    }

    private sealed class Scope(Action action) : IDisposable
    {
        /// <summary>
        /// Interlocked.Exchange hands out the action only once, so concurrent or repeated disposes
        /// run it a single time.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
    }

    /// <summary>Records the calibrated work size of a batch that actually ran.</summary>
    internal static void ReportProgress(string route, string phase, double completedUnits,
        double measuredSeconds, double remainingUnits, long remainingCopyBytes)
    {
        // Non-positive work or time is rejected. Because any NaN or infinity makes the sum
        // non-finite, one check covers all three values.
        if (!Enabled(route) || completedUnits <= 0 || measuredSeconds <= 0
            || !double.IsFinite(completedUnits + measuredSeconds + remainingUnits)) return;
        var active = Ambient.Value!;
        lock (active.gate)
        {
            active.measuredSeconds += measuredSeconds;
            active.completedUnits += completedUnits;
            active.batches++;
            // Totals are cumulative over batches. Negative remaining values are clamped to zero,
            // and copy seconds are remaining bytes times copyRate.
            active.progress = new(active.clock.Elapsed.TotalSeconds, phase, active.batches,
                active.completedUnits, active.measuredSeconds, Math.Max(0, remainingUnits),
                Math.Max(0, remainingCopyBytes) * active.copyRate);
        }
    }

    /// <summary>Updates the copy rate and the estimate of the remaining copy time.</summary>
    internal static void CopyProgress(string route, long bytes, double seconds,
        double remainingUnits, long remainingBytes = 0)
    {
        // A time of zero is accepted and sets the rate to zero, which makes the copy estimate
        // zero.
        if (!Enabled(route) || bytes <= 0 || seconds < 0 || !double.IsFinite(seconds)) return;
        var active = Ambient.Value!;
        lock (active.gate)
        {
            // For example, 0.5 seconds for 1,000,000 bytes gives 0.0000005 seconds per byte.
            active.copyRate = seconds / bytes;
            var progress = active.progress;
            // Before the first ReportProgress there is no progress record, so only the rate is
            // stored.
            if (progress is not null)
                active.progress = progress with
                {
                    AtSeconds = active.clock.Elapsed.TotalSeconds,
                    Phase = NestingPhases.CopyPaths,
                    RemainingUnits = Math.Max(0, remainingUnits),
                    CopySecondsRemaining = Math.Max(0, remainingBytes) * active.copyRate
                };
        }
    }

    internal static void Stage(string route, string phase = "finishing")
    {
        if (!Enabled(route)) return;
        // The nest-copy phase invalidates the branch set. On the Auto route, the AutoExplore phase
        // steps the active branch as exploring and every other phase steps it as closing.
        if (phase == NestingPhases.CompletingNestCopies) Invalidate();
        else if (route == NestingRoutes.Auto)
            ActiveStageBranch.Value?.Step(phase == NestingPhases.AutoExplore
                ? NestingPhases.Exploring
                : NestingPhases.Closing);
        var active = Ambient.Value!;
        // This replaces progress with Finalizing set and zero remaining work and copy time, while
        // keeping the batch totals.
        lock (active.gate)
            active.progress = new(active.clock.Elapsed.TotalSeconds, phase, active.batches,
                active.completedUnits, active.measuredSeconds, 0, 0, Finalizing: true);
    }
}

/// <summary>Phase names the observation reports with progress.</summary>
internal static class NestingPhases
{
    public const string CopyPaths = "copying paths";
    public const string CompletingNestCopies = "completing nest copies";
    public const string AutoExplore = "auto explore";
    public const string Exploring = "exploring";
    public const string Closing = "closing";
}

/// <summary>Route names the observation is enabled for.</summary>
internal static class NestingRoutes
{
    public const string Auto = "auto";
}
