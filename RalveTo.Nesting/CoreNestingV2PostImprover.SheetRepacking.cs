/*
 * Post-improvement helpers that each try to rebuild or reshape a sheet of an existing nesting
 * result, returning a new result or null when the attempt cannot place everything. RepackSheet
 * runs a narrow beam search that re-places a given part list onto an empty copy of one sheet.
 * TryRebuildSelectedSheets clears chosen sheets and greedily re-places their parts across the used
 * sheets. TryReplicateLastSheetHorizontally re-lays the last sheet's parts, optionally turned 180°
 * and point-mirrored. TryCompressExistingSheets and TryEvaluateRemnantPair run fresh single-sheet
 * engine nests of a part set. The rebuild-style methods swap their new sheet into a copied sheet
 * list through a record with-expression.
 */
namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Builds the options for the solo envelope nests in TryCompressExistingSheets, with
    /// post-improvement, last-sheet repair, variant comparison, evolutionary search and diagnostics
    /// switched off and the given policy pinned as the workload override.
    /// </summary>
    internal static CoreNestingV2SearchOptions CreateWorstCasePackingOptions(CoreNestingV2SearchOptions options, CoreNestingV2ResolvedWorkloadPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(policy);
        // The with-expression keeps every other option exactly as the caller set it.
        return options with
        {
            UsePostImprovement = false,
            UseFastLastSheetRepair = false,
            CompareNewSheetRepairVariants = false,
            UseEvolutionarySearch = false,
            EnablePlacementDiagnostics = false,
            WorkloadPolicyOverride = policy
        };
    }

    /// <summary>
    /// Beam search over placements: each part in slotParts, in order, is tried on every sheet in
    /// the beam, and the best few layouts survive to the next part. Returns null if the sheet index
    /// is absent, if some part fits no beam sheet, or if no finished layout meets
    /// requiredTopLeftTarget.
    /// </summary>
    private static CoreNestingV2Result? RepackSheet(
        CoreNestingV2Result solution,
        int selectedSheetIndex,
        IReadOnlyList<RalveTo.Core.PartShape> slotParts,
        RalveTo.Core.NestingSettings settings,
        CancellationToken cancellationToken,
        bool reorderRepeatedBatches = false,
        bool packSheetFromTopLeft = false,
        bool fillEarliestCompatibleSheets = false,
        TopLeftPackingTarget? requiredTopLeftTarget = null,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        // Sheets are matched by their Index property, not by their position in the list.
        var selected = solution.Sheets.FirstOrDefault(s => s.Index == selectedSheetIndex);
        if (selected is null)
            return null;
        // The beam starts as a single empty copy of the selected sheet, so the slot parts are
        // placed from scratch.
        var candidateSheets = new List<SheetInstance> { CreateEmptyCopy(selected) };
        foreach (var part in slotParts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var augmentedSheets = new List<SheetInstance>(MaximumConsecutiveUnproductiveProposals);
            foreach (var sheet in candidateSheets)
            {
                // Proposals per beam sheet: top-left packing without fill gets 8, any fill mode
                // gets 6, and all other cases get 4.
                var seedLimit = packSheetFromTopLeft && !fillEarliestCompatibleSheets ? 8 :
                    fillEarliestCompatibleSheets ? 6 :
                    4;
                // The fourth flag is the inverse of fill mode, fill mode uses the faster candidate
                // count, and the last flag is true only in fill mode when no part with this Id is
                // on the sheet yet.
                foreach (var proposal in FindPlacements(part, sheet, settings, cancellationToken,
                             seedLimit,
                             reorderRepeatedBatches,
                             packSheetFromTopLeft,
                             !fillEarliestCompatibleSheets,
                             fillEarliestCompatibleSheets ? FastPositionCandidates : MaximumCompactCandidates,
                             requiredTopLeftTarget,
                             fillEarliestCompatibleSheets && !sheet.Placed.Any(placed => placed.Candidate.Part.Id == part.Id),
                             workloadPolicy))
                {
                    // Each proposal gets its own clone, so one step can yield up to beam size
                    // times seed limit layouts, each growing independently.
                    var augmented = CloneSheet(sheet);
                    augmented.Add(PlacedPart.Create(proposal.Candidate, proposal.X, proposal.Y));
                    augmentedSheets.Add(augmented);
                }
            }

            // A part that fits on no beam sheet ends the whole repack; no partial layout is
            // returned.
            if (augmentedSheets.Count == 0)
                return null;

            IEnumerable<SheetInstance> ordered;
            // In top-left fill mode the beam favours the smallest extent first, then the fullest
            // and then the largest remnant area.
            if (packSheetFromTopLeft && fillEarliestCompatibleSheets)
            {
                ordered = augmentedSheets
                    .OrderBy(ExtentKey)
                    .ThenByDescending(FillKey)
                    .ThenByDescending(RemnantAreaKey)
                    .ThenBy(LayoutSignature, StringComparer.Ordinal);
            }
            else if (packSheetFromTopLeft)
            {
                // Add a small number of remaining-length representatives while
                // retaining the usable-geometry incumbents.
                var usableIncumbents = augmentedSheets
                    .OrderByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.SecondBestRemnantKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.BottomRightKey(sheet))
                    .ThenByDescending(RemnantAreaKey)
                    .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                    .ThenBy(ExtentKey)
                    .ThenBy(LayoutSignature, StringComparer.Ordinal)
                    .Take(4);
                // Ranks the same layouts again, this time by remaining length first; each list
                // keeps 4.
                var lengthAlternatives = augmentedSheets
                    .OrderByDescending(sheet => CoreNestingV2Quality.MinimumRemainingLengthKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                    .ThenByDescending(RemnantAreaKey)
                    .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                    .ThenBy(ExtentKey)
                    .ThenBy(LayoutSignature, StringComparer.Ordinal)
                    .Take(4);
                // Incumbents come first, and layouts present in both lists appear once, so this
                // yields at most 8.
                ordered = usableIncumbents.Concat(lengthAlternatives).DistinctBy(LayoutSignature);
            }
            else if (reorderRepeatedBatches)
            {
                // Repeated batches rank by remaining length before area, favouring layouts that
                // leave the longest free strip.
                ordered = augmentedSheets
                    .OrderByDescending(sheet => CoreNestingV2Quality.MinimumRemainingLengthKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                    .ThenByDescending(RemnantAreaKey)
                    .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                    .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                    .ThenBy(ExtentKey)
                    .ThenBy(LayoutSignature, StringComparer.Ordinal);
            }
            else
            {
                ordered = augmentedSheets
                    .OrderByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                    .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                    .ThenBy(ExtentKey)
                    .ThenBy(LayoutSignature, StringComparer.Ordinal);
            }
            // Beam width is 8 in top-left or fill mode and 4 otherwise; the final ordinal
            // LayoutSignature key makes the choice among equal layouts deterministic.
            candidateSheets = ordered.Take(packSheetFromTopLeft || fillEarliestCompatibleSheets ? 8 : 4).ToList();
        }

        IEnumerable<SheetInstance> finalists = candidateSheets;
        // With a required target, finished layouts that miss it are dropped, and none left means
        // failure.
        if (requiredTopLeftTarget.HasValue)
        {
            var requiredTarget = requiredTopLeftTarget.Value;
            finalists = finalists.Where(sheet => MatchesTopLeftTarget(sheet, requiredTarget));
            if (!finalists.Any())
                return null;
        }
        // Final pick by the same ranking family as the beam, without the signature key; LINQ
        // OrderBy is stable, so ties keep beam order. Top-left fill mode is judged here by the
        // area-first top-left ranking, not by its extent-first beam order.
        var bestSheet = (packSheetFromTopLeft
                ? finalists
                    .OrderByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.SecondBestRemnantKey(sheet))
                    .ThenByDescending(sheet => CoreNestingV2Quality.BottomRightKey(sheet))
                    .ThenByDescending(RemnantAreaKey)
                    .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                    .ThenBy(ExtentKey)
                : reorderRepeatedBatches
                    ? finalists
                        .OrderByDescending(sheet => CoreNestingV2Quality.MinimumRemainingLengthKey(sheet))
                        .ThenByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                        .ThenByDescending(RemnantAreaKey)
                        .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                        .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                        .ThenBy(ExtentKey)
                    : finalists
                        .OrderByDescending(sheet => CoreNestingV2Quality.AreaKey(sheet))
                        .ThenByDescending(sheet => CoreNestingV2Quality.RemnantKey(sheet))
                        .ThenBy(CoreNestingV2Quality.BestRemnantKindKey)
                        .ThenBy(ExtentKey))
            .First();
        // The copied list shares every untouched sheet object with the input solution; only the
        // selected entry is replaced.
        var bestSheetList = new List<SheetInstance>(solution.Sheets);
        var bestSheetListIndex = bestSheetList.FindIndex(s => s.Index == selectedSheetIndex);
        if (bestSheetListIndex < 0)
            return null;
        bestSheetList[bestSheetListIndex] = bestSheet;
        return solution with { Sheets = bestSheetList };
    }

    /// <summary>
    /// Returns 1-based numbers of the last used sheet and of the latest earlier used sheet with
    /// fewer parts. For used sheets with Index 0, 1 and 2 holding 5, 3 and 4 parts, it returns [2,
    /// 3]; if no earlier sheet has fewer parts, or fewer than two sheets are used, it returns null.
    /// </summary>
    private static int[]? LastTwoSheetIndexes(CoreNestingV2Result solution)
    {
        var orderedSheets = solution.Sheets.Where(s => s.Placed.Count > 0).OrderBy(s => s.Index).ToArray();
        if (orderedSheets.Length < 2)
            return null;
        var last = orderedSheets[^1];
        var previous = orderedSheets.SkipLast(1).LastOrDefault(s => s.Placed.Count < last.Placed.Count);
        return previous is null ? null : [previous.Index + 1, last.Index + 1];
    }

    /// <summary>
    /// Greedy joint repair: empties the selected sheets and re-places slotParts one at a time with
    /// TryChoosePlacement, which may put a part on any other used sheet as well. Returns null if
    /// the part sets differ or any part cannot be placed.
    /// </summary>
    private static CoreNestingV2Result? TryRebuildSelectedSheets(
        CoreNestingV2Result solution,
        IReadOnlyCollection<int> selectedSheetIndexes,
        IReadOnlyList<RalveTo.Core.PartShape> slotParts,
        RalveTo.Core.NestingSettings settings,
        CancellationToken cancellationToken,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy)
    {
        var rebuiltSheets = CloneSheets(solution.Sheets);
        var selectedSheets = rebuiltSheets
            .Where(s => selectedSheetIndexes.Contains(s.Index))
            .OrderBy(s => s.Index)
            .ToArray();
        // Sorted Id lists are compared with SequenceEqual, so duplicates count: sheets holding A,
        // A, B match only a request of A, A, B.
        var existingNames = selectedSheets
            .SelectMany(s => s.Placed)
            .Select(p => p.Candidate.Part.Id)
            .OrderBy(id => id, StringComparer.Ordinal);
        var requestedNames = slotParts.Select(p => p.Id).OrderBy(id => id, StringComparer.Ordinal);
        if (!existingNames.SequenceEqual(requestedNames))
            return null; // The joint repair composes already chosen slot groups.

        // Removing as many trailing parts as a sheet holds clears it entirely.
        foreach (var sheet in selectedSheets)
            sheet.RemoveTrailing(sheet.Placed.Count);
        // Sheets still in use come first in Index order and the cleared selected sheets last;
        // sheets that were empty and not selected are not offered.
        var reusableSheets = rebuiltSheets
            .Where(s => s.Placed.Count > 0)
            .OrderBy(s => s.Index)
            .Concat(selectedSheets)
            .ToArray();

        foreach (var part in slotParts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each placement is added before the next part is chosen, so later parts see earlier
            // ones as obstacles.
            var placement = TryChoosePlacement(part, reusableSheets, settings, cancellationToken, workloadPolicy);
            if (placement is null)
                return null;
            placement.Sheet.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
        }

        return solution with { Sheets = rebuiltSheets };
    }

    /// <summary>
    /// Rebuilds the highest-index used sheet from its own parts, either in place or turned 180° and
    /// mirrored through the centre of its effective area, then rechecks every part; any part
    /// outside the sheet or blocked makes the result null.
    /// </summary>
    private static CoreNestingV2Result? TryReplicateLastSheetHorizontally(
        CoreNestingV2Result solution,
        RalveTo.Core.NestingSettings settings,
        bool allowMirrorInSheetHalf,
        bool centerSheetGroup)
    {
        var source = solution.Sheets
            .Where(sheet => sheet.Placed.Count > 0)
            .OrderByDescending(sheet => sheet.Index)
            .FirstOrDefault();
        if (source is null || source.Placed.Count == 0)
            return null;
        var groupMinimumX = source.MinX;
        var groupMinimumY = source.MinY;
        // Centre of the occupied extent, used as the mirror point.
        var sourceCenterX = groupMinimumX + source.EffectiveWidth / 2.0;
        var sourceCenterY = groupMinimumY + source.EffectiveHeight / 2.0;
        var transformed = new List<(Candidate Candidate, double X, double Y)>(source.Placed.Count);
        var transformedTop = double.NegativeInfinity;
        foreach (var placed in source.Placed)
        {
            Candidate candidate;
            double x;
            double y;
            if (allowMirrorInSheetHalf)
            {
                // C# remainder keeps the sign, so a negative result is lifted into range: -270 +
                // 180 gives -90, which becomes 270.
                var angle = (placed.Candidate.AngleDegrees + 180.0) % 360.0;
                if (angle < 0.0)
                    angle += 360.0;
                // One part whose turned angle is not allowed cancels the whole mirror.
                if (!IsAllowedAngle(placed.Candidate.Part, settings, angle))
                    return null;
                candidate = Candidate.Create(placed.Candidate.Part, angle);
                // Point reflection of the bounding box about the centre: with centre x 100 and a
                // part spanning 10 to 30, the new minimum x is 200 - 30 = 170, so it spans 170 to
                // 190.
                x = 2.0 * sourceCenterX - placed.MaxX;
                y = 2.0 * sourceCenterY - placed.MaxY;
            }
            else
            {
                candidate = placed.Candidate;
                x = placed.MinX;
                y = placed.MinY;
            }
            transformed.Add((candidate, x, y));
            // Tracks the highest top edge of the moved group, using each part's original height.
            transformedTop = Math.Max(transformedTop, y + (placed.MaxY - placed.MinY));
        }

        var deltaX = 0.0;
        var deltaY = 0.0;
        // deltaX and deltaY stay 0 unless the group is recentred.
        if (centerSheetGroup)
        {
            deltaX = source.MinX - transformed.Min(transform => transform.X);
            // Moves the group back so its left edge matches the source's MinX, and its top edge
            // matches the top of the source's effective extent. A mirrored group can otherwise
            // drift away from the original footprint.
            deltaY = source.MinY + source.EffectiveHeight - transformedTop;
        }

        var rebuiltSheets = new List<SheetInstance>(solution.Sheets);
        var index = rebuiltSheets.FindIndex(sheet => sheet.Index == source.Index);
        if (index < 0)
            return null;
        // Parts go onto an empty copy one by one, so each check sees only the parts already
        // re-added.
        var rebuiltSheet = CreateEmptyCopy(source);
        // The same exact gap is used for the blocker test of every part.
        var exactGap = PolygonNestingEngine.SearchGap(settings);
        foreach (var (candidate, baseX, baseY) in transformed)
        {
            var x = baseX + deltaX;
            var y = baseY + deltaY;
            // Pairwise group translations cannot verify complete multi-group
            // containment of holes.  Re-run the same exact sheet membership
            // test used by the ordinary expansion path for every part.
            if (!IsCandidatePositionInsideSheet(candidate, x, y, rebuiltSheet) ||
                rebuiltSheet.FirstBlocker(candidate, x, y, exactGap, settings.AllowHoleNesting) is not null)
            {
                // One failing part rejects the whole replication rather than dropping it.
                return null;
            }
            rebuiltSheet.Add(PlacedPart.Create(candidate, x, y));
        }
        rebuiltSheets[index] = rebuiltSheet;
        return solution with { Sheets = rebuiltSheets };
    }

    private static bool IsAllowedAngle(RalveTo.Core.PartShape part, RalveTo.Core.NestingSettings settings, double angle)
    {
        // Folds any angle into 0 to 360: -90 becomes 270, 450 becomes 90; allowed angles then
        // match within 1e-6.
        var normalized = (angle % 360.0 + 360.0) % 360.0;
        return CoreNestingV2RotationAnalyzer.Analyze(part, settings)
            .AllowedAngles
            .Any(allowed => Math.Abs(normalized - allowed) <= 1e-6);
    }

    /// <summary>
    /// Repacks the last used sheet's parts alone, first at its full height and then in shorter
    /// envelopes taken from SqueezeSlackShares, keeping the best by CoreNestingV2Quality.Compare.
    /// The result is that solo single-sheet nest, not a copy of the whole solution.
    /// </summary>
    private static CoreNestingV2Result? TryCompressExistingSheets(
        CoreNestingV2Result solution,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CoreNestingV2ResolvedWorkloadPolicy workloadPolicy,
        CancellationToken cancellationToken)
    {
        var baseline = solution;
        var originalLast = baseline.Sheets
            .Where(s => s.Placed.Count > 0)
            .OrderBy(s => s.Index)
            .LastOrDefault();
        if (originalLast is null)
            return null;

        var last = CloneSheet(originalLast);
        // With fewer than two parts there is nothing to rearrange.
        if (last.Placed.Count < 2)
            return null;

        var parts = last.Placed.Select(p => p.Candidate.Part).ToArray();
        var soloOptions = CreateWorstCasePackingOptions(options, workloadPolicy);
        // The full-height pack is the starting incumbent and may be null if the parts do not all
        // fit.
        var current = PackTighterIntoEnvelope(parts, last.Height, last, settings, soloOptions, cancellationToken);
        var totalArea = parts.Sum(p => p.Area);

        // Height the parts would need if they tiled the width perfectly; the divisor is at least
        // 1. Width 1000, sheet height 2000 and part area 1,200,000 give 1200 and a slack of 800.
        var minimumHeight = totalArea / Math.Max(1, last.Width);
        var slack = last.Height - minimumHeight;
        // No slack means no shorter envelope could hold the area, so only the full-height pack is
        // returned.
        if (slack <= Eps)
            return current;

        foreach (var slackShare in SqueezeSlackShares)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // With slack 800 and a share of 0.5, the envelope is 2000 - 400 = 1600 tall.
            var squeezed = PackTighterIntoEnvelope(parts, last.Height - slack * slackShare, last, settings, soloOptions, cancellationToken);
            // The first share that cannot fit every part stops the loop; later shares are not
            // tried.
            if (squeezed is null)
                break;

            // A squeezed pack replaces the incumbent only if Compare ranks it strictly better, or
            // if there is no incumbent yet.
            if (current is null || CoreNestingV2Quality.Compare(squeezed, current) > 0)
                current = squeezed;
        }

        return current;
    }

    /// <summary>
    /// Nests the slot parts on one sheet twice, with bounding-box scoring on and then off, and
    /// keeps the run with the better remnants. Returns null when neither run puts every part on a
    /// single sheet.
    /// </summary>
    private static CoreNestingV2Result? TryEvaluateRemnantPair(
        RalveTo.Core.PartShape[] slotParts,
        RalveTo.Core.SheetDefinition sheet,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        CoreNestingV2Result? best = null;
        var bestBottomRightRemnant = double.NegativeInfinity;
        var bestOverallRemnant = double.NegativeInfinity;
        // Bounding-box scoring runs first, so on equal remnants its result stands.
        foreach (var useBoundingBoxScoring in new[] { true, false })
        {
            cancellationToken.ThrowIfCancellationRequested();
            var trialOptions = options with { UseDeepnestBoundingBoxScoring = useBoundingBoxScoring };
            var solution = new CoreNestingV2Engine(true, trialOptions)
                .Nest(slotParts, new SingleItemList<RalveTo.Core.SheetDefinition>(sheet), settings, cancellationToken);
            var placedSheets = solution.Sheets.Where(s => s.Placed.Count > 0).ToArray();
            // Runs that leave parts unplaced or spread onto more than one sheet are skipped.
            if (placedSheets.Length != 1 || solution.Unplaced.Count > 0)
                continue;

            var sheetInstance = placedSheets[0];
            // Both remnant areas are read from the single used sheet of the run.
            var bottomRightRemnant = sheetInstance.BestBottomRightRemnantShape.Area;
            var overallRemnant = sheetInstance.BestRemnantShape.Area;
            if (best is null)
            {
                best = solution;
                bestBottomRightRemnant = bottomRightRemnant;
                bestOverallRemnant = overallRemnant;
            }
            else if (bottomRightRemnant > bestBottomRightRemnant + Eps ||
                     (overallRemnant > bestOverallRemnant + Eps && bottomRightRemnant >= 40000.0))
            {
                // A later run wins on a larger bottom-right remnant, or on a larger overall
                // remnant when its own bottom-right remnant is at least 40000: with a first run at
                // 50000 and 80000, a second at 45000 and 90000 replaces it.
                best = solution;
                bestBottomRightRemnant = bottomRightRemnant;
                bestOverallRemnant = overallRemnant;
            }
        }

        // Null only if both runs were skipped.
        return best;
    }

    /// <summary>
    /// Nests the parts alone on one sheet like <paramref name="sheet"/> but only
    /// <paramref name="envelopeHeight"/> tall. The solo result counts only when every part lands
    /// on that one sheet; irregular stock has no such envelope.
    /// </summary>
    private static CoreNestingV2Result? PackTighterIntoEnvelope(
        RalveTo.Core.PartShape[] parts,
        double envelopeHeight,
        SheetInstance sheet,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        // Rejects envelopes of zero height, envelopes taller than the sheet, and stock that has
        // its own geometry.
        if (envelopeHeight <= Eps || envelopeHeight > sheet.Height + Eps || sheet.Stock?.Geometry is not null)
            return null;
        // The envelope copies the sheet's width and other properties and swaps in the envelope
        // height.
        var envelope = new RalveTo.Core.SheetDefinition(sheet.Width, envelopeHeight, 1, sheet.Priority, sheet.Thickness,
            sheet.Material, sheet.Stock, sheet.CuttingToolDiameter);
        var solo = new CoreNestingV2Engine(true, options)
            .Nest(parts, new SingleItemList<RalveTo.Core.SheetDefinition>(envelope), settings, cancellationToken);
        // The solo nest counts only if nothing is unplaced and exactly one sheet holds parts.
        return solo.Unplaced.Count == 0 && solo.Sheets.Count(s => s.Placed.Count > 0) == 1 ? solo : null;
    }
}
