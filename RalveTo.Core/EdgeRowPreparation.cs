using System.Buffers;

namespace RalveTo.Core;

/// <summary>
/// One edge array's per-row work, done once instead of once per candidate.
///
/// For a fixed y offset, the shifted y coordinates of every edge and their
/// gap-widened y range depend on y alone, so <see cref="BeginRow"/> computes them
/// once and <see cref="Clashes"/> reuses them for every candidate x.
/// </summary>
public sealed class EdgeRowPreparation : IDisposable
{
    private readonly Edge[] _edges;
    private readonly double _gap;
    private RowEdge[]? _row;
    private bool _prepared;

    public double Y { get; private set; }

    public EdgeRowPreparation(Edge[] edges, double gap)
    {
        _edges = edges;
        _gap = gap;
        // The rented array may be longer than edges.Length; only the first edges.Length slots are
        // ever used.
        _row = ArrayPool<RowEdge>.Shared.Rent(edges.Length);
    }

    /// <summary>
    /// Reference equality on the edge array plus exact y and gap equality decide whether the
    /// prepared row can be reused.
    /// </summary>
    public bool Matches(Edge[] edges, double y, double gap) =>
        _row != null && _prepared && edges == _edges && Y == y && _gap == gap;

    public void BeginRow(double y)
    {
        System.ObjectDisposedException.ThrowIf(_row == null, this);
        Y = y;
        for (int index = 0; index < _edges.Length; index++)
        {
            Edge edge = _edges[index];
            // Shifted y values and their gap-widened range depend only on y, so they are cached
            // once for every x in the row.
            double y1 = edge.Y1 + y, y2 = edge.Y2 + y;
            _row[index] = new RowEdge(y1, y2,
                System.Math.Min(y1, y2) - _gap, System.Math.Max(y1, y2) + _gap);
        }
        _prepared = true;
    }

    /// <summary>
    /// True when this row's edges, shifted by (<paramref name="x"/>, Y), come closer than
    /// gap to any edge of <paramref name="b"/>.
    /// BeginRow(y) must have been called first.
    /// </summary>
    public bool Clashes(double x, Edge[] b, double bMinX, double bMinY, double bMaxX, double bMaxY,
                        EdgeBoundsIndex? index)
    {
        System.ObjectDisposedException.ThrowIf(_row == null, this);
        if (!_prepared) throw new System.InvalidOperationException("BeginRow must be called before Clashes.");

        // Group boxes are used only if the index was built over this exact array; otherwise b is
        // scanned as one job.
        BBox[]? groups = index != null && index.Edges == b ? index.Groups : null;
        // Squared distances are compared, so no square root is taken per pair.
        double limit = _gap * _gap;
        for (int index_ = 0; index_ < _edges.Length; index_++)
        {
            Edge edge = _edges[index_];
            RowEdge row = _row[index_];
            double x1 = edge.X1 + x, x2 = edge.X2 + x;
            double minX = System.Math.Min(x1, x2) - _gap, maxX = System.Math.Max(x1, x2) + _gap;

            // An edge whose widened envelope misses B's bounding box cannot clash.
            if (maxX < bMinX || minX > bMaxX || row.MaxY < bMinY || row.MinY > bMaxY) continue;

            int jobCount = groups != null ? groups.Length : 1;
            for (int job = 0; job < jobCount; job++)
            {
                int first = 0, end = b.Length;
                if (groups != null)
                {
                    BBox box = groups[job];
                    // Groups whose box misses this edge's widened envelope are skipped.
                    if (box.MinX > maxX || box.MaxX < minX || box.MinY > row.MaxY || box.MaxY < row.MinY) continue;
                    first = job * EdgeBoundsIndex.GroupSize;
                    end = System.Math.Min(first + EdgeBoundsIndex.GroupSize, b.Length);
                }
                for (int candidate = first; candidate < end; candidate++)
                {
                    Edge other = b[candidate];
                    if (other.MinX <= maxX && other.MaxX >= minX && other.MinY <= row.MaxY && other.MaxY >= row.MinY &&
                        GeometryMath.SegmentSegmentDistanceSquared(x1, row.Y1, x2, row.Y2, other.X1, other.Y1, other.X2, other.Y2) < limit)
                        return true;
                }
            }
        }
        return false;
    }

    public void Dispose()
    {
        RowEdge[]? row = _row;
        // Cleared before returning so repeat Dispose calls do not return the array to the pool
        // twice.
        _row = null;
        if (row != null) ArrayPool<RowEdge>.Shared.Return(row);
    }
    private readonly record struct RowEdge(double Y1, double Y2, double MinY, double MaxY);
}
