/*
 * Looks for a spot for a candidate part inside the holes or concave outlines of parts already on a
 * sheet. Search gathers anchor positions from up to four placed parts, taken bottom to top and
 * then left to right. It merges anchors that round to the same 0.001 grid cell and tries them in
 * source order against sheet.FirstBlocker. It gives up after three blocked positions.
 * IsEligibleFiller and IsInsidePlacedHole are separate checks that answer whether a part is small
 * enough to act as a filler, and whether a position nests it in a hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Finds contact anchors from real inner-hole rings and reentrant outer concavities.
/// </summary>
public static class HoleAndConcavityPlacementSearch
{
    private const double Eps = 1e-6;
    private const int MaximumSourceParts = 4;
    private const int MaximumCandidates = 16;
    private const int MaximumCollisionChecks = 3;

    /// <summary>
    /// A part is a filler outright if its footprint is at most 1% of the effective sheet area; on a
    /// 1000x500 sheet that is 5000, so a 50x100 part qualifies.
    /// </summary>
    private const double MaximumFillerFootprintRatio = 0.01;

    public static bool IsEligibleFiller(
        Candidate candidate,
        SheetInstance sheet,
        double gap = 0)
    {
        gap = sheet.SearchGap(gap);

        double footprint = candidate.Width * candidate.Height;
        double sheetArea = sheet.EffectiveWidth * sheet.EffectiveHeight;
        if (footprint <= sheetArea * MaximumFillerFootprintRatio)
            return true;

        // Past the area test, hole fit only counts when this experiment switch is on.
        if (!RotationExperimentSwitches.HoleAwareFillerEligibility)
            return false;

        // The gap is added on both sides, so the hole's bounding box must exceed the part by twice
        // the gap in each direction.
        double requiredWidth = candidate.Width + gap + gap;
        double requiredHeight = candidate.Height + gap + gap;
        foreach (BBox interior in sheet.HoleBounds())
        {
            if (interior.Width >= requiredWidth && interior.Height >= requiredHeight)
                return true;
        }

        return false;
    }

    public static bool IsInsidePlacedHole(
        Candidate candidate,
        double x,
        double y,
        SheetInstance sheet,
        double gap)
    {
        gap = sheet.SearchGap(gap);

        // Only placed parts near the candidate's box, widened by the gap, are examined.
        foreach (PlacedPart placed in sheet.Nearby(
            x,
            y,
            x + candidate.Width,
            y + candidate.Height,
            gap))
        {
            foreach (Hole hole in placed.Holes)
            {
                // Every outline vertex must lie in the hole polygon, and no candidate edge may
                // come within the gap of a hole edge. The edge test catches edges that leave a
                // concave hole between two inside vertices.
                if (candidate.Outline.All(p => GeometryMath.PointInPolygon(
                    p.X + x,
                    p.Y + y,
                    hole.Points)) &&
                    !GeometryMath.EdgesClash(
                        candidate.OutlineEdges,
                        x,
                        y,
                        hole.Edges,
                        gap,
                        hole.Bounds.MinX,
                        hole.Bounds.MinY,
                        hole.Bounds.MaxX,
                        hole.Bounds.MaxY))
                {
                    return true;
                }
            }

            // Reverse case: the placed part may sit in one of the candidate's holes. Only its
            // first outline vertex is tested, moved into the candidate's local frame by
            // subtracting x and y.
            Point2D pivot = placed.Outline[0];
            double pivotX = pivot.X - x;
            double pivotY = pivot.Y - y;
            if (GeometryMath.PointInPolygon(pivotX, pivotY, candidate.Outline))
            {
                foreach (Hole hole in candidate.Holes)
                {
                    if (GeometryMath.PointInPolygon(pivotX, pivotY, hole.Points) &&
                        !GeometryMath.EdgesClash(
                            hole.Edges,
                            x,
                            y,
                            placed.OutlineEdges,
                            gap,
                            placed.MinX,
                            placed.MinY,
                            placed.MaxX,
                            placed.MaxY))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private sealed record HoleAndConcavityCandidate(double X, double Y, HoleAndConcavitySource Source);

    /// <summary>
    /// Generates already-bounded source anchors.  Real holes are tried first; concavity anchors follow.
    /// Every candidate must still pass the collision check.
    /// </summary>
    public static HoleAndConcavitySearchResult Search(
        Candidate candidate,
        SheetInstance sheet,
        double gap,
        bool allowHoleNesting,
        CancellationToken cancellationToken = default)
    {
        gap = sheet.SearchGap(gap);
        cancellationToken.ThrowIfCancellationRequested();
        if (!allowHoleNesting || sheet.Placed.Count == 0)
            return HoleAndConcavitySearchResult.Empty;

        double minX = sheet.MinX;
        double minY = sheet.MinY;
        // Upper limit for the lower-left corner; for MinX 0, width 1000 and a 200-wide candidate,
        // maxX is 800.
        double maxX = minX + sheet.EffectiveWidth - candidate.Width;
        double maxY = minY + sheet.EffectiveHeight - candidate.Height;
        // A candidate wider or taller than the sheet by more than Eps cannot be placed. A smaller
        // overshoot is clamped so the range collapses to a single coordinate.
        if (maxX < minX - Eps || maxY < minY - Eps)
            return HoleAndConcavitySearchResult.Empty;
        maxX = Math.Max(maxX, minX);
        maxY = Math.Max(maxY, minY);

        // Positions are keyed by coordinates rounded to thousandths, so 12.3456 and 12.3459 both
        // map to 12346 and share an entry.
        Dictionary<(long X, long Y), HoleAndConcavityCandidate> positions = new();
        int holeCandidates = 0;
        int concavityCandidates = 0;

        void Add(double x, double y, HoleAndConcavitySource source)
        {
            if (positions.Count >= MaximumCandidates)
                return;
            // Anchors outside the range by more than Eps are dropped rather than pulled in.
            if (x < minX - Eps || x > maxX + Eps || y < minY - Eps || y > maxY + Eps) return;
            x = Math.Clamp(x, minX, maxX);
            y = Math.Clamp(y, minY, maxY);
            HoleAndConcavityCandidate item = new(x, y, source);
            (long X, long Y) key = (
                (long)Math.Round(x * 1000),
                (long)Math.Round(y * 1000));
            if (!positions.TryGetValue(key, out HoleAndConcavityCandidate existing) ||
                existing is null ||
                source < existing.Source)
            {
                // Keep only the highest-priority source for near-coincident positions.
                positions[key] = item;
            }
            // These counters grow on every in-range call, including ones merged into an existing
            // key, so they can exceed CandidateCount.
            if (source == HoleAndConcavitySource.Hole) ++holeCandidates;
            else ++concavityCandidates;
        }

        // Only the four lowest placed parts, with ties broken by MinX, supply anchors.
        foreach (PlacedPart host in sheet.Placed.OrderBy(p => p.MinY).ThenBy(p => p.MinX).Take(
            MaximumSourceParts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (Hole hole in host.Holes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BBox bbox = hole.Bounds;
                // Skips holes whose box cannot hold the candidate plus a gap each side; a 100x80
                // hole with gap 2 accepts a candidate up to 96x76.
                if (bbox.Width < candidate.Width + gap + gap ||
                    bbox.Height < candidate.Height + gap + gap)
                {
                    continue;
                }

                // Each fitting hole gives two anchors: the corner inset by the gap, and the
                // centred position.
                Add(bbox.MinX + gap, bbox.MinY + gap, HoleAndConcavitySource.Hole);
                Add(
                    (bbox.MinX + bbox.MaxX - candidate.Width) / 2,
                    (bbox.MinY + bbox.MaxY - candidate.Height) / 2,
                    HoleAndConcavitySource.Hole);
            }

            // Hosts with a Concavity value below 0.95 get two centred anchors at a quarter and
            // three quarters of their height. For a host 400 high from MinY 0 and a 50-high
            // candidate, these are y 75 and y 275.
            if (host.Candidate.Part.Concavity < 0.95 &&
                host.MaxX - host.MinX >= candidate.Width + gap + gap &&
                host.MaxY - host.MinY >= candidate.Height + gap + gap)
            {
                double x = (host.MinX + host.MaxX - candidate.Width) / 2;
                double height = host.MaxY - host.MinY;
                Add(x, host.MinY + height * 0.25 - candidate.Height / 2, HoleAndConcavitySource.Concavity);
                Add(x, host.MinY + height * 0.75 - candidate.Height / 2, HoleAndConcavitySource.Concavity);
            }
            if (positions.Count >= MaximumCandidates) break;
        }

        int collisionChecks = 0;
        // Anchors are tried by Source value first, then lowest Y, then lowest X.
        foreach ((double x, double y, HoleAndConcavitySource source) in positions.Values
            .OrderBy(p => p.Source)
            .ThenBy(p => p.Y)
            .ThenBy(p => p.X))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (sheet.FirstBlocker(candidate, x, y, gap, allowHoleNesting) is not null)
            {
                ++collisionChecks;
                // Each blocked position counts as one rejection; the third rejection ends the
                // search.
                if (collisionChecks >= MaximumCollisionChecks)
                    break;
                continue;
            }

            // The first unblocked anchor is returned with the tallies gathered so far.
            return new HoleAndConcavitySearchResult(
                (x, y),
                source,
                positions.Count,
                collisionChecks,
                holeCandidates,
                concavityCandidates);
        }

        // No anchor survived; Position and Source are null but the counts are still reported.
        return new HoleAndConcavitySearchResult(
            null,
            null,
            positions.Count,
            collisionChecks,
            holeCandidates,
            concavityCandidates);
    }
}

public sealed record HoleAndConcavitySearchResult(
    (double X, double Y)? Position,
    HoleAndConcavitySource? Source,
    int CandidateCount,
    int CollisionRejectedCount,
    int HoleCandidateCount,
    int ConcavityCandidateCount)
{
    /// <summary>
    /// Used when the search does not run at all, so every count is zero.
    /// </summary>
    public static HoleAndConcavitySearchResult Empty { get; } =
        new(null, null, 0, 0, 0, 0);
}
