/*
 * Tries to place one of the parts queued after the first remaining part onto an existing sheet. It
 * looks at up to 24 parts after the first and searches at most 6 distinct compatible shapes. For
 * each shape it tries the last 3 candidate sheets and every allowed angle in ascending order. It
 * returns the first position found by the no-fit-polygon search, together with the number of
 * searches run and the number of cached failures skipped. The tryStartPosition callback gates each
 * search, and a refusal ends the whole scan.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2GapFill
{
    internal const int MaximumParts = 6;
    internal const int MaximumSheets = 3;

    internal static Outcome TryPlaceFirstRemaining(
        IReadOnlyList<PartShape> remaining,
        IReadOnlyList<SheetInstance> sheets,
        CoreNestingV2ConstraintSession support,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken,
        Func<bool> tryStartPosition)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With fewer than two parts there is nothing besides the first part to try, so both
        // counters stay zero.
        if (remaining.Count < 2)
            return new Outcome(null, 0, 0);
        PartShape first = remaining[0];
        int searches = 0;
        int indexHits = 0;
        int distinctParts = 0;
        // Outline and Holes are keyed as objects alongside the geometry version and grain lock, so
        // a repeated shape is searched only once.
        HashSet<(object Outline, object Holes, long Version, bool GrainLocked)> distinct = [];
        // Index 0 is the first part itself, so scanning starts at 1.
        for (int remainingIndex = 1; remainingIndex < Math.Min(remaining.Count, 25) && distinctParts < MaximumParts; remainingIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PartShape candidateShape = remaining[remainingIndex];
            // A candidate must match the first part's priority, optional flag, tolerance copy
            // kind, thickness and material, and neither part may have a priority group. The
            // distinct.Add check runs last, so only qualifying shapes count toward MaximumParts.
            if (candidateShape.Priority != first.Priority
                || candidateShape.IsOptional != first.IsOptional
                || candidateShape.ToleranceCopyKind != first.ToleranceCopyKind
                || !ThicknessIdentity.Matches(candidateShape.Thickness, first.Thickness)
                || candidateShape.MaterialKey != first.MaterialKey
                || candidateShape.PriorityGroup.Length > 0
                || first.PriorityGroup.Length > 0
                || !distinct.Add((candidateShape.Outline, candidateShape.Holes, candidateShape.GeometryVersion, candidateShape.GrainLocked)))
            {
                continue;
            }
            distinctParts++;
            // Flattens the sheet tiers, keeps one entry per sheet index, and takes the last three.
            foreach (SheetInstance sheet in support.SelectExistingSheetTiers(candidateShape, sheets).SelectMany(group => group).DistinctBy(item => item.Index).TakeLast(MaximumSheets))
            {
                // Free-area precheck with a small tolerance. For example, a 100×50 sheet with 4000
                // placed leaves 1000.0000001, so a part of area 1000 still passes.
                if (sheet.EffectiveWidth * sheet.EffectiveHeight - sheet.PlacedArea + 1e-7 < candidateShape.Area)
                    continue;
                foreach (double angle in PolygonNestingEngine.AnglesFor(candidateShape, settings).Order())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Candidate candidate = Candidate.Create(candidateShape, angle);
                    // The rotated bounding box must fit within the sheet before a search is worth
                    // running.
                    if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight)
                        continue;
                    double clearance = PolygonNestingEngine.SearchGap(settings);
                    ExactSheetPlacementFailureKey failure = ExactSheetPlacementFailureKey.Create(
                        candidate, settings, options, useNfpCandidateSearch: true, clearance);
                    // A cached failure with the same key means this search already failed on this
                    // sheet, so it is skipped and counted as an index hit.
                    if (sheet.TryGetExactPlacementFailure(failure, out _))
                    {
                        indexHits++;
                        continue;
                    }
                    searches++;
                    bool denied = false;
                    (double X, double Y)? position = NfpPlacementSearch.SearchWithMetrics(candidate, sheet, clearance, settings.AllowHoleNesting, options.UseDeepnestBoundingBoxScoring, cancellationToken, () =>
                    {
                        if (tryStartPosition())
                            return true;
                        // Records the refusal so the caller can tell a denial apart from a search
                        // that found no spot.
                        denied = true;
                        return false;
                    }).Position;
                    if (position is { } found)
                        return new Outcome(new Placement(remainingIndex, sheet, candidate, found.X, found.Y), searches, indexHits);
                    // A denied start stops every remaining search, not just this angle.
                    if (denied)
                        return new Outcome(null, searches, indexHits);
                }
            }
        }
        return new Outcome(null, searches, indexHits);
    }

    internal sealed record Placement(int RemainingIndex, SheetInstance Sheet, Candidate Candidate, double X, double Y);
    internal sealed record Outcome(Placement? Proposal, int Searches, int IndexHits);
}
