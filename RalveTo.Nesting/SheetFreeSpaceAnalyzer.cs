using RalveTo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveTo.Nesting;

/// <summary>
/// Finds free space on a partly used sheet by splitting it into a grid of cells along every placed
/// part edge, then listing the free rectangles and their pairwise rectangle/L combinations. All
/// comparisons use Eps so that coordinates which differ only by rounding count as equal.
/// </summary>
public static class SheetFreeSpaceAnalyzer
{
    private const double Eps = 1e-7;
    private const int MaximumUsefulRectangles = 96;
    private const int MaximumEdgeRectangles = 32;

    public static SheetFreeSpaceAnalysis Analyze(SheetInstance sheet)
        => AnalyzeStraightOrLCut(sheet);

    /// <summary>
    /// Exposes the older enumeration before the straight/L recoverability predicate.
    /// It is retained solely for property tests sharing the same bounded domain.
    /// </summary>
    public static SheetFreeSpaceAnalysis AnalyzeLegacyVerified(SheetInstance sheet)
        => Analyze(sheet, verifyEmptiness: true);

    /// <summary>
    /// Enumerates only the exact finite rectangle/L union domain before applying
    /// the straight/L recoverability predicate.
    /// </summary>
    public static SheetFreeSpaceAnalysis AnalyzeStraightOrLCut(SheetInstance sheet)
    {
        if (sheet.Stock?.Geometry != null) return SheetFreeSpaceAnalysis.Empty;
        // With no margins the sheet already has the required shape, so it is analysed directly.
        if (sheet.MarginLeft == 0 && sheet.MarginRight == 0 && sheet.MarginBottom == 0 && sheet.MarginTop == 0)
            return Analyze(sheet, verifyEmptiness: true, straightOrLCutOnly: true);

        // Normalize with zero geometric margins.  Otherwise the rectangle
        // interval decomposition will reintroduce warped edges around every
        // already placed part footprint, even though StockMargin
        // itself is a rectangular cutting reservation and has already been
        // subtracted from EffectiveWidth/EffectiveHeight.
        var normalized = SheetInstance.CreateSingle(
            sheet.Width, sheet.Height, 0,
            sheet.Thickness, sheet.Index,
            sheet.OriginX, sheet.OriginY,
            sheet.Priority, sheet.Material);

        // The placed parts are copied to the zero-margin sheet so the free cells still exclude
        // their footprints.
        foreach (var part in sheet.Placed)
            normalized.Add(part);

        return Analyze(normalized, verifyEmptiness: true, straightOrLCutOnly: true);
    }

    // Exact coordinate-compressed plate decomposition.  Only axis-aligned placed
    // bounding boxes are used to build candidate distances; callers should still
    // present the resulting SheetRemnantRectangles through the straight-line CAM path.
    internal static SheetFreeSpaceAnalysis AnalyzeUnfiltered(SheetInstance sheet) => Analyze(sheet, false);

