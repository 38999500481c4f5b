/*
 * Records the local refinement trials, elapsed time, acceptance, and the remnant, sheet-count and
 * waste figures from before refinement.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed record CoreNestingV2LocalRefinementMetrics(
    IReadOnlyList<CoreNestingV2LocalRefinementTrial> Trials,
    TimeSpan Elapsed,
    bool Accepted,
    double BeforeRemnantArea,
    int BeforeSheetCount,
    double BeforeWasteArea);
