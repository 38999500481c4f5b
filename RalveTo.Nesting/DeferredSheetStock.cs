/*
 * Represents stock sheets as compact runs: each catalog entry becomes one SheetInstance standing
 * for several identical units, carrying the count of further units and the origin step between
 * them. CreateCandidates builds these runs in priority order under the instance cap.
 * CreateFromStart and Reify split a run so that a used first unit becomes its own sheet.
 * TerminalIndex gives the index just past a run's last unit. Advance is the shared origin
 * arithmetic, so unit origins match whether computed while building a run or while splitting it.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class DeferredSheetStock
{
    internal static List<SheetInstance> CreateCandidates(
        IReadOnlyList<SheetDefinition> catalog,
        NestingSettings settings)
    {
        var candidates = new List<SheetInstance>();
        var materialized = 0;
        var baseOriginY = 0d;
        // Higher-priority entries claim indices first. With a cap of 5, an entry of quantity 3 and
        // width 1000 with gap 10 takes indices 0..2 with step 1010 and moves the next origin to
        // 3030; a lower entry of quantity 4 then gets only 2 units, starting at index 3 and origin
        // 3030.
        foreach (var sheet in catalog.OrderByDescending(s => s.Priority))
        {
            var remainingAllowance = settings.MaxSheetInstances
                - materialized;
            var unitCount = Math.Min(
                Math.Max(0, sheet.Quantity),
                Math.Max(0, remainingAllowance));
            // Entries with non-positive quantity, and every entry after the cap is reached,
            // produce no candidate.
            if (unitCount == 0)
            {
                continue;
            }

            // The index is the count of units already materialized, and the running origin goes in
            // the position Clone fills with OriginX. The cutting gap is the tool diameter plus the
            // tool margin, at least 0.01, or null when there is no tool diameter.
            var first = SheetInstance.CreateSingle(
                sheet.Width,
                sheet.Height,
                settings.ResolvedLeftEdgeMargin,
                settings.ResolvedRightEdgeMargin,
                settings.ResolvedBottomEdgeMargin,
                settings.ResolvedTopEdgeMargin,
                sheet.Thickness,
                materialized,
                baseOriginY,
                0,
                sheet.Priority,
                sheet.Material,
                sheet.Stock,
                sheet.CuttingToolDiameter,
                sheet.CuttingToolDiameter is { } toolDiameter
                    ? Math.Max(
                        0.01,
                        toolDiameter + settings.ToolMargin)
                    : null);
            // Units beyond the first are kept as a count rather than as separate instances.
            first.DeferredSheetCount = unitCount - 1;
            first.DeferredSheetStep = sheet.Width + settings.SheetGap;
            candidates.Add(first);
            baseOriginY = Advance(
                baseOriginY,
                first.DeferredSheetStep,
                unitCount);
            materialized += unitCount;
        }

        return candidates;
    }

    internal static double Advance(
        double value,
        double step,
        int steps)
    {
        // Repeated addition, once per step; zero or negative steps return the value unchanged.
        for (var step0 = 0; step0 < steps; step0++)
        {
            value += step;
        }

        return value;
    }

    internal static SheetInstance Clone(SheetInstance source)
    {
        var clone = SheetInstance.CreateSingle(
            source.Width,
            source.Height,
            source.MarginLeft,
            source.MarginRight,
            source.MarginBottom,
            source.MarginTop,
            source.Thickness,
            source.Index,
            source.OriginX,
            source.OriginY,
            source.Priority,
            source.Material,
            source.Stock,
            source.CuttingToolDiameter,
            source.CuttingGap);
        // The run fields are set after creation because they are not among the arguments passed to
        // CreateSingle.
        clone.DeferredSheetCount = source.DeferredSheetCount;
        clone.DeferredSheetStep = source.DeferredSheetStep;
        return clone;
    }

    internal static SheetInstance CreateFromStart(
        SheetInstance source,
        int startIndex)
    {
        // startIndex may range from the run's own index up to its last unit. The remainder's
        // origin moves one step per skipped unit, and its deferred count shrinks by the same
        // amount: index 3, deferred 1, step 1010, origin 3030 started at 4 gives index 4, origin
        // 4040, deferred 0.
        var leadingUnits = startIndex - source.Index;
        if (leadingUnits < 0
            || leadingUnits > source.DeferredSheetCount)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }

        var remainder = SheetInstance.CreateSingle(
            source.Width,
            source.Height,
            source.MarginLeft,
            source.MarginRight,
            source.MarginBottom,
            source.MarginTop,
            source.Thickness,
            startIndex,
            Advance(
                source.OriginX,
                source.DeferredSheetStep,
                leadingUnits),
            source.OriginY,
            source.Priority,
            source.Material,
            source.Stock,
            source.CuttingToolDiameter,
            source.CuttingGap);
        remainder.DeferredSheetCount =
            source.DeferredSheetCount - leadingUnits;
        remainder.DeferredSheetStep = source.DeferredSheetStep;
        return remainder;
    }

    internal static void Reify(List<SheetInstance> sheets)
    {
        // A used run is cut after its first unit. That unit stays in the candidate with zero
        // deferred units, and the rest becomes a new instance inserted right after it.
        for (var sheet = 0; sheet < sheets.Count; sheet++)
        {
            var candidate = sheets[sheet];
            if (!candidate.IsUsed || candidate.DeferredSheetCount == 0)
            {
                continue;
            }

            // This must run before the deferred count is zeroed, because CreateFromStart reads
            // that count to size the remainder.
            var next = CreateFromStart(candidate, candidate.Index + 1);
            if (candidate.ExactPlacementFailureIndexEnabled)
            {
                next.EnableExactPlacementFailureIndex();
            }
            candidate.DeferredSheetCount = 0;
            // The pre-increment points at the inserted remainder, so the loop's own increment
            // steps past it and the remainder is not revisited in this pass.
            sheets.Insert(++sheet, next);
        }
    }

    internal static int TerminalIndex(SheetInstance candidate)
    {
        // One past the run's last unit index: index 3 with one deferred unit gives 5. Overflow
        // throws.
        return checked(
            candidate.Index
            + candidate.DeferredSheetCount
            + 1);
    }
}