    private static SheetFreeSpaceAnalysis Analyze(
        SheetInstance sheet,
        bool verifyEmptiness,
        bool straightOrLCutOnly = false)
    {
        if (!sheet.IsUsed && sheet.Stock?.Geometry == null)
        {
            // With nothing placed, the whole effective area is the only candidate.
            var whole = new SheetRemnantRectangle(
                sheet.MinX, sheet.MinY, sheet.EffectiveWidth,
                sheet.EffectiveHeight, sheet.Index + 1);
            var wholeShape = SheetRemnantShape.Rectangle(whole);
            // If the whole sheet cannot be recovered, it is still reported as the largest area,
            // but no useful shape is returned.
            if (straightOrLCutOnly &&
                !StraightOrLCutRemnant.IsRecoverable(wholeShape, sheet))
                return new SheetFreeSpaceAnalysis(
                    whole, default, SheetRemnantShape.Empty,
                    SheetRemnantShape.Empty);
            return new SheetFreeSpaceAnalysis(
                whole, whole.IsUseful ? whole : default,
                wholeShape, wholeShape);
        }

        var right = sheet.MinX + sheet.EffectiveWidth;
        var top = sheet.MinY + sheet.EffectiveHeight;
        // The grid lines are the sheet bounds plus every placed part edge and stock vertex,
        // clamped into the sheet. Merge drops near-duplicate values.
        double[] xs = Merge(
            sheet.MinX, right,
            sheet.Placed.SelectMany(p => new[] { p.MinX, p.MaxX }).Concat(
            sheet.Stock?.Geometry is { } xGeometry
                ? xGeometry.Outline.Concat(xGeometry.Holes.SelectMany(h => h))
                    .Select(p => p.X + sheet.OriginX)
                : Array.Empty<double>()));
        double[] ys = Merge(
            sheet.MinY, top,
            sheet.Placed.SelectMany(p => new[] { p.MinY, p.MaxY }).Concat(
            sheet.Stock?.Geometry is { } yGeometry
                ? yGeometry.Outline.Concat(yGeometry.Holes.SelectMany(h => h))
                    .Select(p => p.Y + sheet.OriginY)
                : Array.Empty<double>()));
        // Stock outlines can add many vertices. Compacting limits the grid to at most 64 by 64
        // cells.
        if (sheet.Stock?.Geometry != null) { xs = Compact(xs); ys = Compact(ys); }
        int cols = xs.Length - 1, rows = ys.Length - 1;
        // With fewer than two distinct coordinates on an axis there are no cells, so nothing is
        // free.
        if (cols <= 0 || rows <= 0) return SheetFreeSpaceAnalysis.Empty;

        var free = new bool[cols, rows];
        for (int x = 0; x < cols; x++)
            for (int y = 0; y < rows; y++)
        {
            // Evaluate the cell once at its midpoint.  A per-coordinate grid with
            // a small epsilon can incorrectly mark access/separator strips as
            // reachable or empty; compressed cells are final rectangles by
            // construction and the midpoint test is exact for interval membership.
            double cx = (xs[x] + xs[x + 1]) * .5;
            double cy = (ys[y] + ys[y + 1]) * .5;
            // A cell is occupied only when its midpoint lies strictly inside a part shrunk by Eps.
            // Cells come from part edges, so a cell is either fully inside a part or fully outside
            // it.
            free[x, y] = !sheet.Placed.Any(p =>
                cx > p.MinX + Eps && cx < p.MaxX - Eps &&
                cy > p.MinY + Eps && cy < p.MaxY - Eps);
            if (!free[x, y])
            {
                continue;
            }
            if (sheet.Stock?.Geometry is { } stockGeometry)
            {
                // A cell must not overlap any placed part and must lie
                // completely inside the actual stock outline, outside its
                // holes, not merely inside a bounding-box interval.
                free[x, y] = !sheet.Placed.Any(p =>
                    p.MaxX > xs[x] + Eps && p.MinX < xs[x + 1] - Eps &&
                    p.MaxY > ys[y] + Eps && p.MinY < ys[y + 1] - Eps) &&
                    SheetBoundary.FitsRectangle(
                        stockGeometry,
                        xs[x] - sheet.OriginX, ys[y] - sheet.OriginY,
                        xs[x + 1] - xs[x], ys[y + 1] - ys[y],
                        Math.Max(Math.Max(sheet.MarginLeft, sheet.MarginRight),
                            Math.Max(sheet.MarginBottom, sheet.MarginTop)));
            }
        }

        // Largest free rectangle found while scanning compressed coordinates;
        // only a strictly larger area replaces it, so the first one wins ties.
        SheetRemnantRectangle bestArea = default;
        var useful = new List<SheetRemnantRectangle>(MaximumUsefulRectangles);
        var bottom = new List<SheetRemnantRectangle>(MaximumEdgeRectangles);
        var rightEdge = new List<SheetRemnantRectangle>(MaximumEdgeRectangles);
        SheetRemnantRectangle bestEdge = default;
        static void Add(List<SheetRemnantRectangle> list, SheetRemnantRectangle item, int cap)
        {
            // Rectangles equal within Eps in all four values are skipped, so the same free area
            // found from different row spans is stored once.
            if (list.FindIndex(r =>
                Math.Abs(r.X - item.X) <= Eps && Math.Abs(r.Y - item.Y) <= Eps &&
                Math.Abs(r.Width - item.Width) <= Eps && Math.Abs(r.Height - item.Height) <= Eps) >= 0)
                return;
            if (list.Count < cap) list.Add(item);
            else
            {
                // Once the list is full, a larger candidate replaces the
                // entry with the smallest area.
                int smallest = 0;
                for (int i = 1; i < list.Count; i++) if (list[i].Area < list[smallest].Area) smallest = i;
                // A full list changes only for a strictly larger area, so among equal-area
                // candidates the earliest kept entry stays.
                if (item.Area > list[smallest].Area + Eps) list[smallest] = item;
            }
        }
        var maximalRows = new bool[cols];
        for (int bottomRow = 0; bottomRow < rows; bottomRow++)
        {
            Array.Fill(maximalRows, true);
            for (int topRow = bottomRow; topRow < rows; topRow++)
            {
                // maximalRows[x] stays true only while column x is free in every row from
                // bottomRow up to topRow. Each run of true values is therefore a free rectangle
                // spanning exactly those rows.
                for (int x = 0; x < cols; x++) maximalRows[x] &= free[x, topRow];
                int start = -1;
                // The loop runs one step past the last column so that a run reaching the right
                // edge is still closed and recorded.
                for (int x = 0; x <= cols; x++)
                {
                    bool runs = x < cols && maximalRows[x];
                    if (runs && start < 0) start = x;
                    if ((!runs && start >= 0))
                    {
                        var item = new SheetRemnantRectangle(
                            xs[start], ys[bottomRow], xs[x] - xs[start],
                            ys[topRow + 1] - ys[bottomRow], sheet.Index + 1);
                        // bestArea keeps the largest free rectangle of any size or position, with
                        // no usefulness or edge filter.
                        if (item.Area > bestArea.Area + Eps) bestArea = item;
                        if (item.IsUseful)
                        {
                            // When verifying, only rectangles that touch a sheet boundary are kept
                            // as remnant candidates.
                            if (!verifyEmptiness || IsOnStockEdge(item, sheet))
                            {
                                Add(useful, item, MaximumUsefulRectangles);
                                if (Math.Abs(item.Y - sheet.MinY) <= Eps) Add(bottom, item, MaximumEdgeRectangles);
                                if (Math.Abs(item.X + item.Width - right) <= Eps) Add(rightEdge, item, MaximumEdgeRectangles);
                                // A rectangle touching both the bottom and the right edge competes
                                // for bestEdge. On equal area, the one with the larger short side
                                // wins.
                                if (Math.Abs(item.Y - sheet.MinY) <= Eps && Math.Abs(item.X + item.Width - right) <= Eps)
                                    if (item.Area > bestEdge.Area + Eps ||
                                        (Math.Abs(item.Area - bestEdge.Area) <= Eps &&
                                         Math.Min(item.Width, item.Height) > Math.Min(bestEdge.Width, bestEdge.Height) + Eps))
                                        bestEdge = item;
                            }
                        }
                        start = -1;
                    }
                }
            }
        }

        SheetRemnantRectangle bestRectangle = default;
        var bestUseful = SheetRemnantShape.Empty;
        var bestEdgeShape = SheetRemnantShape.Empty;
        foreach (var item in useful)
        {
            if (straightOrLCutOnly &&
                !StraightOrLCutRemnant.IsRecoverable(
                    SheetRemnantShape.Rectangle(item), sheet)) continue;
            // On equal area, the rectangle with the wider short side is preferred.
            if (item.Area > bestRectangle.Area + Eps ||
                (Math.Abs(item.Area - bestRectangle.Area) <= Eps &&
                 Math.Min(item.Width, item.Height) >
                 Math.Min(bestRectangle.Width, bestRectangle.Height) + Eps)) bestRectangle = item;
            var shape = SheetRemnantShape.Rectangle(item);
            if (Better(shape, bestUseful, sheet)) bestUseful = shape;
            if (BetterEdge(shape, bestEdgeShape, sheet)) bestEdgeShape = shape;
        }

        // Combine every pair of retained rectangles into a composite shape
        // and keep the best useful and best bottom-right candidates.
        for (int i = 0; i < useful.Count; i++)
            for (int j = i + 1; j < useful.Count; j++)
            {
                var composite = SheetRemnantShape.Combine(
                    useful[i], useful[j], verifyEmptiness);
                // A composite must touch the stock edge and have no more than three interior
                // boundary bands.
                if (verifyEmptiness && !IsOnStockEdge(composite, sheet))
                    continue;
                if (straightOrLCutOnly &&
                    !StraightOrLCutRemnant.IsRecoverable(composite, sheet)) continue;
                if (composite.IsUseful && Better(composite, bestUseful, sheet)) bestUseful = composite;
                if (composite.IsUseful && BetterEdge(composite, bestEdgeShape, sheet)) bestEdgeShape = composite;
            }

        // Include the best bottom-right rectangle without making it supersede
        // a strictly better retained L.
        if (bestEdge.IsUseful)
        {
            var bestEdgeRectangleShape = SheetRemnantShape.Rectangle(bestEdge);
            if (!straightOrLCutOnly || StraightOrLCutRemnant.IsRecoverable(
                bestEdgeRectangleShape, sheet))
                if (BetterEdge(bestEdgeRectangleShape, bestEdgeShape, sheet))
                    bestEdgeShape = bestEdgeRectangleShape;
        }

        // A bottom-right remnant can be a straight strip along the bottom or
        // right edge, or the inner corner of an L formed by one of each.
        foreach (var rectangle in bottom.Concat(rightEdge))
        {
            var shape = SheetRemnantShape.Rectangle(rectangle);
            if ((!straightOrLCutOnly || StraightOrLCutRemnant.IsRecoverable(shape, sheet)) &&
                BetterEdge(shape, bestEdgeShape, sheet))
                bestEdgeShape = shape;
        }

        // Each bottom strip is paired with each right strip to form L candidates. With caps of 32,
        // this is at most 1024 pairs.
        foreach (var lower in bottom)
            foreach (var vertical in rightEdge)
            {
                var composite = SheetRemnantShape.Combine(lower, vertical, verifyEmptiness);
                if ((!verifyEmptiness || IsOnStockEdge(composite, sheet)) &&
                    (!straightOrLCutOnly ||
                     StraightOrLCutRemnant.IsRecoverable(composite, sheet)) &&
                    composite.IsUseful &&
                    BetterEdge(composite, bestEdgeShape, sheet))
                    bestEdgeShape = composite;
            }

        if (straightOrLCutOnly)
        {
            // bestEdge is added here in case it was not already kept in the capped bottom or right
            // lists.
            foreach (var rectangle in bottom.Concat(rightEdge).Append(bestEdge))
            {
                var shape = SheetRemnantShape.Rectangle(rectangle);
                if (StraightOrLCutRemnant.IsRecoverable(shape, sheet) &&
                    rectangle.Area > bestRectangle.Area + Eps)
                    bestRectangle = rectangle;
            }
            // In straight/L mode the reported useful shape is always the bottom-right candidate,
            // not the largest free shape anywhere.
            bestUseful = bestEdgeShape;
        }

        return new SheetFreeSpaceAnalysis(
            bestArea, bestRectangle, bestUseful, bestEdgeShape);
    }

