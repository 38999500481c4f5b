/*
 * Carries a repacking result, the best feasible result, an acceptance flag and work counts.
 */
namespace RalveTo.Nesting;

internal sealed record NeighborhoodRepackingResult(
    CoreNestingV2Result Result,
    CoreNestingV2Result BestFeasible,
    bool Accepted,
    NeighborhoodRepackingWork Work);
