using RalveTo.Core;

namespace RalveTo.Nesting;

///<summary>Bounded work and outcome counters for one neighbourhood repack.</summary>
public sealed record NeighborhoodRepackingWork(
    int Trials,
    int States,
    int ContactTrials,
    int ContactSuggestions,
    int CompletedNeighborhoods,
    int UnsafeCompletions,
    IReadOnlyList<int> EvaluatedSizes,
    bool BudgetReached,
    string? RejectionReason);

///<summary>Result of focused exact neighbourhood repacking and its matching total-gate admission.</summary>
public sealed record NeighborhoodRepackingResult(
    CoreNestingV2Result Result,
    CoreNestingV2Result? FeasibleCandidate,
    bool Accepted,
    NeighborhoodRepackingWork Work);
