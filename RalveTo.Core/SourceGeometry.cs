using System.Collections.Immutable;

namespace RalveTo.Core;

/// <summary>One raw DXF vertex in drawing units; Bulge is the tangent of a quarter of the arc to the next vertex.</summary>
public sealed record SourceVertex(double X, double Y, double Bulge);

/// <summary>A raw DXF circle in drawing units.</summary>
public sealed record SourceCircle(double X, double Y, double Radius);

/// <summary>One raw contour: polyline vertices, or a circle (with no vertices).</summary>
public sealed record SourceContour(ImmutableArray<SourceVertex> Vertices, SourceCircle? Circle);

/// <summary>
/// The DXF's raw contours kept beside the tessellated part, so arcs and circles can be written
/// back exactly. Contours are listed outline first, then the holes in the part's hole order;
/// <see cref="UnitScale"/> turns drawing units into millimetres.
/// </summary>
public sealed class SourceGeometry
{
    public ImmutableArray<SourceContour> Contours { get; }
    public double UnitScale { get; }

    public SourceGeometry(ImmutableArray<SourceContour> contours, double unitScale)
    {
        Contours = contours;
        UnitScale = unitScale;
    }

    /// <summary>Source contours bound to the part geometry they were tessellated into.</summary>
    public static SourceGeometry Bind(ImmutableArray<SourceContour> contours, double unitScale, Point2D[] outline, Hole[] holes)
    {
        var source = new SourceGeometry(contours, unitScale);
        source.ValidateBinding(outline, holes);
        return source;
    }

    /// <summary>
    /// Checks that there is one source contour per part contour and that each source contour lies
    /// on the part contour at its index: its vertices (or circle) stay inside that contour's bounds.
    /// </summary>
    public void ValidateBinding(Point2D[] outline, Hole[] holes)
    {
        if (!double.IsFinite(UnitScale) || UnitScale <= 0)
            throw new InvalidDataException("Source geometry has no valid unit scale.");
        if (Contours.IsDefault || Contours.Length != holes.Length + 1)
            throw new InvalidDataException("Source geometry does not match the part's contour count.");
        for (int index = 0; index < Contours.Length; index++)
        {
            var contour = Contours[index];
            var bounds = GeometryMath.Bounds(index == 0 ? outline : holes[index - 1].Points);
            // The tessellation only shortens arcs into chords, so the bounds may fall short of an
            // arc by the chord tolerance; a millimetre of slack covers that.
            double slack = Arc.DefaultTolerance + 1.0;
            bool Inside(double x, double y) =>
                x * UnitScale >= bounds.MinX - slack && x * UnitScale <= bounds.MaxX + slack &&
                y * UnitScale >= bounds.MinY - slack && y * UnitScale <= bounds.MaxY + slack;
            bool bound = contour.Circle is { } circle
                ? contour.Vertices.IsDefaultOrEmpty && Inside(circle.X, circle.Y)
                : !contour.Vertices.IsDefaultOrEmpty && contour.Vertices.Length >= 2 && contour.Vertices.All(v => Inside(v.X, v.Y));
            if (!bound)
                throw new InvalidDataException("Source geometry contour does not lie on the part contour.");
        }
    }
}
