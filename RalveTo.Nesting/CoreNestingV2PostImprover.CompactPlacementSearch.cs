/*
 * Builds and ranks candidate placements of one part on one sheet and returns up to a requested
 * number of distinct ones. FindPlacements walks the allowed rotation angles. For each angle it
 * asks Positions for anchor points, keeps the legal ones, shortlists them by projected remnant
 * scores, and can re-measure each remnant by briefly adding the part to the sheet. The pooled
 * shortlist is sorted with Compare and IsBetter, then deduplicated on coordinates rounded to
 * thousandths. The sheet carries state between calls: a per-outline and per-angle record of failed
 * default searches.
 */
using System.Collections;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Returns an empty list when the sheet does not accept the part; otherwise returns the best
    /// distinct placements in ranked order, capped by maximumPlacements once at least one has been
    /// added.
    /// </summary>
    private static IReadOnlyList<Placement> FindPlacements(
        PartShape part,
        SheetInstance sheet,
        NestingSettings settings,
        CancellationToken cancellationToken,
        int maximumPlacements,
        bool preferSelfNesting = false,
        bool preferBottomRightRemnant = false,
        bool exactRemnantReserve = true,
        int maximumCompactCandidates = MaximumCompactCandidates,
        TopLeftPackingTarget? packingTarget = null,
        bool allowOversizedVisualPlacements = false,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        // Every later gap, blocker and search call uses the sheet's tool-adjusted settings, not
        // the caller's.
        settings = sheet.ApplyCuttingTool(settings);
        if (!sheet.Accepts(part))
            return Array.Empty<Placement>();

        // One gap value serves two roles: the clearance offset in Positions and the gap passed to
        // each FirstBlocker check.
        double gridStep = PolygonNestingEngine.SearchGap(settings);
        var compact = new List<CompactPlacement>();
        IEnumerable<CompactPlacement> exactCandidates;
        int selectionLimit;
        List<Placement> regenerated;
        HashSet<(long X, long Y, long Angle)> selectedKeys;
        // Angles are visited in ascending order, so candidates pool and failures get marked in a
        // fixed order.
        foreach (double angle in CoreNestingV2RotationAnalyzer.Analyze(part, settings)
                     .AllowedAngles.OrderBy(angle => angle))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = Candidate.Create(part, angle);
            // A rotated box wider or taller than the sheet's effective area cannot fit at this
            // angle, so no anchors are generated for it.
            if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight)
                continue;
            // Only the unrestricted search reads or writes the sheet's failure record. A failure
            // found under a target, a preference or a reduced candidate budget is never reused
            // for, or taken from, the default search.
            bool safeToSkip = packingTarget is null
                              && !preferBottomRightRemnant
                              && !preferSelfNesting
                              && maximumCompactCandidates >= MaximumCompactCandidates;
            if (safeToSkip && sheet.HasCompactSearchFailedBefore(candidate.Outline, candidate.Holes, candidate.AngleDegrees))
                continue;

            IReadOnlyList<(double X, double Y)> positions = Positions(
                candidate,
                sheet,
                gridStep,
                settings,
                cancellationToken,
                preferSelfNesting,
                maximumCompactCandidates,
                packingTarget,
                workloadPolicy);

            var anglePositions = new List<CompactPlacement>(positions.Count);
            foreach (var (x, y) in positions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Because ?? binds more loosely than ||, a packing target alone decides. Without
                // one, every spot passes unless bottom-right is preferred, in which case the edge
                // preference check decides.
                bool insideTarget = packingTarget?.Fits(candidate, x, y) ?? !preferBottomRightRemnant || IsBottomRightEdgePreference(candidate, x, y, sheet);
                // Positions may return points outside the sheet, for example a left-of-part anchor
                // at a negative X, and this check drops them.
                if (!IsCandidatePositionInsideSheet(candidate, x, y, sheet))
                    continue;
                // Filter for exact legality before sorting.
                if (!insideTarget || sheet.FirstBlocker(candidate, x, y, gridStep, settings.AllowHoleNesting) is not null)
                    continue;

                // Each surviving spot becomes a scored record; its projected fields drive the
                // shortlist orderings below.
                anglePositions.Add(CompactPlacement.Create(sheet, candidate, x, y));
            }
            bool anglePositionsGenerated = false;
            // Under the exact reserve, one exact bottom-right spot is also tried. It must pass the
            // same bounds, target and blocker checks. It is skipped if an existing spot lies
            // within Eps of it on both axes. The flag stops the fallback below from running the
            // same search again.
            if (preferBottomRightRemnant && exactRemnantReserve)
            {
                anglePositionsGenerated = true;
                if (ExactBottomRightPosition(candidate, sheet, gridStep, settings, cancellationToken) is { } maximalPosition
                    && IsCandidatePositionInsideSheet(candidate, maximalPosition.X, maximalPosition.Y, sheet)
                    && (packingTarget?.Fits(candidate, maximalPosition.X, maximalPosition.Y)
                        ?? IsBottomRightEdgePreference(candidate, maximalPosition.X, maximalPosition.Y, sheet))
                    && sheet.FirstBlocker(candidate, maximalPosition.X, maximalPosition.Y, gridStep, settings.AllowHoleNesting) is null)
                {
                    if (!anglePositions.Any(position =>
                            Math.Abs(position.X - maximalPosition.X) <= Eps
                            && Math.Abs(position.Y - maximalPosition.Y) <= Eps))
                    {
                        anglePositions.Add(CompactPlacement.Create(
                            sheet,
                            candidate,
                            maximalPosition.X,
                            maximalPosition.Y));
                    }
                }
            }

            // Fallback when no anchor survived. With a target, collision anchors restart the
            // search, capped at maximumPlacements. Otherwise one single search runs: the general
            // placement search, or the exact bottom-right search when bottom-right is preferred
            // without the exact reserve.
            if (anglePositions.Count == 0)
            {
                if (packingTarget is { } restartTarget)
                {
                    foreach (var (x, y) in ExactTopLeftToolCollisionAnchors(
                                 candidate,
                                 sheet,
                                 gridStep,
                                 settings,
                                 cancellationToken,
                                 restartTarget,
                                 FastSparseAnchorChecks,
                                 maximumPlacements))
                    {
                        anglePositions.Add(CompactPlacement.Create(sheet, candidate, x, y));
                    }
                }
                else if (!(preferBottomRightRemnant && anglePositionsGenerated))
                {
                    (double X, double Y)? accepted = !preferBottomRightRemnant
                        ? PlacementSearch.Search(
                            candidate,
                            sheet,
                            gridStep,
                            settings.GridStep,
                            settings.AllowHoleNesting,
                            settings.ConcavityThreshold,
                            cancellationToken,
                            exactScan: settings.UseExactGridSearch,
                            exactJumpTarget: true)
                        : ExactBottomRightPosition(candidate, sheet, gridStep, settings, cancellationToken);
                    if (accepted is { } point && IsCandidatePositionInsideSheet(candidate, point.X, point.Y, sheet)
                        && (!preferBottomRightRemnant || IsBottomRightEdgePreference(candidate, point.X, point.Y, sheet))
                        && sheet.FirstBlocker(candidate, point.X, point.Y, gridStep, settings.AllowHoleNesting) is null)
                    {
                        anglePositions.Add(CompactPlacement.Create(sheet, candidate, point.X, point.Y));
                    }
                }
            }

            // The failure is recorded only after the fallback also came up empty.
            if (safeToSkip && anglePositions.Count == 0)
                sheet.MarkCompactSearchFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);

            // The per-angle shortlist favours more recoverable area, then a shorter longest span,
            // a wider minimum arm and a smaller used extent, with Y then X as final ties. These
            // are the scores from CompactPlacement.Create, taken before any remnant re-projection.
            IEnumerable<CompactPlacement> shortlist = anglePositions
                .OrderByDescending(position => position.ProjectedRecoverableArea)
                .ThenBy(position => position.ProjectedLongestSpan)
                .ThenByDescending(position => position.ProjectedMinimumArm)
                .ThenBy(position => position.ProjectedUsedExtentArea)
                .ThenBy(position => position.Y)
                .ThenBy(position => position.X)
                .Take(ExactRemnantShortlist);

            // Adds up to nine spots ranked by same-geometry affinity. DistinctBy keeps the first
            // copy of any spot that both lists share, keyed on X, Y and angle rounded to
            // thousandths.
            if (preferSelfNesting)
            {
                shortlist = shortlist
                    .Concat(anglePositions
                        .OrderByDescending(position => position.SelfNestingAffinity)
                        .ThenByDescending(position => position.ProjectedRecoverableArea)
                        .ThenBy(position => position.ProjectedLongestSpan)
                        .ThenBy(position => position.ProjectedUsedExtentArea)
                        .ThenBy(position => position.Y)
                        .ThenBy(position => position.X)
                        .Take(9))
                    .DistinctBy(position =>
                        ((long)Math.Round(position.X * 1000.0),
                         (long)Math.Round(position.Y * 1000.0),
                         (long)Math.Round(position.Candidate.AngleDegrees * 1000.0)));
            }

            // Adds another shortlist ranked by bottom-right recoverable area and edge preference.
            // It is merged and deduplicated the same way.
            if (preferBottomRightRemnant)
            {
                shortlist = shortlist
                    .Concat(anglePositions
                        .OrderByDescending(position => position.ProjectedBottomRightRecoverableArea)
                        .ThenByDescending(position => position.ProjectedBottomRightEdgePreference)
                        .ThenBy(position => position.ProjectedLongestSpan)
                        .ThenBy(position => position.ProjectedUsedExtentArea)
                        .ThenBy(position => position.Y)
                        .ThenBy(position => position.X)
                        .Take(ExactRemnantShortlist))
                    .DistinctBy(position =>
                        ((long)Math.Round(position.X * 1000.0),
                         (long)Math.Round(position.Y * 1000.0),
                         (long)Math.Round(position.Candidate.AngleDegrees * 1000.0)));
            }

            // The lazy shortlist is enumerated here, once. With the exact reserve, each entry gets
            // remnant scores measured on the sheet itself.
            foreach (CompactPlacement placement in shortlist)
            {
                cancellationToken.ThrowIfCancellationRequested();
                compact.Add(exactRemnantReserve ? WithProjectedRemnant(placement) : placement);
            }
        }

        // Sorts across all angles. Compare puts better placements first and breaks exact ties by
        // angle, Y and X.
        compact.Sort((first, second) => Compare(first, second, preferSelfNesting, preferBottomRightRemnant));
        exactCandidates = compact;
        // Yields 1 or 2. For example, maximumPlacements 1 gives max(1, 0) = 1; 3 gives 1; 4 gives
        // 2; 10 gives min(2, 5) = 2.
        selectionLimit = Math.Min(2, Math.Max(1, maximumPlacements / 2));
        // GroupBy keeps groups in first-seen order, so each group's first element is that angle's
        // best entry in the sorted list. ToArray fixes that prefix before the full list is
        // appended and duplicates are removed.
        if (allowOversizedVisualPlacements)
        {
            // Keep the best placement of a few distinct angles ahead of the
            // ordinary order.
            exactCandidates = compact
                .GroupBy(position => (long)Math.Round(position.Candidate.AngleDegrees * 1000.0))
                .Select(group => group.First())
                .Take(selectionLimit)
                .ToArray()
                .Concat(compact)
                .DistinctBy(position =>
                    ((long)Math.Round(position.X * 1000.0),
                     (long)Math.Round(position.Y * 1000.0),
                     (long)Math.Round(position.Candidate.AngleDegrees * 1000.0)));
        }
        else if (preferBottomRightRemnant)
        {
            // Preserve a small bottom-right reserve across all angles, then top
            // off with the ordinary order.
            int bottomRightReserve = Math.Max(1, maximumPlacements / 2);
            // Re-sorts with the bottom-right ordering and no self-nesting criteria, taking
            // maximumPlacements minus the reserve. With 5 that is 5 - 2 = 3 entries; with 1 it is
            // Take(0). OrderBy is stable, so full ties keep their sorted order.
            CompactPlacement[] bottomRightReserveCandidates = compact
                .OrderBy(position => position, Comparer<CompactPlacement>.Create(
                    (first, second) => Compare(first, second, preferSelfNesting: false, preferBottomRightRemnant: true)))
                .Take(maximumPlacements - bottomRightReserve)
                .ToArray();
            // The result starts with the leading sorted entries, then the re-sorted ones, then
            // everything. Repeats are removed by selectedKeys in the loops below.
            exactCandidates = compact
                .Take(bottomRightReserve)
                .Concat(bottomRightReserveCandidates)
                .Concat(compact);
        }

        // selectedKeys is shared by both passes, so a spot taken in the angle pass is not added
        // again in the main pass.
        regenerated = new List<Placement>(Math.Min(maximumPlacements, compact.Count));
        selectedKeys = new HashSet<(long X, long Y, long Angle)>();
        // The first pass takes the first spot of each new angle until selectionLimit placements
        // exist. The angle counts as seen even when its spot was already selected.
        if (allowOversizedVisualPlacements)
        {
            var oversizedAngles = new HashSet<long>();
            foreach (CompactPlacement placement in exactCandidates)
            {
                long angleKey = (long)Math.Round(placement.Candidate.AngleDegrees * 1000.0);
                if (oversizedAngles.Add(angleKey))
                {
                    var oversizedPlacement = (
                        X: (long)Math.Round(placement.X * 1000.0),
                        Y: (long)Math.Round(placement.Y * 1000.0),
                        Angle: angleKey);
                    if (selectedKeys.Add(oversizedPlacement))
                    {
                        regenerated.Add(new Placement(
                            placement.Sheet,
                            placement.Candidate,
                            placement.X,
                            placement.Y));
                        if (regenerated.Count >= selectionLimit)
                            break;
                    }
                }
            }
        }

        // The main pass fills up to maximumPlacements. The cap is checked only after an add, so a
        // maximumPlacements of zero or less still returns one placement when any candidate exists.
        foreach (CompactPlacement placement in exactCandidates)
        {
            var key = (
                X: (long)Math.Round(placement.X * 1000.0),
                Y: (long)Math.Round(placement.Y * 1000.0),
                Angle: (long)Math.Round(placement.Candidate.AngleDegrees * 1000.0));
            if (selectedKeys.Add(key))
            {
                regenerated.Add(new Placement(
                    placement.Sheet,
                    placement.Candidate,
                    placement.X,
                    placement.Y));
                if (regenerated.Count >= maximumPlacements)
                    break;
            }
        }

        return regenerated;
    }


    /// <summary>
    /// Returns -1 when first ranks ahead. IsBetter already ends on X, so the exact angle, Y and X
    /// comparisons below only separate values that differ by no more than Eps.
    /// </summary>
    private static int Compare(CompactPlacement first, CompactPlacement second, bool preferSelfNesting, bool preferBottomRightRemnant)
    {
        if (IsBetter(first, second, preferSelfNesting, preferBottomRightRemnant))
            return -1;
        if (IsBetter(second, first, preferSelfNesting, preferBottomRightRemnant))
            return 1;

        // Keep regenerated placements deterministic after the cheap compact
        // score ties.
        int comparison = first.Candidate.AngleDegrees.CompareTo(second.Candidate.AngleDegrees);
        if (comparison != 0)
            return comparison;
        comparison = first.Y.CompareTo(second.Y);
        return comparison == 0 ? first.X.CompareTo(second.X) : comparison;
    }

    /// <summary>
    /// A lexicographic ranking in which each criterion decides only when the two values differ by
    /// more than Eps. Bottom-right remnant metrics lead when that is preferred. Then come
    /// recoverable area and minimum arm, then self-nesting metrics when preferred, then remnant
    /// kind. Strip area, used extent, contact length and longest span follow. The final ties go to
    /// the smaller angle, then smaller Y, then smaller X.
    /// </summary>
    private static bool IsBetter(CompactPlacement first, CompactPlacement second, bool preferSelfNesting, bool preferBottomRightRemnant)
    {
        if (preferBottomRightRemnant)
        {
            int comparison = CompareGeometry(
                first.ProjectedBottomRightRecoverableArea,
                second.ProjectedBottomRightRecoverableArea);
            if (comparison != 0)
                return comparison > 0;
            comparison = CompareGeometry(
                first.ProjectedBottomRightEdgePreference,
                second.ProjectedBottomRightEdgePreference);
            if (comparison != 0)
                return comparison > 0;
            comparison = CompareGeometry(first.ProjectedPreferredStripArea, second.ProjectedPreferredStripArea);
            if (comparison != 0)
                return comparison > 0;
        }

        int geometryComparison = CompareGeometry(first.ProjectedRecoverableArea, second.ProjectedRecoverableArea);
        if (geometryComparison != 0)
            return geometryComparison > 0;
        geometryComparison = CompareGeometry(first.ProjectedMinimumArm, second.ProjectedMinimumArm);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        if (preferSelfNesting)
        {
            geometryComparison = CompareGeometry(first.SelfNestingAffinity, second.SelfNestingAffinity);
            if (geometryComparison != 0)
                return geometryComparison > 0;

            geometryComparison = CompareGeometry(
                first.ProjectedBottomRightEdgePreference,
                second.ProjectedBottomRightEdgePreference);
            if (geometryComparison != 0)
                return geometryComparison > 0;
        }

        // Lower enum values rank better. For kinds 0 and 2, CompareOrdinal returns 2.CompareTo(0)
        // = 1, so the kind-0 placement wins.
        int kindComparison = CompareOrdinal((int)first.ProjectedRemnantKind, (int)second.ProjectedRemnantKind);
        if (kindComparison != 0)
            return kindComparison > 0;

        geometryComparison = CompareGeometry(first.ProjectedUsefulStripArea, second.ProjectedUsefulStripArea);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        geometryComparison = CompareGeometryLowerBetter(first.ProjectedUsedExtentArea, second.ProjectedUsedExtentArea);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        geometryComparison = CompareGeometry(first.ContactLength, second.ContactLength);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        geometryComparison = CompareGeometryLowerBetter(first.ProjectedLongestSpan, second.ProjectedLongestSpan);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        geometryComparison = CompareGeometryLowerBetter(first.Candidate.AngleDegrees, second.Candidate.AngleDegrees);
        if (geometryComparison != 0)
            return geometryComparison > 0;

        geometryComparison = CompareGeometryLowerBetter(first.Y, second.Y);
        return geometryComparison == 0 ? first.X < second.X : geometryComparison > 0;
    }

    /// <summary>
    /// Values no more than Eps apart tie, so the next criterion in IsBetter decides; otherwise the
    /// larger value scores positive.
    /// </summary>
    private static int CompareGeometry(double first, double second)
    {
        if (Math.Abs(first - second) <= Eps)
            return 0;
        return first.CompareTo(second);
    }

    /// <summary>
    /// Mirror of CompareGeometry, where the smaller value scores positive.
    /// </summary>
    private static int CompareGeometryLowerBetter(double first, double second)
    {
        if (Math.Abs(first - second) <= Eps)
            return 0;
        return second.CompareTo(first);
    }

    private static int CompareOrdinal(int first, int second)
    {
        return second.CompareTo(first);
    }

    /// <summary>
    /// Collects trial lower-left corners. It uses the target or sheet corners, edge-aligned and
    /// gap-offset spots around each placed box, and pair-template landings. It also uses hole
    /// interiors and points just off no-fit polygon vertices. Points are clamped from above and
    /// deduplicated on thousandths, and the first value per key is kept. The result is ordered by Y
    /// then X.
    /// </summary>
    private static IReadOnlyList<(double X, double Y)> Positions(
        Candidate candidate,
        SheetInstance sheet,
        double gridStep,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool preferSelfNesting,
        int maximumCompactCandidates = MaximumCompactCandidates,
        TopLeftPackingTarget? packingTarget = null,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        settings = sheet.ApplyCuttingTool(settings);
        // The gap is adjusted by the sheet again here, because callers may pass an unadjusted
        // value.
        gridStep = sheet.SearchGap(gridStep);
        bool allowHoleNesting = settings.AllowHoleNesting;
        // maxX and maxY are the highest corner that still keeps the rotated box inside the target
        // or the effective sheet.
        double minX = packingTarget?.MinX ?? sheet.MinX;
        double minY = packingTarget?.MinY ?? sheet.MinY;
        double maxX = (packingTarget?.MaxX ?? sheet.MinX + sheet.EffectiveWidth) - candidate.Width;
        double maxY = (packingTarget?.MaxY ?? sheet.MinY + sheet.EffectiveHeight) - candidate.Height;
        var positions = new Dictionary<(long X, long Y), (double X, double Y)>();
        PartPairTemplate? pair = null;
        // The pair template is analysed only when self-nesting is preferred and a workload policy
        // is given; otherwise no pair anchors are added.
        if (preferSelfNesting && workloadPolicy is not null)
        {
            // Use the per-part descriptor so its pair template can seed
            // interlocking landing points.
            pair = PartPreNestingAnalyzer.Analyze(
                candidate.Part,
                settings,
                cancellationToken,
                workloadPolicy).PairTemplate;
        }

        // Clamps only at the top end, so spots below minX or minY survive here and are filtered by
        // the caller.
        void Add(double x, double y)
        {
            x = Math.Min(x, maxX);
            y = Math.Min(y, maxY);
            (long keyX, long keyY) = ((long)Math.Round(x * 1000.0), (long)Math.Round(y * 1000.0));
            positions.TryAdd((keyX, keyY), (x, y));
        }

        // The four extreme corners always enter first, which guarantees them a place ahead of the
        // candidate budget.
        Add(minX, minY);
        Add(maxX, minY);
        Add(minX, maxY);
        Add(maxX, maxY);

        foreach (PlacedPart placed in sheet.Placed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Take a placed box at 10 to 50 on X, a candidate 20 wide and a gap of 2. The xs are
            // 10 (left-aligned), 30 (right-aligned), 52 (right of the box) and -12 (left of the
            // box), crossed with four ys for sixteen anchors.
            double[] xs = [
                placed.MinX,
                placed.MaxX - candidate.Width,
                placed.MaxX + gridStep,
                placed.MinX - candidate.Width - gridStep
            ];
            double[] ys = [
                placed.MinY,
                placed.MaxY - candidate.Height,
                placed.MaxY + gridStep,
                placed.MinY - candidate.Height - gridStep
            ];

            foreach (double x in xs)
            {
                foreach (double y in ys)
                {
                    Add(x, y);
                }
            }

            // The pair origin is the placed part's corner minus its own template offset, and
            // adding the other part's offset gives the interlocking spot. Both role assignments
            // are checked, so either copy can be the placed one.
            if (pair is not null
                && placed.Candidate.Part.GeometryVersion == candidate.Part.GeometryVersion)
            {
                if (AngleMatches(placed.Candidate.AngleDegrees, pair.AngleA)
                    && AngleMatches(candidate.AngleDegrees, pair.AngleB))
                {
                    double partOnlyA = placed.MinX - pair.OffsetAX;
                    double partOnlyAy = placed.MinY - pair.OffsetAY;
                    Add(partOnlyA + pair.OffsetBX, partOnlyAy + pair.OffsetBY);
                }
                if (AngleMatches(placed.Candidate.AngleDegrees, pair.AngleB)
                    && AngleMatches(candidate.AngleDegrees, pair.AngleA))
                {
                    double partOnlyB = placed.MinX - pair.OffsetBX;
                    double partOnlyBy = placed.MinY - pair.OffsetBY;
                    Add(partOnlyB + pair.OffsetAX, partOnlyBy + pair.OffsetAY);
                }
            }

            if (allowHoleNesting)
            {
                foreach (Hole hole in placed.Holes)
                {
                    BBox bounds = hole.Bounds;
                    // A hole is used only when its box leaves a full gap on every side of the
                    // candidate, and the anchor sits one gap in from the hole's lower-left corner.
                    if (bounds.Width >= candidate.Width + gridStep + gridStep
                        && bounds.Height >= candidate.Height + gridStep + gridStep)
                    {
                        Add(bounds.MinX + gridStep, bounds.MinY + gridStep);
                    }
                }
            }

            // No-fit polygon points are relative to the placed part's lower-left corner. Each
            // point yields four spots nudged by the gap plus 1e-6, left, right, up and down.
            NfpSet? nfp = NoFitPolygon.For(placed.Candidate, candidate);
            if (nfp is null)
                continue;

            double contactOffset = gridStep + 1e-6;
            foreach (NfpPiece piece in nfp.PieceSpan)
            {
                foreach (Point2D point in piece.PointSpan)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Add(placed.MinX + point.X + contactOffset, placed.MinY + point.Y);
                    Add(placed.MinX + point.X - contactOffset, placed.MinY + point.Y);
                    Add(placed.MinX + point.X, placed.MinY + point.Y + contactOffset);
                    Add(placed.MinX + point.X, placed.MinY + point.Y - contactOffset);
                    // The break leaves only the current piece, and the check follows each group of
                    // four, so the final count can exceed maximumCompactCandidates by a few
                    // points.
                    if (positions.Count >= maximumCompactCandidates)
                        break;
                }
            }
            if (positions.Count >= maximumCompactCandidates)
                break;
        }

        return positions.Values
            .OrderBy(position => position.Y)
            .ThenBy(position => position.X)
            .ToArray();
    }

    /// <summary>
    /// Measures the remnant the placement would leave. It adds the part, reads both best remnant
    /// shapes, then removes the last placed part, so the sheet ends as it started. Only the
    /// remnant-derived fields change in the returned copy; the other projected scores keep their
    /// values from CompactPlacement.Create.
    /// </summary>
    private static CompactPlacement WithProjectedRemnant(CompactPlacement placement)
    {
        placement.Sheet.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
        SheetRemnantShape remnant = placement.Sheet.BestRemnantShape;
        SheetRemnantShape bottomRightRemnant = placement.Sheet.BestBottomRightRemnantShape;
        placement.Sheet.RemoveTrailing(1);
        CompactPlacement projected = placement with
        {
            ProjectedRecoverableArea = remnant.Area,
            ProjectedMinimumArm = remnant.MinimumArmWidth,
            ProjectedRemnantKind = remnant.Kind,
            ProjectedBottomRightRecoverableArea = bottomRightRemnant.Area,
            ProjectedBottomRightEdgePreference = bottomRightRemnant.BottomRightEdgePreference(
                placement.Sheet.MinX,
                placement.Sheet.MinY,
                placement.Sheet.EffectiveWidth,
                placement.Sheet.EffectiveHeight),
        };
        return projected;
    }

    private static bool IsAcceptedImprovement(CoreNestingV2Result candidate, CoreNestingV2Result baseline)
    {
        // Both must hold: the layouts match, and the quality check accepts the candidate over the
        // baseline.
        return HasSamePlacements(candidate, baseline)
               && CoreNestingV2Quality.IsAcceptablePostImprovement(candidate, baseline);
    }

    private static bool HasSamePlacements(CoreNestingV2Result first, CoreNestingV2Result second)
    {
        // Part signatures are compared in sequence, so the same parts in a different order do not
        // match.
        return HasSameSheetLayout(first, second)
               && PartSignatures(first).SequenceEqual(PartSignatures(second));
    }

    /// <summary>
    /// Length of the candidate box's edges that lie against a placed part's box or the usable
    /// sheet edge. Boxes count as touching when the gap between them is within the sheet's search
    /// gap (at least 1) plus 1.
    /// </summary>
    private static double ComputeContactLength(SheetInstance sheet, Candidate candidate, double x, double y)
    {
        // If SearchGap(0.0) returned 0.5, touch would be max(1, 0.5) + 1 = 2. A box whose left
        // side is 1.5 from the sheet's left edge then gains its full height.
        var touch = Math.Max(1.0, sheet.SearchGap(0.0)) + 1.0;
        double maxX = x + candidate.Width, maxY = y + candidate.Height, contact = 0.0;
        if (Math.Abs(x - sheet.MinX) <= touch) contact += candidate.Height;
        if (Math.Abs(y - sheet.MinY) <= touch) contact += candidate.Width;
        // The far edges are MinX plus EffectiveWidth and MinY plus EffectiveHeight, so sheet
        // margins outside the effective area never count as contact.
        if (Math.Abs(sheet.MinX + sheet.EffectiveWidth - maxX) <= touch) contact += candidate.Height;
        if (Math.Abs(sheet.MinY + sheet.EffectiveHeight - maxY) <= touch) contact += candidate.Width;
        foreach (var placed in sheet.Placed)
        {
            var overlapX = Math.Min(maxX, placed.MaxX) - Math.Max(x, placed.MinX);
            var overlapY = Math.Min(maxY, placed.MaxY) - Math.Max(y, placed.MinY);
            // A placed box counts only for the length shared along the touching side. When
            // overlapY is zero or negative, the boxes merely meet at a corner or miss each other
            // vertically, and nothing is added.
            if (overlapY > 0.0 && (Math.Abs(x - placed.MaxX) <= touch || Math.Abs(placed.MinX - maxX) <= touch))
                contact += overlapY;
            if (overlapX > 0.0 && (Math.Abs(y - placed.MaxY) <= touch || Math.Abs(placed.MinY - maxY) <= touch))
                contact += overlapX;
        }
        return contact;
    }

    /// <summary>
    /// Self-nesting affinity of a trial spot: the engagement of the candidate's box with every
    /// placed part of the same geometry, as the quality ranking measures it.
    /// </summary>
    private static double ContactExposure(SheetInstance sheet, Candidate candidate, double x, double y) =>
        sheet.Placed
            .Where(placed => placed.Candidate.Part.GeometryVersion == candidate.Part.GeometryVersion)
            .Sum(placed => CoreNestingV2Quality.SameGeometryEngagement(
                x, y, x + candidate.Width, y + candidate.Height, candidate.Width * candidate.Height,
                placed.MinX, placed.MinY, placed.MaxX, placed.MaxY, placed.Candidate.Width * placed.Candidate.Height));
}