    // Clamps all values into [min, max], sorts them and drops near-duplicates.
    private static double[] Merge(double min, double max, IEnumerable<double> values)
        => values.Append(min).Append(max)
            .Select(v => Math.Clamp(v, min, max))
            .OrderBy(v => v)
            .Aggregate(new List<double>(), (list, v) =>
            {
                // Values are sorted, so comparing with the last kept value is enough. For example,
                // 10 and 10.00000005 merge into 10.
                if (list.Count == 0 || Math.Abs(list[^1] - v) > Eps) list.Add(v);
                return list;
            })
            .ToArray();

    // A stock-edge remnant must touch one of the physical sheet
    // boundaries so its straight cutting line ends at the edge.
    private static bool IsOnStockEdge(SheetRemnantRectangle r, SheetInstance s)
        => Math.Abs(r.X - s.MinX) <= Eps || Math.Abs(r.Y - s.MinY) <= Eps ||
           Math.Abs(r.X + r.Width - s.MinX - s.EffectiveWidth) <= Eps ||
           Math.Abs(r.Y + r.Height - s.MinY - s.EffectiveHeight) <= Eps;

    public static bool IsEdgeRecoverable(SheetRemnantShape shape, SheetInstance sheet)
        => StraightOrLCutRemnant.IsRecoverable(shape, sheet);

