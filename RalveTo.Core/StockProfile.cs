namespace RalveTo.Core;

/// <summary>
/// A saved stock sheet: its key and, for irregular stock, the exact sheet shape. Compared by value,
/// so two profiles with the same key and the same geometry instance are equal.
/// </summary>
public sealed record StockProfile(string Key, StockGeometry? Geometry = null);

/// <summary>
/// The real outline and holes of an irregular stock sheet, in sheet millimetres from the sheet
/// origin. A class, so caches can key on the instance.
/// </summary>
public sealed class StockGeometry
{
    public Point2D[] Outline { get; }
    public Point2D[][] Holes { get; }

    /// <summary>Extent of the outline from the sheet origin.</summary>
    public double Width { get; }
    public double Height { get; }

    /// <summary>Material area: the outline less its holes, floored at 0.</summary>
    public double Area { get; }

    public StockGeometry(Point2D[] outline, Point2D[][]? holes = null)
    {
        if (outline == null || outline.Length < 3)
            throw new ArgumentException("A stock outline needs at least three points.", nameof(outline));
        Outline = outline;
        Holes = holes ?? [];
        var bounds = GeometryMath.Bounds(outline);
        Width = bounds.MaxX;
        Height = bounds.MaxY;
        Area = Math.Max(0, GeometryMath.PolygonArea(outline) - Holes.Sum(GeometryMath.PolygonArea));
    }
}
