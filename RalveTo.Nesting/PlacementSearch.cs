/*
 * Finds the lowest, then leftmost, position where a candidate fits on a sheet, and then pulls a
 * found position further down and left. The first search steps over a regular grid and the second
 * only over contact coordinates. Both normalise the gap through the sheet and scan rows upward
 * from the sheet's MinY, moving left to right within a row, and they return the first position
 * with no blocker. Once enough positions have been visited, they switch from per-position
 * collision queries to a CollisionRowSweep that is reset at each row and disposed in a finally
 * block. Refine slides the position down and then left in fixed steps, and RefineAdaptive repeats
 * Refine with a halving step.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Bottom-left placement search for a candidate against a sheet's current layout. It works in
/// sheet-relative coordinates, so it applies the same to the first sheet and to every sheet the engine
/// opens afterwards.
/// </summary>
public static class PlacementSearch
{
    /// <summary>
    /// Tolerance on every bounds comparison, so a row or column reached by repeated floating-point
    /// additions, such as maxY plus 1e-12, is still scanned.
    /// </summary>
    private const double Eps = 1e-9;
    public const double DefaultConcavityThreshold = 0.95;

    /// <summary>
    /// Bottom-left scan on a regular grid, placing the candidate at its top-left bounding-box corner as
    /// NFP nesting does. The sweep moves left-to-right along each row.
    /// </summary>
    public static (double X, double Y)? Search(Candidate candidate, SheetInstance sheet, double gap, double grid, bool allowHoleNesting,
        double concavityThreshold = DefaultConcavityThreshold, CancellationToken cancellationToken = default,
        Func<bool>? tryStartCandidatePosition = null, bool exactScan = false, bool exactJumpTarget = false)
        => Search(candidate, sheet, gap, grid, allowHoleNesting, concavityThreshold, cancellationToken,
            tryStartCandidatePosition, exactScan, exactJumpTarget, replayCollisionSweep: true, gridReplay: null, entryIndex: -1);

    /// <summary>
    /// Same as the public grid search but with the row sweep turned off, so any position not
    /// answered by a replay is checked through sheet.FirstBlocker.
    /// </summary>
    internal static (double X, double Y)? SearchWithoutRowSweep(Candidate candidate, SheetInstance sheet, double gap, double grid, bool allowHoleNesting,
        double concavityThreshold = DefaultConcavityThreshold, CancellationToken cancellationToken = default,
        Func<bool>? tryStartCandidatePosition = null, bool exactScan = false, bool exactJumpTarget = false)
        => Search(candidate, sheet, gap, grid, allowHoleNesting, concavityThreshold, cancellationToken,
            tryStartCandidatePosition, exactScan, exactJumpTarget, replayCollisionSweep: false, gridReplay: null, entryIndex: -1);

    /// <summary>
    /// Grid search that may take blockers from a replay memo for the given entry index, with the
    /// row sweep enabled.
    /// </summary>
    internal static (double X, double Y)? Search(Candidate candidate, SheetInstance sheet, double gap, double grid, bool allowHoleNesting,
        double concavityThreshold, CancellationToken cancellationToken, Func<bool>? tryStartCandidatePosition, bool exactScan, bool exactJumpTarget,
        RepairGridReplayMemo? gridReplay, int entryIndex) => Search(candidate, sheet, gap, grid, allowHoleNesting, concavityThreshold, cancellationToken,
            tryStartCandidatePosition, exactScan, exactJumpTarget, replayCollisionSweep: true, gridReplay: gridReplay, entryIndex: entryIndex);

    /// <summary>
    /// Core grid scan shared by all three overloads. It returns null when no position fits, when
    /// the start callback refuses a position, or when the sheet cannot hold the candidate's
    /// bounding box at all, because maxX or maxY then falls below the minimum and no loop body
    /// runs.
    /// </summary>
    private static (double X, double Y)? Search(Candidate candidate, SheetInstance sheet, double gap, double grid, bool allowHoleNesting,
        double concavityThreshold, CancellationToken cancellationToken, Func<bool>? tryStartCandidatePosition, bool exactScan, bool exactJumpTarget,
        bool replayCollisionSweep, RepairGridReplayMemo? gridReplay = null, int entryIndex = -1)
    {
        // The raw gap from each caller is replaced by the sheet's search gap before any bound or
        // collision test uses it.
        gap = sheet.SearchGap(gap);

        using var _p = EngineProfiler.Measure(EngineOperation.GridSearch);
        double minX = sheet.MinX, minY = sheet.MinY;
        // Highest x at which the bounding box still ends inside the effective width, e.g. minX 0,
        // width 100 and candidate width 30 give 70.
        double maxX = minX + sheet.EffectiveWidth - candidate.Width;
        double maxY = minY + sheet.EffectiveHeight - candidate.Height;
        // The comparison with true treats a null memo as no replay.
        bool useGridReplay = gridReplay?.CanReplayRemoval(candidate, sheet, gap, allowHoleNesting, entryIndex) == true;
        // Replayed blockers are trusted only while the sheet's LayoutVersion still equals this
        // snapshot, and after a change the scan falls back to live collision checks.
        var layoutVersion = sheet.LayoutVersion;
        CollisionRowSweep? rowSweep = null;
        var visited = 0;
        try
        {
            for (var y = minY; y <= maxY + Eps; y += grid)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rowSweep?.BeginRow(y);
                var x = minX;
                while (x <= maxX + Eps)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A false answer from the callback aborts the whole search with null, which
                    // the caller cannot tell apart from finding no position.
                    if (tryStartCandidatePosition != null && !tryStartCandidatePosition())
                        return null;
                    visited++;
                    // A boundary failure moves on by one grid step without any collision query.
                    if (!sheet.FitsBoundary(candidate, x, y))
                    {
                        x += grid; // past the usable border
                        continue;
                    }
                    // The sweep is built lazily, only once, and starts at the current row, because
                    // the BeginRow call at the top of this row has already run with a null sweep.
                    if (rowSweep == null && replayCollisionSweep && CollisionRowSweep.IsBeneficial(sheet.Placed.Count, visited))
                    {
                        rowSweep = new CollisionRowSweep(candidate, sheet.Placed, gap, allowHoleNesting);
                        rowSweep.BeginRow(y);
                    }
                    // Blocker source in order of preference: the replay memo, then the row sweep,
                    // then a direct query on the sheet.
                    var hit = useGridReplay && sheet.LayoutVersion == layoutVersion
                        && gridReplay!.TryGetReplayBlocker(x, y, entryIndex, out var replayHit)
                        ? replayHit
                        : rowSweep != null ? rowSweep.FirstBlocker(x) : sheet.FirstBlocker(candidate, x, y, gap, allowHoleNesting);

                    if (hit == null)
                        return (x, y);

                    // When the blocker may hold the candidate inside a hole or concavity, or when
                    // an exact scan is requested, only one grid step is taken, so no interior
                    // position is skipped.
                    if (exactScan || Collision.HasRoomInside(hit, candidate.Width, candidate.Height, gap, allowHoleNesting, concavityThreshold))
                    {
                        x += grid;
                        continue;
                    }

                    // The band limits the jump to the neighbour's extent over the rows the candidate crosses.
                    var invadeStart = y - gap;
                    var invadeEnd = y + candidate.Height + gap;
                    // The exact target uses the blocker's right extent within the band only, while
                    // the default uses its whole bounding box.
                    var farEdge = exactJumpTarget
                        ? Collision.MaxXWithinBand(hit, invadeStart, invadeEnd)
                        : hit.MaxX;
                    // Negative infinity means the blocker has no extent in the band, so the scan
                    // just steps one grid cell. Otherwise it jumps to the blocker's edge plus the
                    // gap, snapped onto the grid anchored at minX.
                    var jump = double.IsNegativeInfinity(farEdge)
                        ? x + grid
                        : GeometryMath.SnapUp(farEdge + gap, minX, grid);
                    // The scan never advances by less than one grid step, so x always grows and
                    // the row loop ends.
                    var step = x + grid;
                    x = jump > step ? jump : step;
                }
            }
            return null;
        }
        finally
        {
            // Runs on a found position, a refused callback and a cancellation alike.
            rowSweep?.Dispose();
        }
    }

    /// <summary>
    /// Bottom-left scan over contact positions instead of grid steps: the sheet origin, the right and top
    /// edges of every placed part offset by the gap and, with hole nesting, the lower-left corners of holes
    /// large enough to take the candidate. <see cref="Search"/> remains the grid-based alternative.
    /// </summary>
    public static (double X, double Y)? SearchByContactPoints(Candidate candidate, SheetInstance sheet, double gap, bool allowHoleNesting,
        double concavityThreshold = DefaultConcavityThreshold, CancellationToken cancellationToken = default,
        Func<bool>? tryStartCandidatePosition = null)
    {
        gap = sheet.SearchGap(gap);

        using var scope = EngineProfiler.Measure(EngineOperation.ContactPointSearch);
        double minX = sheet.MinX, minY = sheet.MinY;
        double maxX = minX + sheet.EffectiveWidth - candidate.Width;
        double maxY = minY + sheet.EffectiveHeight - candidate.Height;
        // A candidate larger than the effective area in either dimension has no position.
        if (maxX < minX - Eps || maxY < minY - Eps)
            return null;

        var placed = sheet.Placed;
        // Sorted sets drop duplicate coordinates and iterate ascending, so every y is tried
        // bottom-up against every x from left to right.
        var xs = new SortedSet<double> { minX };
        var ys = new SortedSet<double> { minY };
        using (EngineProfiler.Measure(EngineOperation.PlacementPointGeneration))
        foreach (var part in placed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var right = part.MaxX + gap;
            var top = part.MaxY + gap;
            // Only coordinates at which the candidate still ends inside the sheet are kept.
            if (right <= maxX + Eps) xs.Add(right);     // placed part on the candidate's left
            if (top <= maxY + Eps) ys.Add(top);         // placed part below the candidate
            if (allowHoleNesting)
                for (var h = 0; h < part.Holes.Length; h++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var hole = part.Holes[h].Bounds;
                    // A hole must be wider and taller than the candidate plus the gap on both
                    // sides, e.g. candidate width 20 and gap 2 need a hole width of at least 24.
                    if (hole.Width < candidate.Width + gap + gap || hole.Height < candidate.Height + gap + gap) continue;
                    var holeX = hole.MinX + gap;
                    var holeY = hole.MinY + gap;
                    // Hole coordinates are also checked against the minimum, since a hole corner
                    // offset by the gap may lie outside the usable range.
                    if (holeX >= minX - Eps && holeX <= maxX + Eps) xs.Add(holeX);
                    if (holeY >= minY - Eps && holeY <= maxY + Eps) ys.Add(holeY);
                }
        }

        var visited = 0;
        CollisionRowSweep? rowSweep = null;
        try
        {
            foreach (var y in ys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rowSweep?.BeginRow(y);
                foreach (var x in xs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (tryStartCandidatePosition != null && !tryStartCandidatePosition())
                        return null;
                    visited++;
                    if (rowSweep == null && CollisionRowSweep.IsBeneficial(placed.Count, visited))
                    {
                        rowSweep = new CollisionRowSweep(candidate, placed, gap, allowHoleNesting);
                        rowSweep.BeginRow(y);
                    }
                    var hit = rowSweep != null ? rowSweep.FirstBlocker(x) : sheet.FirstBlocker(candidate, x, y, gap, allowHoleNesting);
                    // Unlike the grid scan, the boundary is checked after the collision test, and
                    // a position must pass both.
                    if (hit == null && sheet.FitsBoundary(candidate, x, y))
                        return (x, y);
                }
            }
            return null;
        }
        finally
        {
            rowSweep?.Dispose();
        }
    }

    /// <summary>
    /// Slides the placed position down and then left in grid steps while it still fits without collision
    /// at the configured gap, repeating until it stops moving or 400 steps have been taken.
    /// </summary>
    public static (double X, double Y) Refine(Candidate candidate, double x, double y, SheetInstance sheet, double gap, double grid, bool allowHoleNesting)
    {
        gap = sheet.SearchGap(gap);
        var minX = sheet.MinX;
        var minY = sheet.MinY;

        var improved = true;
        var safety = 0;
        // safety counts moves across both slides and all passes together, capping the total at 400
        // moves.
        while (improved && safety < 400)
        {
            improved = false;
            // The outer loop repeats because a move to the left can open room further down, e.g.
            // with grid 1 a position slides from y 10 to 7, then from x 10 to 4, and the next pass
            // tries moving down again.
            while (safety < 400 && y - grid >= minY - Eps && FitsAt(candidate, x, y - grid, sheet, gap, allowHoleNesting)) { y -= grid; improved = true; safety++; }
            while (safety < 400 && x - grid >= minX - Eps && FitsAt(candidate, x - grid, y, sheet, gap, allowHoleNesting)) { x -= grid; improved = true; safety++; }
        }

        return (x, y);
    }

    private static bool FitsAt(Candidate candidate, double x, double y, SheetInstance sheet, double gap, bool allowHoleNesting)
    {
        gap = sheet.SearchGap(gap);
        var nearby = sheet.Nearby(x, y, x + candidate.Width, y + candidate.Height, gap);
        // The boundary test runs first, and the collision test only sees the placed parts that the
        // sheet reports near the candidate's box.
        return sheet.FitsBoundary(candidate, x, y) && Collision.Fits(candidate, x, y, nearby, gap, allowHoleNesting);
    }

    /// <summary>
    /// Refines with a step halved per level from the coarse step down to the floor step, stopping early
    /// once two levels in a row leave the point unchanged.
    /// </summary>
    public static (double X, double Y) RefineAdaptive(Candidate candidate, double x, double y, SheetInstance sheet, double gap,
        double coarseStep, double floorStep, int maxLevels, bool allowHoleNesting)
    {
        gap = sheet.SearchGap(gap);
        // At least one level of refinement always runs.
        if (maxLevels < 1) maxLevels = 1;

        var step = coarseStep;
        var level = 0;
        var stable = 0;
        // With coarse 8, floor 1 and enough levels, the steps are 8, 4, 2 and 1, and the scan
        // stops when 0.5 falls below the floor.
        while (level < maxLevels && step >= floorStep - Eps)
        {
            var previous = (X: x, Y: y);
            (x, y) = Refine(candidate, x, y, sheet, gap, step, allowHoleNesting);
            var moved = Math.Abs(x - previous.X) > Eps || Math.Abs(y - previous.Y) > Eps;
            // Two consecutive levels without movement end the search early, and any movement
            // resets the count.
            if (moved) stable = 0; else if (++stable >= 2) break;
            step *= 0.5;
            level++;
        }

        return (x, y);
    }
}