    // For a composite the stock edge must be touched by the first arm, or by
    // the second arm of an L.  Apart from the stock edges the outline may have
    // at most three distinct boundary line bands.
    private static bool IsOnStockEdge(SheetRemnantShape s, SheetInstance b)
    {
        // && binds tighter than ||, so this rejects a shape that is not useful, or one whose first
        // arm misses the stock edge unless it is an L whose second arm touches it.
        if (!s.IsUseful || !IsOnStockEdge(s.First, b) &&
            (s.Kind != SheetRemnantShapeKind.LShape || !IsOnStockEdge(s.Second, b))) return false;
        if (s.Kind == SheetRemnantShapeKind.Rectangle) return true;
        var a = s.First; var d = s.Second;
        // The bounding box of the two arms limits the coordinates that are probed.
        double left = Math.Min(a.X, d.X), right = Math.Max(a.X + a.Width, d.X + d.Width);
        double bottom = Math.Min(a.Y, d.Y), top = Math.Max(a.Y + a.Height, d.Y + d.Height);
        double[] xs = Merge(left, right, new[] { a.X, a.X + a.Width, d.X, d.X + d.Width });
        double[] ys = Merge(bottom, top, new[] { a.Y, a.Y + a.Height, d.Y, d.Y + d.Height });
        int score = 0;
        for (int axis = 0; axis < 2; axis++)
        {
            var primary = axis == 0 ? xs : ys;
            var secondary = axis == 0 ? ys : xs;
            double edge = axis == 0 ? b.MinX : b.MinY;
            double edgeEnd = edge + (axis == 0 ? b.EffectiveWidth : b.EffectiveHeight);
            for (int indexValue = 0; indexValue < primary.Length; indexValue++)
            {
                // Coordinates lying on the sheet's own edges are not counted, since no cut is
                // needed there.
                if (Math.Abs(primary[indexValue] - edge) <= Eps ||
                    Math.Abs(primary[indexValue] - edgeEnd) <= Eps) continue;
                bool prior = false;
                for (int i = 0; i < secondary.Length - 1; i++)
                {
                    double cs = (secondary[i] + secondary[i + 1]) * .5;
                    // At the first or last coordinate there is no neighbour, so a point 1 unit
                    // outside is probed. That point is always outside the shape.
                    double before = indexValue == 0 ? primary[indexValue] - 1 :
                        (primary[indexValue - 1] + primary[indexValue]) * .5;
                    double after = indexValue == primary.Length - 1 ? primary[indexValue] + 1 :
                        (primary[indexValue + 1] + primary[indexValue]) * .5;
                    bool boundary = axis == 0
                        ? InsideShape(before, cs, a, d) != InsideShape(after, cs, a, d)
                        : InsideShape(cs, before, a, d) != InsideShape(cs, after, a, d);
                    // Adjacent boundary segments on the same coordinate count as one band, because
                    // a band is counted only when the previous segment was not a boundary. A
                    // fourth band rejects the shape.
                    if (boundary && !prior && ++score > 3) return false;
                    prior = boundary;
                }
            }
        }
        return true;
    }

