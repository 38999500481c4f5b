namespace RalveTo.Nesting;

/// <summary>
/// Position is null when the search placed nothing; the counts and elapsed time are filled in
/// either way.
/// </summary>
public sealed record NfpCandidateSearchResult(
    (double X, double Y)? Position,
    int CandidateCount,
    int CollisionRejectedCount,
    TimeSpan Elapsed)
{
    /// <summary>Candidates eliminated by the free-space rank before any
    /// collision verification.</summary>
    public int RankPrunedCount { get; init; }

    /// <summary>Nets the rank was allowed to keep and order.</summary>
    public int FreeSpaceRankedCandidates { get; init; }

    /// <summary>
    /// Whether the search stopped because its candidate budget was reached.
    /// </summary>
    internal bool CandidateBudgetReached { get; init; }

    /// <summary>The decoded fallback alternatives for strict exclusivity
    /// scoring; an empty array means this result cannot score a second
    /// distinct slot.</summary>
    internal IReadOnlyList<(double X, double Y)> CompactAlternatives { get; init; } =
        Array.Empty<(double, double)>();
}
