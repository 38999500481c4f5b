#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Finite producer budget for soft grouping after the no-grouping base is fixed.</summary>
/// <param name="FrozenUsedSheetArea">Used sheet area of earlier tranches that grouping must not alter.</param>
/// <param name="PreviousMaterialIncreaseArea">Material increase already taken by earlier accepted
/// grouping tranches; it is subtracted to recover the original no-grouping material.</param>
/// <param name="MaximumMaterialIncreasePercent">Total opt-in budget in material-area percent
/// units, for example 4.25 for 4.25%. This is always measured from the original no-grouping
/// material; 0 disables increases.</param>
/// <param name="PreviousGroupingApplied">Whether an earlier accepted tranche applied grouping.</param>
internal sealed record CoreNestingV2GroupingBudget(
    double FrozenUsedSheetArea,
    double PreviousMaterialIncreaseArea,
    double MaximumMaterialIncreasePercent,
    bool PreviousGroupingApplied);

/// <summary>
/// Keeps the default result path identical and, when grouping is requested, fixes the no-grouping
/// base before accepting only a result that improves grouping without reducing required-part count.
/// </summary>
internal static class CoreNestingV2ConstraintPolicy
{
    /// <summary>
    /// Tolerance for the area comparisons, so rounding in summed sheet areas neither rejects a
    /// grouped result sitting exactly at its limit nor yields a percentage against a zero baseline.
    /// </summary>
    private const double Epsilon = 0.0000001;
    /// <summary>Part coordinates the NFP search accepts: finite and within 5,000 mm of the origin.</summary>
    public static bool IsNfpEligibleCoordinate(double value) =>
        double.IsFinite(value) && Math.Abs(value) <= 5000.0;

    /// <summary>
    /// Parts whose specification the policy can honour: non-negative quantities and tolerances, a
    /// real outline with positive finite area, and a finite non-negative group waste allowance.
    /// </summary>
    public static bool SupportsParts(IReadOnlyList<PartShape> parts) =>
        parts.All(static part =>
            part.Quantity >= 0 && part.PlusTolerance >= 0 && part.MinusTolerance >= 0 &&
            part.Outline.Length >= 3 && double.IsFinite(part.Area) && part.Area > 0 &&
            double.IsFinite(part.GroupWasteAllowancePercent) && part.GroupWasteAllowancePercent >= 0);

    public static bool ConstraintsRequireProducer(IReadOnlyList<PartShape> parts) =>
        parts.Any(part =>
            part.IsOptional ||
            part.PlusTolerance > 0 ||
            part.MinusTolerance > 0);

