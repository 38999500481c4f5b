/*
 * Places as many copies of one part as still fit onto a sheet that is already in use, and returns
 * how many were added. Each round tries every allowed rotation, smallest bounding box first. A
 * position is seeded by contact-point search or grid search, then refined, and the spot with the
 * lowest top edge wins, leftmost on ties. The winner is rechecked for boundary and collision
 * before it is added. Rotations that fail are marked on the sheet, so later checks skip them.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// Final side pass: fills sheets already opened by the main loop only. It never creates a sheet.
public static class ExistingSheetFillEngine {
    private const double Eps = 1e-09;

    public static int Fill(SheetInstance sheet, PartShape part, NestingSettings settings, double existingGap, bool allowHoleNesting) {
        settings = sheet.ApplyCuttingTool(settings);
        if (!sheet.Accepts(part) || part.Area <= Eps) return 0;

        // The gap used in searches is at least 0.01 plus the engine's safety margin, so it is
        // wider than existingGap. For example, an existingGap of 0 still searches with 0.01 plus
        // that margin.
        double searchGap = Math.Max(0.01, existingGap) + PolygonNestingEngine.SearchSafetyMargin;
        double baseStep = Math.Max(0.01, settings.GridStep);
        // Ordering by bounding-box area tries compact rotations first; the tiny angle term only
        // breaks ties, preferring the lower angle.
        var angles = PolygonNestingEngine.AnglesFor(part, settings).Select(a => Candidate.Create(part, a)).OrderBy(c => c.Width * c.Height + Eps * c.AngleDegrees).ToArray();
        double refinementFloor = settings.AdaptiveRefinement ? settings.RefineFloorFor(part.Width, part.Height) : baseStep;
        int maxLevels = settings.AdaptiveRefinement ? settings.MaxRefineLevels : 1;
        // This is an upper bound from free area alone: 1000 free over a part area of 300 gives
        // floor(3.33) = 3 rounds at most. Eps lets a ratio computed as 2.9999999999 still count as
        // 3.
        int remainingEstimate = (int)Math.Floor(Math.Max(0, sheet.Area - sheet.PlacedArea) / part.Area + Eps);
        int added = 0;

        while (added < remainingEstimate) {
            Spot? best = null;
            foreach (Candidate candidate in angles) {
                if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight || sheet.HasFailedBefore(part.Outline, part.Holes, candidate.AngleDegrees)) continue;

                var seed = settings.UseContactPointSearch
                    ? PlacementSearch.SearchByContactPoints(candidate, sheet, searchGap, allowHoleNesting, settings.ConcavityThreshold)
                    : null;
                seed ??= PlacementSearch.Search(candidate, sheet, searchGap, baseStep, allowHoleNesting, settings.ConcavityThreshold);
                if (seed == null) {
                    // Exhausted at the coarsest grid, so it cannot fit anywhere: safe to remember for later sheets.
                    sheet.MarkCandidateFailed(part.Outline, part.Holes, candidate.AngleDegrees);
                    continue;
                }

                var refined = PlacementSearch.RefineAdaptive(candidate, seed.Value.X, seed.Value.Y, sheet, searchGap, baseStep, refinementFloor, maxLevels, allowHoleNesting);
                // Spots are compared by their top edge (Y + height) within Eps, and a tie goes to
                // the smaller X. For example, tops of 50 and 50.0000000005 tie, so X 10 beats X
                // 20.
                if (best == null ||
                    refined.Y + candidate.Height < best.Value.Y + best.Value.Candidate.Height - Eps ||
                    (refined.Y + candidate.Height <= best.Value.Y + best.Value.Candidate.Height + Eps && refined.X < best.Value.X - Eps)) {
                    best = new Spot(candidate, refined.X, refined.Y);
                }
            }

            // No rotation found any position, so no more copies fit on this sheet.
            if (best == null) break;
            Spot b = best.Value;
            if (!sheet.FitsBoundary(b.Candidate, b.X, b.Y) || Collision.FirstBlocker(b.Candidate, b.X, b.Y, sheet.Placed, searchGap, allowHoleNesting) != null) {
                // The search tested this exact start for collision and boundary with searchGap; remember it.
                sheet.MarkCandidateFailed(part.Outline, part.Holes, b.Candidate.AngleDegrees);
                // continue starts another round with added unchanged; that round checks
                // HasFailedBefore for each angle before it searches.
                continue;
            }
            sheet.Add(PlacedPart.Create(b.Candidate, b.X, b.Y));
            added++;
        }
        return added;
    }

    private readonly record struct Spot(Candidate Candidate, double X, double Y);
}
