/*
 * Simplifies a closed contour by replacing runs of points either with one chord or with the corner
 * where the run's end segments meet when extended. Simplify orients a copy so that dropped points
 * lie left of each new edge and starts at the sharpest corner. It grows each run while
 * RunIsCollinear or ReplacementPoint allow it. Accepted rejects a result whose orientation
 * flipped, that crosses itself, that fails a containment check, or that has a vertex beyond
 * tolerance; the input ring then comes back unchanged.
 */
namespace RalveTo.Core;

/// <summary>
/// Conservatively drops near-collinear points from a closed contour and accepts the result
/// only when it stays within tolerance of the original.
/// </summary>
public static class ConservativeContourSimplifier
{
    public const double DefaultToleranceMm = 0.02;
    private const int MaximumRun = 256;
    private const double Eps = 1e-9;

    /// <summary>
    /// Read again on each access, and the variable's text goes through ParseTolerance.
    /// </summary>
    public static double ConfiguredToleranceMm => ParseTolerance(
        System.Environment.GetEnvironmentVariable("RALVETO_CONTOUR_SIMPLIFY_MM"));

    /// <summary>
    /// Missing or blank text gives the default, and "off" gives 0, which makes Simplify return its
    /// input. Anything else must parse under invariant culture as a finite value in (0, 1], so
    /// "1.5" falls back to 0.02.
    /// </summary>
    public static double ParseTolerance(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return DefaultToleranceMm;
        if (string.Equals(value, "off", System.StringComparison.OrdinalIgnoreCase)) return 0;
        return double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mm)
               && double.IsFinite(mm) && mm > 0 && mm <= 1
            ? mm
            : DefaultToleranceMm;
    }

    public static Point2D[] Simplify(Point2D[] ring, bool materialInside, double tolerance)
    {
        // Fewer than eight points, or a zero, negative or NaN tolerance, leaves the ring as it is.
        if (ring == null || ring.Length < 8 || !(tolerance > 0)) return ring;
        double sourceArea = GeometryMath.PolygonArea(ring);
        double sourceSigned = SignedArea(ring);
        if (!(sourceArea > 0) || System.Math.Abs(sourceSigned) < Eps) return ring;
        // The working copy runs counter-clockwise when material is inside and clockwise otherwise,
        // which puts the material on the left of every edge. The reversal is undone on return.
        bool rotateToMaterialOutside = materialInside ? sourceSigned < 0 : sourceSigned > 0;
        Point2D[] reversed = rotateToMaterialOutside
            ? System.Linq.Enumerable.Reverse(ring).ToArray()
            : ring.ToArray();
        int count = reversed.Length;
        int seed = 0;
        double sharpest = double.MaxValue;
        // The seed is the vertex with the smallest cosine between its incoming and outgoing edges,
        // which is the sharpest turn, so it survives as the first pivot.
        for (int i = 0; i < count; i++)
        {
            double angle = Angle(reversed[(i + count - 1) % count], reversed[i], reversed[(i + 1) % count]);
            if (angle < sharpest) { sharpest = angle; seed = i; }
        }
        // One extra slot repeats the seed so the last run can close at index count; that closing
        // pivot is never added to output.
        var pivots = new Point2D[count + 1];
        for (int i = 0; i <= count; i++) pivots[i] = reversed[(seed + i) % count];
        var output = new System.Collections.Generic.List<Point2D>(count) { pivots[0] };
        for (int pivotStart = 0; pivotStart < count;)
        {
            int next = pivotStart + 1;
            Point2D? replacement = null;
            // A straight chord clears any pending corner. The first end that allows neither a
            // chord nor a corner stops the run at the last end that did.
            for (int end = pivotStart + 2; end <= count && end - pivotStart <= MaximumRun; end++)
            {
                if (RunIsCollinear(pivots, pivotStart, end, tolerance)) { next = end; replacement = null; continue; }
                Point2D? candidate = ReplacementPoint(pivots, pivotStart, end, tolerance);
                if (candidate == null) break;
                next = end;
                replacement = candidate;
            }
            if (replacement != null) output.Add(replacement.Value);
            if (next < count) output.Add(pivots[next]);
            pivotStart = next;
        }
        Point2D[] candidateRing = output.ToArray();
        bool accept = candidateRing.Length >= 3 && candidateRing.Length < count
            && Accepted(reversed, candidateRing, materialInside, tolerance);
        return !accept ? ring : rotateToMaterialOutside ? System.Linq.Enumerable.Reverse(candidateRing).ToArray() : candidateRing;
    }

    private static bool RunIsCollinear(Point2D[] pivots, int start, int end, double tolerance)
    {
        Point2D a = pivots[start], b = pivots[end];
        double dx = b.X - a.X, dy = b.Y - a.Y, length = double.Sqrt(dx * dx + dy * dy);
        if (length < Eps) return false;
        for (int i = start + 1; i < end; i++)
        {
            // This is the distance to the left of the chord. With a=(0,0), b=(10,0) and the point
            // (5,0.01), d is 0.01, which passes a 0.02 tolerance; (5,-0.01) fails, because no
            // point may lie right of the chord.
            double d = (dx * (pivots[i].Y - a.Y) - dy * (pivots[i].X - a.X)) / length;
            if (d < -Eps || d > tolerance) return false;
        }
        return true;
    }

    private static Point2D? ReplacementPoint(Point2D[] p, int start, int end, double tolerance)
    {
        Point2D p0 = p[start], p1 = p[start + 1], p2 = p[end - 1], p3 = p[end];
        double d1x = p1.X - p0.X, d1y = p1.Y - p0.Y;
        double d2x = p3.X - p2.X, d2y = p3.Y - p2.Y;
        double denominator = d1x * d2y - d1y * d2x;
        // A corner needs a left turn from the first direction p0→p1 to the last direction p2→p3;
        // parallel or right-turning ends give none.
        if (denominator <= Eps) return null;
        double t = ((p2.X - p0.X) * d2y - (p2.Y - p0.Y) * d2x) / denominator;
        // The meeting point must lie at or beyond p1 and at or before p2, so both end segments are
        // only ever extended.
        if (t < 1 - 1e-12)
            return null;
        var replacement = new Point2D(p0.X + t * d1x, p0.Y + t * d1y);
        double along = ((replacement.X - p2.X) * d2x + (replacement.Y - p2.Y) * d2y) / (d2x * d2x + d2y * d2y);
        if (along > 1e-12)
            return null;
        for (int i = start + 1; i < end; i++)
            if (Orientation(p0, replacement, p[i]) < -Eps || Orientation(replacement, p3, p[i]) < -Eps) return null;
        double maximum = double.MaxValue;
        // This keeps the smallest distance from the corner to the run's segments.
        for (int i = start; i < end; i++) maximum = System.Math.Min(maximum, DistanceToSegment(replacement, p[i], p[i + 1]));
        return maximum <= tolerance ? replacement : null;
    }

    private static bool Accepted(Point2D[] original, Point2D[] candidate, bool materialInside, double tolerance)
    {
        double area = SignedArea(candidate);
        if (materialInside ? area <= 0 : area >= 0) return false;
        int count = candidate.Length;
        for (int ai = 0; ai < count; ai++)
            for (int bi = ai + 1; bi < count; bi++)
            {
                // Neighbouring edges share a vertex, the closing pair included, so they are
                // skipped. SegmentsCross counts only proper crossings.
                if (bi == ai + 1 || (ai == 0 && bi == count - 1)) continue;
                if (SegmentsCross(candidate[ai], candidate[(ai + 1) % count],
                        candidate[bi], candidate[(bi + 1) % count])) return false;
            }
        // With material inside, every original vertex must lie in or on the candidate; otherwise
        // every candidate vertex must lie in or on the original.
        if (materialInside) foreach (Point2D vertex in original) { if (!AreaTouchingContains(candidate, vertex)) return false; }
        else foreach (Point2D vertex in candidate)
                if (!AreaTouchingContains(original, vertex)) return false;
        foreach (Point2D vertex in candidate)
        {
            double nearest = double.MaxValue;
            for (int i = 0; i < original.Length; i++)
                nearest = System.Math.Min(nearest, DistanceToSegment(vertex, original[i], original[(i + 1) % original.Length]));
            if (nearest > tolerance + Eps) return false;
        }
        return true;
    }
    private static bool AreaTouchingContains(Point2D[] area, Point2D point)
    {
        // Points within 1e-7 of an edge count as inside, since kept vertices lie exactly on the
        // boundary.
        const double tol = 1e-7;
        for (int i = 0; i < area.Length; i++)
            if (DistanceToSegment(point, area[i], area[(i + 1) % area.Length]) <= tol) return true;
        return GeometryMath.PointInPolygon(point.X, point.Y, area);
    }
    private static double SignedArea(Point2D[] ring)
    {
        double area = 0;
        for (int i = 0; i < ring.Length; i++)
        {
            Point2D a = ring[i], b = ring[(i + 1) % ring.Length];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }
    private static double Orientation(Point2D a, Point2D b, Point2D c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    private static double Angle(Point2D a, Point2D b, Point2D c)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
        double lu = double.Sqrt(ux * ux + uy * uy), lv = double.Sqrt(vx * vx + vy * vy);
        // This returns the cosine of the turn, where 1 is straight and -1 is a reversal; a
        // zero-length edge reads as straight.
        return lu < Eps || lv < Eps ? 1 : (ux * vx + uy * vy) / (lu * lv);
    }
    private static double DistanceToSegment(Point2D point, Point2D a, Point2D b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
        double t = length < 1e-18 ? 0 : System.Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / length, 0, 1);
        double x = a.X + t * dx - point.X, y = a.Y + t * dy - point.Y;
        return double.Sqrt(x * x + y * y);
    }
    private static bool SegmentsCross(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        double o1 = Orientation(c, d, a), o2 = Orientation(c, d, b), o3 = Orientation(a, b, c), o4 = Orientation(a, b, d);
        return (o1 > 0 && o2 < 0 || o1 < 0 && o2 > 0) && (o3 > 0 && o4 < 0 || o3 < 0 && o4 > 0);
    }
}
