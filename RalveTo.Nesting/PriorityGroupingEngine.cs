/*
 * Sorts parts into a grouped placement order, steers each grouped part toward suitable sheets
 * while a layout is built, picks one result among several candidate runs by group splits within a
 * material allowance, and summarizes each group once a layout is final. The Session holds the only
 * mutable state: the anchor sheet of each required group. NotePlaced has to be called after each
 * placement for later SheetOrderFor calls to confine that group to its anchor. SelectBestResult
 * writes its grouping outcome onto the chosen result object itself. Group names always compare
 * case-insensitively, and an empty group name means the part is ungrouped.
 */
using System.Collections.Concurrent;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Operator-controlled priority grouping: placement preference, required sheet affinity,
/// and group split accounting. Grouped parts are ordered before ungrouped parts of equal rank.
/// </summary>
public static class PriorityGroupingEngine
{
    /// <summary>
    /// Tolerance added to the area cap so float noise cannot exclude an equal-area result; also the
    /// floor below which the baseline area counts as zero, so the percentage never divides by
    /// near-zero.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>Returns the index of the chosen result and records its grouping outcome.</summary>
    public static int SelectBestResult(
        IReadOnlyList<PolygonNestingResult> results,
        IReadOnlyList<bool> groupingAttempts,
        IReadOnlyList<PartShape> expanded)
    {
        // When any result satisfies the required groups, results that fail them are excluded from
        // both the baseline and the grouping choice below.
        var hasRequiredGroups = results.Any(static result =>
            result.RequiredPriorityGroupsSatisfied);
        var requiredBest = -1;
        for (var i = 0; i < results.Count; i++)
        {
            // Results from grouping attempts are skipped here, so the baseline is the best run
            // that did not try to group.
            if (groupingAttempts[i] ||
                hasRequiredGroups && !results[i].RequiredPriorityGroupsSatisfied)
                continue;
            // The first eligible result seeds the baseline; later ones replace it only when the
            // comparer ranks them strictly better.
            if (requiredBest < 0
                || NestingQualityComparer.Instance.IsBetter(results[i], results[requiredBest]))
                requiredBest = i;
        }
        // If every eligible result was a grouping attempt, the best result satisfying the required
        // groups (or the first result when none are required) becomes the baseline, so an
        // empty list is not allowed.
        if (requiredBest < 0)
        {
            requiredBest = 0;
            // The loop runs only when some result satisfies the required groups; a satisfying
            // result displaces index 0 when index 0 does not satisfy them, and the comparer then
            // ranks the satisfying results.
            for (var i = 0; hasRequiredGroups && i < results.Count; i++)
            {
                if (results[i].RequiredPriorityGroupsSatisfied
                    && (!results[requiredBest].RequiredPriorityGroupsSatisfied
                        || NestingQualityComparer.Instance.IsBetter(results[i], results[requiredBest])))
                    requiredBest = i;
            }
        }

        // Any result within the smallest preferred-group waste allowance
        // may beat the ungrouped best by having fewer group splits.
        var wasteAllowance = expanded
            .Where(p => p.PriorityGroup.Length > 0 && p.GroupingMode == PartGroupingMode.PreferSameSheet)
            .Select(p => p.GroupWasteAllowancePercent)
            .DefaultIfEmpty(0d)
            .Min();
        // Material of the baseline is the reference for both the cap and the reported increase.
        var baselineMaterial = results[requiredBest].UsedSheetArea;
        // Example: baseline area 100 with an allowance of 5 gives a cap of 105 plus Eps. With no
        // preferred-group parts the allowance is 0, so only results no larger than the baseline
        // can compete.
        var groupingCap = baselineMaterial * (1.0 + wasteAllowance / 100.0) + Eps;
        var bestGrouping = requiredBest;
        // Grouping attempts are eligible here. A candidate must place as many parts as the
        // baseline, meet the required groups when any result does, and stay under the cap; fewer
        // splits wins, and equal splits fall back to the comparer.
        for (var i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (r.PlacedCount != results[requiredBest].PlacedCount) continue;
            if (hasRequiredGroups && !r.RequiredPriorityGroupsSatisfied) continue;
            if (r.UsedSheetArea > groupingCap) continue;
            if (r.PriorityGroupSplitCount < results[bestGrouping].PriorityGroupSplitCount
                || (r.PriorityGroupSplitCount == results[bestGrouping].PriorityGroupSplitCount
                    && NestingQualityComparer.Instance.IsBetter(r, results[bestGrouping])))
                bestGrouping = i;
        }

        // The chosen result is mutated in place, so the caller sees these fields on the shared
        // result object.
        var best = results[bestGrouping];
        best.PriorityGroupingApplied = groupingAttempts[bestGrouping];
        // Example: baseline 200 and chosen 210 give 5 percent; a smaller chosen area is clamped to
        // 0.
        best.GroupingMaterialIncreasePercent = baselineMaterial > Eps
            ? Math.Max(0, 100.0 * (best.UsedSheetArea - baselineMaterial) / baselineMaterial)
            : 0;
        return bestGrouping;
    }

