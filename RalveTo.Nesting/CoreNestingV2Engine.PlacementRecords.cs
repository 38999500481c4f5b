using System;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    /// <summary>
    /// Immutable O(1) key recording that one part cannot be placed on any
    /// single empty sheet.
    /// </summary>
    private readonly partial record struct OnePartRepairFailureCacheKey
    {
    }

    /// <summary>
    /// Recorded exact-miss result for one part on one empty sheet. Later
    /// exact-first repair attempts can treat the pair as proven-absent in O(1)
    /// and avoid rebuilding an identical invariant NFP universe.
    /// </summary>
    private readonly record struct OnePartRepairFailureCacheEntry(
        long CandidatePositions,
        long GridCandidatePositions);

    /// <summary>
    /// Inputs for trying one part at one angle on one sheet. When UseExactFailureIndex is set,
    /// FailureKey identifies the exact attempt and CachedFailure carries any evidence already
    /// recorded for it.
    /// </summary>
    private sealed record PlacementCandidateWork(
        SheetInstance Sheet,
        CoreNestingV2AngleChoice AngleChoice,
        bool UseExactFailureIndex,
        ExactSheetPlacementFailureKey FailureKey,
        ExactSheetPlacementFailureEvidence? CachedFailure);

    /// <summary>
    /// Outcome of one placement attempt. Proposal is null when no position was found; the counters
    /// and timing feed search statistics. FromExactFailureIndex defaults to false and marks a
    /// result taken from recorded failure evidence.
    /// </summary>
    private sealed record PlacementCandidateEvaluation(
        CoreNestingV2Engine.SheetPlacement? Proposal,
        int NfpSearches,
        int NfpHits,
        int NfpCandidatePositions,
        int NfpRejectedCandidates,
        int GridFallbacks,
        long GridCandidatePositions,
        TimeSpan NfpElapsed,
        int HoleSearches,
        int HoleCandidatePositions,
        int HoleRejectedCandidates,
        bool NfpNoPosition,
        bool GridNoPosition,
        bool FinalCollisionOrEdge,
        bool MarkCandidateFailed,
        bool FromExactFailureIndex = false);

    private sealed partial record SheetPlacement(
        SheetInstance Sheet,
        Candidate Candidate,
        double X,
        double Y,
        int AnglePreferenceRank,
        CoreNestingV2PlacementSource Source)
    {
        /// <summary>
        /// Not a constructor parameter, so it stays outside the record's positional members.
        /// </summary>
        private SheetFreeSpaceAnalysis? _newSheetFreeSpace;
    }
}