    /// <param name="noGroupingResult">The existing ordinary NFP result. It remains the selected
    /// result whenever grouping has no acceptable quality or material-increase improvement.</param>
    /// <param name="groupedResult">The optional constrained producer result.</param>
    /// <param name="groupingBudget">Area and budget carried over from earlier tranches.
    /// Omit it to take the budget from the parts' soft-group waste allowances.</param>
    public static CoreNestingV2Result Choose(
        CoreNestingV2Result noGroupingResult,
        CoreNestingV2Result groupedResult,
        IReadOnlyList<PartShape> parts,
        CoreNestingV2GroupingBudget? groupingBudget = null)
    {
        // Negative areas or percentages would produce a limit below the baseline or a negative
        // recovered baseline, so they are rejected up front.
        if (groupingBudget is not null &&
            (groupingBudget.FrozenUsedSheetArea < 0 ||
                groupingBudget.PreviousMaterialIncreaseArea < 0 ||
                groupingBudget.MaximumMaterialIncreasePercent < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(groupingBudget));
        }

        // A result that keeps every strict group on one sheet wins over one that splits a
        // strict group.
        bool baselineKeepsGroups = HasEveryCompletePriorityGroup(noGroupingResult);
        bool groupedKeepsGroups = HasEveryCompletePriorityGroup(groupedResult);
        if (baselineKeepsGroups != groupedKeepsGroups)
        {
            return Annotate(
                groupedKeepsGroups ? groupedResult : noGroupingResult,
                noGroupingResult,
                groupedResult,
                groupedKeepsGroups,
                groupingBudget);
        }

        // Fewer unplaced required parts outranks material use, so this comparison comes before any
        // budget check.
        if (groupedResult.UnplacedRequiredCount != noGroupingResult.UnplacedRequiredCount)
        {
            CoreNestingV2Result better = groupedResult.UnplacedRequiredCount <
                noGroupingResult.UnplacedRequiredCount
                    ? groupedResult
                    : noGroupingResult;
            return Annotate(
                better,
                noGroupingResult,
                groupedResult,
                ReferenceEquals(better, groupedResult),
                groupingBudget);
        }

        // Without a carried budget, the strictest soft-group allowance wins: allowances of 5 and 2
        // give 2%. With no soft-grouped parts the budget is 0, so the grouped result must not use
        // more area than the base.
        double materialBudgetPercent = groupingBudget?.MaximumMaterialIncreasePercent
            ?? parts
                .Where(part => part.PriorityGroup.Length > 0 &&
                    part.GroupingMode == PartGroupingMode.PreferSameSheet)
                .Select(part => part.GroupWasteAllowancePercent)
                .DefaultIfEmpty(0)
                .Min();

        GroupingAreas areas = MeasureGroupingAreas(
            noGroupingResult,
            groupedResult,
            groupingBudget);
        // Example: baseline 100 and budget 4.25 give a limit of 104.25 plus Epsilon; a grouped
        // result of 104.2 passes, 104.3 fails.
        double materialLimitArea =
            areas.BaselineArea * (1.0 + materialBudgetPercent / 100.0) + Epsilon;
        bool withinMaterialLimit = areas.CandidateArea <= materialLimitArea;

        // Accept the grouped result only within the material limit and with fewer group splits,
        // or with as many splits and a better quality.
        int baselineGroups = CountRecognizedGroups(noGroupingResult);
        int groupedGroups = CountRecognizedGroups(groupedResult);
        // The material limit applies even when the grouped result splits fewer groups, so better
        // grouping never buys area beyond the budget.
        bool useGrouped = withinMaterialLimit &&
            (groupedGroups < baselineGroups ||
                (groupedGroups == baselineGroups &&
                    CoreNestingV2Quality.IsBetter(groupedResult, noGroupingResult)));
        return Annotate(
            useGrouped ? groupedResult : noGroupingResult,
            noGroupingResult,
            groupedResult,
            useGrouped,
            groupingBudget);
    }

    /// <summary>Never let the post-pass undo a granted producer result.</summary>
    public static bool CanApplyBalancing(CoreNestingV2Result before, CoreNestingV2Result after)
    {
        if (!HasEveryCompletePriorityGroup(after))
        {
            return false;
        }

        if (after.UnplacedRequiredCount > before.UnplacedRequiredCount)
        {
            return false;
        }

        // Once grouping has been applied, balancing may not add group splits; without it, only
        // strict groups and the required count are protected.
        return !before.PriorityGroupingApplied ||
            CountRecognizedGroups(after) <= CountRecognizedGroups(before);
    }

    public static bool IsStrictlyBetter(CoreNestingV2Result candidate, CoreNestingV2Result incumbent)
    {
        bool candidateKeepsGroups = HasEveryCompletePriorityGroup(candidate);
        bool incumbentKeepsGroups = HasEveryCompletePriorityGroup(incumbent);
        if (candidateKeepsGroups != incumbentKeepsGroups)
        {
            return candidateKeepsGroups;
        }

        if (candidate.UnplacedRequiredCount != incumbent.UnplacedRequiredCount)
        {
            return candidate.UnplacedRequiredCount < incumbent.UnplacedRequiredCount;
        }

        // Split counts only matter when either result used grouping; otherwise the plain quality
        // score decides.
        if (candidate.PriorityGroupingApplied || incumbent.PriorityGroupingApplied)
        {
            int candidateGroups = CountRecognizedGroups(candidate);
            int incumbentGroups = CountRecognizedGroups(incumbent);
            if (candidateGroups != incumbentGroups)
            {
                return candidateGroups < incumbentGroups;
            }
        }

        return CoreNestingV2Quality.IsBetter(candidate, incumbent);
    }

    public static bool HasEveryCompletePriorityGroup(CoreNestingV2Result result) =>
        PriorityGroupingEngine.Analyze(result.Sheets, result.Unplaced)
            .Where(outcome => outcome.Mode == PartGroupingMode.RequireSameSheet)
            .All(outcome => outcome.SheetNumbers.Count <= 1);

