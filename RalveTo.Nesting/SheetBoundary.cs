/*
 * Decides whether a candidate part, moved to (x, y), lies wholly on a sheet's material and, if
 * asked, stays at least a margin away from every sheet edge. Each sheet geometry gets one
 * Boundary, built on first use and cached against that instance. The Boundary holds the sheet's
 * Clipper paths and edges, a rejection marker part and, for L-shaped sheets, precomputed material
 * rectangles. Fits runs cheap tests first: the bounding-box range, whole-rectangle containment,
 * then area clipping against the one missing cell. Only after those does it fall back to a Clipper
 * difference and a scan of edge distances, which FitsRectangle uses directly.
 */
using System.Runtime.CompilerServices;
using Clipper2Lib;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Exact positive-material containment checks for the real sheet boundary.</summary>
public static partial class SheetBoundary
{
    /// <summary>
    /// ConditionalWeakTable keys by reference, so each StockGeometry instance builds its Boundary
    /// once and the entry goes away with the sheet.
    /// </summary>
    private static readonly ConditionalWeakTable<StockGeometry, Boundary> Cache = new();

    /// <summary>
    /// The marker is a frame reaching past the sheet on every side, with the sheet outline as its
    /// hole, so it covers everything off the sheet.
    /// </summary>
    internal static PlacedPart RejectionMarker(StockGeometry boundary) => Cache.GetValue(boundary, static value => new Boundary(value)).RejectionMarker;

