/*
 * Immutable point and axis-aligned box values; Width and Height are max minus min.
 */
namespace RalveTo.Core;

public readonly record struct Point2D(double X, double Y);

/// <summary>Axis-aligned bounding box in millimetres.</summary>
public readonly record struct BBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}