    private static bool Better(SheetRemnantShape s, SheetRemnantShape c, SheetInstance i)
    {
        if (s.Area > c.Area + Eps) return true;
        if (Math.Abs(s.Area - c.Area) > Eps) return false;
        if (s.MinimumArmWidth > c.MinimumArmWidth + Eps) return true;
        if (Math.Abs(s.MinimumArmWidth - c.MinimumArmWidth) > Eps) return false;
        double p = s.BottomRightEdgePreference(i.MinX, i.MinY, i.EffectiveWidth, i.EffectiveHeight);
        double b = c.BottomRightEdgePreference(i.MinX, i.MinY, i.EffectiveWidth, i.EffectiveHeight);
        if (p > b + Eps) return true;
        if (Math.Abs(p - b) > Eps) return false;
        // Only when area, arm width and edge preference all tie does the lower Kind value win,
        // which makes the choice deterministic.
        return s.Kind < c.Kind;
    }

    private static bool BetterEdge(SheetRemnantShape s, SheetRemnantShape c, SheetInstance i)
    {
        double p = s.BottomRightEdgePreference(i.MinX, i.MinY, i.EffectiveWidth, i.EffectiveHeight);
        // A shape that does not contain the bottom-right corner never qualifies, whatever its
        // area.
        if (!s.ContainsBottomRightCorner(i.MinX, i.MinY, i.EffectiveWidth)) return false;
        // Any corner shape beats an empty current choice.
        if (!c.IsUseful) return true;
        if (s.Area > c.Area + Eps) return true;
        if (Math.Abs(s.Area - c.Area) > Eps) return false;
        if (s.MinimumArmWidth > c.MinimumArmWidth + Eps) return true;
        if (Math.Abs(s.MinimumArmWidth - c.MinimumArmWidth) > Eps) return false;
        double q = c.BottomRightEdgePreference(i.MinX, i.MinY, i.EffectiveWidth, i.EffectiveHeight);
        if (p > q + Eps) return true;
        if (Math.Abs(p - q) > Eps) return false;
        return s.Kind < c.Kind;
    }

    // Reduces an overly dense coordinate list to 65 evenly spaced entries,
    // keeping the first and last coordinate.
    internal static double[] Compact(double[] values)
    {
        // The stride uses integer division. For example, 129 values give indices i*128/64 = 2i, so
        // every other entry is kept, and index 64 is always the last value.
        var bounded = values.Length > 65
            ? Enumerable.Range(0, 65).Select(i => values[i * (values.Length - 1) / 64]).ToArray()
            : values;
        return bounded;
    }

    /// <summary>
    /// The test is strict, so points on an arm's border are outside and a midpoint probe never
    /// lands on an edge.
    /// </summary>
    private static bool InsideShape(double x, double y, SheetRemnantRectangle a, SheetRemnantRectangle b)
        => x > a.X && x < a.X + a.Width && y > a.Y && y < a.Y + a.Height ||
           x > b.X && x < b.X + b.Width && y > b.Y && y < b.Y + b.Height;

}
