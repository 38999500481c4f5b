namespace RalveTo.Core;

/// <summary>
/// Arc flattening into chords that stay within a tolerance of the true arc.
/// </summary>
public static class Arc
{
    /// <summary>Maximum deviation, in millimetres, between an arc and its flattened chords.</summary>
    public const double DefaultTolerance = 0.2;

    /// <summary>
    /// Upper bound on chords per arc, so a large radius with a tight tolerance cannot produce an
    /// unbounded point count.
    /// </summary>
    public const int DefaultMaxSegments = 120;

    /// <summary>
    /// Segment count for an arc of <paramref name="radius"/> through <paramref name="sweepRadians"/>, chosen so the chord deviation
    /// stays within <paramref name="tolerance"/>. A chord between points on a circle of radius r,
    /// subtending angle θ, sits at most r·(1 − cos(θ/2)) from it, so θ ≤ 2·acos(1 − tolerance/r).
    /// </summary>
    public static int SegmentCount(double radius, double sweepRadians,
                                   double tolerance = DefaultTolerance,
                                   int maxSegments = DefaultMaxSegments)
    {
        int segments;
        // At or below the tolerance radius the acos argument would be zero or negative, so a fixed
        // count is used instead.
        if (radius <= tolerance)
        {
            segments = 8;
        }
        else
        {
            // Clamped into acos's domain so rounding cannot turn it into NaN.
            double c = 1.0 - tolerance / radius;
            if (c < -1) c = -1;
            if (c > 1) c = 1;
            double maxStep = 2.0 * Math.Acos(c);
            if (maxStep <= 1e-6)
            {
                segments = maxSegments;
            }
            else
            {
                // Adding 0.999 before truncation rounds up almost like ceiling: a sweep needing
                // 3.2 steps gets 4 segments, while exactly 3.0 stays 3.
                double wanted = Math.Abs(sweepRadians) / maxStep + 0.999;
                segments = wanted >= maxSegments ? maxSegments : (int)wanted;
            }
        }

        // Never fewer than 6 segments even when the tolerance alone would allow fewer; the cap
        // still wins when maxSegments is below 6.
        return Math.Max(6, Math.Min(maxSegments, segments));
    }

    /// <summary>
    /// Flattens an arc from <paramref name="startRadians"/> through a signed
    /// <paramref name="sweepRadians"/> (positive = counter-clockwise). The end point is included
    /// only when <paramref name="includeEndPoint"/> is true; pass <c>false</c> when the segments are being
    /// joined into a larger polyline that supplies the end point itself.
    /// </summary>
    public static Point2D[] Points(
        double centreX,
        double centreY,
        double radius,
        double startRadians,
        double sweepRadians,
        bool includeEndPoint = true,
        double tolerance = DefaultTolerance,
        int maxSegments = DefaultMaxSegments)
    {
        int segments = SegmentCount(radius, sweepRadians, tolerance, maxSegments);
        int count = includeEndPoint ? segments + 1 : segments;
        var points = new Point2D[count];
        for (int i = 0; i < count; i++)
        {
            // Dividing by segments rather than count keeps the last step landing exactly on the
            // sweep end when the end point is included.
            double theta = startRadians + sweepRadians * i / segments;
            points[i] = new Point2D(
                centreX + radius * Math.Cos(theta),
                centreY + radius * Math.Sin(theta));
        }

        return points;
    }

    /// <summary>The closed ring of a full circle, without repeating the first point at the end.</summary>
    public static Point2D[] Circle(
        double centreX,
        double centreY,
        double radius,
        double tolerance = DefaultTolerance,
        int maxSegments = DefaultMaxSegments) =>
        Points(centreX, centreY, radius, 0.0, Math.PI * 2.0,
            includeEndPoint: false, tolerance, maxSegments);
}
