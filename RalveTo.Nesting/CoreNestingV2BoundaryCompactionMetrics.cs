namespace RalveTo.Nesting;

/// <summary>
/// Summarizes one measured boundary compaction run.
/// </summary>
/// <param name="Elapsed">Elapsed time spent compacting recoverable-remnant boundary parts.</param>
/// <param name="Searches">Local searches performed around boundary parts.</param>
/// <param name="CandidatePositions">Candidate positions evaluated by boundary searches.</param>
/// <param name="ExactComparisons">Exact predicted-safety and remnant comparisons.</param>
/// <param name="AcceptedMoves">Accepted boundary moves.</param>
/// <param name="BeforeRemnantArea">Largest recoverable-remnant area before compaction.</param>
/// <param name="BeforeSheetCount">Used sheet count before compaction.</param>
/// <param name="BeforeWasteArea">Waste area before compaction.</param>
/// <param name="BudgetReached">Whether at least one measured phase reached its configured budget.</param>
public sealed record CoreNestingV2BoundaryCompactionMetrics(
    TimeSpan Elapsed,
    int Searches,
    int CandidatePositions,
    int ExactComparisons,
    int AcceptedMoves,
    double BeforeRemnantArea,
    int BeforeSheetCount,
    double BeforeWasteArea,
    bool BudgetReached)
{
    /// <summary>
    /// Gets the number of completed compaction passes.
    /// </summary>
    public int CompletedPasses { get; init; } = 1;

    /// <summary>
    /// Gets rigid cluster translations evaluated.
    /// </summary>
    public int ClusterSearches { get; init; }

    /// <summary>
    /// Gets accepted rigid cluster translations.
    /// </summary>
    public int ClusterMoves { get; init; }
}
