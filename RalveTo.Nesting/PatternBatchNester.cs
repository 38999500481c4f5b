/*
 * Records describing a batched nesting run: one round record per pass, plus the run's result,
 * search options, counts and fallback details. The execution record merges its per-pass
 * preprocessing metrics into one total when read.
 */
using RalveTo.Core;
using System.Linq;

namespace RalveTo.Nesting;

public sealed record PatternBatchRound(
    int Number,
    int SeedParts,
    int SeedSheets,
    int CopiedPatterns,
    int Repetitions,
    int RemainingParts,
    double Seconds)
{
    /// <summary>
    /// Rounds built without an initializer for Phase report "complete".
    /// </summary>
    public string Phase { get; init; } = "complete";

    public MixedSheetFinishMetrics MixedSheetFinish { get; init; }
}

public sealed record PatternBatchExecution(
    CoreNestingV2Result Result,
    CoreNestingV2SearchOptions SearchOptions,
    IReadOnlyList<PatternBatchRound> Rounds,
    int ReusedSheets,
    int DistinctPatterns,
    int TailRequested,
    bool UsedFallback,
    string FallbackReason)
{
    public PatternPortfolioMetrics Portfolio { get; init; }

    public IReadOnlyList<CoreNestingV2PreprocessingMetrics> PreprocessingPasses { get; init; } =
        Array.Empty<CoreNestingV2PreprocessingMetrics>();

    /// <summary>
    /// Recomputed on every read; with the default empty pass list, all totals are zero and the flag
    /// is false.
    /// </summary>
    public CoreNestingV2PreprocessingMetrics Preprocessing => Combine(PreprocessingPasses);

    /// <summary>
    /// Elapsed time and most counts are summed, WorkBudgetReached is true if any pass hit it, and
    /// RotationCacheReuses takes the largest pass (3 and 5 give 5), guarded because Max throws on
    /// empty input.
    /// </summary>
    private static CoreNestingV2PreprocessingMetrics Combine(
        IReadOnlyList<CoreNestingV2PreprocessingMetrics> metrics) =>
        new(
            TimeSpan.FromTicks(metrics.Sum(static metric => metric.Elapsed.Ticks)),
            metrics.Sum(static metric => metric.UniqueGeometryCount),
            metrics.Sum(static metric => metric.Adaptive45GeometryCount),
            metrics.Sum(static metric => metric.Adaptive15GeometryCount),
            metrics.Sum(static metric => metric.AdditionalAnglesTested),
            metrics.Sum(static metric => metric.UsefulPairHintCount),
            metrics.Count == 0 ? 0 : metrics.Max(static metric => metric.RotationCacheReuses),
            metrics.Any(static metric => metric.WorkBudgetReached),
            metrics.Sum(static metric => metric.UsefulFourPartHintCount),
            metrics.Sum(static metric => metric.PairAnalysisCandidatePositions),
            metrics.Sum(static metric => metric.FourPartAnalysisCandidatePositions));
}
