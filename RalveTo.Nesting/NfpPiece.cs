/*
 * Builds the no-fit polygon of two convex polygons as the Minkowski sum of the first with the
 * negated second, then answers point queries against it. Build uses a static flag to choose a
 * path. One path is Prepare, which rotates each polygon and caches its edge vectors, followed by
 * the span-based Build, which merges them. The other is DirectBuild, which merges with modular
 * indexing. Both paths drop near-duplicate points and return null when fewer than three vertices
 * remain. Contains, DistanceSquared and MayBeWithin read per-edge arrays that are created once, in
 * the constructor or on first use, and shared between threads through _edges.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed class NfpPiece
{
    /// <summary>
    /// Tolerance for treating points as equal, for calling two edge directions parallel, and for Y
    /// ties in LowestVertex.
    /// </summary>
    private const double Eps = 1e-9;

    private readonly Point2D[] _points;
    /// <summary>
    /// Holds null, then a Lazy&lt;EdgeData&gt;, then the finished EdgeData; the code only moves it
    /// forward along that order.
    /// </summary>
    private object? _edges;

    internal bool IsCollisionDataCreated
    {
        get
        {
            // Reports the data as created once a Lazy has run, even before SlowEnsure swaps its
            // result into the field.
            object? value = Volatile.Read(ref _edges);
            return value is EdgeData || (value is Lazy<EdgeData> lazy && lazy.IsValueCreated);
        }
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public IReadOnlyList<Point2D> Points => _points;
    internal ReadOnlySpan<Point2D> PointSpan => _points;

    internal NfpPiece(Point2D[] points, double minX, double minY, double maxX, double maxY,
        bool? deferCollisionData = null, bool? leanData = null)
    {
        _points = points;
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        // Without lean data the Lazy is installed at once; with lean data the field stays null
        // until SlowEnsure installs a Lazy on first use.
        if (!(leanData ?? NoFitPolygon.UseLeanData))
            _edges = new Lazy<EdgeData>(CreateEdgeData, LazyThreadSafetyMode.ExecutionAndPublication);
        // Building now also replaces the Lazy with the finished EdgeData, so later queries take
        // the fast path.
        if (!(deferCollisionData ?? NoFitPolygon.DeferCollisionData))
            EnsureCollisionData();
    }

    private EdgeData EnsureCollisionData()
    {
        object? value = Volatile.Read(ref _edges);
        // Fast path: a plain EdgeData needs neither Lazy nor locking.
        return value as EdgeData ?? SlowEnsure(value);
    }

    private EdgeData SlowEnsure(object? value)
    {
        if (value is null)
        {
            var created = new Lazy<EdgeData>(CreateEdgeData, LazyThreadSafetyMode.ExecutionAndPublication);
            // CompareExchange returns the previous value. Null means this thread's Lazy went in;
            // otherwise another thread's Lazy is used, so all threads share one.
            value = Interlocked.CompareExchange(ref _edges, created, null) ?? created;
        }

        if (value is EdgeData ready)
            return ready;

        // ExecutionAndPublication runs CreateEdgeData once per Lazy. The result then replaces the
        // Lazy, and racing threads write the same instance.
        EdgeData data = ((Lazy<EdgeData>)value).Value;
        Volatile.Write(ref _edges, data);
        return data;
    }

    private EdgeData CreateEdgeData()
    {
        int count = _points.Length;
        var data = new EdgeData(new double[count], new double[count], new double[count], new double[count], new double[count]);
        for (int i = 0; i < count; i++)
        {
            Point2D a = _points[i];
            // The last edge wraps back to the first vertex, so there are as many edges as points.
            Point2D b = _points[i + 1 == count ? 0 : i + 1];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = dx * dx + dy * dy;
            data.Ax[i] = a.X;
            data.Ay[i] = a.Y;
            data.Dx[i] = dx;
            data.Dy[i] = dy;
            // Edges shorter than 1e-6 (squared length below 1e-12) store 0, which EdgeDistanceSq
            // reads as a single point.
            data.InvLengthSquared[i] = len < 1e-12 ? 0 : 1.0 / len;
        }
        return data;
    }

    public static NfpPiece? Build(Point2D[] convexA, Point2D[] convexB)
    {
        return NoFitPolygon.UsePreparedSums ? Build(Prepare(convexA, false), Prepare(convexB, true)) : DirectBuild(convexA, convexB);
    }

    internal static NfpPiece? DirectBuild(Point2D[] a, Point2D[] b)
    {
        if (a.Length < 3 || b.Length < 3) return null;

        Point2D[] negB = new Point2D[b.Length];
        // Negating B turns the sum into A ⊕ (−B), the no-fit polygon.
        for (int i = 0; i < b.Length; i++) negB[i] = new Point2D(-b[i].X, -b[i].Y);
        Point2D[] sum = MinkowskiSum(a, negB);
        if (sum.Length < 3) return null;
        BBox box = GeometryMath.Bounds(sum);
        return new NfpPiece(sum, box.MinX, box.MinY, box.MaxX, box.MaxY);
    }

    internal static PreparedPolygon Prepare(Point2D[] polygon, bool negate)
    {
        Point2D[] source = polygon;
        if (negate)
        {
            source = new Point2D[polygon.Length];
            for (int i = 0; i < polygon.Length; i++)
                source[i] = new(-polygon[i].X, -polygon[i].Y);
        }

        int count = source.Length;
        // The extra slot holds a copy of the first vertex, so Build can read Points[Count] after
        // finishing that polygon.
        var points = new Point2D[count + 1];
        var edges = new Point2D[count];
        // Empty input yields one default point and no edges, so Count is 0 and Build returns null.
        if (count == 0)
        {
            return new PreparedPolygon(points, edges);
        }

        // Starting both polygons at their lowest vertex lines them up where the angle-ordered edge
        // merge begins.
        int origin = LowestVertex(source);
        for (int i = 0; i < count; i++)
            points[i] = source[(origin + i) % count];
        points[count] = points[0];

        for (int i = 0; i < count; i++)
            edges[i] = new Point2D(points[i + 1].X - points[i].X, points[i + 1].Y - points[i].Y);
        return new PreparedPolygon(points, edges);
    }

    internal static NfpPiece? Build(PreparedPolygon a, PreparedPolygon b)
    {
        int countA = a.Count;
        int countB = b.Count;
        if (countA < 3 || countB < 3) return null;
        // Each loop step writes at most one point and advances ia or ib, so countA+countB bounds
        // the output. checked throws on overflow, and up to 256 points stay on the stack.
        int max = checked(countA + countB);
        Span<Point2D> buffer = max <= 256
            ? stackalloc Point2D[max]
            : new Point2D[max];

        int ia = 0, ib = 0, written = 0;
        while (ia < countA || ib < countB)
        {
            // When ia equals countA, this reads the closing copy of A's first vertex.
            Point2D av = a.Points[ia];
            Point2D bv = b.Points[ib];
            var point = new Point2D(av.X + bv.X, av.Y + bv.Y);
            if (written == 0 || Math.Abs(point.X - buffer[written - 1].X) > Eps || Math.Abs(point.Y - buffer[written - 1].Y) > Eps)
                buffer[written++] = point;

            if (ia >= countA) ib++;
            else if (ib >= countB) ia++;
            else
            {
                Point2D ea = a.Edges[ia];
                Point2D eb = b.Edges[ib];
                double cross = ea.X * eb.Y - ea.Y * eb.X;
                // A positive cross product means B's edge turns left of A's, so A's edge comes
                // first in angle order. Example: ea=(1,0), eb=(0,1) gives cross 1 and advances A.
                // Parallel edges advance both, merging into one edge.
                if (cross > Eps) ia++;
                else if (cross < -Eps) ib++;
                else { ia++; ib++; }
            }
        }
        // Drops trailing points that land back on the start so the ring is not closed twice.
        while (written > 1 && Math.Abs(buffer[0].X - buffer[written - 1].X) <= Eps && Math.Abs(buffer[0].Y - buffer[written - 1].Y) <= Eps)
            written--;
        if (written < 3) return null;

        Span<Point2D> unique = buffer[..written];
        var points = unique.ToArray();
        BBox box = GeometryMath.Bounds(points);
        return new NfpPiece(points, box.MinX, box.MinY, box.MaxX, box.MaxY);
    }

    private static Point2D[] MinkowskiSum(Point2D[] a, Point2D[] b)
    {
        int na = a.Length;
        int nb = b.Length;
        int ia = LowestVertex(a);
        int ib = LowestVertex(b);
        var result = new List<Point2D>(na + nb);
        int i = 0, j = 0;
        while (i < na || j < nb)
        {
            Point2D av = a[(ia + i) % na];
            Point2D bv = b[(ib + j) % nb];
            result.Add(new Point2D(av.X + bv.X, av.Y + bv.Y));

            // Math.Min keeps the index in range once a polygon is finished; the cross product is
            // then ignored because the first two branches decide.
            Point2D ea = a[(ia + Math.Min(i, na - 1) + 1) % na];
            Point2D eb = b[(ib + Math.Min(j, nb - 1) + 1) % nb];
            double ax = ea.X - av.X, ay = ea.Y - av.Y, bx = eb.X - bv.X, by = eb.Y - bv.Y;
            double cross = ax * by - ay * bx;

            if (i >= na) j++;
            else if (j >= nb) i++;
            else if (cross > Eps) i++;
            else if (cross < -Eps) j++;
            else { i++; j++; }
        }
        return RemoveClosingDuplicate(result);
    }

    private static int LowestVertex(Point2D[] points)
    {
        int index = 0;
        for (int i = 1; i < points.Length; i++)
        {
            // Example: for (1,0) then (0,1e-10), the Y values tie within Eps and the smaller X
            // wins, giving index 1.
            if (points[i].Y < points[index].Y - Eps ||
                (Math.Abs(points[i].Y - points[index].Y) <= Eps && points[i].X < points[index].X))
                index = i;
        }
        return index;
    }
    private static Point2D[] RemoveClosingDuplicate(List<Point2D> points)
    {
        var cleaned = new List<Point2D>(points.Count);
        foreach (Point2D point in points)
            if (cleaned.Count == 0 || Math.Abs(point.X - cleaned[^1].X) > Eps || Math.Abs(point.Y - cleaned[^1].Y) > Eps)
                cleaned.Add(point);
        // Same trailing-start trim as in the prepared Build.
        while (cleaned.Count > 1 && Math.Abs(cleaned[0].X - cleaned[^1].X) <= Eps && Math.Abs(cleaned[0].Y - cleaned[^1].Y) <= Eps)
            cleaned.RemoveAt(cleaned.Count - 1);
        return cleaned.ToArray();
    }

    public bool Contains(double x, double y)
    {
        int n = _points.Length;
        EdgeData data = EnsureCollisionData();
        for (int i = 0; i < n; i++)
        {
            // This is the cross product of the edge vector with the vector to the point; a
            // negative value puts the point right of the edge. Points on an edge (within 1e-9)
            // count as inside, which expects counter-clockwise vertex order.
            double cross = data.Dx[i] * (y - data.Ay[i]) - data.Dy[i] * (x - data.Ax[i]);
            if (cross < -1e-9) return false;
        }
        return true;
    }

    public double DistanceSquared(double x, double y)
    {
        // Inside points, boundary included, have distance 0; otherwise the nearest edge decides.
        if (Contains(x, y)) return 0;
        int n = _points.Length;
        double best = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            double d = EdgeDistanceSq(i, x, y);
            if (d < best) best = d;
        }
        return best;
    }

    internal bool MayBeWithin(double x, double y, double clearanceSq)
    {
        // The bounding-box test skips Contains for points outside it. Such points can still lie
        // within clearance of an edge, which the loop below checks.
        if (x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && Contains(x, y))
            return true;

        int n = _points.Length;
        for (int i = 0; i < n; i++)
        {
            if (EdgeDistanceSq(i, x, y) < clearanceSq)
                return true;
        }

        return false;
    }

    private double EdgeDistanceSq(int i, double x, double y)
    {
        EdgeData data = EnsureCollisionData();
        double ax = data.Ax[i], ay = data.Ay[i];
        double dx = data.Dx[i], dy = data.Dy[i];
        double lenSq = data.InvLengthSquared[i];
        // Zero marks a degenerate edge, measured as the distance to its start point.
        if (lenSq <= 0)
        {
            double fx = x - ax, fy = y - ay;
            return fx * fx + fy * fy;
        }
        // Projects onto the edge and clamps to the segment. Example: a=(0,0), d=(4,0), inverse
        // 1/16, point (2,3) gives t=0.5, foot (2,0), result 9.
        double t = ((x - ax) * dx + (y - ay) * dy) * lenSq;
        if (t < 0) t = 0;
        else if (t > 1) t = 1;
        double px = x - (ax + t * dx);
        double py = y - (ay + t * dy);
        return px * px + py * py;
    }

    /// <summary>
    /// Parallel arrays indexed by edge: start point, edge vector and inverse squared length.
    /// </summary>
    private sealed record EdgeData(
        double[] Ax, double[] Ay,
        double[] Dx, double[] Dy,
        double[] InvLengthSquared);

    internal sealed record PreparedPolygon(Point2D[] Points, Point2D[] Edges)
    {
        /// <summary>
        /// Count is the vertex count; Points holds one more entry, the closing copy.
        /// </summary>
        internal int Count => Edges.Length;
    }
}
