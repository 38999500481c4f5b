namespace RalveTo.Nesting;

/// <summary>
/// Result of the targeted-rotation rescue. Holds the final accepted result, the
/// best observed experimental proposal and the moves the rescue examined.
/// </summary>
public sealed record TargetedRotationRescueOutcome(
    CoreNestingV2Result Result,
    CoreNestingV2Result? BestObservedProposal,
    TargetedRotationMove? AcceptedMove,
    TargetedRotationMove? BestObservedMove,
    int PartsExamined,
    int PlacementAttempts,
    int PlacementSearches,
    int PlacementCacheHits,
    int FeasiblePlacements)
{
    /// <summary>
    /// A rescue counts as an improvement only when a move was accepted; a best observed proposal
    /// alone leaves this false.
    /// </summary>
    public bool Improved => AcceptedMove is not null;

    public bool HasExperimentalProposal => BestObservedProposal is not null;

    internal static TargetedRotationRescueOutcome NoCandidate(
        CoreNestingV2Result result)
    {
        // With no candidate, the given result is returned unchanged and every search counter is
        // zero.
        return new TargetedRotationRescueOutcome(
            result,
            null,
            null,
            null,
            0,
            0,
            0,
            0,
            0);
    }
}
