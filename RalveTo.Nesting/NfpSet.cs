/*
 * Holds a union no-fit polygon as a list of pieces. For a translation (tx, ty) it answers whether
 * any piece lies within gap of it, and what the smallest squared distance to the pieces is. The
 * constructor computes the overall extents and a square cell size, then either builds the
 * per-piece bounds arrays and a uniform grid at once or leaves them to Lazy values built on the
 * first query. Each query rejects by the overall extents, then either scans every piece or walks
 * the grid cells covering the gap square, using a thread-static stamp array so a piece listed in
 * several cells is tested once.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using RalveTo.Core;
using static System.Math;

namespace RalveTo.Nesting;

/// <summary>
/// Exact queries enumerate pieces whose extents overlap the translated-source query.
/// </summary>
public sealed class NfpSet
{
    /// <summary>
    /// Grid resolution along the longer side of the extents; the shorter side gets proportionally
    /// fewer cells.
    /// </summary>
    const int CellsPerAxis = 64;
    readonly NfpPiece[] _pieces;
	    /// <summary>
	    /// Stays null until the first read of UniqueVertexSpan installs it, which is why it is not
	    /// readonly.
	    /// </summary>
	    Lazy<Point2D[]>? _uniqueVertices;
    /// <summary>
    /// Structure-of-arrays copy of each piece's extents, indexed like _pieces, so the filter loops
    /// read plain arrays.
    /// </summary>
    readonly Lazy<(double[] X, double[] Y, double[] Right, double[] Top)> _bounds;
    /// <summary>
    /// Compressed cell lists: the pieces of cell c are Pieces[Offsets[c]..Offsets[c+1]], with cells
    /// numbered row * _cols + col.
    /// </summary>
    readonly Lazy<(int[] Offsets, int[] Pieces)> _grid;
    readonly int _cols, _rows;
    readonly double _cellSize;
    /// <summary>
    /// Per-thread stamp array indexed by piece; a piece counts as seen in the current query when
    /// its entry equals the current generation. Every NfpSet used on the thread shares it, and it
    /// grows to the largest piece count met.
    /// </summary>
    [ThreadStatic] static int[]? s_seenPieces;
    [ThreadStatic] static int s_seenGeneration;

    internal bool IsCollisionBoundsCreated => _bounds.IsValueCreated;
    internal bool IsCollisionGridCreated => _grid.IsValueCreated;
    public double MinX { get; } public double MinY { get; } public double MaxX { get; } public double MaxY { get; }
    public int PieceCount => _pieces.Length;
    public IReadOnlyList<NfpPiece> Pieces => _pieces;
    internal ReadOnlySpan<NfpPiece> PieceSpan => _pieces;

    internal bool IsUniqueVertexViewCreated { get { var v = Volatile.Read(ref _uniqueVertices); return v is not null && v.IsValueCreated; } }

    internal ReadOnlySpan<Point2D> UniqueVertexSpan
    {
        get
        {
            var vertices = System.Threading.Volatile.Read(ref _uniqueVertices);
            if (vertices is null)
            {
                var created = new Lazy<Point2D[]>(() => NfpUniqueVertexBuilder.Collect(_pieces, NoFitPolygon.ReuseUniqueVertexScratch));
                // Threads racing here each build a candidate Lazy, but CompareExchange installs
                // only the first and the others adopt it, so Collect runs once per set.
                vertices = Interlocked.CompareExchange(ref _uniqueVertices, created, null) ?? created;
            }
            return vertices.Value;
        }
    }

    internal NfpSet(List<NfpPiece> pieces, bool? deferCollisionData = null, bool? uniqueVertexData = null)
    {
        _pieces = pieces.ToArray();
        var count = _pieces.Length;
        // With no pieces the extents stay at +infinity and -infinity, so the first range test of
        // every query rejects.
        var minX = double.PositiveInfinity; var minY = double.PositiveInfinity; var right = double.NegativeInfinity; var top = double.NegativeInfinity;
        for (var i = 0; i < count; i++) { var piece = _pieces[i]; if (piece.MinX < minX) minX = piece.MinX; if (piece.MinY < minY) minY = piece.MinY; if (piece.MaxX > right) right = piece.MaxX; if (piece.MaxY > top) top = piece.MaxY; }
        MinX = minX; MinY = minY; MaxX = right; MaxY = top;
        var boundingWidth = Max(1e-9, right - minX);
        var boundingHeight = Max(1e-9, top - minY);
        // The 1e-9 and 1e-6 floors keep the divisions finite for a single point or an empty set.
        // Example: extents 128 by 32 give cell size 2, 65 columns and 17 rows; the +1 leaves a
        // cell for the MaxX and MaxY edge.
        _cellSize = Max(1e-6, Max(boundingWidth, boundingHeight) / CellsPerAxis);
        _cols = Max(1, (int)(boundingWidth / _cellSize) + 1);
        _rows = Max(1, (int)(boundingHeight / _cellSize) + 1);
        _bounds = new(CreateBounds, LazyThreadSafetyMode.ExecutionAndPublication);
        // Bounds are built eagerly unless both lean unique-vertex data and deferred collision data
        // are in effect; explicit arguments override the NoFitPolygon defaults.
        if (!(uniqueVertexData ?? NoFitPolygon.UseLeanData) || !(deferCollisionData ?? NoFitPolygon.DeferCollisionData)) _ = _bounds.Value;
        _grid = new(CreateGrid, LazyThreadSafetyMode.ExecutionAndPublication);
        // The grid is built eagerly only when collision data is not deferred, and building it
        // forces _bounds as well.
        if (!(deferCollisionData ?? NoFitPolygon.DeferCollisionData)) _ = _grid.Value;
    }

    (double[] X, double[] Y, double[] Right, double[] Top) CreateBounds()
    {
        var count = _pieces.Length; var x = new double[count]; var y = new double[count]; var right = new double[count]; var top = new double[count];
        for (var i = 0; i < count; i++) { var piece = _pieces[i]; x[i] = piece.MinX; y[i] = piece.MinY; right[i] = piece.MaxX; top[i] = piece.MaxY; }
        return (x, y, right, top);
    }

    (int[] Offsets, int[] Pieces) CreateGrid()
    {
        var bounds = _bounds.Value; var bx = bounds.X; var by = bounds.Y; var right = bounds.Right; var top = bounds.Top;
        var count = _pieces.Length; var cellCount = _cols * _rows; var counts = new int[cellCount];
        for (var i = 0; i < count; i++)
        {
            // The first pass counts the pieces in each cell, registering a piece in every cell its
            // extent rectangle touches.
            var left = Col(bx[i]); var bottom = Row(by[i]); var high = Col(right[i]); var highRow = Row(top[i]);
            for (var row = bottom; row <= highRow; row++) for (var col = left; col <= high; col++) counts[row * _cols + col]++;
        }
        var offsets = new int[cellCount + 1];
        // A prefix sum turns the counts into start offsets; for example, counts [2,0,1] give
        // offsets [0,2,2,3], and the last entry is the total slot count.
        for (var i = 0; i < counts.Length; i++) offsets[i + 1] = offsets[i] + counts[i];
        // next holds each cell's write cursor, starting at its offset. The second pass repeats the
        // same cell walk, so it fills exactly the counted slots, and each cell lists its pieces in
        // ascending index.
        var stored = new int[offsets[^1]]; var next = new int[counts.Length]; Array.Copy(offsets, next, counts.Length);
        for (var piece = 0; piece < count; piece++)
        {
            var left = Col(bx[piece]); var bottom = Row(by[piece]); var high = Col(right[piece]); var highRow = Row(top[piece]);
            for (var row = bottom; row <= highRow; row++) for (var col = left; col <= high; col++) stored[next[row * _cols + col]++] = piece;
        }
        return (offsets, stored);
    }

    /// <summary>
    /// Floors the offset from MinX over the cell size and clamps it to 0.._cols-1, so points
    /// outside the extents land in the nearest edge cell.
    /// </summary>
    int Col(double x) { var value = Floor((x - MinX) / _cellSize); return value < 0 ? 0 : value >= _cols ? _cols - 1 : (int)value; }
    /// <summary>
    /// Same mapping for rows, measured from MinY.
    /// </summary>
    int Row(double y) { var value = Floor((y - MinY) / _cellSize); return value < 0 ? 0 : value >= _rows ? _rows - 1 : (int)value; }

    /// <summary>Exact gap-0 collision, optionally with the existing small contact gap. Short-circuits on the first hit.</summary>
    public bool Blocks(double tx, double ty, double gap)
    {
        // Outside the gap-expanded overall extents, no piece can be within gap.
        if (tx < MinX - gap || tx > MaxX + gap || ty < MinY - gap || ty > MaxY + gap) return false;
        var sq = gap * gap;
        // touched estimates how many cells per axis the gap square spans; once its square reaches
        // the piece count, a plain scan costs less than the grid. For example, gap 0 gives 2, so
        // sets of up to 4 pieces are always scanned.
        var touched = 2 * gap / _cellSize + 2; if (touched * touched >= _pieces.Length) return BlocksScan(tx, ty, gap, sq);
        var grid = _grid.Value; var offsets = grid.Offsets; var stored = grid.Pieces;
        var bounds = _bounds.Value; var bx = bounds.X; var by = bounds.Y; var right = bounds.Right; var top = bounds.Top;
        // A fresh generation per call marks the pieces already tested, since a piece spanning
        // several cells appears in each of them.
        var seen = RentSeen(out var generation);
        var highCol = Col(tx + gap); var lowCol = Col(tx - gap);
        var high = Row(ty + gap);
        for (var row = Row(ty - gap); row <= high; row++)
        {
            var rowOffset = row * _cols;
            for (var col = lowCol; col <= highCol; col++)
            {
                var cell = rowOffset + col;
                for (var slot = offsets[cell]; slot < offsets[cell + 1]; slot++)
                {
                    var piece = stored[slot]; if (seen[piece] == generation) continue; seen[piece] = generation;
                    // Extent check with a gap margin before the exact MayBeWithin test, which
                    // takes the squared gap.
                    if (tx < bx[piece] - gap || tx > right[piece] + gap || ty < by[piece] - gap || ty > top[piece] + gap) continue;
                    if (_pieces[piece].MayBeWithin(tx, ty, sq)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs the same tests as Blocks over every piece in index order, without the grid or the stamp
    /// array, so it never forces _grid.
    /// </summary>
    bool BlocksScan(double tx, double ty, double gap, double sq)
    {
        var bounds = _bounds.Value; var bx = bounds.X; var by = bounds.Y; var right = bounds.Right; var top = bounds.Top;
        for (var i = 0; i < _pieces.Length; i++)
        {
            if (tx < bx[i] - gap || tx > right[i] + gap || ty < by[i] - gap || ty > top[i] + gap) continue;
            if (_pieces[i].MayBeWithin(tx, ty, sq)) return true;
        }
        return false;
    }

    int[] RentSeen(out int generation)
    {
        var seen = s_seenPieces;
        // A missing or too short array is replaced by a zeroed one and the generation restarts, so
        // old stamps cannot match.
        if (seen is null || seen.Length < _pieces.Length) { seen = new int[_pieces.Length]; s_seenPieces = seen; s_seenGeneration = 0; }
        // Before the counter would overflow, the array is cleared and numbering restarts, so stale
        // stamps never equal a new generation.
        if (s_seenGeneration == int.MaxValue) { Array.Clear(seen); s_seenGeneration = 0; }
        generation = ++s_seenGeneration;
        return seen;
    }

    /// <summary>Exact signed-free distance of the translated source boundary to at most gap under this union NFP, or MaxValue.</summary>
    public double DistanceSquared(double tx, double ty, double gap)
    {
        // Pieces outside their own gap-expanded extents are skipped as well, so MaxValue means no
        // piece was measured.
        if (tx < MinX - gap || tx > MaxX + gap || ty < MinY - gap || ty > MaxY + gap) return double.MaxValue;
        var touched = 2 * gap / _cellSize + 2; if (touched * touched >= _pieces.Length) return DistanceScan(tx, ty, gap);
        var grid = _grid.Value; var offsets = grid.Offsets; var stored = grid.Pieces;
        var bounds = _bounds.Value; var bx = bounds.X; var by = bounds.Y; var right = bounds.Right; var top = bounds.Top;
        var high = Row(ty + gap);
        var highCol = Col(tx + gap); var lowCol = Col(tx - gap);
        var best = double.MaxValue; var seen = RentSeen(out var generation);
        for (var row = Row(ty - gap); row <= high; row++)
        {
            var rowOffset = row * _cols;
            for (var col = lowCol; col <= highCol; col++)
            {
                var cell = rowOffset + col;
                for (var slot = offsets[cell]; slot < offsets[cell + 1]; slot++)
                {
                    var piece = stored[slot]; if (seen[piece] == generation) continue; seen[piece] = generation;
                    if (tx < bx[piece] - gap || tx > right[piece] + gap || ty < by[piece] - gap || ty > top[piece] + gap) continue;
                    // Keeps the minimum over the measured pieces; a zero ends the walk, since no
                    // smaller value can follow.
                    var distanceSquared = _pieces[piece].DistanceSquared(tx, ty); if (distanceSquared < best) best = distanceSquared; if (best <= 0) return 0;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Linear fallback mirroring DistanceSquared, chosen by the same touched-cell threshold.
    /// </summary>
    double DistanceScan(double tx, double ty, double gap)
    {
        var bounds = _bounds.Value; var bx = bounds.X; var by = bounds.Y; var right = bounds.Right; var top = bounds.Top;
        var best = double.MaxValue;
        for (var i = 0; i < _pieces.Length; i++)
        {
            if (tx < bx[i] - gap || tx > right[i] + gap || ty < by[i] - gap || ty > top[i] + gap) continue;
            var distanceSquared = _pieces[i].DistanceSquared(tx, ty); if (distanceSquared < best) best = distanceSquared; if (best <= 0) return 0;
        }
        return best;
    }
}
