/*
 * Puts each run of eight consecutive edges under one bounding box, so a point-in-polygon query can
 * skip whole groups whose y range cannot reach the point. The index holds a reference to the
 * caller's array.
 */
namespace RalveTo.Core;

/// <summary>
/// Bounding boxes for consecutive groups of eight edges of one edge array.
///
/// A query tests a group's box once before testing its edges one by one, in their
/// original order.
/// </summary>
public sealed class EdgeBoundsIndex
{
    public const int MinimumEdgeCount = 32;
    internal const int GroupSize = 8;

    internal Edge[] Edges { get; }
    internal BBox[] Groups { get; }

    public EdgeBoundsIndex(Edge[] edges)
    {
        System.ArgumentNullException.ThrowIfNull(edges);
        Edges = edges;
        // Ceiling division: 20 edges give groups of 8, 8 and 4, and an empty array gives none.
        int count = (edges.Length + GroupSize - 1) / GroupSize;
        Groups = new BBox[count];
        for (int group = 0; group < count; group++)
        {
            int first = group * GroupSize;
            Edge edge = edges[first];
            double minX = edge.MinX, minY = edge.MinY;
            double maxX = edge.MaxX, maxY = edge.MaxY;
            int end = System.Math.Min(first + GroupSize, edges.Length);
            for (int index = first + 1; index < end; index++)
            {
                Edge candidate = edges[index];
                minX = System.Math.Min(minX, candidate.MinX);
                minY = System.Math.Min(minY, candidate.MinY);
                maxX = System.Math.Max(maxX, candidate.MaxX);
                maxY = System.Math.Max(maxY, candidate.MaxY);
            }
            Groups[group] = new BBox(minX, minY, maxX, maxY);
        }
    }

    public bool ContainsPoint(double x, double y)
    {
        bool inside = false;
        for (int group = 0; group < Groups.Length; group++)
        {
            BBox box = Groups[group];
            // An edge counts only when min y ≤ y < max y, so a box with MinY > y or MaxY ≤ y holds
            // no crossing edge.
            if (box.MinY > y || box.MaxY <= y) continue;
            int produced = System.Math.Min((group + 1) * GroupSize, Edges.Length);
            for (int index = group * GroupSize; index < produced; index++)
            {
                Edge edge = Edges[index];
                double x1 = edge.X1, y1 = edge.Y1, x2 = edge.X2, y2 = edge.Y2;
                // Even-odd rule: each edge that the ray toward +x crosses flips the result. Here
                // y1 ≠ y2, so the divisor is never zero.
                if ((y1 > y) == (y2 > y) ||
                    !(x < x1 + (x2 - x1) * (y - y1) / (y2 - y1))) continue;
                inside = !inside;
            }
        }
        return inside;
    }
}
