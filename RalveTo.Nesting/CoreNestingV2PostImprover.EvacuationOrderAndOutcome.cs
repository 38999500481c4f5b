using System;
using System.Collections.Generic;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Fixes which parts are moved off a sheet first during an improvement pass; each value names
    /// the ranking key used.
    /// </summary>
    private enum EvacuationOrder
    {
        LargestAreaFirst,
        LargestWastedFootprintFirst
    }
}

/// <summary>
/// Represents the result of one execution of post-improvement: final layout, acceptance state, counters,
/// selected sheets, timing, and observed remnant virtues.
/// </summary>
internal sealed record PostImprovementOutcome(
    CoreNestingV2Result Result,
    bool Attempted,
    bool Accepted,
    int Attempts,
    int CompletedProposals,
    IReadOnlyList<int> SelectedSheetIndexes,
    TimeSpan Elapsed,
    double BestObservedRemnantArea,
    double BestObservedUnrecoverableWaste,
    IReadOnlyList<PostImprovementPhase> Phases)
{
    /// <summary>
    /// Defaults to the empty snapshot, so an outcome built without setting it still reports a
    /// workload.
    /// </summary>
    public CoreNestingV2WorkloadSnapshot Workload { get; init; } = CoreNestingV2WorkloadSnapshot.Empty;

    /// <summary>
    /// Set through init only; stays false unless the creator marks the work budget as reached.
    /// </summary>
    public bool WorkBudgetReached { get; init; }
}
