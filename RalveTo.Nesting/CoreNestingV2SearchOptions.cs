/*
 * Carries the immutable settings for one nesting search run and derives the values the engine
 * actually uses from them. Optional TimeSpan and nullable limits stand for "not set", and the
 * computed members replace them with fallbacks: a resource decision, parallelism clamped to at
 * least one, and a remnant share of 0.50. Every computed member reads ResolvedResourceDecision,
 * which is evaluated again on each read. ToString and PrintMembers print every stored and computed
 * member in a "Name { A = x, ... }" form, so printing also calls the resource policy. Baseline is
 * one shared instance with all defaults, and variants are derived from it with `with`.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace RalveTo.Nesting;

/// <summary>
/// Equality compares the stored members, including the init-only ConstructionRollback, but not the
/// computed properties. The two members marked JsonIgnore WhenWritingDefault are left out of
/// serialized JSON while false, yet are still read when present.
/// </summary>
public sealed record CoreNestingV2SearchOptions(
    bool UseEvolutionarySearch = false,
    int MutationCount = 1,
    int RandomSeed = 12345,
    TimeSpan? MaxMutationTime = null,
    bool UseParallelFixedSequences = true,
    int? MaxFixedSequenceParallelism = null,
    int EvolutionaryPopulationSize = 3,
    int EvolutionaryGenerations = 1,
    bool UseDeepnestBoundingBoxScoring = true,
    bool UsePostImprovement = true,
    TimeSpan? PostImprovementTimeBudget = null,
    bool EnablePlacementDiagnostics = false,
    bool UseAngleOrdering = false,
    bool UseHoleAndConcavitySearch = true,
    bool UseImportPairHints = false,
    TimeSpan? MaxEvolutionarySearchTime = null,
    bool UseConditionalFixedSequenceSearch = false,
    bool UseFourPartImportHints = false,
    bool CompareFourPartHintsWithPairBaseline = false,
    bool UseOnePartNewSheetRepair = false,
    TimeSpan? OnePartRepairTimeBudget = null,
    bool UseFastLastSheetRepair = false,
    TimeSpan? FastLastSheetRepairTimeBudget = null,
    bool UseAdaptivePostPhaseScheduling = false,
    bool UseParallelLastSheetCompaction = false,
    int? MaxLastSheetCompactionParallelism = null,
    bool CompareNewSheetRepairVariants = false,
    double? ConsolidatedRemnantShare = null,
    bool UseAllFixedSequences = false,
    bool UseTargetedRotationRescue = true,
    TimeSpan? TotalTimeBudget = null,
    CoreNestingV2WorkloadProfile WorkloadProfile = CoreNestingV2WorkloadProfile.Balanced,
    int SearchWorkPercent = 100,
    int PostImprovementWorkPercent = 100,
    int RepairWorkPercent = 100,
    TimeSpan? WatchdogTimeout = null,
    CoreNestingV2ResolvedWorkloadPolicy? WorkloadPolicyOverride = null,
    NestingResourceDecision? ResourceDecisionOverride = null,
    bool UseFinalRemnantRefinement = false,
    bool UseFinalCandidateRanking = false,
    bool UseFreeSpaceCandidateRanking = false,
    CoreNestingV2LocalPlacementStrategies PlacementStrategies = CoreNestingV2LocalPlacementStrategies.None,
    CoreNestingV2LocalPlacementStrategies FinalPlacementStrategies = CoreNestingV2LocalPlacementStrategies.None,
    bool UseFinalBoundaryCompaction = false,
    bool UseFinalTailTransfer = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool UseFinalBoundaryFollowup = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool UseGuardedAssemblyStrips = false
)
{
    // The result is not cached. When ResourceDecisionOverride is null, each read calls one of the
    // two NestingResourcePolicy methods, chosen by NestingSchedulingExperiment.Enabled at that
    // moment, so two reads can see different decisions. Setting the override pins the value, which
    // keeps equal options behaving the same.
    public NestingResourceDecision ResolvedResourceDecision =>
        ResourceDecisionOverride ?? (NestingSchedulingExperiment.Enabled
            ? NestingResourcePolicy.CaptureLogicalResources(NestingPerformanceMode.Normal)
            : NestingResourcePolicy.Capture(NestingPerformanceMode.Normal));

    // This clamps the resource decision's value to the user cap, which defaults to 3, and never
    // lets it fall below 1. For example, a decision of 8 with no cap gives Min(8, 3) = 3. A
    // decision of 0 gives Max(1, 0) = 1, and a cap of 0 or less also gives 1, so callers can
    // always size work by this without checking for zero.
    public int FixedSequenceParallelism => Math.Max(
        1,
        Math.Min(ResolvedResourceDecision.FixedSequenceParallelism, MaxFixedSequenceParallelism ?? 3));

    // A null share falls back to 0.50. A value that is set is passed through unchanged, with no
    // range check here.
    public double ResolvedConsolidatedRemnantShare => ConsolidatedRemnantShare ?? 0.50;

    // This follows the same clamping as FixedSequenceParallelism, but the default cap is 4. For
    // example, a decision of 2 with no cap gives Min(2, 4) = 2, and a decision of 16 gives 4. The
    // result is never below 1.
    public int LastSheetCompactionParallelism => Math.Max(
        1,
        Math.Min(ResolvedResourceDecision.LastSheetCompactionParallelism, MaxLastSheetCompactionParallelism ?? 4));

    // This is init-only and internal, so outside callers cannot set it. Because it is a stored
    // member, it takes part in equality and is carried over by `with` copies. It is not printed by
    // PrintMembers.
    internal CoreNestingV2ConstructionRollback? ConstructionRollback { get; init; }

    // This produces "CoreNestingV2SearchOptions { ... }". PrintMembers always returns true, so the
    // space before the closing brace is always written.
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("CoreNestingV2SearchOptions");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    // Members are written in declaration order, followed by the four computed properties. A null
    // nullable value, such as a TimeSpan? budget, prints as an empty string, which leaves "Name =
    // " with nothing after it.
    private bool PrintMembers(StringBuilder builder)
    {
        // This throws InsufficientExecutionStackException instead of overflowing when printing
        // nests deeply through the override objects' own ToString calls.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("UseEvolutionarySearch = ");
        builder.Append(UseEvolutionarySearch.ToString());
        builder.Append(", MutationCount = ");
        builder.Append(MutationCount.ToString());
        builder.Append(", RandomSeed = ");
        builder.Append(RandomSeed.ToString());
        builder.Append(", MaxMutationTime = ");
        builder.Append(MaxMutationTime.ToString());
        builder.Append(", UseParallelFixedSequences = ");
        builder.Append(UseParallelFixedSequences.ToString());
        builder.Append(", MaxFixedSequenceParallelism = ");
        builder.Append(MaxFixedSequenceParallelism.ToString());
        builder.Append(", EvolutionaryPopulationSize = ");
        builder.Append(EvolutionaryPopulationSize.ToString());
        builder.Append(", EvolutionaryGenerations = ");
        builder.Append(EvolutionaryGenerations.ToString());
        builder.Append(", UseDeepnestBoundingBoxScoring = ");
        builder.Append(UseDeepnestBoundingBoxScoring.ToString());
        builder.Append(", UsePostImprovement = ");
        builder.Append(UsePostImprovement.ToString());
        builder.Append(", PostImprovementTimeBudget = ");
        builder.Append(PostImprovementTimeBudget.ToString());
        builder.Append(", EnablePlacementDiagnostics = ");
        builder.Append(EnablePlacementDiagnostics.ToString());
        builder.Append(", UseAngleOrdering = ");
        builder.Append(UseAngleOrdering.ToString());
        builder.Append(", UseHoleAndConcavitySearch = ");
        builder.Append(UseHoleAndConcavitySearch.ToString());
        builder.Append(", UseImportPairHints = ");
        builder.Append(UseImportPairHints.ToString());
        builder.Append(", MaxEvolutionarySearchTime = ");
        builder.Append(MaxEvolutionarySearchTime.ToString());
        builder.Append(", UseConditionalFixedSequenceSearch = ");
        builder.Append(UseConditionalFixedSequenceSearch.ToString());
        builder.Append(", UseFourPartImportHints = ");
        builder.Append(UseFourPartImportHints.ToString());
        builder.Append(", CompareFourPartHintsWithPairBaseline = ");
        builder.Append(CompareFourPartHintsWithPairBaseline.ToString());
        builder.Append(", UseOnePartNewSheetRepair = ");
        builder.Append(UseOnePartNewSheetRepair.ToString());
        builder.Append(", OnePartRepairTimeBudget = ");
        builder.Append(OnePartRepairTimeBudget.ToString());
        builder.Append(", UseFastLastSheetRepair = ");
        builder.Append(UseFastLastSheetRepair.ToString());
        builder.Append(", FastLastSheetRepairTimeBudget = ");
        builder.Append(FastLastSheetRepairTimeBudget.ToString());
        builder.Append(", UseAdaptivePostPhaseScheduling = ");
        builder.Append(UseAdaptivePostPhaseScheduling.ToString());
        builder.Append(", UseParallelLastSheetCompaction = ");
        builder.Append(UseParallelLastSheetCompaction.ToString());
        builder.Append(", MaxLastSheetCompactionParallelism = ");
        builder.Append(MaxLastSheetCompactionParallelism.ToString());
        builder.Append(", CompareNewSheetRepairVariants = ");
        builder.Append(CompareNewSheetRepairVariants.ToString());
        builder.Append(", ConsolidatedRemnantShare = ");
        builder.Append(ConsolidatedRemnantShare.ToString());
        builder.Append(", UseAllFixedSequences = ");
        builder.Append(UseAllFixedSequences.ToString());
        builder.Append(", UseTargetedRotationRescue = ");
        builder.Append(UseTargetedRotationRescue.ToString());
        builder.Append(", TotalTimeBudget = ");
        builder.Append(TotalTimeBudget.ToString());
        builder.Append(", WorkloadProfile = ");
        builder.Append(WorkloadProfile.ToString());
        builder.Append(", SearchWorkPercent = ");
        builder.Append(SearchWorkPercent.ToString());
        builder.Append(", PostImprovementWorkPercent = ");
        builder.Append(PostImprovementWorkPercent.ToString());
        builder.Append(", RepairWorkPercent = ");
        builder.Append(RepairWorkPercent.ToString());
        builder.Append(", WatchdogTimeout = ");
        builder.Append(WatchdogTimeout.ToString());
        builder.Append(", WorkloadPolicyOverride = ");
        // The override is appended as an object rather than through ToString, so null appends
        // nothing and a non-null value contributes its own ToString text.
        builder.Append(WorkloadPolicyOverride);
        builder.Append(", ResourceDecisionOverride = ");
        builder.Append(ResourceDecisionOverride);
        builder.Append(", UseFinalRemnantRefinement = ");
        builder.Append(UseFinalRemnantRefinement.ToString());
        builder.Append(", UseFinalCandidateRanking = ");
        builder.Append(UseFinalCandidateRanking.ToString());
        builder.Append(", UseFreeSpaceCandidateRanking = ");
        builder.Append(UseFreeSpaceCandidateRanking.ToString());
        builder.Append(", PlacementStrategies = ");
        builder.Append(PlacementStrategies.ToString());
        builder.Append(", FinalPlacementStrategies = ");
        builder.Append(FinalPlacementStrategies.ToString());
        builder.Append(", UseFinalBoundaryCompaction = ");
        builder.Append(UseFinalBoundaryCompaction.ToString());
        builder.Append(", UseFinalTailTransfer = ");
        builder.Append(UseFinalTailTransfer.ToString());
        builder.Append(", UseFinalBoundaryFollowup = ");
        builder.Append(UseFinalBoundaryFollowup.ToString());
        builder.Append(", UseGuardedAssemblyStrips = ");
        builder.Append(UseGuardedAssemblyStrips.ToString());
        // Printing a computed value here calls the resource policy whenever no override is set.
        // Because the next two properties read it again, one ToString can make up to three policy
        // calls.
        builder.Append(", ResolvedResourceDecision = ");
        builder.Append(ResolvedResourceDecision);
        builder.Append(", FixedSequenceParallelism = ");
        builder.Append(FixedSequenceParallelism.ToString());
        builder.Append(", ResolvedConsolidatedRemnantShare = ");
        builder.Append(ResolvedConsolidatedRemnantShare.ToString());
        builder.Append(", LastSheetCompactionParallelism = ");
        builder.Append(LastSheetCompactionParallelism.ToString());
        // This always returns true, even though every member is optional, so callers should not
        // treat the result as a signal that anything was written.
        return true;
    }

    // The instance is created once. Since every member is init-only, `Baseline with { ... }`
    // yields a modified copy and leaves the shared instance as it is.
    public static CoreNestingV2SearchOptions Baseline { get; } = new CoreNestingV2SearchOptions();
}
