/*
 * Holds the plane geometry used for placing and clash-checking parts. Point rings are turned into
 * closed edge lists with `ToEdges` and into boxes with `Bounds`. `Hole.Create` runs both once and
 * keeps the results. `EdgesClash` then tests one edge set, shifted by an offset, against another
 * within a gap, narrowing by boxes before exact segment distances. `HardPartCatalogue` pairs each
 * `HardSampleParts` factory with a name, and each factory passes a fixed outline and optional
 * holes to `PartShape.Create`.
 */
using System;
using System.Collections.Generic;

namespace RalveTo.Core;

/// <summary>A 2D line segment — the unit of geometry for clash detection and arc tessellation.</summary>
public readonly record struct Edge(double X1, double Y1, double X2, double Y2)
{
    /// <summary>Bounding box, cached so clash broad-phases never recompute it.</summary>
    public double MinX { get; } = Math.Min(X1, X2);
    /// <summary>
    /// Min and max are taken per axis, so the box is the same whichever endpoint comes first; e.g.
    /// (5,2)-(1,7) gives X 1..5 and Y 2..7.
    /// </summary>
    public double MaxX { get; } = Math.Max(X1, X2);
    public double MinY { get; } = Math.Min(Y1, Y2);
    public double MaxY { get; } = Math.Max(Y1, Y2);
}

/// <summary>Trigonometry and distance helpers shared by the geometry layer.</summary>
public static class GeometryMath
{
    /// <summary>Degrees to radians, the one degree/radian conversion in the codebase.</summary>
    public static double DegToRad(double degrees) => Math.PI * (degrees / 180.0);

    /// <summary>
    /// (cos, sin) of a rotation angle. Axis multiples return exact values, because
    /// Math.Sin(Math.PI) is 1.22e-16 rather than 0, and every coordinate of a rotated piece
    /// would inherit the tail.
    /// </summary>
    public static (double Cos, double Sin) RotationCosSin(double angleDegrees)
    {
        // C# `%` keeps the sign of the dividend, so -90 % 360 is -90 and the next line lifts it to
        // 270, which then takes the exact (0, -1) branch; 450 reduces to 90.
        var a = angleDegrees % 360.0;
        if (a < 0) a += 360.0;

        // Only angles that reduce to exactly these values are caught; 89.9999 falls through to the
        // trig call.
        if (a == 0.0) return (1.0, 0.0);
        if (a == 90.0) return (0.0, 1.0);
        if (a == 180.0) return (-1.0, 0.0);
        if (a == 270.0) return (0.0, -1.0);
        // The unreduced angle is used here; since sin and cos repeat every 360 degrees, the result
        // matches the reduced angle up to rounding.
        var r = DegToRad(angleDegrees);
        return (Math.Cos(r), Math.Sin(r));
    }

    /// <summary>Snap a value up onto the grid anchored at origin.</summary>
    public static double SnapUp(double value, double origin, double step)
    {
        // Acts like a ceiling onto the grid but absorbs rounding just above a line; with origin 0
        // and step 10, 23 gives 2.3 + 0.9999999 → 3 → 30, while 20.0000005 gives 2.99999995 → 2 →
        // 20.
        var offset = value - origin;
        // Values at or below the origin all snap to the origin itself.
        if (offset <= 0) return origin;
        return origin + step * Math.Truncate(offset / step + 0.9999999);
    }

    public static BBox Bounds(IReadOnlyList<Point2D> points)
    {
        // Null or empty input throws, so callers get a real box; a single point gives a zero-size
        // box.
        if (points == null || points.Count == 0) throw new ArgumentException("No points supplied.", nameof(points));

        // Starting at the infinities lets the first point set all four limits.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        return new BBox(minX, minY, maxX, maxY);
    }

