/*
 * Holds the outcome of one production Core v2 nesting run: the result, its preprocessing metrics,
 * the search options used, and optional rolling-batch and pattern-batch details.
 */
namespace RalveTo.Nesting;

public sealed record CoreNestingV2ProductionExecution(
    CoreNestingV2Result Result,
    CoreNestingV2PreprocessingMetrics Preprocessing,
    CoreNestingV2SearchOptions SearchOptions,
    CoreNestingV2RollingBatchMetrics? RollingBatches = null)
{
    public PatternBatchExecution? PatternBatch { get; init; }
}

/// <summary>
/// Timing and counters gathered before the search; the last three values default to zero, so they
/// can be omitted.
/// </summary>
public sealed record CoreNestingV2PreprocessingMetrics(
    TimeSpan Elapsed,
    int UniqueGeometryCount,
    int Adaptive45GeometryCount,
    int Adaptive15GeometryCount,
    int AdditionalAnglesTested,
    int UsefulPairHintCount,
    int RotationCacheReuses,
    bool WorkBudgetReached,
    int UsefulFourPartHintCount = 0,
    long PairAnalysisCandidatePositions = 0,
    long FourPartAnalysisCandidatePositions = 0)
{
    /// <summary>The reason the router records for timing when Core v2 does not take a job.</summary>
    public const string DisabledReason = "core-v2-not-applicable";
}
