/*
 * Holds one compaction pass's counters as an immutable record with value equality.
 */
using System;

namespace RalveTo.Nesting;

/// <summary>Counters for one single-sheet compaction pass.</summary>
public sealed record SingleSheetCompactionMetrics(
    TimeSpan Elapsed, int Searches, int CandidatePositions, int TrialMoves,
    int Comparisons, double BeforeRemnantArea, bool Accepted)
{
    /// <summary>
    /// Not a constructor parameter, so it can only be set through an initializer or with expression
    /// and is otherwise zero.
    /// </summary>
    public long PlacementMemoHits { get; init; }

    public long PlacementMemoSavedPositions { get; init; }
}