    /// <summary>Shoelace magnitude over the closing edge too, whatever the winding.</summary>
    public static double PolygonArea(IReadOnlyList<Point2D> points)
    {
        // Null or fewer than three points has no area and returns zero.
        if (points == null || points.Count < 3) return 0.0;

        double twiceArea = 0.0;
        // Starting from the last point makes the first term the closing edge; for square
        // (0,0),(2,0),(2,2),(0,2) the terms are 0, 0, 4, 4, giving 8 / 2 = 4.
        var prev = points[points.Count - 1];
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            twiceArea += prev.X * p.Y - p.X * prev.Y;
            prev = p;
        }
        return Math.Abs(twiceArea / 2.0);
    }

    /// <summary>
    /// Returns a new array and leaves the input untouched; unlike `Bounds` there is no null check.
    /// </summary>
    public static Point2D[] Offset(IReadOnlyList<Point2D> points, double dx, double dy)
    {
        var result = new Point2D[points.Count];
        for (int i = 0; i < points.Count; i++) result[i] = new Point2D(points[i].X + dx, points[i].Y + dy);
        return result;
    }

    /// <summary>Rotates every point about a base point.</summary>
    public static Point2D[] Rotate(IReadOnlyList<Point2D> points, double bx, double by, double cos, double sin)
    {
        // Positive sin turns counter-clockwise in a y-up frame; with (0, 1) from
        // `RotationCosSin(90)`, a point one unit right of the base moves to one unit above it.
        // Callers pass cos and sin so one trig call serves every point.
        var result = new Point2D[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            var dx = points[i].X - bx;
            var dy = points[i].Y - by;
            result[i] = new Point2D(bx + (cos * dx - sin * dy), by + (sin * dx + cos * dy));
        }
        return result;
    }

    public static Edge[] ToEdges(IReadOnlyList<Point2D> points)
    {
        // Edge i runs from point i-1 to point i, and edge 0 closes the ring from the last point,
        // so there are as many edges as points; an empty list throws on reading the last point.
        var result = new Edge[points.Count];
        var prev = points[points.Count - 1];
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            result[i] = new Edge(prev.X, prev.Y, p.X, p.Y);
            prev = p;
        }
        return result;
    }

    /// <summary>Odd/even ray test.</summary>
    public static bool PointInPolygon(double x, double y, Point2D[] polygon)
    {
        var inside = false;
        var prev = polygon[polygon.Length - 1];
        for (int i = 0; i < polygon.Length; i++)
        {
            var p = polygon[i];
            var prevX = prev.X;
            var prevY = prev.Y;
            var px = p.X;
            var py = p.Y;
            // The straddle test on y only passes when py and prevY differ, so the division never
            // meets a zero denominator; it then counts crossings of a ray running toward +x.
            // Points exactly on an edge may land either way.
            if (prevY > y != py > y && x < prevX + (px - prevX) * (y - prevY) / (py - prevY)) inside = !inside;
            prev = p;
        }
        return inside;
    }

    /// <summary>Squared distance from p to segment a-b.</summary>
    public static double PointSegmentDistanceSquared(double px, double py, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lenSq = dx * dx + dy * dy;
        double projX, projY;
        // A segment shorter than 1e-6 is treated as the single point a.
        if (lenSq < 1e-12)
        {
            projX = ax;
            projY = ay;
        }
        else
        {
            var t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
            // Clamping t to [0, 1] keeps the foot on the segment; for p=(-2,0), a=(0,0), b=(10,0),
            // t=-0.2 becomes 0 and the result is 4, while p=(5,3) gives t=0.5 and 9.
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            projX = ax + t * dx;
            projY = ay + t * dy;
        }
        var ex = px - projX;
        var ey = py - projY;
        return ex * ex + ey * ey;
    }

    /// <summary>Andrew's monotone chain, for the convex-hull quick reject.</summary>
    public static Point2D[] ConvexHull(Point2D[] points)
    {
        // Fewer than three points come back as a copy, not as a computed hull.
        if (points.Length < 3) return (Point2D[])points.Clone();

        var sorted = (Point2D[])points.Clone();
        // Sorting by X, then Y, gives the left-to-right sweep that both chains depend on.
        Array.Sort(sorted, (a, b) => { var c = a.X.CompareTo(b.X); return c != 0 ? c : a.Y.CompareTo(b.Y); });
        // Each chain holds at most n points, so 2n slots cannot overflow.
        var hull = new Point2D[2 * sorted.Length];
        int k = 0;

        // lower hull
        for (int i = 0; i < sorted.Length; i++)
        {
            while (k >= 2 && Cross3(hull[k - 2].X, hull[k - 2].Y, hull[k - 1].X, hull[k - 1].Y, sorted[i].X, sorted[i].Y) <= 0) k--;
            // Turns that are not strictly left (cross ≤ 0) are popped, so collinear points drop
            // out and the hull comes out counter-clockwise.
            hull[k++] = sorted[i];
        }
        // upper hull
        int lower = k + 1;
        // Starts at n-2 because the last sorted point already ends the lower chain; `lower` stops
        // the pops from eating into that chain.
        for (int i = sorted.Length - 2; i >= 0; i--)
        {
            while (k >= lower && Cross3(hull[k - 2].X, hull[k - 2].Y, hull[k - 1].X, hull[k - 1].Y, sorted[i].X, sorted[i].Y) <= 0) k--;
            hull[k++] = sorted[i];
        }

        // The last point pushed repeats the first, so it is cut off.
        var result = new Point2D[k - 1];
        Array.Copy(hull, result, k - 1);
        return result;
    }

    /// <summary>
    /// Twice the signed area of triangle o-a-b: positive for a left turn from o→a to b, zero when
    /// collinear.
    /// </summary>
    public static double Cross3(double ox, double oy, double ax, double ay, double bx, double by) => (ax - ox) * (by - oy) - (ay - oy) * (bx - ox);

    /// <summary>Exact squared segment-segment distance; zero where the segments cross.</summary>
    public static double SegmentSegmentDistanceSquared(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        var d1 = Cross3(cx, cy, dx, dy, ax, ay);
        var d2 = Cross3(cx, cy, dx, dy, bx, by);
        var d3 = Cross3(ax, ay, bx, by, cx, cy);
        var d4 = Cross3(ax, ay, bx, by, dx, dy);
        // Strict signs mean only a proper crossing returns zero here. Touching or collinear cases
        // fall through, and the endpoint distances below still give zero when an endpoint lies on
        // the other segment.
        if ((d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0)) return 0.0;
        // For segments that do not cross, the closest pair always includes an endpoint, so the
        // least of these four is exact.
        return Math.Min(Math.Min(Math.Min(
            PointSegmentDistanceSquared(ax, ay, cx, cy, dx, dy),
            PointSegmentDistanceSquared(bx, by, cx, cy, dx, dy)),
            PointSegmentDistanceSquared(cx, cy, ax, ay, bx, by)),
            PointSegmentDistanceSquared(dx, dy, ax, ay, bx, by));
    }

    /// <summary>True if any of a's edges, offset by (ox, oy), comes within <paramref name="gap"/> of any of b's edges.</summary>
    public static bool EdgesClash(Edge[] a, double ox, double oy, Edge[] b, double gap)
    {
        // Builds b's overall box from every endpoint; an empty b leaves the infinities, so every
        // edge of a is skipped and the result is false.
        var bMinX = double.PositiveInfinity; var bMinY = double.PositiveInfinity;
        var bMaxX = double.NegativeInfinity; var bMaxY = double.NegativeInfinity;
        for (int j = 0; j < b.Length; j++)
        {
            var e = b[j];
            if (e.X1 < bMinX) bMinX = e.X1; if (e.X2 < bMinX) bMinX = e.X2;
            if (e.X1 > bMaxX) bMaxX = e.X1; if (e.X2 > bMaxX) bMaxX = e.X2;
            if (e.Y1 < bMinY) bMinY = e.Y1; if (e.Y2 < bMinY) bMinY = e.Y2;
            if (e.Y1 > bMaxY) bMaxY = e.Y1; if (e.Y2 > bMaxY) bMaxY = e.Y2;
        }
        return EdgesClash(a, ox, oy, b, gap, bMinX, bMinY, bMaxX, bMaxY);
    }

    /// <summary>
    /// The index is only used when its `Edges` is the very same array as b; any other array
    /// silently takes the plain loop.
    /// </summary>
    public static bool EdgesClash(Edge[] a, double ox, double oy, Edge[] b, double gap, double bMinX, double bMinY, double bMaxX, double bMaxY, EdgeBoundsIndex? index = null)
    {
        // A prebuilt index groups b's edges into boxes, so the check is exactly the pairwise
        // loop below, minus the boxes that cannot come within gap.
        if (index != null && ReferenceEquals(index.Edges, b))
            return EdgesClashGrouped(a, ox, oy, b, gap, bMinX, bMinY, bMaxX, bMaxY, index.Groups);

        // Squared distances spare a square root; the strict `<` means edges exactly gap apart do
        // not clash.
        var gap2 = gap * gap;
        for (int i = 0; i < a.Length; i++)
        {
            // `ref readonly` reads the eight-double `Edge` in place instead of copying it.
            ref readonly var ae = ref a[i];
            var ax1 = ae.X1 + ox;
            var ay1 = ae.Y1 + oy;
            var ax2 = ae.X2 + ox;
            var ay2 = ae.Y2 + oy;
            // Inflating a's box by the gap lets plain box overlap stand in for "within gap"; edge
            // (0,0)-(10,0) with offset (5,5) and gap 2 gives X 3..17 and Y 3..7.
            var aMinX = Math.Min(ax1, ax2) - gap;
            var aMaxX = Math.Max(ax1, ax2) + gap;
            var aMinY = Math.Min(ay1, ay2) - gap;
            var aMaxY = Math.Max(ay1, ay2) + gap;

            // Whole-part box of b first.
            if (aMaxX < bMinX || aMinX > bMaxX || aMaxY < bMinY || aMinY > bMaxY) continue;

            for (int j = 0; j < b.Length; j++)
            {
                ref readonly var be = ref b[j];
                // Per-edge box reject, then the exact distance on the bare segments; with gap = 0
                // a segment that only touches the other is clear.
                if (be.MinX > aMaxX || be.MaxX < aMinX || be.MinY > aMaxY || be.MaxY < aMinY) continue;
                if (SegmentSegmentDistanceSquared(ax1, ay1, ax2, ay2, be.X1, be.Y1, be.X2, be.Y2) < gap2) return true;
            }
        }
        return false;
    }

    // Same test as above with b's edges visited in groups of eight, each group skipped
    // when its box cannot come within gap.
    private static bool EdgesClashGrouped(Edge[] a, double ox, double oy, Edge[] b, double gap, double bMinX, double bMinY, double bMaxX, double bMaxY, BBox[] groups)
    {
        var gap2 = gap * gap;
        // The span walks the same elements as indexing a directly.
        var all = MemoryExtensions.AsSpan(a, 0, a.Length);
        for (int i = 0; i < all.Length; i++)
        {
            ref readonly var ae = ref all[i];
            var ax1 = ae.X1 + ox;
            var ay1 = ae.Y1 + oy;
            var ax2 = ae.X2 + ox;
            var ay2 = ae.Y2 + oy;
            var aMinX = Math.Min(ax1, ax2) - gap;
            var aMaxX = Math.Max(ax1, ax2) + gap;
            var aMinY = Math.Min(ay1, ay2) - gap;
            var aMaxY = Math.Max(ay1, ay2) + gap;
            // Same whole-part reject as the plain loop, so both paths skip the same edges of a.
            if (aMaxX < bMinX || aMinX > bMaxX || aMaxY < bMinY || aMinY > bMaxY) continue;

            for (int g = 0; g < groups.Length; g++)
            {
                ref readonly var box = ref groups[g];
                if (box.MinX > aMaxX || box.MaxX < aMinX || box.MinY > aMaxY || box.MaxY < aMinY) continue;
                // Group g is taken to cover edges g*8 to g*8+7, and the last may be short; with 20
                // edges, group 2 covers 16..19.
                int first = g * 8;
                for (int j = first, end = Math.Min(first + 8, b.Length); j < end; j++)
                {
                    ref readonly var be = ref b[j];
                    if (be.MinX > aMaxX || be.MaxX < aMinX || be.MinY > aMaxY || be.MaxY < aMinY) continue;
                    if (SegmentSegmentDistanceSquared(ax1, ay1, ax2, ay2, be.X1, be.Y1, be.X2, be.Y2) < gap2) return true;
                }
            }
        }
        return false;
    }
}

