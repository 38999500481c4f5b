namespace RalveTo.Nesting;

/// <summary>
/// Aggregate counters from one mixed-layout sheet-finish epoch.
/// </summary>
public sealed record MixedSheetFinishMetrics(
    int SubsetWindows,
    int PairProposals,
    int IndependentProposals,
    int EvacuationAttempts,
    int JointMoves,
    int Accepted,
    int SheetsSaved,
    double Seconds,
    int LimitedSearches)
{
    /// <summary>
    /// Set separately from the positional counters through an object initializer; holds the
    /// transfer-search details for this epoch.
    /// </summary>
    public SheetTransferSearchMetrics TransferSearch { get; init; }
}
