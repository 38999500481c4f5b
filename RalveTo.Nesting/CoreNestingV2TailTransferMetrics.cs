using System;

namespace RalveTo.Nesting;

/// <summary>Diagnostics for one tail-transfer pass.</summary>
public sealed record CoreNestingV2TailTransferMetrics(
    TimeSpan Elapsed,
    int Searches,
    int CandidatePositions,
    int ExactComparisons,
    int AcceptedMoves,
    double BeforeRemnantArea,
    int BeforeSheetCount,
    double BeforeWasteArea,
    bool BudgetReached);