public static class HardPartCatalogue
{
    /// <summary>
    /// Each entry pairs a name from `bp.cd` with a factory lambda that forwards the requested
    /// quantity; the list is built once, when the class is first used.
    /// </summary>
    public static IReadOnlyList<PartTemplate> All { get; } = new PartTemplate[] {
        new PartTemplate(bp.cd.O(), quantity => HardSampleParts.DoubleDovetail(quantity), 1),
        new PartTemplate(bp.cd.o(), quantity => HardSampleParts.FourComb(quantity), 1),
        new PartTemplate(bp.cd.P(), quantity => HardSampleParts.CFrame(quantity), 1),
        new PartTemplate(bp.cd.p(), quantity => HardSampleParts.StairStrip(quantity), 1),
        new PartTemplate(bp.cd.Q(), quantity => HardSampleParts.ArrowPiece(quantity), 1),
        new PartTemplate(bp.cd.q(), quantity => HardSampleParts.FourHoleCross(quantity), 1),
        new PartTemplate(bp.cd.R(), quantity => HardSampleParts.DoubleRingBridge(quantity), 1),
        new PartTemplate(bp.cd.r(), quantity => HardSampleParts.StairS(quantity), 1),
        new PartTemplate(bp.cd.S(), quantity => HardSampleParts.StarRotor(quantity), 1),
        new PartTemplate(bp.cd.s(), quantity => HardSampleParts.EccentricRing(quantity), 1)
    };
}

