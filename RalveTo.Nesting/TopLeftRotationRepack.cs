/*
 * Tries to enlarge a sheet's largest verified free-space shape by lifting up to twelve of its
 * placed parts and re-placing them one at a time at positions pulled towards the top-left corner,
 * trying several rotations for each part. Apply builds a short rotation list per part and asks
 * GenerateOrders for the sequences to place them in. For each sequence it runs four trials that
 * change which rotation each part tries first. Each trial starts from a clone holding the
 * untouched parts, must pass the final safety audit and is settled by TopLeftSettlement. It is
 * kept only if its free area beats the best so far.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class TopLeftRotationRepack
{
    /// <summary>
    /// These switches are read on every access. The first two stay on unless their variable is
    /// exactly "0", case-insensitively, and an unset variable leaves them on.
    /// </summary>
    internal static bool Enabled => !string.Equals(Environment.GetEnvironmentVariable("RALVETO_TOPLEFT_ROTATE"), "0", StringComparison.OrdinalIgnoreCase);
    internal static bool DeduplicateOrders => !string.Equals(Environment.GetEnvironmentVariable("RALVETO_REPACK_DEDUPE"), "0", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Spare orders are on when the variable is "1" or "concavity".
    /// </summary>
    internal static bool UseSpareOrders => UseConcavitySpareOrder || string.Equals(Environment.GetEnvironmentVariable("RALVETO_REPACK_SPARE_ORDER"), "1", StringComparison.OrdinalIgnoreCase);
    internal static bool UseConcavitySpareOrder => string.Equals(Environment.GetEnvironmentVariable("RALVETO_REPACK_SPARE_ORDER"), "concavity", StringComparison.OrdinalIgnoreCase);

    internal static SheetInstance Apply(
        SheetInstance source,
        NestingSettings settings,
        CancellationToken cancellationToken,
        Action<string>? trace = null,
        bool? deduplicateOrders = null,
        bool? useSpareOrders = null,
        bool? useConcavitySpareOrder = null)
    {
        // The sheet's cutting tool is applied to the settings first, so the angle list and search
        // gap below use them.
        settings = source.ApplyCuttingTool(settings);
        // Sheets with fewer than two parts, or with stock geometry, are returned unchanged.
        if (!Enabled || source.Placed.Count < 2 || source.Stock?.Geometry is not null) return source;

        // A part stays fixed only if it is a wide, short strip flush with the top edge. On a
        // 3000×1500 sheet, a 2500×100 part whose MaxY is MinY+1500 fails all three tests and stays
        // put. Movable parts are taken lowest first, then tallest, up to 12.
        var selected = source.Placed
            .Where(placed => placed.Candidate.Width < source.EffectiveWidth * 0.8 || placed.Candidate.Height > source.EffectiveHeight * 0.1 || Math.Abs(placed.MaxY - source.MinY - source.EffectiveHeight) >= 1e-5)
            .OrderBy(placed => placed.MinY).ThenByDescending(placed => placed.Candidate.Height)
            .Take(12).ToArray();
        if (selected.Length < 2) return source;
        var selectedSet = selected.ToHashSet();
        var fixedParts = source.Placed.Where(placed => !selectedSet.Contains(placed)).ToArray();
        // Each part's list holds its current rotation plus the engine's angles, de-duplicated by
        // angle to 6 decimals and kept to rotations that fit the sheet. The list is sorted by
        // height, then width, and capped at 8.
        var choices = selected.ToDictionary(placed => placed, placed => new[] { placed.Candidate }
            .Concat(PolygonNestingEngine.AnglesFor(placed.Candidate.Part, settings).Select(a => Candidate.Create(placed.Candidate.Part, a)))
            .DistinctBy(c => Math.Round(c.AngleDegrees, 6))
            .Where(c => c.Width <= source.EffectiveWidth && c.Height <= source.EffectiveHeight)
            .OrderBy(c => c.Height).ThenBy(c => c.Width).Take(8).ToArray());
        var orders = GenerateOrders(
            selected,
            choices,
            deduplicateOrders ?? DeduplicateOrders,
            useSpareOrders ?? UseSpareOrders,
            useConcavitySpareOrder ?? UseConcavitySpareOrder);
        var gap = PolygonNestingEngine.SearchGap(settings);
        var best = source;
        // A trial replaces the best only if it beats this area by more than 1e-6.
        var bestArea = source.VerifiedFreeSpaceAnalysis.BestShape.Area;
        foreach (var order in orders)
        {
            // The offset rotates each preference list. With three choices, offset 1 tries c1, c2,
            // c0, and offset 3 repeats offset 0's order.
            for (var offset = 0; offset < 4; offset++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var trial = DeferredSheetStock.Clone(source);
                foreach (var fixedPart in fixedParts) trial.Add(fixedPart);
                var failed = false;
                foreach (var part in order)
                {
                    PlacedPart? placed = null;
                    var score = double.PositiveInfinity;
                    var preferred = choices[part];
                    // Math.Max keeps the modulo defined when a part has no fitting rotation.
                    var rotations = preferred.Skip(offset % Math.Max(1, preferred.Length)).Concat(preferred.Take(offset % Math.Max(1, preferred.Length)));
                    foreach (var candidate in rotations)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var top = source.MinY + source.EffectiveHeight;
                        // X positions are the left edge plus spots flush against, or one gap away
                        // from, each placed part's sides. They must stay inside the sheet width,
                        // and the smallest 24 are kept.
                        var xs = new[] { source.MinX }.Concat(trial.Placed.SelectMany(p => new[] { p.MaxX + gap, p.MinX - candidate.Width - gap, p.MinX, p.MaxX - candidate.Width }))
                            .Where(x => x >= source.MinX && x + candidate.Width <= source.MinX + source.EffectiveWidth)
                            .Distinct().Order().Take(24).ToArray();
                        // Y positions start flush with the top edge, and the highest 24 are kept.
                        var ys = new[] { top - candidate.Height }.Concat(trial.Placed.SelectMany(p => new[] { p.MinY - candidate.Height - gap, p.MaxY + gap, p.MaxY - candidate.Height, p.MinY }))
                            .Where(y => y >= source.MinY && y + candidate.Height <= top)
                            .Distinct().OrderDescending().Take(24).ToArray();
                        var usedRight = trial.Placed.Select(p => p.MaxX).DefaultIfEmpty(source.MinX).Max();
                        var usedBottom = trial.Placed.Select(p => p.MinY).DefaultIfEmpty(top).Min();
                        // The score is the area of the box from the left and top edges that
                        // encloses the used region and this part. With usedRight 1000, a 200-wide
                        // part at x 900, top 1500, usedBottom 1200 and y 1300, it is 1100×300 =
                        // 330000, plus a tiny tie-break favouring left (weighted double) and top.
                        double Score(double x, double y) => (Math.Max(usedRight, x + candidate.Width) - source.MinX) * (top - Math.Min(usedBottom, y)) + 1e-5 * ((x - source.MinX) * 2.0 + top - y - candidate.Height);
                        foreach (var (x, y) in xs.SelectMany(x => ys.Select(y => (x, y))).OrderBy(p => Score(p.x, p.y)).ThenByDescending(p => p.y).ThenBy(p => p.x).Take(128))
                        {
                            // Positions come in rising score order, so once one cannot beat the
                            // best from an earlier rotation, none after it can.
                            if (Score(x, y) >= score - 1e-6) break;
                            cancellationToken.ThrowIfCancellationRequested();
                            // The first unblocked position is this rotation's best.
                            if (trial.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is null)
                            {
                                placed = PlacedPart.Create(candidate, x, y);
                                score = Score(x, y);
                                break;
                            }
                        }
                    }
                    // One part with no position abandons the whole trial.
                    if (placed is null)
                    {
                        trace?.Invoke("Top-left repack: no safe rotated placement for part " + part.Candidate.Part.Id);
                        failed = true;
                        break;
                    }
                    trace?.Invoke($"Top-left repack: part {placed.Candidate.Part.Id} -> {placed.Candidate.AngleDegrees:0.###};{placed.MinX:0.###};{placed.MinY:0.###}");
                    trial.Add(placed);
                }
                if (failed) continue;
                if (!FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(trial), settings).IsSafe)
                {
                    trace?.Invoke("Top-left repack rejected by final safety audit");
                    continue;
                }
                // Settlement may move parts, so the area is measured afterwards.
                trial = TopLeftSettlement.Apply(trial, settings, cancellationToken);
                var area = trial.VerifiedFreeSpaceAnalysis.BestShape.Area;
                trace?.Invoke($"Top-left repack attempt: {area / 1e6:0.000} m²");
                if (area > bestArea + 1e-6) { best = trial; bestArea = area; }
            }
        }
        return best;
    }

    internal static IReadOnlyList<PlacedPart[]> GenerateOrders(
        PlacedPart[] placed,
        IReadOnlyDictionary<PlacedPart, Candidate[]> choices,
        bool deduplicateOrders,
        bool useSpareOrders,
        bool useConcavitySpareOrder = false)
    {
        // A rotation counts as wide when its width exceeds six times its height.
        bool HasWideChoice(PlacedPart part) => choices[part].Any(c => c.Width > 6.0 * c.Height);
        // The four base orders are: longest side first; non-wide parts first, then by area;
        // non-wide first, then by the width of the lowest-height rotation; and largest minimum
        // achievable height first.
        var orders = new[]
        {
            placed.OrderByDescending(p => Math.Max(p.Candidate.Width, p.Candidate.Height)).ToArray(),
            placed.OrderBy(HasWideChoice).ThenByDescending(p => p.Candidate.Part.Area).ToArray(),
            placed.OrderBy(HasWideChoice).ThenByDescending(p => choices[p].FirstOrDefault()?.Width ?? 0).ToArray(),
            placed.OrderByDescending(p => choices[p].Select(c => c.Height).DefaultIfEmpty(0).Min()).ToArray()
        };
        // Without de-duplication, all four orders are returned even when identical.
        if (!deduplicateOrders) return orders;

        var result = new List<PlacedPart[]>(orders.Length);
        void AddDistinct(PlacedPart[] order)
        {
            // Orders are compared element by element, by reference identity.
            if (!result.Any(existing => existing.AsSpan().SequenceEqual(order, ReferenceEqualityComparer.Instance)))
                result.Add(order);
        }

        foreach (var order in orders)
            AddDistinct(order);

        // Spare orders only fill slots freed by duplicates, so the result never holds more than
        // four orders.
        if (useSpareOrders && result.Count < orders.Length)
        {
            if (useConcavitySpareOrder)
                AddDistinct([.. placed.OrderBy(p => p.Candidate.Part.Concavity).ThenByDescending(p => p.Candidate.Part.Area)]);

            if (result.Count < orders.Length)
                AddDistinct([.. placed.OrderByDescending(p => p.Candidate.Part.Area)]);
            if (result.Count < orders.Length)
                AddDistinct([.. placed.OrderByDescending(p => choices[p].FirstOrDefault()?.Width ?? 0)]);
        }

        return result;
    }
}
