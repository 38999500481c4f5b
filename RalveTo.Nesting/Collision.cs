/*
 * Decides whether a candidate part, shifted by an offset, comes within a gap of an already placed
 * part, and finds the first placed part that blocks it. Clash rejects far pairs cheaply: first by
 * bounding box, then by bounding circle. It then tests outline edges and settles containment by
 * probing one vertex of each outline, letting a part sit inside a hole when hole nesting is
 * allowed. FirstBlocker and Fits scan the placed list in order. CollisionRowSweep gives the same
 * answer for many x positions along one row: it keeps x-sorted bounds and bitsets of nearby parts,
 * so it must get BeginRow before queries with non-decreasing x.
 */
namespace RalveTo.Nesting;

using System;
using System.Collections.Generic;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalveTo.Core;

public static class Collision
{
    public const double AllowedOverlap = 0.001;
    public const double GlobalPathTolerance = 0.001;

    /// <summary>
    /// Read once when the type initializes; true only when the environment variable holds the text
    /// 0, and the public Clash overload passes it on.
    /// </summary>
    internal static readonly bool ContainmentFirstEnabled =
        string.Equals(
            Environment.GetEnvironmentVariable(
                "RALVETO_COLLISION_CONTAINMENT_FIRST"),
            "0",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read once like the flag above; true only when the variable holds 0, and then each row sweep
    /// builds an EdgeRowPreparation unless its caller decides otherwise.
    /// </summary>
    internal static readonly bool PreparedRowsEnabled =
        string.Equals(
            Environment.GetEnvironmentVariable(
                "RALVETO_PREPARED_COLLISION_ROWS"),
            "0",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares only hole bounding boxes, not hole shapes, needing the gap on both sides; for
    /// example a 50 by 30 hole fits a 40 by 20 part with gap 5, because 50 &gt;= 40+10 and 30 &gt;=
    /// 20+10.
    /// </summary>
    public static bool HasRoomInHole(PlacedPart placed, double width, double height, double gap, bool allowHoleNesting)
    {
        using var _profile = EngineProfiler.Measure(
            EngineOperation.HoleNestingChecks);

        if (!allowHoleNesting) return false;
        for (int h = 0; h < placed.Holes.Length; h++)
        {
            BBox b = placed.Holes[h].Bounds;
            if (b.Width >= width + gap + gap && b.Height >= height + gap + gap) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the rightmost x of the outline within the band yMin..yMax, or negative infinity when
    /// no edge reaches the band; a part lying wholly inside the band answers with its MaxX at once.
    /// </summary>
    public static double MaxXWithinBand(PlacedPart placed, double yMin, double yMax)
    {
        if (placed.MinY >= yMin && placed.MaxY <= yMax) return placed.MaxX;
        double maxX = double.NegativeInfinity;
        foreach (Edge e in placed.OutlineEdges)
        {
            // Edges entirely above or below the band cannot add to the result.
            if (e.MaxY < yMin || e.MinY > yMax) continue;
            maxX = Math.Max(maxX, Crossing(e, yMin, yMax, e.X1, e.Y1));
            maxX = Math.Max(maxX, Crossing(e, yMin, yMax, e.X2, e.Y2));
        }
        if (!double.IsNegativeInfinity(maxX)) return maxX;
        return double.NegativeInfinity;
    }

    /// <summary>
    /// Clips one endpoint to the band: an endpoint inside keeps its x, otherwise the edge is
    /// interpolated at the nearer band limit. For the edge (0,0)-(10,10) and band 2..5, the lower
    /// end gives t = 0.2 and x = 2, the upper gives t = 0.5 and x = 5.
    /// </summary>
    private static double Crossing(Edge edge, double yMin, double yMax, double x, double y)
    {
        if (y >= yMin && y <= yMax) return x;
        double yClamp = y < yMin ? yMin : yMax;
        double dy = edge.Y2 - edge.Y1;
        // A horizontal edge has no usable slope, so its endpoint x stands.
        if (Math.Abs(dy) < 1e-12) return x;
        double t = (yClamp - edge.Y1) / dy;
        if (t < 0.0 || t > 1.0) return double.NegativeInfinity;
        return edge.X1 + t * (edge.X2 - edge.X1);
    }

    /// <summary>
    /// True when the candidate could fit inside the placed part: either in a hole by bounding box,
    /// or, for parts less concave than the threshold, within the part's own overall bounding box
    /// plus the gap on each side.
    /// </summary>
    public static bool HasRoomInside(PlacedPart placed, double width, double height,
        double gap, bool allowHoleNesting, double concavityThreshold)
    {
        if (HasRoomInHole(placed, width, height, gap, allowHoleNesting)) return true;
        if (placed.Candidate.Part.Concavity >= concavityThreshold) return false;
        double w = placed.MaxX - placed.MinX;
        double h = placed.MaxY - placed.MinY;
        return w >= width + gap + gap && h >= height + gap + gap;
    }

    public static bool Clash(Candidate candidate, double ox, double oy, PlacedPart placed,
        double gap, bool allowHoleNesting)
        => Clash(
            candidate, ox, oy, placed, gap, allowHoleNesting,
            ContainmentFirstEnabled);

    /// <summary>
    /// Reports whether the candidate at offset (ox, oy) clashes with the placed part; placed
    /// geometry is in sheet coordinates and candidate geometry is shifted by the offset. A supplied
    /// row preparation is used only when it matches this call's edges, y and reduced gap.
    /// </summary>
    internal static bool Clash(
        Candidate candidate,
        double ox,
        double oy,
        PlacedPart placed,
        double gap,
        bool allowHoleNesting,
        bool containmentFirst,
        EdgeRowPreparation? row = null)
    {
        using var _profile = EngineProfiler.Measure(
            EngineOperation.CollisionChecks);

        // The tolerance comes off the gap, floored at zero, so a gap of 0.001 becomes 0.
        gap = Math.Max(0.0, gap - GlobalPathTolerance);
        double candRight = ox + candidate.Width;
        double candTop = oy + candidate.Height;
        // Boxes enlarged by the gap that do not meet cannot hold any clash.
        if (ox > placed.MaxX + gap || candRight < placed.MinX - gap ||
            oy > placed.MaxY + gap || candTop < placed.MinY - gap) return false;

        double dx = ox + candidate.Width / 2.0 - placed.CentreX;
        double dy = oy + candidate.Height / 2.0 - placed.CentreY;
        // Centre distance beyond both bounding radii plus the gap also rules out a clash; squares
        // avoid a square root.
        double maxDist = candidate.BoundingRadius + placed.BoundingRadius + gap;
        if (dx * dx + dy * dy > maxDist * maxDist) return false;

        // When neither part has holes, a containment probe on one outline
        // vertex in each direction settles most overlaps before the full
        // edge test; any containment is a clash.
        bool singleVertexFastPath = containmentFirst &&
            candidate.Holes.Length == 0 &&
            placed.Holes.Length == 0;
        if (singleVertexFastPath)
        {
            // Candidate vertices are local, so the offset is added before testing against the
            // placed outline, using its edge index when present.
            Point2D pt = candidate.Outline[0];
            EdgeBoundsIndex? placedIdx = placed.OutlineEdgeIndex;
            bool probe = placedIdx is not null
                ? placedIdx.ContainsPoint(pt.X + ox, pt.Y + oy)
                : GeometryMath.PointInPolygon(
                    pt.X + ox, pt.Y + oy, placed.Outline);
            if (probe) return true;
            // The reverse probe moves the placed vertex into the candidate's local frame by
            // subtracting the offset.
            Point2D placedPoint = placed.Outline[0];
            if (GeometryMath.PointInPolygon(
                placedPoint.X - ox, placedPoint.Y - oy,
                candidate.Outline)) return true;
            return ClashOfEdges(candidate, ox, oy, placed, gap, row);
        }

        // With no edges close, the outlines are either apart or one lies wholly inside the other,
        // so one vertex of each outline decides containment below.
        if (ClashOfEdges(candidate, ox, oy, placed, gap, row)) return true;

        // Cross-containment checks with hole-nesting respect:
        // a part inside a placed part is fine when the location is inside a placed hole.
        Point2D p = candidate.Outline[0];
        double cx1 = p.X + ox, cy1 = p.Y + oy;
        EdgeBoundsIndex? placedOutlineIndex = placed.OutlineEdgeIndex;
        bool insideOutline = placedOutlineIndex is not null
            ? placedOutlineIndex.ContainsPoint(cx1, cy1)
            : GeometryMath.PointInPolygon(cx1, cy1, placed.Outline);
        if (insideOutline)
        {
            // Containment counts as a clash unless the candidate can be inside one of the placed
            // part's holes.
            if (!allowHoleNesting) return true;
            using var holeProfile = EngineProfiler.Measure(
                EngineOperation.HoleNestingChecks);

            for (int h = 0; h < placed.Holes.Length; h++)
            {
                Hole hole = placed.Holes[h];
                // Only a hole holding the probed vertex can hold the candidate; holes are tested
                // without an edge index.
                if (!GeometryMath.PointInPolygon(cx1, cy1, hole.Points)) continue;
                // Within this hole - only clashes if candidate's edges actually
                // approach or cross the placed hole's edges.
                if (!GeometryMath.EdgesClash(candidate.OutlineEdges, ox, oy, hole.Edges, gap,
                    hole.Bounds.MinX, hole.Bounds.MinY, hole.Bounds.MaxX, hole.Bounds.MaxY,
                    null))
                { return false; }
            }
            // Inside the outline but in no hole that clears the candidate's edges, so the parts
            // overlap.
            return true;
        }

        Point2D p2 = placed.Outline[0];
        double px1 = p2.X - ox, py1 = p2.Y - oy;
        // Neither contains the other, and the edges were already clear.
        if (!GeometryMath.PointInPolygon(px1, py1, candidate.Outline)) return false;
        if (!allowHoleNesting) return true;
        using var _holeProfile = EngineProfiler.Measure(
            EngineOperation.HoleNestingChecks);

        // The mirror case: the placed part may sit in one of the candidate's holes, whose edges
        // are shifted by the offset.
        for (int h = 0; h < candidate.Holes.Length; h++)
        {
            Hole hole = candidate.Holes[h];
            if (!GeometryMath.PointInPolygon(px1, py1, hole.Points)) continue;
            if (!GeometryMath.EdgesClash(hole.Edges, ox, oy, placed.OutlineEdges, gap,
                placed.MinX, placed.MinY, placed.MaxX, placed.MaxY,
                placed.OutlineEdgeIndex)) return false;
        }
        return true;
    }

    /// <summary>
    /// Tests just one candidate edge against one placed edge, with the same gap reduction and early
    /// rejections as Clash and no containment test. The unsigned casts make negative or too large
    /// indices fall into the out-of-range check, which returns false.
    /// </summary>
    internal static bool ClashWithEdgeIndex(
        Candidate candidate,
        double ox,
        double oy,
        PlacedPart placed,
        double gap,
        int candidateEdgeIndex,
        int placedEdgeIndex)
    {
        if ((uint)candidateEdgeIndex >=
                (uint)candidate.OutlineEdges.Length ||
            (uint)placedEdgeIndex >=
                (uint)placed.OutlineEdges.Length)
        {
            return false;
        }

        gap = Math.Max(0.0, gap - GlobalPathTolerance);
        double candRight = ox + candidate.Width;
        double candTop = oy + candidate.Height;
        if (ox > placed.MaxX + gap || candRight < placed.MinX - gap ||
            oy > placed.MaxY + gap || candTop < placed.MinY - gap)
        {
            return false;
        }

        double dx = ox + candidate.Width / 2.0 - placed.CentreX;
        double dy = oy + candidate.Height / 2.0 - placed.CentreY;
        double maxDist =
            candidate.BoundingRadius + placed.BoundingRadius + gap;
        if (dx * dx + dy * dy > maxDist * maxDist)
        {
            return false;
        }

        ref Edge candidateEdge =
            ref candidate.OutlineEdges[candidateEdgeIndex];
        ref Edge placedEdge = ref placed.OutlineEdges[placedEdgeIndex];

        double x1 = candidateEdge.X1 + ox;
        double y1 = candidateEdge.Y1 + oy;
        double x2 = candidateEdge.X2 + ox;
        double y2 = candidateEdge.Y2 + oy;
        // The candidate edge's box, enlarged by the gap, must meet the placed edge's box before
        // the distance is computed.
        if (System.Math.Max(x1, x2) < placedEdge.MinX - gap ||
            System.Math.Min(x1, x2) > placedEdge.MaxX + gap ||
            System.Math.Max(y1, y2) < placedEdge.MinY - gap ||
            System.Math.Min(y1, y2) > placedEdge.MaxY + gap)
        {
            return false;
        }

        double squaredDistance =
            GeometryMath.SegmentSegmentDistanceSquared(
                x1, y1, x2, y2,
                placedEdge.X1, placedEdge.Y1,
                placedEdge.X2, placedEdge.Y2);
        // The comparison is strict, so segments exactly the reduced gap apart do not clash.
        return squaredDistance < gap * gap;
    }

    /// <summary>
    /// Edge test shared by both Clash paths; the row preparation already holds the row's y and gap,
    /// so only ox is passed to it, and a mismatch falls back to the general edge test.
    /// </summary>
    private static bool ClashOfEdges(
        Candidate candidate,
        double ox,
        double oy,
        PlacedPart placed,
        double gap,
        EdgeRowPreparation? row)
    {
        if (row is null ||
            !row.Matches(candidate.OutlineEdges, oy, gap))
        {
            return GeometryMath.EdgesClash(
                candidate.OutlineEdges, ox, oy,
                placed.OutlineEdges, gap,
                placed.MinX, placed.MinY,
                placed.MaxX, placed.MaxY,
                placed.OutlineEdgeIndex);
        }

        return row.Clashes(
            ox,
            placed.OutlineEdges,
            placed.MinX,
            placed.MinY,
            placed.MaxX,
            placed.MaxY,
            placed.OutlineEdgeIndex);
    }

    /// <summary>
    /// Checks placed parts in list order and returns the first that clashes, or null, including for
    /// an empty list.
    /// </summary>
    public static PlacedPart? FirstBlocker(Candidate candidate, double ox, double oy,
        IReadOnlyList<PlacedPart> placed, double gap, bool allowHoleNesting)
    {
        for (int i = 0; i < placed.Count; i++)
        {
            if (Clash(candidate, ox, oy, placed[i], gap, allowHoleNesting)) return placed[i];
        }
        return null;
    }

    public static bool Fits(Candidate candidate, double ox, double oy,
        IReadOnlyList<PlacedPart> placed, double gap, bool allowHoleNesting)
    {
        return FirstBlocker(candidate, ox, oy, placed, gap, allowHoleNesting) is null;
    }
}

/// <summary>
/// Orders the placed-part bounding boxes once per bottom-left row and
/// reuses that order across every candidate x position. The active set
/// advances monotonically as the row sweep moves forward, so a cursor
/// avoids resorting or scanning the whole placed history at each
/// candidate position.
/// </summary>
internal sealed class CollisionRowSweep : IDisposable
{
    /// <summary>
    /// IsBeneficial needs at least this many placed parts before a sweep is worth its sorting and
    /// rented arrays.
    /// </summary>
    internal const int MinimumPlacedParts = 8;
    internal const int ActivationCandidatePositions = 64;

    private readonly Candidate _candidate;
    private readonly IReadOnlyList<PlacedPart> _placed;
    /// <summary>
    /// Kept without the tolerance reduction, so the row and x filters below are at least as wide as
    /// the reduced gap Clash uses and cannot drop a part Clash would report.
    /// </summary>
    private readonly double _gap;
    private readonly bool _allowHoleNesting;
    private readonly int _placedCount;
    /// <summary>
    /// One 64-bit word per 64 placed parts: 130 parts need (130+63)&gt;&gt;6 = 3 words.
    /// </summary>
    private readonly int _wordCount;
    private BoundaryEvent[]? _starts;
    private BoundaryEvent[]? _ends;
    /// <summary>
    /// Bit i is set when placed part i overlaps the candidate's vertical span in the current row.
    /// </summary>
    private ulong[]? _rowEligible;
    /// <summary>
    /// Bit i is set while part i's x range, widened by the gap, overlaps the candidate at the
    /// latest x.
    /// </summary>
    private ulong[]? _xActive;
    /// <summary>
    /// Position in the sorted start events; with non-decreasing x it only moves forward within a
    /// row.
    /// </summary>
    private int _startCursor;
    private int _endCursor;
    private double _currentY;
    private double _lastX;
    private bool _rowStarted;
    private readonly bool _containmentFirst;
    private EdgeRowPreparation? _edgeRow;

    internal CollisionRowSweep(
        Candidate candidate,
        IReadOnlyList<PlacedPart> placed,
        double gap,
        bool allowHoleNesting,
        bool? containmentFirst = null,
        bool? preparedEdgeRows = null)
    {
        _candidate = candidate;
        _placed = placed;
        _gap = gap;
        _allowHoleNesting = allowHoleNesting;
        _placedCount = placed.Count;
        // Pool arrays can be longer than asked for, so every loop and sort is bounded by these
        // counts, not array lengths.
        _wordCount = (_placedCount + 63) >> 6;
        _containmentFirst = containmentFirst ??
            Collision.ContainmentFirstEnabled;

        BoundaryEvent[]? starts = null;
        BoundaryEvent[]? ends = null;
        ulong[]? rowEligible = null;
        ulong[]? xActive = null;
        try
        {
            starts = ArrayPool<BoundaryEvent>.Shared.Rent(_placedCount);
            ends = ArrayPool<BoundaryEvent>.Shared.Rent(_placedCount);
            rowEligible = ArrayPool<ulong>.Shared.Rent(_wordCount);
            xActive = ArrayPool<ulong>.Shared.Rent(_wordCount);

            for (int i = 0; i < _placedCount; i++)
            {
                PlacedPart part = placed[i];
                starts[i] = new(part.MinX, i);
                ends[i] = new(part.MaxX, i);
            }
            // Index order breaks coordinate ties, so the sort is deterministic.
            Array.Sort(starts, 0, _placedCount,
                BoundaryEventComparer.Instance);
            Array.Sort(ends, 0, _placedCount,
                BoundaryEventComparer.Instance);
            if (preparedEdgeRows ?? Collision.PreparedRowsEnabled)
            {
                // Gets the same reduced gap as Clash, so its Matches check can succeed for this
                // row.
                _edgeRow = new EdgeRowPreparation(
                    candidate.OutlineEdges,
                    Math.Max(
                        0.0,
                        gap - Collision.GlobalPathTolerance));
            }

            _starts = starts;
            _ends = ends;
            _rowEligible = rowEligible;
            _xActive = xActive;
        }
        catch
        {
            // If any step fails, arrays already rented go back to the pool before the exception is
            // rethrown.
            if (starts is not null)
            {
                ArrayPool<BoundaryEvent>.Shared.Return(
                    starts, clearArray: false);
            }
            if (ends is not null)
            {
                ArrayPool<BoundaryEvent>.Shared.Return(
                    ends, clearArray: false);
            }
            if (rowEligible is not null)
            {
                ArrayPool<ulong>.Shared.Return(
                    rowEligible, clearArray: false);
            }
            if (xActive is not null)
            {
                ArrayPool<ulong>.Shared.Return(
                    xActive, clearArray: false);
            }
            throw;
        }
    }

    internal static bool IsBeneficial(
        int placedPartCount,
        int candidatePositionCount)
        => placedPartCount >= MinimumPlacedParts &&
           candidatePositionCount >= ActivationCandidatePositions;

    /// <summary>
    /// Starts a new row at height y and must precede FirstBlocker calls for that row; x queries
    /// restart from negative infinity.
    /// </summary>
    internal void BeginRow(double y)
    {
        EnsureReady();

        _edgeRow?.BeginRow(y);

        ulong[] rowEligible = _rowEligible!;
        ulong[] xActive = _xActive!;
        // Pool arrays are returned without clearing, so stale bits must be wiped first.
        Array.Clear(rowEligible, 0, _wordCount);
        Array.Clear(xActive, 0, _wordCount);

        double candidateTop = y + _candidate.Height;
        for (int i = 0; i < _placedCount; i++)
        {
            PlacedPart part = _placed[i];
            // Parts whose y range, widened by the gap, misses the candidate's span y..y+Height
            // cannot clash anywhere in this row.
            if (y > part.MaxY + _gap ||
                candidateTop < part.MinY - _gap)
            {
                continue;
            }

            SetBit(rowEligible, i);
        }

        _startCursor = 0;
        _endCursor = 0;
        _currentY = y;
        _lastX = double.NegativeInfinity;
        _rowStarted = true;
    }

    /// <summary>
    /// Returns the placed part with the lowest list index that clashes at (x, row y), matching
    /// Collision.FirstBlocker's order for the same list, or null.
    /// </summary>
    internal PlacedPart? FirstBlocker(double x)
    {
        EnsureReady();

        if (!_rowStarted)
        {
            throw new InvalidOperationException(
                "Call BeginRow before querying a collision sweep.");
        }
        if (x < _lastX)
        {
            throw new InvalidOperationException(
                "Collision sweep x positions must be monotonic.");
        }

        BoundaryEvent[] starts = _starts!;
        BoundaryEvent[] ends = _ends!;
        ulong[] xActive = _xActive!;
        ulong[] rowEligible = _rowEligible!;
        double candidateRight = x + _candidate.Width;

        // Starts are sorted by MinX, so once one begins beyond the candidate's right edge plus
        // gap, later ones do too; added parts stay added because x never moves back.
        while (_startCursor < _placedCount)
        {
            BoundaryEvent start = starts[_startCursor];
            PlacedPart part = _placed[start.Index];
            if (candidateRight < part.MinX - _gap) break;
            SetBit(xActive, start.Index);
            _startCursor++;
        }

        // Ends are sorted by MaxX; a part whose widened right edge is left of x stays behind every
        // later x, so it is dropped for good.
        while (_endCursor < _placedCount)
        {
            BoundaryEvent end = ends[_endCursor];
            PlacedPart part = _placed[end.Index];
            if (x <= part.MaxX + _gap) break;
            ClearBit(xActive, end.Index);
            _endCursor++;
        }

        _lastX = x;
        // Scanning words from zero and bits from the lowest keeps the list order: bits 0b1010 in
        // word 2 check part 129, then part 131.
        for (int wordIndex = 0; wordIndex < _wordCount; wordIndex++)
        {
            ulong candidates =
                xActive[wordIndex] & rowEligible[wordIndex];
            while (candidates != 0)
            {
                int bit = BitOperations.TrailingZeroCount(candidates);
                ulong selectedBit = 1UL << bit;
                int placedIndex = (wordIndex << 6) + bit;
                PlacedPart placed = _placed[placedIndex];
                if (Collision.Clash(
                    _candidate,
                    x,
                    _currentY,
                    placed,
                    _gap,
                    _allowHoleNesting,
                    _containmentFirst,
                    _edgeRow))
                {
                    return placed;
                }

                candidates &= ~selectedBit;
            }
        }

        return null;
    }

    /// <summary>
    /// Guards every use: disposed sweeps have null arrays, and only a changed count of the placed
    /// list is detected here.
    /// </summary>
    private void EnsureReady()
    {
        if (_starts is null)
        {
            throw new ObjectDisposedException(nameof(CollisionRowSweep));
        }
        if (_placed.Count != _placedCount)
        {
            throw new InvalidOperationException(
                "CollisionRowSweep requires an immutable placed-part list; "
                + "create a new sweep after the placed list changes.");
        }
    }

    private static void SetBit(ulong[] bits, int index)
    {
        // Index 70 lands in word 1 at bit 6.
        bits[index >> 6] |= 1UL << (index & 63);
    }

    private static void ClearBit(ulong[] bits, int index)
    {
        bits[index >> 6] &= ~(1UL << (index & 63));
    }

    /// <summary>
    /// Safe to call more than once: fields are nulled before the arrays go back to the pool, so a
    /// second call finds nothing to return.
    /// </summary>
    public void Dispose()
    {
        _edgeRow?.Dispose();
        _edgeRow = null;

        BoundaryEvent[]? starts = _starts;
        BoundaryEvent[]? ends = _ends;
        ulong[]? rowEligible = _rowEligible;
        ulong[]? xActive = _xActive;
        _starts = null;
        _ends = null;
        _rowEligible = null;
        _xActive = null;
        _rowStarted = false;

        if (starts is not null)
        {
            ArrayPool<BoundaryEvent>.Shared.Return(starts, clearArray: false);
        }
        if (ends is not null)
        {
            ArrayPool<BoundaryEvent>.Shared.Return(ends, clearArray: false);
        }
        if (rowEligible is not null)
        {
            ArrayPool<ulong>.Shared.Return(rowEligible, clearArray: false);
        }
        if (xActive is not null)
        {
            ArrayPool<ulong>.Shared.Return(xActive, clearArray: false);
        }
    }

    /// <summary>
    /// One x boundary of a placed part, keeping the part's list index so sorted events lead back to
    /// it.
    /// </summary>
    private readonly record struct BoundaryEvent(
        double Coordinate,
        int Index);

    private sealed class BoundaryEventComparer
        : IComparer<BoundaryEvent>
    {
        internal static readonly BoundaryEventComparer Instance = new();

        public int Compare(BoundaryEvent left, BoundaryEvent right)
        {
            int coordinateCompare =
                left.Coordinate.CompareTo(right.Coordinate);
            if (coordinateCompare != 0) return coordinateCompare;
            return left.Index.CompareTo(right.Index);
        }
    }
}
