namespace RalveTo.Core;

/// <summary>
/// How a part repeats when turned about its centroid: Order n means a turn of 360/n degrees
/// gives the same outline; fully rotational parts (discs) look the same at every angle.
/// </summary>
public readonly record struct RotationalSymmetry(int Order, bool IsFullyRotational)
{
    /// <summary>No symmetry: every angle in 0..360 gives a distinct placement.</summary>
    public static RotationalSymmetry None { get; } = new(1, false);

    /// <summary>The span of angles that are distinct, 360/Order.</summary>
    public double DistinctSpanDegrees => 360.0 / Math.Max(1, Order);
}

public static class RotationalSymmetryDetector
{
    /// <summary>
    /// Finds the highest order up to <paramref name="maxOrder"/> whose turn maps every vertex back
    /// onto the outline, within <paramref name="tolerance"/> times the largest centroid distance.
    /// An outline whose vertices and edge midpoints all lie on one circle within that tolerance is
    /// fully rotational.
    /// </summary>
    public static RotationalSymmetry Detect(IReadOnlyList<Point2D> points, int maxOrder, double tolerance)
    {
        if (points == null || points.Count < 3) return RotationalSymmetry.None;
        var (cx, cy) = Centroid(points);
        double radius = 0;
        for (int i = 0; i < points.Count; i++)
            radius = Math.Max(radius, Math.Sqrt((points[i].X - cx) * (points[i].X - cx) + (points[i].Y - cy) * (points[i].Y - cy)));
        if (radius <= 0) return RotationalSymmetry.None;
        double allowed = tolerance * radius;

        if (IsCircle(points, cx, cy, radius, allowed)) return new RotationalSymmetry(Math.Max(1, maxOrder), true);

        // An n-fold turn maps vertices onto vertices, so the order cannot exceed the vertex count.
        // Both turn directions are tested: the turned vertices lie on the outline and the outline's
        // vertices lie on the turned outline.
        for (int order = Math.Min(maxOrder, points.Count); order >= 2; order--)
            if (MapsOntoItself(points, cx, cy, 360.0 / order, allowed * allowed)
                && MapsOntoItself(points, cx, cy, -360.0 / order, allowed * allowed))
                return new RotationalSymmetry(order, false);
        return RotationalSymmetry.None;
    }

    private static bool IsCircle(IReadOnlyList<Point2D> points, double cx, double cy, double radius, double allowed)
    {
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            double vertex = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            double mx = (p.X + q.X) / 2 - cx, my = (p.Y + q.Y) / 2 - cy;
            if (radius - vertex > allowed || radius - Math.Sqrt(mx * mx + my * my) > allowed) return false;
        }
        return true;
    }

    private static bool MapsOntoItself(IReadOnlyList<Point2D> points, double cx, double cy, double degrees, double allowedSquared)
    {
        var (cos, sin) = GeometryMath.RotationCosSin(degrees);
        for (int i = 0; i < points.Count; i++)
        {
            double dx = points[i].X - cx, dy = points[i].Y - cy;
            double x = cx + cos * dx - sin * dy, y = cy + sin * dx + cos * dy;
            double nearest = double.PositiveInfinity;
            for (int j = 0; j < points.Count && nearest > allowedSquared; j++)
            {
                var a = points[j];
                var b = points[(j + 1) % points.Count];
                nearest = Math.Min(nearest, GeometryMath.PointSegmentDistanceSquared(x, y, a.X, a.Y, b.X, b.Y));
            }
            if (nearest > allowedSquared) return false;
        }
        return true;
    }

    /// <summary>Area centroid; falls back to the vertex mean for a degenerate outline.</summary>
    private static (double X, double Y) Centroid(IReadOnlyList<Point2D> points)
    {
        double twiceArea = 0, sx = 0, sy = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            twiceArea += cross;
            sx += (p.X + q.X) * cross;
            sy += (p.Y + q.Y) * cross;
        }
        if (Math.Abs(twiceArea) < 1e-12)
            return (points.Average(p => p.X), points.Average(p => p.Y));
        return (sx / (3 * twiceArea), sy / (3 * twiceArea));
    }
}