public static class HardSampleParts
{
    public static PartShape DoubleDovetail(int quantity = 1)
    {
        // Outline spans 0..1000 by 0..500, with a tab reaching down to y 0 between x 430 and 570
        // and a notch down to y 370 in the top edge.
        return PartShape.Create(bp.cd.O(), new Point2D[] {
            new Point2D(0d, 100d), new Point2D(400d, 100d), new Point2D(430d, 0.0d), new Point2D(570d, 0.0d), new Point2D(600d, 100d), new Point2D(1000d, 100d), new Point2D(1000d, 500d), new Point2D(620d, 500d), new Point2D(590d, 370d), new Point2D(410d, 370d), new Point2D(380d, 500d), new Point2D(0.0d, 500.0d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape FourComb(int quantity = 1)
    {
        // A spine 180 wide with four teeth running right, reaching x 800, 700, 800 and 700 in
        // turn; the bounds are 800 by 1000.
        return PartShape.Create(bp.cd.o(), new Point2D[] {
            new Point2D(0.0d, 0.0d), new Point2D(800d, 0.0d), new Point2D(800d, 100d), new Point2D(180d, 100d), new Point2D(180d, 250d), new Point2D(700d, 250d), new Point2D(700d, 350d), new Point2D(180d, 350d), new Point2D(180d, 500d), new Point2D(800d, 500d), new Point2D(800d, 600d), new Point2D(180d, 600d), new Point2D(180d, 750d), new Point2D(700d, 750d), new Point2D(700d, 850d), new Point2D(180d, 850d), new Point2D(180d, 1000d), new Point2D(0d, 1000d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape CFrame(int quantity = 1)
    {
        // A 900 by 700 frame whose right side is open between y 180 and 520, leaving arms 180
        // thick.
        return PartShape.Create(bp.cd.P(), new Point2D[] {
            new Point2D(0.0d, 0.0d), new Point2D(900d, 0.0d), new Point2D(900d, 180d), new Point2D(180d, 180d), new Point2D(180d, 520d), new Point2D(900d, 520d), new Point2D(900d, 700d), new Point2D(0d, 700d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape StairStrip(int quantity = 1)
    {
        // Three stepped blocks rising 180 each, within bounds of 1020 by 500.
        return PartShape.Create(bp.cd.p(), new Point2D[] {
            new Point2D(0.0d, 0.0d), new Point2D(340d, 0.0d), new Point2D(340d, 180d), new Point2D(680d, 180d), new Point2D(680d, 360d), new Point2D(1020d, 360d), new Point2D(1020d, 500d), new Point2D(540d, 500d), new Point2D(540d, 320d), new Point2D(200d, 320d), new Point2D(200d, 140d), new Point2D(0d, 140d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape ArrowPiece(int quantity = 1)
    {
        // The tip sits at (600,300) and a notch cuts in to (300,300) on the left; the bounds are
        // 600 by 600.
        return PartShape.Create(bp.cd.Q(), new Point2D[] {
            new Point2D(0.0d, 0.0d), new Point2D(320d, 0.0d), new Point2D(320d, 140d), new Point2D(600d, 300d), new Point2D(320d, 460d), new Point2D(320d, 600d), new Point2D(0d, 600d), new Point2D(300d, 300d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape FourHoleCross(int quantity = 1)
    {
        // A cross with arms 400 wide in a 1000 square; the four radius-65 holes sit in the central
        // 300..700 square.
        return PartShape.Create(bp.cd.q(), new Point2D[] {
            new Point2D(300d, 0.0d), new Point2D(700d, 0.0d), new Point2D(700d, 300d), new Point2D(1000d, 300d), new Point2D(1000d, 700d), new Point2D(700d, 700d), new Point2D(700d, 1000d), new Point2D(300d, 1000d), new Point2D(300d, 700d), new Point2D(0.0d, 700.0d), new Point2D(0.0d, 300.0d), new Point2D(300d, 300d)
        }
        , new Hole[] {
            Hole.Create(Arc.Circle(400d, 400.0d, 65.0d, 0.2, 120)), Hole.Create(Arc.Circle(600d, 400.0d, 65.0d, 0.2, 120)), Hole.Create(Arc.Circle(400d, 600.0d, 65.0d, 0.2, 120)), Hole.Create(Arc.Circle(600d, 600.0d, 65.0d, 0.2, 120))
        }
        , quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape DoubleRingBridge(int quantity = 1)
    {
        // Two lobes joined at x 600 by a waist from y 150 to 450; each lobe carries a radius-170
        // hole centred at y 300.
        return PartShape.Create(bp.cd.R(), new Point2D[] {
            new Point2D(0.0d, 150d), new Point2D(150d, 0.0d), new Point2D(450d, 0.0d), new Point2D(600d, 150d), new Point2D(750d, 0.0d), new Point2D(1050d, 0.0d), new Point2D(1200d, 150d), new Point2D(1200d, 450d), new Point2D(1050d, 600d), new Point2D(750d, 600d), new Point2D(600d, 450d), new Point2D(450d, 600d), new Point2D(150d, 600d), new Point2D(0.0d, 450.0d)
        }
        , new Hole[] {
            Hole.Create(Arc.Circle(300d, 300.0d, 170.0d, 0.2, 120)), Hole.Create(Arc.Circle(900d, 300.0d, 170.0d, 0.2, 120))
        }
        , quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape StairS(int quantity = 1)
    {
        // Two 600 by 300 blocks, the lower at x 300..900 and the upper at x 0..600, overlapping
        // over x 300..600.
        return PartShape.Create(bp.cd.r(), new Point2D[] {
            new Point2D(300d, 0.0d), new Point2D(900d, 0.0d), new Point2D(900d, 300d), new Point2D(600d, 300d), new Point2D(600d, 600d), new Point2D(0.0d, 600.0d), new Point2D(0.0d, 300.0d), new Point2D(300d, 300d)
        }
        , null, quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape StarRotor(int quantity = 1)
    {
        var points = new Point2D[16];
        for (int i = 0; i < points.Length; i++)
        {
            // Points alternate between radius 420 and 230, giving eight tips.
            var radius = i % 2 == 0 ? 420.0 : 230.0;
            // Starts at -π/2 (point 0 is (420, 0)) and steps π/8, so 16 points close the turn
            // around centre (420,420).
            var angle = -1.5707963267948966 + i * Math.PI / 8.0;
            points[i] = new Point2D(420.0 + radius * Math.Cos(angle), 420.0 + radius * Math.Sin(angle));
        }
        return PartShape.Create(bp.cd.S(), points, new Hole[] {
            Hole.Create(Arc.Circle(420d, 420.0d, 105.0d, 0.2, 120))
        }
        , quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }

    public static PartShape EccentricRing(int quantity = 1)
    {
        // The hole is shifted 85 right of the outer circle's centre, so the wall is 100 thick at
        // the right (840 - 740) and 270 at the left (505 - 235).
        return PartShape.Create(bp.cd.s(), Arc.Circle(420d, 420.0d, 420.0d, 0.2, 120), new Hole[] {
            Hole.Create(Arc.Circle(505d, 420.0d, 235.0d, 0.2, 120))
        }
        , quantity, null, 500, false, 0, 0, false, 3d, bp.cd.T(), PartGroupingMode.PreferSameSheet, 5d, ToleranceCopyKind.None, bp.cd.T(), null);
    }
}

/// <summary>
/// An immutable ring whose edges, box and axis flag are worked out once at creation; the points
/// array is kept as passed, not copied.
/// </summary>
public sealed class Hole
{
    private const double AxisEpsilon = 1e-9;

    public Point2D[] Points { get; }
    public Edge[] Edges { get; }
    public BBox Bounds { get; }
    public bool IsAxisAligned { get; }

    private Hole(Point2D[] points, Edge[] edges, BBox bounds)
    {
        Points = points;
        Edges = edges;
        Bounds = bounds;
        // Computed from the points once in the constructor, so readers of the property never
        // repeat the loop.
        IsAxisAligned = AllEdgesAxisAligned(points);
    }

    private static bool AllEdgesAxisAligned(Point2D[] points)
    {
        for (int i = 0; i < points.Length; i++)
        {
            var p = points[i];
            // The modulo wraps to point 0, so the closing edge is checked too. An edge counts as
            // aligned when either its dx or its dy is within 1e-9: (0,0)-(5,1e-10) passes,
            // (0,0)-(5,5) fails.
            var next = points[(i + 1) % points.Length];
            if (Math.Abs(p.X - next.X) > AxisEpsilon && Math.Abs(p.Y - next.Y) > AxisEpsilon) return false;
        }
        return true;
    }

    public static Hole Create(Point2D[] points)
    {
        // Null or fewer than three points throws, with a message taken from `bp.cd.t()`.
        if (points == null || points.Length < 3) throw new ArgumentException(bp.cd.t(), nameof(points));
        return new Hole(points, GeometryMath.ToEdges(points), GeometryMath.Bounds(points));
    }

    public Hole Offset(double dx, double dy)
    {
        // Builds a new ring through `Create`, so edges, box and flag are recomputed for the moved
        // points, and this hole stays as it was.
        return Create(GeometryMath.Offset(Points, dx, dy));
    }
}
