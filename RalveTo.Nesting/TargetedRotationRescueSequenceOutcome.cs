/*
 * Holds the outcome of a targeted rotation rescue sequence: the resulting layout, the moves
 * applied, an optional terminal experimental proposal, and counters for the placement search.
 */
namespace RalveTo.Nesting;

public sealed record TargetedRotationRescueSequenceOutcome(
    CoreNestingV2Result Result,
    CoreNestingV2Result? TerminalExperimentalProposal,
    TargetedRotationMove? TerminalExperimentalMove,
    IReadOnlyList<TargetedRotationMove> Moves,
    int? SourceSheetNumber,
    bool EmptiedSourceSheet,
    int PartsExamined,
    int PlacementAttempts,
    int PlacementSearches,
    int PlacementCacheHits,
    int FeasiblePlacements)
{
    /// <summary>
    /// Any recorded move counts as an improvement.
    /// </summary>
    public bool Improved => Moves.Count > 0;

    /// <summary>
    /// Turns a zero-based sheet index into a one-based number, so 0 becomes 1 and null stays null;
    /// every counter is zero.
    /// </summary>
    internal static TargetedRotationRescueSequenceOutcome Unimproved(
        CoreNestingV2Result result,
        int? sheetNumber) =>
        new(
            result,
            TerminalExperimentalProposal: null,
            TerminalExperimentalMove: null,
            Array.Empty<TargetedRotationMove>(),
            sheetNumber == null ? null : sheetNumber + 1,
            EmptiedSourceSheet: false,
            PartsExamined: 0,
            PlacementAttempts: 0,
            PlacementSearches: 0,
            PlacementCacheHits: 0,
            FeasiblePlacements: 0);
}
