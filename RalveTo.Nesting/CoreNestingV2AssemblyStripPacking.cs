/*
 * Repacks rectangular parts onto as few identical sheets as possible by grouping them into strips
 * and bin-packing the strips across sheets. The private Solve first requires every stock sheet to
 * match the first one and every part to be an axis-aligned rectangle. It then tries column strips
 * and row strips in turn, raising the sheet count from a lower bound. Strips are assigned by a
 * depth-first search that shares one node budget across all attempts, and the first layout that
 * passes FinalLayoutSafety validation is kept.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2AssemblyStripPacking
{
    /// <summary>
    /// When a packing is chosen, Sheets holds clones of every stock sheet, used or not; otherwise
    /// it is null.
    /// </summary>
    internal sealed record Trial(SheetInstance[]? Sheets, int SearchNodes, string Reason = "no packing found");

    internal const int MaximumSearchNodes = 40_000;

    /// <summary>
    /// Only complete results are tried: nothing unplaced, 2 to 16 used sheets and 2 to 64 parts.
    /// The target is always one sheet fewer than now used, and all sheets stay as stock.
    /// </summary>
    internal static Trial Solve(CoreNestingV2Result assembled, NestingSettings settings, CancellationToken token, int maximumSearchNodes = MaximumSearchNodes)
    {
        token.ThrowIfCancellationRequested();
        SheetInstance[] sheets = assembled.Sheets.Where(candidate => candidate.IsUsed).OrderBy(candidate => candidate.Index).ToArray();
        Candidate[] unique = sheets.SelectMany(candidate => candidate.Placed).Select(placed => placed.Candidate).ToArray();
        if (assembled.Unplaced.Count != 0 || sheets.Length < 2 || sheets.Length > 16 || unique.Length < 2 || unique.Length > 64 || maximumSearchNodes <= 0)
            return new Trial(null, 0);
        return Solve(unique, assembled.Sheets, sheets, sheets.Length - 1, settings, token, maximumSearchNodes);
    }

    internal static Trial Solve(
        IReadOnlyList<Candidate> candidates,
        IReadOnlyList<SheetInstance> stock,
        int maximumStock,
        NestingSettings settings,
        CancellationToken token,
        int maximumSearchNodes = MaximumSearchNodes)
    {
        // The first maximumStock sheets by Index are the ones a packing may fill.
        return Solve(candidates, stock, stock.OrderBy(candidate => candidate.Index).Take(maximumStock).ToArray(), maximumStock, settings, token, maximumSearchNodes);
    }

    private static Trial Solve(
        IReadOnlyList<Candidate> candidates,
        IReadOnlyList<SheetInstance> stock,
        IReadOnlyList<SheetInstance> initial,
        int maximumStock,
        NestingSettings settings,
        CancellationToken token,
        int maximumSearchNodes)
    {
        token.ThrowIfCancellationRequested();
        if (candidates.Count is < 1 or > 64 || maximumStock is < 1 or > 16 || initial.Count < maximumStock || maximumSearchNodes <= 0)
            return new Trial(null, 0);

        SheetInstance reference = initial[0];
        // The first sheet's cutting tool adjusts the settings, and the loop below requires every
        // sheet to share that tool.
        settings = reference.ApplyCuttingTool(settings);
        foreach (SheetInstance sheet in stock)
        {
            if (sheet.Stock?.Geometry is not null || sheet.Width != reference.Width || sheet.Height != reference.Height || sheet.MarginLeft != reference.MarginLeft ||
                sheet.MarginRight != reference.MarginRight || sheet.MarginTop != reference.MarginTop || sheet.MarginBottom != reference.MarginBottom ||
                sheet.Thickness != reference.Thickness || sheet.MaterialKey != reference.MaterialKey || sheet.Priority != reference.Priority ||
                sheet.CuttingToolDiameter != reference.CuttingToolDiameter || sheet.CuttingGap != reference.CuttingGap)
            { return new Trial(null, 0, "exact tiling cannot safely budget differing stock capacities"); }
        }
        foreach (Candidate candidate in candidates)
        { if (!IsRectangular(candidate)) { return new Trial(null, 0, "exact tiling cannot safely budget differing stock capacities"); } }
        double gap = PolygonNestingEngine.SearchGap(settings);
        int nodes = 0;
        SheetInstance[]? selected = null;
        // Sheet counts run up to maximumStock. After a success this drops to that count, so the
        // other orientation only looks for fewer sheets.
        int upperBound = maximumStock + 1;

        // false builds columns, with span as part width along X and length stacked along Y; true
        // builds rows with the axes swapped.
        foreach (bool horizontal in new[] { false, true })
        {
            token.ThrowIfCancellationRequested();
            double spanCapacity = horizontal ? reference.EffectiveHeight : reference.EffectiveWidth;
            double lengthCapacity = horizontal ? reference.EffectiveWidth : reference.EffectiveHeight;
            // Sorting widest first means each strip's span, set by its first item, covers every
            // later item.
            var items = candidates.Select((candidate, order) => new Item(candidate, order, horizontal ? candidate.Height : candidate.Width, horizontal ? candidate.Width : candidate.Height))
                .OrderByDescending(item => item.Span).ThenByDescending(item => item.Length).ThenBy(item => item.Order).ToArray();
            if (items.Any(item => item.Span > spanCapacity || item.Length > lengthCapacity))
                continue;

            var strips = new List<Strip>();
            foreach (Item item in items)
            {
                // Of the strips with room for the item plus a gap, the fullest is chosen;
                // otherwise a new strip opens.
                Strip? strip = strips.Where(candidate => item.Span - candidate.Span <= 1e-6 && candidate.Length + gap + item.Length <= lengthCapacity).OrderByDescending(candidate => candidate.Length).FirstOrDefault();
                if (strip is null) { strip = new Strip(item.Span); strips.Add(strip); }
                strip.Length += (strip.Items.Count == 0 ? 0 : gap) + item.Length;
                strip.Items.Add(item);
            }
            strips = strips.OrderByDescending(strip => strip.Span).ThenByDescending(strip => strip.Length).ToList();
            double pitch = spanCapacity + gap;
            double[] sizes = strips.Select(strip => strip.Span + gap).ToArray();
            // Each strip costs its span plus a gap, and a sheet offers its capacity plus a gap, so
            // strips fit when their spans and the gaps between them fit. Example: capacity 100,
            // gap 5, spans 40 and 55 cost 45 + 60 = 105 = pitch, and 40 + 5 + 55 = 100. The
            // rounded-up quotient is a lower bound on sheets.
            int floor = Math.Max(1, (int)Math.Ceiling(sizes.Sum() / pitch));
            for (int count = floor; count < upperBound; count++)
            {
                double[] remaining = Enumerable.Repeat(pitch, count).ToArray();
                var allocation = new int[strips.Count];
                if (!Choose(0))
                    continue;

                // Each attempt uses fresh clones of all stock, matched back by Index, so Single
                // needs unique indexes.
                SheetInstance[] additions = stock.Select(DeferredSheetStock.Clone).ToArray();
                SheetInstance[] used = initial.Take(count).Select(reference => additions.Single(candidate => candidate.Index == reference.Index)).ToArray();
                double[] cursor = new double[count];
                for (int itemIndex = 0; itemIndex < strips.Count; itemIndex++)
                {
                    int sheetIndex = allocation[itemIndex]; SheetInstance target = used[sheetIndex]; double span = 0;
                    foreach (Item item in strips[itemIndex].Items)
                    {
                        // Within a strip, parts stack along the length from the sheet's minimum
                        // corner, while cursor moves across strips on the same sheet.
                        target.Add(PlacedPart.Create(item.Candidate, target.MinX + (horizontal ? span : cursor[sheetIndex]), target.MinY + (horizontal ? cursor[sheetIndex] : span)));
                        span += item.Length + gap;
                    }
                    cursor[sheetIndex] += sizes[itemIndex];
                }
                // If validation fails, the next larger count is tried.
                if (FinalLayoutSafety.Validate(additions, settings).IsSafe) { selected = additions; upperBound = count; break; }

                // Assigns strips in order to sheets with enough room and undoes each choice on
                // backtrack. Because the node counter is shared, every call fails at once after
                // the budget is spent.
                bool Choose(int itemIndex)
                {
                    token.ThrowIfCancellationRequested();
                    if (nodes >= maximumSearchNodes) return false;
                    nodes++;
                    if (itemIndex == sizes.Length) return true;
                    // Sheets with equal remaining room are interchangeable, so only the first
                    // sheet with each value is tried.
                    var seenRemaining = new HashSet<double>();
                    for (int sheet = 0; sheet < count; sheet++)
                    {
                        if (!seenRemaining.Add(remaining[sheet]) || sizes[itemIndex] > remaining[sheet]) continue;
                        double tried = remaining[sheet]; remaining[sheet] -= sizes[itemIndex]; allocation[itemIndex] = sheet;
                        if (Choose(itemIndex + 1)) return true;
                        remaining[sheet] = tried;
                    }
                    return false;
                }
            }
        }
        return new Trial(selected, nodes, selected is not null ? "selected exact strip packing" :
            nodes >= maximumSearchNodes ? "search budget exhausted" : "no packing found");
    }

    /// <summary>
    /// A part counts as rectangular when it has positive size, no holes and exactly four outline
    /// points at the corners from the origin to (Width, Height), each within 1e-7.
    /// </summary>
    private static bool IsRectangular(Candidate c) => c.Width > 0 && c.Height > 0 && c.Holes.Length == 0 && c.Outline.Length == 4 &&
        new[] { new Point2D(0, 0), new Point2D(c.Width, 0), new Point2D(c.Width, c.Height), new Point2D(0, c.Height) }.All(corner => c.Outline.Any(point => Math.Abs(point.X - corner.X) < 1e-7 && Math.Abs(point.Y - corner.Y) < 1e-7));
    private sealed record Item(Candidate Candidate, int Order, double Span, double Length);
    /// <summary>
    /// Length is the sum of the item lengths plus one gap between each pair of neighbours.
    /// </summary>
    private sealed class Strip(double span) { public double Span => span; public double Length { get; set; } public List<Item> Items { get; } = []; }
}
