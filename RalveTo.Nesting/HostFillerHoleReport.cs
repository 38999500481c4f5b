/*
 * Counts, for each part type that can fill a hole pocket, how many placed copies lie inside
 * another placed part's hole, and how many of those land in a hole that leaves the least unfilled
 * area. Parts are merged by a shared key with summed quantities before fit pairs are prepared.
 * Placed parts are then matched back to those merged rows by the same key, and the report totals
 * are sums over the per-type results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed record HostFillerHoleTypeResult(string PartId, int Expected, int Inside, int InsideSmallest);

public sealed record HostFillerHoleReport(
    int Expected,
    int Inside,
    int InsideSmallest,
    IReadOnlyList<HostFillerHoleTypeResult> Types)
{
    public bool GoalMet => Expected > 0 && InsideSmallest == Expected;

    public static HostFillerHoleReport Evaluate(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        CancellationToken token = default)
    {
        // Tuple equality compares the outline and hole arrays by reference, so only parts that
        // share the same array instances merge. For example, two such parts with quantities 3 and
        // 2 become one row with quantity 5.
        PartShape[] rows = parts
            .GroupBy(p => (
                p.GeometryVersion,
                p.Outline,
                p.Holes,
                p.GrainLocked,
                p.Thickness,
                p.MaterialKey))
            .Select(group => group.First().With(quantity: group.Sum(p => p.Quantity)))
            .ToArray();
        IReadOnlyList<PreparedHostFillerPair> pairs = HostFillerFitPreparation.Prepare(rows, settings, token);
        (SheetInstance sheet, PlacedPart placed)[] placedParts = sheets
            .SelectMany(s => s.Placed.Select(p => (sheet: s, placed: p)))
            .ToArray();

        List<HostFillerHoleTypeResult> types = new();
        // Only filler rows with at least one hole fit get a result; other rows add nothing to the
        // totals.
        foreach (int row in pairs.Where(p => p.Fits.Any(f => f.Kind == FitPocketKind.Hole))
            .Select(p => p.FillerIndex).Distinct().Order())
        {
            double minimum = pairs.Where(p => p.FillerIndex == row)
                .SelectMany(p => p.Fits)
                .Where(f => f.Kind == FitPocketKind.Hole)
                .Min(f => f.UnfilledPocketArea);
            int inside = 0, insideSmallest = 0;
            foreach (var p in placedParts.Where(p =>
                Key(p.placed.Candidate.Part) == Key(rows[row])))
            {
                token.ThrowIfCancellationRequested();
                double? placementMinimum = null;
                foreach (var host in p.sheet.Placed.Where(h => !ReferenceEquals(h, p.placed)))
                {
                    foreach (Hole hole in host.Holes)
                    {
                        if (!Contains(hole, p.placed, settings.MinGap))
                            continue;
                        // Unfilled area of this hole. For example, a hole of area 100 holding a
                        // part of area 60 leaves 40; the smallest such value across all containing
                        // holes is kept.
                        double area = GeometryMath.PolygonArea(hole.Points) - p.placed.Area;
                        placementMinimum = placementMinimum is null
                            ? area
                            : Math.Min(placementMinimum.Value, area);
                    }
                }
                if (placementMinimum is null) continue;
                inside++;
                // A 0.001 tolerance absorbs floating-point drift between the prepared fit area and
                // this recomputed one.
                if (Math.Abs(placementMinimum.Value - minimum) < 0.001) insideSmallest++;
            }
            types.Add(new HostFillerHoleTypeResult(
                rows[row].Id, rows[row].Quantity, inside, insideSmallest));
        }

        return new HostFillerHoleReport(
            types.Sum(t => t.Expected),
            types.Sum(t => t.Inside),
            types.Sum(t => t.InsideSmallest),
            types);
    }

    /// <summary>
    /// The outline lies inside the hole when subtracting the hole leaves nothing (Clipper works at
    /// 6 decimal places). Its edges must also keep at least minGap from the hole's edges.
    /// </summary>
    internal static bool Contains(Hole hole, PlacedPart host, double minGap)
    {
        PathsD hostPath = new() { Path(host.Outline) };
        PathsD fillerPath = new() { Path(hole.Points) };
        return Clipper.Difference(hostPath, fillerPath, FillRule.EvenOdd, 6).Count == 0
            && !GeometryMath.EdgesClash(host.OutlineEdges, 0, 0, hole.Edges, minGap);
    }

    private static PathD Path(Point2D[] points) => new(points.Select(p => new PointD(p.X, p.Y)));

    private static (long, Point2D[], Hole[], bool, double, string) Key(PartShape part) =>
        (part.GeometryVersion, part.Outline, part.Holes, part.GrainLocked, part.Thickness, part.MaterialKey);
}
