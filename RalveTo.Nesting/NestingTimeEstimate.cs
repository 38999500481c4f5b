/*
 * Predicts the total run time of one nesting job and keeps a thinned log of every prediction made.
 * The constructor picks up to five similar completed past runs once. Update is then called
 * repeatedly with elapsed seconds and work items. It builds an estimate in layers: the job's
 * reference time, then scaled medians of past runs, then projections from same-build runs, live
 * progress and stage pins, each later layer replacing the earlier ones. Finish packages the logged
 * points into a run record, and Report renders such a record as text followed by its JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RalveTo.Nesting;

public sealed class NestingTimeEstimate
{
    /// <summary>
    /// The job passed to the constructor; every prediction reads it.
    /// </summary>
    private NestingTimeJob eud;
    /// <summary>
    /// Fixed at construction: at most five runs, nearest in features first, newest first on ties.
    /// </summary>
    private readonly NestingTimeRun[] neighbors;
    private readonly List<NestingTimePoint> points;
    /// <summary>
    /// Elapsed time before which a repeated call with the same progress and stages returns the
    /// cached prediction; each recomputation sets it 5 seconds ahead.
    /// </summary>
    private double nextSample;
    private NestingTimeProgress lastProgress;
    private NestingTimeStageSnapshot lastStages;

    public NestingTimeEstimate(NestingTimeJob job, IEnumerable<NestingTimeRun> history)
    {
        eud = job;
        neighbors = SelectNeighbors(eud, history);
        points = new List<NestingTimePoint>();
    }

    public NestingTimePrediction Current { get; private set; }
    public IReadOnlyList<NestingTimePoint> Points => points;
    public NestingTimeJob Job => eud;

    private static NestingTimeRun[] SelectNeighbors(NestingTimeJob job, IEnumerable<NestingTimeRun> history)
    {
        // A run qualifies only if it completed with valid stages and has the same machine, route
        // and settings. It also needs a positive finite duration, a feature vector of equal length
        // (Zip would otherwise silently truncate) and a Euclidean feature distance of at most 1.5.
        NestingTimeRun[] candidates = history.Where(run => run.Outcome == "completed"
                                          && run.Stages?.Invalidated is not true
                                          && run.Job.Machine == job.Machine
                                          && run.Job.Route == job.Route
                                          && run.Job.Settings == job.Settings
                                          && run.ActualSeconds > 0
                                          && double.IsFinite(run.ActualSeconds)
                                          && run.Job.Features.Length == job.Features.Length
                                          && FeatureDistance(job, run.Job) <= 1.5).ToArray();
        NestingTimeRun[] sameBuild = candidates.Where(run => run.Job.Build == job.Build).ToArray();
        NestingTimeRun[] sameIdentity = candidates.Where(run => run.Job.Identity == job.Identity).ToArray();
        // When no candidate shares the job's build, the nearest run (identity-matching runs
        // preferred) chooses which single build to borrow, so neighbours never mix builds.
        NestingTimeRun[] pool = sameIdentity.Length != 0 ? sameIdentity : candidates;
        string referenceBuild = pool.OrderBy(run => FeatureDistance(job, run.Job)).ThenByDescending(run => run.FinishedUtc).FirstOrDefault()?.Job.Build;
        NestingTimeRun[] buildRuns = sameBuild.Length != 0 ? sameBuild : pool.Where(run => run.Job.Build == referenceBuild).ToArray();
        NestingTimeRun[] identityRuns = buildRuns.Where(run => run.Job.Identity == job.Identity).ToArray();
        return (identityRuns.Length != 0 ? identityRuns : buildRuns).OrderBy(run => FeatureDistance(job, run.Job)).ThenByDescending(run => run.FinishedUtc).Take(5).ToArray();
    }

    public NestingTimePrediction Update(double seconds, long workItems, NestingTimeProgress progress = null, NestingTimeStageSnapshot stages = null)
    {
        // Throttles recomputation. Only the first call, a change in progress or stages, or 5
        // elapsed seconds produces a new point.
        if (points.Count > 0 && seconds < nextSample && progress == lastProgress && stages == lastStages)
        {
            return Current;
        }

        nextSample = seconds + 5;
        lastProgress = progress;
        lastStages = stages;
        double referenceSeconds = eud.Plan?.ReferenceSeconds ?? eud.ReferenceSeconds;
        // Default band is 0.4x to 2.5x the reference, e.g. 100s gives 40s to 250s.
        double lower = referenceSeconds * 0.4;
        double upper = referenceSeconds * 2.5;
        string basis = NestingTimePredictionBasis.ReferenceEstimate;

        if (neighbors.Length != 0)
        {
            double[] transferred = neighbors.Select(x => x.ActualSeconds * ScaleRatio(eud, x.Job)).ToArray();
            referenceSeconds = Median(transferred);
            bool close = neighbors.All(x => x.Job.Build == eud.Build);
            basis = close ? NestingTimePredictionBasis.SimilarSavedRuns : NestingTimePredictionBasis.DifferentSavedRuns;
            // Example: three same-build neighbours with a median of 200s give 150s to 250s,
            // widened if any single transferred time falls outside.
            double spread = close ? (neighbors.Length >= 3 ? 0.25 : 0.4) : 0.65;
            lower = Math.Min(transferred.Min(), referenceSeconds * (1 - spread));
            upper = Math.Max(transferred.Max(), referenceSeconds * (1 + spread));
        }

        // For each same-identity, same-build neighbour, take its furthest saved point not beyond
        // the current work count and before 90% of its run. Keep it only if current work is within
        // 125% of that point. Then scale the neighbour's total by current pace. Example: total
        // 100s, point 40s at 400 items, now 45s at 500 items: 40*500/400=50, so 100*45/50=90s. The
        // 0.1 floor guards tiny denominators.
        var exact = neighbors
            .Where(x => x.Job.Identity == eud.Identity && x.Job.Build == eud.Build)
            .Select(x => (Run: x, Point: x.Points.Where(p => p.WorkItems > 0
                && p.ElapsedSeconds > 0
                && p.WorkItems <= workItems
                && p.ElapsedSeconds < x.ActualSeconds * 0.9).MaxBy(p => p.WorkItems)))
            .Where(x => x.Point != null && workItems > 0 && workItems <= x.Point.WorkItems * 1.25)
            .Select(x => x.Run.ActualSeconds * seconds / Math.Max(0.1, x.Point.ElapsedSeconds * workItems / x.Point.WorkItems))
            .ToArray();

        if (seconds >= 5 && exact.Length != 0)
        {
            // Same-build history is the better basis once a run has enough progress.
            referenceSeconds = Median(exact);
            basis = NestingTimePredictionBasis.SameBuildRuns;
            lower = referenceSeconds * 0.65;
            upper = referenceSeconds * 1.5;
        }

        // Live progress overrides history. Example: 30 units remain, 60s measured over 20 done,
        // plus 10s of copying, gives 100s more. At 50s elapsed with two or more batches: 150s,
        // band 115s to 210s.
        if (progress is { Finalizing: false, Batches: > 0, CompletedUnits: > 0, MeasuredSeconds: > 0 })
        {
            double active = progress.RemainingUnits * progress.MeasuredSeconds / progress.CompletedUnits + progress.CopySecondsRemaining;
            referenceSeconds = progress.AtSeconds + active;
            lower = progress.AtSeconds + active * (progress.Batches >= 2 ? 0.65 : 0.4);
            upper = progress.AtSeconds + active * (progress.Batches >= 2 ? 1.6 : 2.5);
            basis = NestingTimePredictionBasis.CurrentProgress;
        }

        bool stagePinned = false;
        // Stage pins apply to Nest and BestResult routes, or to any route once the work is
        // finishing.
        if (stages is { Invalidated: false }
            && (eud.Route is NestingTimeRouteInputs.Nest or NestingTimeRouteInputs.BestResult
                || stages.Finishing
                || progress?.Finalizing == true))
        {
            var stageRuns = neighbors
                .Where(x => x.Stages != null)
                .Select(x => (Run: x, Seconds: NestingTimeStageEstimate.BranchEnd(stages, x.Stages, ScaleRatio(eud, x.Job))))
                .Where(x => x.Seconds != null)
                .ToArray();
            if (stageRuns.Length != 0)
            {
                double[] pinned = stageRuns.Select(x => x.Seconds!.Value).ToArray();
                referenceSeconds = Median(pinned);
                bool close = stageRuns.All(x => x.Run.Job.Build == eud.Build);
                double spread = close ? 0.4 : 0.65;
                // Latest start among recorded steps, or the snapshot's own start when it has none;
                // band widths are measured from here.
                double stageFloor = stages.Branches.SelectMany(x => x.Steps).Select(x => x.StartedSeconds).DefaultIfEmpty(stages.StartedSeconds).Max();
                lower = Math.Min(pinned.Min(), stageFloor + Math.Max(0, referenceSeconds - stageFloor) * (1 - spread));
                upper = Math.Max(pinned.Max(), stageFloor + Math.Max(0, referenceSeconds - stageFloor) * (1 + spread));
                basis = close ? NestingTimePredictionBasis.StagePinned : NestingTimePredictionBasis.DifferentStagePins;
                stagePinned = true;
            }
        }

        // During finishing or finalizing without a stage pin, or with invalidated stages, no
        // prediction is shown.
        bool withheld = !stagePinned && (progress?.Finalizing == true || stages?.Finishing == true);
        if (stages?.Invalidated == true)
            withheld = true;
        // A prediction is published only when it is finite and still lies ahead of the elapsed
        // time.
        Current = !withheld && double.IsFinite(referenceSeconds + lower + upper) && referenceSeconds > seconds
            ? new NestingTimePrediction(referenceSeconds, basis, neighbors.Length) { LowerSeconds = lower, UpperSeconds = upper }
            : null;
        // When nothing is published, the logged basis records why instead.
        if (Current is null)
            basis = stages?.Invalidated == true ? NestingTimePredictionBasis.InvalidatedStages :
                !withheld ? NestingTimePredictionBasis.NoHistoryNoLiveEstimate :
                progress?.Phase ?? NestingTimePredictionBasis.FinalWork;
        points.Add(new NestingTimePoint(seconds, workItems, Current?.Seconds, basis)
        {
            LowerSeconds = Current?.LowerSeconds,
            UpperSeconds = Current?.UpperSeconds,
            Progress = progress,
            Stages = stages
        });
        // Past 96 points, removes the 31 even indices from 62 down to 2, leaving 66. Descending
        // order keeps the remaining indices stable; the first point and the recent tail survive.
        if (points.Count > 96)
        {
            for (int i = 62; i >= 2; i -= 2)
            {
                points.RemoveAt(i);
            }
        }

        return Current;
    }

    private static double ScaleRatio(NestingTimeJob target, NestingTimeJob source)
    {
        // Same identity needs no scaling. Otherwise use the plan reference ratio when both jobs
        // have plans, else the job reference ratio, clamped to 0.5 to 2. A non-finite ratio, such
        // as from a zero divisor, falls back to 1.
        if (target.Identity == source.Identity)
        {
            return 1;
        }

        double ratio = target.Plan is not null && source.Plan is not null
            ? target.Plan.ReferenceSeconds / source.Plan.ReferenceSeconds
            : target.ReferenceSeconds / source.ReferenceSeconds;
        return double.IsFinite(ratio) ? Math.Clamp(ratio, 0.5, 2) : 1;
    }

    /// <summary>
    /// Stamps the current UTC time and copies the logged points into the run.
    /// </summary>
    public NestingTimeRun Finish(double seconds, long workItems, string outcome, NestingTimeStageSnapshot stages = null) =>
        new(eud, DateTimeOffset.UtcNow, outcome, seconds, points.ToArray()) { Stages = stages };

    public string Report(NestingTimeRun run)
    {
        NestingTimePoint initial = run.Points.FirstOrDefault();
        // Keeps the first, the last and every k-th point, where k is the count divided by 6 (at
        // least 1). For 30 points that is indices 0, 5, 10, 15, 20, 25 and 29.
        string samples = string.Join("\n", run.Points.Where((point, index) =>
            index == 0 || index == run.Points.Length - 1 || index % Math.Max(1, run.Points.Length / 6) == 0)
            .Select(point => $"{point.ElapsedSeconds:0.000}s predicted {point.PredictedSeconds:0.000}s [{point.LowerSeconds:0.000}s, {point.UpperSeconds:0.000}s]{point.Basis}"));
        return "Estimate report\n" +
               $"Outcome {run.Outcome} route {eud.Route} plan {eud.Plan?.Kind}\n" +
               $"Initial prediction {initial?.PredictedSeconds:0.000}s [{initial?.LowerSeconds:0.000}s, {initial?.UpperSeconds:0.000}s]\n" +
               $"Actual {run.ActualSeconds:0.000}s initial {run.InitialErrorPercent:0.000}\n" +
               "Samples\n" +
               samples +
               (run.Stages is null ? "\nstages unavailable" : "\nstages\n" + string.Join("\n", run.Stages.Branches.SelectMany(branch => branch.Steps.Select(step => $"{branch.Name}/{step.Name} {step.StartedSeconds:0.000}s {step.CompletedSeconds:0.000}s")))) +
               "\n" +
               JsonSerializer.Serialize(run);
    }

    /// <summary>
    /// Euclidean distance; Zip stops at the shorter vector.
    /// </summary>
    private static double FeatureDistance(NestingTimeJob first, NestingTimeJob second) =>
        Math.Sqrt(first.Features.Zip(second.Features, (x, y) => (x - y) * (x - y)).Sum());

    /// <summary>
    /// Returns the upper middle value for even counts, e.g. [1,2,3,4] gives 3. Empty input would
    /// throw, but every caller passes a non-empty array.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        double[] sorted = values.Order().ToArray();
        return sorted[sorted.Length / 2];
    }
}