    /// <summary>
    /// Counts extra sheets per group across every mode: a group on 3 sheets adds 2, and a group on
    /// one sheet or none adds 0.
    /// </summary>
    public static int CountRecognizedGroups(CoreNestingV2Result result) =>
        PriorityGroupingEngine.Analyze(result.Sheets, result.Unplaced)
            .Sum(outcome => Math.Max(0, outcome.SheetNumbers.Count - 1));

    private static CoreNestingV2Result Annotate(
        CoreNestingV2Result selected,
        CoreNestingV2Result noGroupingResult,
        CoreNestingV2Result groupedResult,
        bool selectedGroupedResult,
        CoreNestingV2GroupingBudget? groupingBudget)
    {
        GroupingAreas areas = MeasureGroupingAreas(noGroupingResult, groupedResult, groupingBudget);
        double selectedActualArea = ReferenceEquals(selected, groupedResult)
            ? areas.CandidateArea
            : areas.BaselineActualArea;
        // Clamped at zero, so a selected result smaller than the baseline reports no increase
        // instead of a negative one.
        double increaseArea = Math.Max(0, selectedActualArea - areas.BaselineArea);
        double increasePercent = areas.BaselineArea <= Epsilon
            ? 0
            : 100.0 * increaseArea / areas.BaselineArea;
        return selected with
        {
            PriorityGroupingApplied = selectedGroupedResult ||
                (groupingBudget?.PreviousGroupingApplied ?? false),
            GroupingMaterialIncreasePercent = increasePercent,
            GroupingBaselineUsedSheetArea = areas.BaselineArea,
            GroupingMaterialIncreaseArea = increaseArea,
        };
    }

    /// <summary>
    /// Adds the frozen area of earlier tranches to a result's grouping measurement. Without a
    /// recorded baseline, the baseline is the measured area less the previous increase; an empty
    /// baseline gives a zero percentage.
    /// </summary>
    public static CoreNestingV2Result WithAccumulatedGroupingBudget(
        CoreNestingV2Result result,
        CoreNestingV2GroupingBudget groupingBudget)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(groupingBudget);

        double measuredArea = groupingBudget.FrozenUsedSheetArea + result.UsedSheetArea;
        // A baseline the result already carries is kept; otherwise the previous increase is
        // removed from the measured area, e.g. frozen 50 + used 60 with a previous increase of 4
        // gives a baseline of 106 and an increase of 4.
        double baseline = result.GroupingBaselineUsedSheetArea > Epsilon
            ? result.GroupingBaselineUsedSheetArea
            : Math.Max(0, measuredArea - groupingBudget.PreviousMaterialIncreaseArea);
        double increaseArea = Math.Max(0, measuredArea - baseline);
        return result with
        {
            PriorityGroupingApplied = result.PriorityGroupingApplied ||
                groupingBudget.PreviousGroupingApplied,
            GroupingBaselineUsedSheetArea = baseline,
            GroupingMaterialIncreaseArea = increaseArea,
            GroupingMaterialIncreasePercent = baseline <= Epsilon
                ? 0
                : 100.0 * increaseArea / baseline
        };
    }

    private static GroupingAreas MeasureGroupingAreas(
        CoreNestingV2Result noGroupingResult,
        CoreNestingV2Result candidateResult,
        CoreNestingV2GroupingBudget? budget)
    {
        double frozen = budget?.FrozenUsedSheetArea ?? 0;
        double previousIncrease = budget?.PreviousMaterialIncreaseArea ?? 0;
        double baselineActual = frozen + noGroupingResult.UsedSheetArea;
        // Removing increases taken by earlier tranches measures every tranche against the original
        // no-grouping material, so the budget cannot grow with each tranche. Example: frozen 200,
        // base used 80 and previous increase 6 give a baseline of 274.
        double baselineArea = Math.Max(0, baselineActual - previousIncrease);
        double candidateArea = frozen + candidateResult.UsedSheetArea;
        return new GroupingAreas(baselineArea, baselineActual, candidateArea);
    }

    private readonly record struct GroupingAreas(
        double BaselineArea,
        double BaselineActualArea,
        double CandidateArea);
}