    /// <summary>Operator-facing summary after the chosen layout is final.</summary>
    public static IReadOnlyList<PriorityGroupOutcome> Analyze(
        IReadOnlyList<SheetInstance> sheets,
        IReadOnlyList<PartShape> unplaced)
    {
        // Both placed and unplaced parts feed the groups, so a group appears even if none of its
        // parts were placed. Each group key keeps the spelling of its first part, and placed parts
        // come first.
        var grouped = sheets.SelectMany(s => s.Placed)
            .Select(p => p.Candidate.Part)
            .Concat(unplaced)
            .Where(p => p.PriorityGroup.Length > 0)
            .GroupBy(p => p.PriorityGroup, StringComparer.OrdinalIgnoreCase);
        var outcomes = new List<PriorityGroupOutcome>();
        foreach (var group in grouped)
        {
            // Mode and allowance are read from the first part of the group, on the assumption that
            // the group's parts agree.
            var sample = group.First();
            // Sheet numbers are reported 1-based, in ascending order.
            var sheetIndices = sheets
                .Where(sheet => sheet.Placed.Any(p =>
                    string.Equals(p.Candidate.Part.PriorityGroup, group.Key, StringComparison.OrdinalIgnoreCase)))
                .Select(sheet => sheet.Index + 1)
                .Distinct()
                .OrderBy(value => value)
                .ToList();
            var placed = sheets.Sum(s =>
                s.Placed.Count(p => string.Equals(
                    p.Candidate.Part.PriorityGroup, group.Key, StringComparison.OrdinalIgnoreCase)));
            // Optional parts left unplaced are not counted as rejected.
            var rejected = unplaced.Count(p => !p.IsOptional &&
                string.Equals(p.PriorityGroup, group.Key, StringComparison.OrdinalIgnoreCase));
            outcomes.Add(new PriorityGroupOutcome(
                group.Key,
                sample.GroupingMode,
                sample.GroupWasteAllowancePercent,
                placed,
                rejected,
                sheetIndices));
        }

        return outcomes.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// State for one placement pass; a new Session starts with no group anchors.
    /// </summary>
    public sealed class Session
    {
        private readonly bool _preferGrouping;
        private readonly Dictionary<string, int> _requiredGroupSheets = new(StringComparer.OrdinalIgnoreCase);

        public Session(bool preferGrouping)
        {
            _preferGrouping = preferGrouping;
        }

        /// <summary>
        /// A lazy iterator, so sheet contents are read while the caller enumerates and reflect
        /// placements made up to that point.
        /// </summary>
        public IEnumerable<int> SheetOrderFor(PartShape part, IReadOnlyList<SheetInstance> sheets, int firstOpenSheetIndex)
        {
            // Once a required group is anchored, only its anchor sheet is offered, even when it
            // lies below firstOpenSheetIndex.
            if (part.PriorityGroup.Length > 0 && part.GroupingMode == PartGroupingMode.RequireSameSheet
                && _requiredGroupSheets.TryGetValue(part.PriorityGroup, out var anchor))
            {
                yield return anchor;
                yield break;
            }

            if (_preferGrouping && part.PriorityGroup.Length > 0)
            {
                // First pass offers open sheets that already hold a part of the same group.
                for (var si = firstOpenSheetIndex; si < sheets.Count; si++)
                {
                    if (!GroupMatchesSheet(sheets[si], part.PriorityGroup)) continue;
                    yield return si;
                }
            }

            // Second pass offers the rest, skipping sheets the first pass already yielded.
            // Example: open sheets from 1 to 3 with the group on sheet 3 gives 3, 1, 2. A required
            // group without an anchor also ends up here.
            for (var si = firstOpenSheetIndex; si < sheets.Count; si++)
            {
                if (_preferGrouping && part.PriorityGroup.Length > 0
                    && GroupMatchesSheet(sheets[si], part.PriorityGroup))
                    continue;
                yield return si;
            }
        }

        public void NotePlaced(PartShape part, int sheetIndex)
        {
            // TryAdd keeps the first sheet, so later placements never move a group's anchor.
            if (part.PriorityGroup.Length > 0 && part.GroupingMode == PartGroupingMode.RequireSameSheet)
                _requiredGroupSheets.TryAdd(part.PriorityGroup, sheetIndex);
        }
    }

    private static bool GroupMatchesSheet(SheetInstance sheet, string groupName)
    {
        return sheet.Placed.Any(p =>
            string.Equals(p.Candidate.Part.PriorityGroup, groupName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sorts non-optional parts first, then by tolerance copy kind, descending priority and the
    /// size key. Grouped parts lead ungrouped ones only on ties of those keys, and the group-name
    /// key keeps parts of one group adjacent. Remaining ties keep input order.
    /// </summary>
    public static List<PartShape> BuildGroupedSequence(
        IReadOnlyList<PartShape> parts, Func<PartShape, double> sizeKey)
    {
        return parts
            .OrderBy(p => p.IsOptional)
            .ThenBy(p => p.ToleranceCopyKind)
            .ThenByDescending(p => p.Priority)
            .ThenBy(sizeKey)
            .ThenBy(p => p.PriorityGroup.Length == 0)
            .ThenBy(p => p.PriorityGroup, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool HasGrouping(IReadOnlyList<PartShape> parts) =>
        parts.Any(p => p.PriorityGroup.Length > 0);

    public static bool HasRequiredGrouping(IReadOnlyList<PartShape> parts) =>
        parts.Any(p => p.PriorityGroup.Length > 0 && p.GroupingMode == PartGroupingMode.RequireSameSheet);
}
