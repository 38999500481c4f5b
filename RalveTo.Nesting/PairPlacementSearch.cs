/*
 * Searches a sheet for an origin at which a two-member pair template fits, where each member sits
 * at its own template offset from that origin and must not be blocked by parts already on the
 * sheet. FindSpot first checks the sheet's cache. It then tries origins built from the sheet
 * corner and the far edges of placed parts, falls back to a regular grid, and finally slides the
 * found origin down and left with shrinking steps. Successes and failures are both stored on the
 * sheet under the same key.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Finds the minimum-sweep spot on a sheet for a two-part pair template.
///
/// Shifted skyline frontier points are tried first, with a coarse grid fallback; each candidate
/// origin is accepted only when neither member overlaps a part already near that origin.
/// The first accepted origin is then nudged down and left. Results are memoized on the
/// SheetInstance per candidate pair, template, kerf, grid step and hole-nesting mode.
/// </summary>
public static class PairPlacementSearch
{
    private const double Eps = 1e-9;

    /// <summary>
    /// Returns the (originX, originY) of the minimum-sweep spot where both members fit together,
    /// or null if they cannot fit anywhere on the sheet.
    /// </summary>
    public static (double originX, double originY)? FindSpot(
        Candidate candA,
        Candidate candB,
        PartPairTemplate template,
        SheetInstance sheet,
        double gap,
        double coarseGrid,
        bool holeNesting,
        CancellationToken cancellationToken = default)
    {
        // The cache key uses the gap after SearchGap, so raw gaps that map to the same value share
        // one cache entry.
        gap = sheet.SearchGap(gap);
        cancellationToken.ThrowIfCancellationRequested();

        var cacheKey = PairPlacementCacheKey.Create(
            candA,
            candB,
            template,
            gap,
            coarseGrid,
            holeNesting);
        // A cached null means the pair was already found not to fit, and it is returned without
        // searching again.
        if (sheet.TryGetPairPlacement(cacheKey, out var cachedSpot))
        {
            return cachedSpot;
        }

        // The grid search runs only when the frontier search finds nothing.
        var frontier = TryMinimumSweepFrontier(
            candA,
            candB,
            template,
            sheet,
            gap,
            holeNesting,
            cancellationToken)
            ?? TryMinimumSweepCoarseGrid(
                candA,
                candB,
                template,
                sheet,
                gap,
                coarseGrid,
                holeNesting,
                cancellationToken);

        if (frontier is null)
        {
            // Failures are cached too, so later calls for a sheet that cannot take this pair are
            // answered from the cache.
            sheet.StorePairPlacement(cacheKey, null);
            return null;
        }

        // Refinement runs only on a found spot and can only move it down or left.
        var refined = RefineMinimumSweepOrigin(
            candA,
            candB,
            template,
            frontier.Value.originX,
            frontier.Value.originY,
            sheet,
            gap,
            coarseGrid,
            holeNesting,
            cancellationToken);

        sheet.StorePairPlacement(cacheKey, refined);
        return refined;
    }

    // ── Strict two-member containment ─────────────────────────────────────

    private static bool PairPointsCollideFree(
        Candidate a,
        Candidate b,
        PartPairTemplate template,
        double originX,
        double originY,
        SheetInstance sheet,
        double gap,
        bool holeNesting)
    {
        gap = sheet.SearchGap(gap);

        // Template offsets place each member relative to the shared origin; for example, origin
        // (10, 5) with B offsets (40, 0) puts member B at (50, 5).
        var originAX = originX + template.OffsetAX;
        var originAY = originY + template.OffsetAY;
        var originBX = originX + template.OffsetBX;
        var originBY = originY + template.OffsetBY;

        // A is checked first and B only if A is clear; any blocker rejects the origin.
        var ultraA = sheet.FirstBlocker(a, originAX, originAY, gap, holeNesting);
        if (ultraA is not null)
        {
            return false;
        }

        var ultraB = sheet.FirstBlocker(b, originBX, originBY, gap, holeNesting);
        if (ultraB is not null)
        {
            return false;
        }

        return true;
    }

    // ── Strategy 1: minimum-sweep skyline-frontier search ──────────────────

    private static (double originX, double originY)? TryMinimumSweepFrontier(
        Candidate candA,
        Candidate candB,
        PartPairTemplate template,
        SheetInstance sheet,
        double gap,
        bool holeNesting,
        CancellationToken cancellationToken)
    {
        gap = sheet.SearchGap(gap);
        var minX = sheet.MinX;
        var minY = sheet.MinY;
        // This is the largest origin that keeps the combined pair inside the usable area; for
        // example, MinX 0, EffectiveWidth 100 and CombinedWidth 30 give 70.
        var maxOriginX = minX + sheet.EffectiveWidth - template.CombinedWidth;
        var maxOriginY = minY + sheet.EffectiveHeight - template.CombinedHeight;

        // A pair wider or taller than the usable area has no valid origin, and Eps tolerates
        // rounding at the boundary.
        if (maxOriginX < minX - Eps || maxOriginY < minY - Eps)
        {
            return null;
        }

        // Candidate origins: sheet corner + translated edges of every prior part.
        var candidateXs = new SortedSet<double> { minX };
        var candidateYs = new SortedSet<double> { minY };
        // Each placed part adds the coordinate just past its right and top edges plus the gap, but
        // only when that coordinate still fits within the maximum origin; SortedSet drops
        // duplicates and keeps values ascending.
        foreach (var placed in sheet.Placed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var nextX = placed.MaxX + gap;
            var nextY = placed.MaxY + gap;
            if (nextX <= maxOriginX + Eps)
            {
                candidateXs.Add(nextX);
            }
            if (nextY <= maxOriginY + Eps)
            {
                candidateYs.Add(nextY);
            }
        }

        // Walk Y upward, X rightward; the first collision-free origin wins.
        foreach (var originY in candidateYs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var originX in candidateXs)
            {
                if (PairPointsCollideFree(
                        candA,
                        candB,
                        template,
                        originX,
                        originY,
                        sheet,
                        gap,
                        holeNesting))
                {
                    return (originX, originY);
                }
            }
        }

        return null;
    }

    // ── Strategy 2: coarse-grid exact search (fallback) ─────────────────────

    private static (double originX, double originY)? TryMinimumSweepCoarseGrid(
        Candidate candA,
        Candidate candB,
        PartPairTemplate template,
        SheetInstance sheet,
        double gap,
        double coarseGrid,
        bool holeNesting,
        CancellationToken cancellationToken)
    {
        gap = sheet.SearchGap(gap);
        var minX = sheet.MinX;
        var minY = sheet.MinY;
        var maxOriginX = minX + sheet.EffectiveWidth - template.CombinedWidth;
        var maxOriginY = minY + sheet.EffectiveHeight - template.CombinedHeight;

        // When the maximum origin lies below the sheet minimum the loops do not run and null
        // follows. coarseGrid must be positive for the loops to advance.
        for (var originY = minY; originY <= maxOriginY + Eps; originY += coarseGrid)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Eps lets the final grid point through when accumulated addition lands just above the
            // bound.
            for (var originX = minX; originX <= maxOriginX + Eps; originX += coarseGrid)
            {
                if (PairPointsCollideFree(
                        candA,
                        candB,
                        template,
                        originX,
                        originY,
                        sheet,
                        gap,
                        holeNesting))
                {
                    return (originX, originY);
                }
            }
        }

        return null;
    }

    // ── Frontier refinement ───────────────────────────────────────────

    private static (double OriginX, double OriginY) RefineMinimumSweepOrigin(
        Candidate candA,
        Candidate candB,
        PartPairTemplate template,
        double candidateOriginX,
        double candidateOriginY,
        SheetInstance sheet,
        double gap,
        double coarseGrid,
        bool holeNesting,
        CancellationToken cancellationToken)
    {
        gap = sheet.SearchGap(gap);
        var minX = sheet.MinX;
        var minY = sheet.MinY;
        var step = coarseGrid;
        var originX = candidateOriginX;
        var originY = candidateOriginY;
        // This caps the number of accepted moves; rounds that only halve the step do not count.
        var maxIterations = 400;
        var iterations = 0;

        // Nudge downward toward sheet bottom until blocked.
        while (step >= 0.1 && iterations < maxIterations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var nudged = false;
            while (iterations < maxIterations
                && originY - step >= minY - Eps
                && PairPointsCollideFree(
                    candA,
                    candB,
                    template,
                    originX,
                    originY - step,
                    sheet,
                    gap,
                    holeNesting))
            {
                originY -= step;
                nudged = true;
                iterations++;
            }

            // Nudge leftward toward sheet left edge until blocked.
            while (iterations < maxIterations
                && originX - step >= minX - Eps
                && PairPointsCollideFree(
                    candA,
                    candB,
                    template,
                    originX - step,
                    originY,
                    sheet,
                    gap,
                    holeNesting))
            {
                originX -= step;
                nudged = true;
                iterations++;
            }

            // The step is halved only after a round in which neither direction moved, so the loop
            // ends by step shrinkage even without the cap.
            if (!nudged)
            {
                step *= 0.5;
            }
        }

        // The returned origin is at least as low and as far left as the input, and every accepted
        // move passed the collision check.
        return (originX, originY);
    }
}