    public static bool Fits(StockGeometry? shape, Candidate candidate, double x, double y, double margin = 0d)
    {
        // No sheet shape means no boundary to respect, so every placement is accepted.
        if (shape is null) return true;
        var boundary = Cache.GetValue(shape, static value => new Boundary(value));
        // Non-finite inputs are rejected. The candidate's bounding box must lie within 0..Width
        // and 0..Height, give or take 1e-6.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(margin) ||
            x < -1e-6 || y < -1e-6 || x + candidate.Width > shape.Width + 1e-6 || y + candidate.Height > shape.Height + 1e-6) return false;
        // If the bounding box sits inside one material rectangle, shrunk by the margin, the part's
        // shape no longer matters.
        if (boundary.ContainsRectangle(x, y, candidate.Width, candidate.Height, margin)) return true;
        // A true return means the fast test was conclusive, and the out value is the answer, which
        // can be a rejection. A false return falls through to the exact check.
        if (boundary.ContainsFastMaterialForCandidate(candidate, x, y, margin, out bool conclusiveMaterialUnion)) return conclusiveMaterialUnion;
        // Holes go in as extra paths so that even-odd filling treats them as gaps in the
        // candidate.
        var candidatePolygons = new PathsD { ToPath(candidate.Outline, x, y) };
        foreach (var hole in candidate.Holes) candidatePolygons.Add(ToPath(hole.Points, x, y));
        return ContainsPolygons(boundary, candidatePolygons, margin);
    }

    internal static bool FitsRectangle(StockGeometry shape, double x, double y, double width, double height, double margin = 0d)
    {
        var boundary = Cache.GetValue(shape, static value => new Boundary(value));
        var polygon = new PathsD { new PathD { new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height) } };
        return ContainsPolygons(boundary, polygon, margin);
    }

    private static bool ContainsPolygons(Boundary boundary, PathsD polygons, double margin)
    {
        // Anything left after subtracting the sheet (outline minus its holes, under even-odd) is
        // candidate material off the sheet. The final argument is the precision in decimal places.
        if (Clipper.Difference(polygons, boundary.Paths, FillRule.EvenOdd, 6).Count != 0) return false;
        // A margin at or below the tolerance needs no distance scan.
        if (margin <= 1e-6) return true;
        // Shrinking the margin by the tolerance lets edges at exactly the margin pass. For
        // example, margin 2 gives a squared limit of about 3.999996.
        var squared = (margin - 1e-6) * (margin - 1e-6);
        // Every candidate edge, including the closing edge through the modulo, is compared with
        // every sheet edge, so the cost is the product of the two edge counts.
        foreach (var polygon in polygons)
            for (var index = 0; index < polygon.Count; index++)
                foreach (var edge in boundary.Edges)
                {
                    if (GeometryMath.SegmentSegmentDistanceSquared(
                        polygon[index].x, polygon[index].y, polygon[(index + 1) % polygon.Count].x, polygon[(index + 1) % polygon.Count].y,
                        edge.X1, edge.Y1, edge.X2, edge.Y2) < squared) return false;
                }
        return true;
    }

    private static PathD ToPath(Point2D[] points, double offsetX = 0, double offsetY = 0) => new(points.Select(p => new PointD(p.X + offsetX, p.Y + offsetY)));

    /// <summary>Immutable edge-clearance representation for an exact polygonal sheet.</summary>
    private sealed partial class Boundary
    {
        public Boundary(StockGeometry shape)
        {
            // Outline and holes form one path set, and even-odd filling leaves the holes empty.
            Paths = new PathsD(new[] { shape.Outline }.Concat(shape.Holes).Select(points => ToPath(points)));
            Edges = new[] { shape.Outline }.Concat(shape.Holes).SelectMany(GeometryMath.ToEdges).ToArray();
            // For a 100 by 50 sheet, extent is 101, so the marker spans -101..201 by -101..151.
            var extent = Math.Max(shape.Width, shape.Height) + 1;
            var marker = new[] { new Point2D(-extent, -extent), new Point2D(shape.Width + extent, -extent), new Point2D(shape.Width + extent, shape.Height + extent), new Point2D(-extent, shape.Height + extent) };
            RejectionMarker = PlacedPart.Create(Candidate.Create(PartShape.Create("__sheet_boundary_rejection__", marker, new[] { Hole.Create(shape.Outline) }), 0), -extent, -extent);
            var fastPath = BuildFastPath(shape);
            FastRectangles = fastPath.Rectangles;
            MissingRectangle = fastPath.MissingRectangle;
        }
        public PlacedPart RejectionMarker { get; }
        public PathsD Paths { get; }
        public Edge[] Edges { get; }

        /// <summary>
        /// The margin less 1e-6 insets every rectangle, and the 1e-9 slack admits boxes that touch
        /// a rectangle's edge.
        /// </summary>
        public bool ContainsRectangle(double x, double y, double width, double height, double margin) {
            var inset = margin > 1e-6 ? margin - 1e-6 : 0; var right = x + width; var top = y + height;
            foreach (var rectangle in FastRectangles) if (x >= rectangle.Left + inset - 1e-9 && y >= rectangle.Bottom + inset - 1e-9 && right <= rectangle.Right - inset + 1e-9 && top <= rectangle.Top - inset + 1e-9) return true;
            return false;
        }
        public bool ContainsFastMaterialForCandidate(Candidate candidate, double x, double y, double margin, out bool conclusiveMaterialUnion) {
            conclusiveMaterialUnion = false;
            // This path only applies to sheets with a missing cell and a negligible margin,
            // because a margin needs edge distances.
            if (MissingRectangle is not { } missingRectangle || margin > 1e-6) return false;
            var right = x + candidate.Width; var top = y + candidate.Height;
            // A bounding box clear of the missing rectangle lies wholly on material.
            if (right <= missingRectangle.Left || x >= missingRectangle.Right || top <= missingRectangle.Bottom || y >= missingRectangle.Top)
            {
                conclusiveMaterialUnion = true;
                return true;
            }
            // Otherwise the fit hinges on how much of the candidate's material
            // (outline minus holes) lies inside the missing rectangle.
            if (!AreaInsideRectangle(candidate.Outline, x, y, missingRectangle, out var outerArea)) return false;
            foreach (var hole in candidate.Holes)
                if (!AreaInsideRectangle(hole.Points, x, y, missingRectangle, out var holeArea)) return false;
                else outerArea -= holeArea;
            // Any material area above 1e-8 inside the missing cell rejects the placement.
            conclusiveMaterialUnion = outerArea <= 1e-8;
            return true;
        }

        // Fast path for hole-free, axis-aligned sheets whose outline fills exactly
        // three cells of a 2x2 grid; every other shape keeps the exact polygon check.
        private readonly MaterialRectangle[] FastRectangles;
        private readonly MaterialRectangle? MissingRectangle;

        private static (MaterialRectangle[] Rectangles, MaterialRectangle? MissingRectangle) BuildFastPath(StockGeometry shape) {
            // Only hole-free outlines of 6 to 8 vertices qualify. An L needs 6, and the extra
            // vertices allow for collinear points.
            if (shape.Holes.Length != 0 || shape.Outline.Length < 6 || shape.Outline.Length > 8) return ([], null);
            for (var index = 0; index < shape.Outline.Length; index++) {
                var point = shape.Outline[index]; var next = shape.Outline[(index + 1) % shape.Outline.Length];
                // An edge that is neither horizontal nor vertical (within 1e-7) disqualifies the
                // sheet.
                if (Math.Abs(point.X - next.X) > 1e-7 && Math.Abs(point.Y - next.Y) > 1e-7) return ([], null);
            }
            var xBreaks = DistinctBreaks(shape.Outline.Select(p => p.X));
            var yBreaks = DistinctBreaks(shape.Outline.Select(p => p.Y));
            // Exactly three distinct x and three distinct y values define a 2x2 grid of cells.
            if (xBreaks.Length != 3 || yBreaks.Length != 3) return ([], null);
            var filled = new bool[2, 2]; var materialCells = 0; var materialArea = 0d;
            // Each cell is classed by testing its centre point, and the filled cells' areas are
            // summed.
            for (var x = 0; x < 2; x++) for (var y = 0; y < 2; y++) if (GeometryMath.PointInPolygon((xBreaks[x] + xBreaks[x + 1]) / 2, (yBreaks[y] + yBreaks[y + 1]) / 2, shape.Outline)) { filled[x, y] = true; materialCells++; materialArea += (xBreaks[x + 1] - xBreaks[x]) * (yBreaks[y + 1] - yBreaks[y]); }
            // Containment in every coordinate-grid cell is a sufficient condition
            // for a simple polygon to cover the grid.  Matching the exact outer
            // area makes the polygon that grid exactly; this is a fast certificate,
            // not a shortcut around mixed-material cases.
            if (materialCells != 3 || Math.Abs(materialArea - shape.Area) > Math.Max(1e-5, shape.Area * 1e-10)) return ([], null);
            var rectangles = new List<MaterialRectangle>();
            // Merge adjacent filled cells into row and column rectangles.
            for (var y = 0; y < 2; y++) AddRun(Enumerable.Range(0, 2).Where(x => filled[x, y]).ToArray(), xBreaks, yBreaks[y], yBreaks[y + 1], true);
            for (var x = 0; x < 2; x++) AddRun(Enumerable.Range(0, 2).Where(y => filled[x, y]).ToArray(), yBreaks, xBreaks[x], xBreaks[x + 1], false);
            MaterialRectangle? missingRectangle = null;
            // With three filled cells, exactly one cell is left to become the missing rectangle.
            for (var x = 0; x < 2; x++) for (var y = 0; y < 2; y++) if (!filled[x, y]) missingRectangle = new MaterialRectangle(xBreaks[x], yBreaks[y], xBreaks[x + 1], yBreaks[y + 1]);
            // Distinct relies on value equality of the record struct to drop repeated rectangles.
            return (rectangles.Distinct().ToArray(), missingRectangle);
            void AddRun(int[] indices, double[] facets, double first, double second, bool horizontal) {
                // Only contiguous runs become rectangles, so a run with a gap adds nothing.
                if (indices.Length == 0 || indices[^1] - indices[0] + 1 != indices.Length) return;
                rectangles.Add(horizontal ? new(facets[indices[0]], first, facets[indices[^1] + 1], second) : new(first, facets[indices[0]], second, facets[indices[^1] + 1]));
            }
        }
        // Area of a ring, moved by (x, y), inside the rectangle: the ring is clipped against the
        // four sides in turn (Sutherland-Hodgman). False when the area is not a finite number.
        private static bool AreaInsideRectangle(Point2D[] points, double x, double y, MaterialRectangle rectangle, out double area)
        {
            var ring = points.Select(p => new Point2D(p.X + x, p.Y + y)).ToList();
            // Clipping stops early once the ring is empty, and the area then comes out zero.
            for (var side = 0; side < 4 && ring.Count > 0; side++)
            {
                var clipped = new List<Point2D>(ring.Count + 4);
                for (var index = 0; index < ring.Count; index++)
                {
                    var current = ring[index]; var previous = ring[(index + ring.Count - 1) % ring.Count];
                    var inside = IsCoveredByRectangle(current, side, rectangle);
                    // When an edge crosses the side, the crossing point is added before the
                    // current vertex. The previous vertex wraps to the last one.
                    if (inside != IsCoveredByRectangle(previous, side, rectangle)) clipped.Add(IntersectSide(previous, current, side, rectangle));
                    if (inside) clipped.Add(current);
                }
                ring = clipped;
            }
            // The absolute value makes the result independent of ring orientation.
            area = Math.Abs(GeometryMath.PolygonArea(ring));
            return double.IsFinite(area);
        }
        /// <summary>
        /// Sides 0 to 3 are left, right, bottom and top. A point on the side counts as covered.
        /// </summary>
        internal static bool IsCoveredByRectangle(Point2D point, int dimension, MaterialRectangle rectangle) => dimension switch { 0 => point.X >= rectangle.Left, 1 => point.X <= rectangle.Right, 2 => point.Y >= rectangle.Bottom, _ => point.Y <= rectangle.Top };
        internal static Point2D IntersectSide(Point2D a, Point2D b, int side, MaterialRectangle rectangle)
        {
            // This is only called when the endpoints lie on opposite sides, so the denominator is
            // not zero.
            if (side < 2) { var x = side == 0 ? rectangle.Left : rectangle.Right; var t = (x - a.X) / (b.X - a.X); return new(x, a.Y + t * (b.Y - a.Y)); }
            var y = side == 2 ? rectangle.Bottom : rectangle.Top; var parameter = (y - a.Y) / (b.Y - a.Y); return new(a.X + parameter * (b.X - a.X), y);
        }
        internal static double[] DistinctBreaks(IEnumerable<double> values)
        {
            var result = new List<double>();
            // Sorted values within 1e-7 of the last kept one are merged. For example, 0,
            // 0.00000005 and 10 give [0, 10].
            foreach (var value in values.Order())
                if (result.Count == 0 || value - result[^1] > 1e-7) result.Add(value);
            return result.ToArray();
        }
    }

    /// <summary>
    /// Axis-aligned rectangle given by its edges, with value equality.
    /// </summary>
    private readonly record struct MaterialRectangle(double Left, double Bottom, double Right, double Top);
}
