/*
 * Records a candidate fixed at sheet position x,y, with its offset outline, offset holes, bounding
 * box and centre. Create offsets the candidate's outline and each hole by x,y. It takes the box
 * from x,y plus the candidate's Width and Height rather than measuring the offset outline. Outline
 * edges and, for outlines of 32 or more points, an edge bounds index are built lazily on first
 * access and then cached.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Immutable geometry already accepted on a sheet.</summary>
public sealed class PlacedPart
{
    private Edge[] _outlineEdges;
    private EdgeBoundsIndex? _outlineEdgeIndex;

    public Candidate Candidate { get; }
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public Point2D[] Outline { get; }

    /// <summary>Builds accepted-outline edges only when a placement check first needs them.</summary>
    public Edge[] OutlineEdges => Volatile.Read(ref _outlineEdges)
                                  ?? EnsureOutlineEdges();

    /// <summary>
    /// LazyInitializer stores a single array, so concurrent first readers all get the same instance
    /// even if the factory runs more than once.
    /// </summary>
    private Edge[] EnsureOutlineEdges() =>
        LazyInitializer.EnsureInitialized(ref _outlineEdges,
                                          () => GeometryMath.ToEdges(Outline));

    /// <summary>Builds the spatial index only when the accepted outline
    /// is large enough to make the cached edge lookup worthwhile.</summary>
    internal EdgeBoundsIndex? OutlineEdgeIndex =>
        Outline.Length >= 32
            ? Volatile.Read(ref _outlineEdgeIndex) ?? EnsureOutlineEdgeIndex()
            : null;

    /// <summary>
    /// Reading OutlineEdges here builds the edge array first if no caller has needed it yet.
    /// </summary>
    private EdgeBoundsIndex EnsureOutlineEdgeIndex() =>
        LazyInitializer.EnsureInitialized(ref _outlineEdgeIndex,
                                          () => new EdgeBoundsIndex(OutlineEdges));

    public Hole[] Holes { get; }
    public double CentreX { get; }
    public double CentreY { get; }
    public double Area => Candidate.Part.Area;
    public double BoundingRadius => Candidate.BoundingRadius;

    private PlacedPart(Candidate candidate, double minX, double minY,
                       double maxX, double maxY, Point2D[] outline,
                       Hole[] holes)
    {
        Candidate = candidate;
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        Outline = outline;
        Holes = holes;
        // This is the centre of the bounding box, e.g. minX 10 and width 40 give CentreX 30.
        CentreX = minX + candidate.Width / 2d;
        CentreY = minY + candidate.Height / 2d;
    }

    public static PlacedPart Create(Candidate candidate, double x, double y)
    {
        Point2D[] outline = GeometryMath.Offset(
            candidate.Outline, x, y);
        // Holes are offset one by one into a new array, so the candidate's own holes stay at their
        // original position.
        Hole[] holes = new Hole[candidate.Holes.Length];
        for (int i = 0; i < candidate.Holes.Length; i++)
            holes[i] = candidate.Holes[i].Offset(x, y);

        return new PlacedPart(candidate, x, y, x + candidate.Width,
                              y + candidate.Height, outline, holes);
    }
}
