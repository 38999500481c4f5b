/*
 * Splits a part list into parts that must be placed and extra single copies that may be placed,
 * then hands those extras to the optional fill after nesting. From returns null when no part has a
 * positive PlusTolerance or the overproduction copy kind, so callers can skip the policy entirely.
 * Apply appends the extras to a result's unplaced list and lets CoreNestingV2OptionalFill place
 * what it can. The polygon overload wraps its result into a core result for this step and copies
 * the remaining fields back.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed record OverproductionPolicy(PartShape[] BaseParts, PartShape[] ExtraCopies)
{
    public static OverproductionPolicy? From(IReadOnlyList<PartShape> parts)
    {
        if (!parts.Any(p => p.PlusTolerance > 0 || p.ToleranceCopyKind == ToleranceCopyKind.Overproduction)) return null;
        var extras = new List<PartShape>();
        foreach (var part in parts)
        {
            var isSupplement = part.ToleranceCopyKind == ToleranceCopyKind.Overproduction;
            if (!isSupplement && part.PlusTolerance == 0) continue;
            // Throws ArgumentOutOfRangeException when a part's MaximumQuantity is below its
            // Quantity.
            if (part.MaximumQuantity < part.Quantity) throw new ArgumentOutOfRangeException("parts", "Toleranslı toplam, parça için tanımlanan adetten küçük kalamaz.");
            // A tolerance part already supplies copies 1 to Quantity, so its extras start at
            // Quantity+1. A supplement part is wholly optional, so its copies start at 1. For
            // example, Quantity 5 with MaximumQuantity 7 adds copies 6 and 7, tagged as the quantity
            // expansion tags its copies.
            var firstCopy = isSupplement ? 1L : part.Quantity + 1L;
            for (var copy = firstCopy; copy <= part.MaximumQuantity; copy++)
            {
                // A supplement with MaximumQuantity 1 keeps its own id; every other copy gets the
                // part id, the string returned by vj.avp.nh(), and its copy number.
                var id = isSupplement && part.MaximumQuantity == 1 ? part.Id : $"{part.Id}{vj.avp.nh()}{copy}";
                extras.Add(part.With(1, null, null, 0, 0, true, id, null, null, null, null, ToleranceCopyKind.Overproduction, null));
            }
        }
        // Supplement parts are left out of BaseParts, since ExtraCopies holds all their copies;
        // tolerance parts pass through With with 0 as the fourth argument.
        return new(parts.Where(p => p.ToleranceCopyKind != ToleranceCopyKind.Overproduction).Select(p => p.PlusTolerance > 0 ? p.With(null, null, null, 0, null, null, null, null, null, null, null, null, null) : p).ToArray(), extras.ToArray());
    }

    public CoreNestingV2Result Apply(CoreNestingV2Result result, NestingSettings settings, CancellationToken cancellation)
    {
        // The extras join the existing unplaced parts, and the optional fill decides which of them
        // fit on the sheets.
        return CoreNestingV2OptionalFill.Add(result with { Unplaced = result.Unplaced.Concat(ExtraCopies).ToArray() }, settings, cancellation);
    }

    public PolygonNestingResult Apply(PolygonNestingResult result, NestingSettings settings, CancellationToken cancellation)
    {
        // Fields the polygon result lacks are set to zero and a default profile; only the sheets,
        // the unplaced list and the timings are taken back from the fill.
        var core = new CoreNestingV2Result(result.Sheets, result.Unplaced, result.Elapsed, result.SequenceElapsed, 0, 0, 0, new GeometryCacheProfile(default, default, default, default));
        var adjusted = Apply(core, settings, cancellation);
        var output = new PolygonNestingResult(
            adjusted.Sheets, adjusted.Unplaced, result.Order, result.Strategy, result.SelectionName, result.Diagnostics,
            adjusted.TotalElapsed, adjusted.EngineElapsed, result.SequencesTried)
        {
            ResourceUsage = result.ResourceUsage,
            FirstFeasibleElapsed = result.FirstFeasibleElapsed,
            AllocatedBytes = result.AllocatedBytes,
            ThreadId = result.ThreadId,
            PriorityGroupingApplied = result.PriorityGroupingApplied,
            GroupingMaterialIncreasePercent = result.GroupingMaterialIncreasePercent
        };
        // Refined placements are recorded against the output, after the fill has changed its
        // sheets.
        output.Diagnostics.RecordRefinedPlacements(output);
        return output;
    }
}
