/*
 * Tries to repack each group of three or more identical placed copies (same geometry version,
 * outline, holes and angle) into a regular grid anchored at the group's top-left corner. For each
 * group it measures the tightest clash-free spacing and tries a few column counts in both
 * directions, using both that spacing and the bounding-box spacing. Each trial rebuilds the sheet
 * with the other parts unchanged. A candidate is kept only if it enlarges the best free-space
 * shape, or ties it with a better placement score, and it must also keep the same inventory and
 * pass final safety validation. An accepted layout becomes the baseline for later groups.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Finds a denser verified parallel-column layout for repeated copies.</summary>
internal static class AlignedCopyCompaction
{
    private const double CoordinateEpsilon = 1e-6;

    /// <summary>
    /// The feature is on unless the environment variable equals the disabled value, compared
    /// ignoring case.
    /// </summary>
    internal static bool Enabled => !string.Equals(
        Environment.GetEnvironmentVariable(
            AutomatedNestingDefaults.AlignedCopyCompactionEnvironmentVariable),
        AutomatedNestingDefaults.AlignedCopyCompactionDisabledValue,
        StringComparison.OrdinalIgnoreCase);

    internal static SheetInstance Apply(SheetInstance input, NestingSettings settings,
        CancellationToken token)
    {
        settings = input.ApplyCuttingTool(settings);
        token.ThrowIfCancellationRequested();
        if (input.Placed.Count < 3) return input;
        SheetInstance best = input; double gap = PolygonNestingEngine.SearchGap(settings);
        foreach (PlacedPart[] group in input.Placed
            .GroupBy(p => (p.Candidate.Part.GeometryVersion, p.Candidate.Outline,
                p.Candidate.Part.Holes, p.Candidate.AngleDegrees)).Where(g => g.Count() >= 3)
            .Select(g => g.ToArray()))
        {
            token.ThrowIfCancellationRequested();
            Candidate c = group[0].Candidate;
            double minX = group.Min(p => p.MinX), maxY = group.Max(p => p.MaxY);
            // right is the span from the group's left edge to the sheet's right edge, and down is
            // the span from the group's top edge to the sheet's bottom.
            double right = input.MinX + input.EffectiveWidth - minX, down = maxY - input.MinY;
            double xStep = MaximumSide(c, true, gap, settings, token);
            double yStep = MaximumSide(c, false, gap, settings, token);
            HashSet<PlacedPart> members = group.ToHashSet();
            PlacedPart[] others = best.Placed.Where(p => !members.Contains(p)).ToArray();
            foreach (bool horizontal in new[] { true, false })
            foreach (double step in new[] { (horizontal ? c.Width : c.Height) + gap + CoordinateEpsilon,
                horizontal ? xStep : yStep }.Distinct())
            {
                // When horizontal, copies advance along x by step and stack downward by side
                // within a column; otherwise the two axes swap.
                double side = horizontal ? yStep : xStep;
                int perSide = Capacity(horizontal ? down : right,
                    horizontal ? c.Height : c.Width, side, group.Length);
                if (perSide == 0) continue;
                // lower is the fewest columns that can hold the group at perSide copies each,
                // rounded up. upper is how many columns fit along the flow span.
                int lower = (group.Length + perSide - 1) / perSide;
                int upper = Capacity(horizontal ? right : down,
                    horizontal ? c.Width : c.Height, step, group.Length);
                if (upper < lower) continue;
                // Tries at most eight column counts: every value when the range is under eight,
                // otherwise values spread evenly. For example, lower 2 and upper 30 give 2, 6, 10,
                // 14, 18, 22, 26, 30.
                foreach (int columns in Enumerable.Range(0, Math.Min(8, upper - lower + 1))
                    .Select(i => lower + (upper - lower < 8 ? i : (int)((long)(upper - lower) * i / 7))).Distinct().ToArray())
                {
                    int rows = (group.Length + columns - 1) / columns;
                    SheetInstance candidate = DeferredSheetStock.Clone(input);
                    foreach (PlacedPart item in others) candidate.Add(item);
                    bool valid = true;
                    for (int i = 0; i < group.Length; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Copies fill column by column from the top-left. With 5 copies in 2
                        // columns, rows is 3, and copy 3 (counting from zero) starts the second
                        // column at the top.
                        PlacedPart p = group[i]; double lateral = i % rows * side, flow = i / rows * step;
                        double x = minX + (horizontal ? flow : lateral), y = maxY - c.Height - (horizontal ? lateral : flow);
                        if (!candidate.FitsBoundary(p.Candidate, x, y) || candidate.FirstBlocker(p.Candidate,
                            x, y, gap, settings.AllowHoleNesting) is not null) { valid = false; break; }
                        candidate.Add(PlacedPart.Create(p.Candidate, x, y));
                    }
                    if (!valid) continue;
                    var oldBest = best.VerifiedFreeSpaceAnalysis.BestShape.Area;
                    var newBest = candidate.VerifiedFreeSpaceAnalysis.BestShape.Area;
                    // A smaller best free shape is rejected. An equal one needs a strictly lower
                    // PlacementScore, which favours parts further left and higher up.
                    if (newBest + CoordinateEpsilon < oldBest) continue;
                    if (newBest <= oldBest + CoordinateEpsilon &&
                        PlacementScore(candidate) >= PlacementScore(best) - CoordinateEpsilon)
                        continue;
                    if (!SheetRuinRepack.SameInventory(new SingleItemList<SheetInstance>(best),
                        new SingleItemList<SheetInstance>(candidate))) continue;
                    if (FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(candidate), settings).IsSafe)
                        best = candidate;
                }
            }
        }
        return best;
    }
    /// <summary>
    /// Counts copies of the given size that fit in span at the given pitch, capped at maximum. For
    /// example, span 100, size 20 and step 25 give 1 + floor(80 / 25) = 4.
    /// </summary>
    private static int Capacity(double span, double size, double step, int maximum) =>
        span + CoordinateEpsilon < size ? 0
            : (int)Math.Min(maximum, 1d + Math.Floor((span - size + CoordinateEpsilon) / step));
    private static double PlacementScore(SheetInstance sheet) => sheet.Placed.Sum(p => 2d * p.MinX - p.MaxY);
    /// <summary>
    /// Bisects 32 times between zero and the bounding size plus gap. It raises low when a copy at
    /// the probe offset clashes with one at the origin and lowers high otherwise, then returns high
    /// plus a small margin.
    /// </summary>
    private static double MaximumSide(Candidate c, bool horizontal, double gap,
        NestingSettings settings, CancellationToken token)
    {
        PlacedPart fixedPart = PlacedPart.Create(c, 0, 0);
        double low = 0d, high = (horizontal ? c.Width : c.Height) + gap +
            CoordinateEpsilon;
        for (int i = 0; i < 32; i++)
        {   token.ThrowIfCancellationRequested();
            double probe = (low + high) / 2d;
            if (Collision.Clash(c, horizontal ? probe : 0d, horizontal ? 0d : probe,
                fixedPart, gap, settings.AllowHoleNesting)) low = probe; else high = probe;
        }
        return high + CoordinateEpsilon;
    }
}
