/*
 * Tries to place optional parts left unplaced by a finished nesting run onto sheets that are
 * already in use, without opening new sheets. Add groups matching optional copies and repeatedly
 * asks SearchForPart for a spot for each group's front copy, placing results on cloned sheets.
 * SearchForPart picks sheets through SheetChoicesFor and prefilters each rotation with
 * CanPlaceArea. It then tries remnant-rectangle corners, NFP, contact-point and coarse grid
 * searches, and finally an exact grid pass, and CreatePlacement checks every position found. The
 * filled layout replaces the input only if it passes the final safety validation and keeps the
 * same used-sheet and required-part counts.
 */
namespace RalveTo.Nesting;

using System.Diagnostics;
using RalveTo.Core;

internal static class CoreNestingV2OptionalFill
{
    /// <summary>
    /// Tolerance for the remnant fit test and the sheet-bounds check, so coordinates that overshoot
    /// only by floating-point noise still count as inside.
    /// </summary>
    private const double Epsilon = 1e-07;

    /// <summary>
    /// Returns the input unchanged when there is nothing to fill. Otherwise it adds fill telemetry
    /// and this step's elapsed time to both TotalElapsed and EngineElapsed. It replaces Sheets and
    /// Unplaced only when at least one part was placed and the filled layout passed validation.
    /// </summary>
    public static CoreNestingV2Result Add(
        CoreNestingV2Result result,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        var optionalUnits = result.Unplaced
            .Where(part => part.IsOptional)
            .ToArray();
        // Fill only runs on top of a complete required layout: with no used sheet there is nowhere
        // to place, and with required parts still unplaced the result is returned as is.
        if (optionalUnits.Length == 0
            || result.UsedSheetCount == 0
            || result.UnplacedRequiredCount != 0)
        {
            return result;
        }

        var stopwatch = Stopwatch.StartNew();
        // All placements go onto this working list rather than result.Sheets, so the rejection
        // paths below can return the input sheets as they were.
        var sheets = CloneSheets(result.Sheets);
        var unplaced = result.Unplaced.ToList();
        // This counts unplaced parts that are not Overproduction copies. Overproduction groups stay locked until
        // this reaches zero. If any such part never fits, Overproduction copies are never tried.
        var remainingOptional = unplaced.Count(part =>
            part.ToleranceCopyKind != ToleranceCopyKind.Overproduction);
        // Record equality compares the Outline and Holes arrays by reference, so copies land in
        // one group only when they share those array instances. The order tries lower
        // ToleranceCopyKind values first, then higher priority, then larger area, with the base
        // name as a stable tiebreak.
        var groups = optionalUnits
            .GroupBy(FillGroupKey.From)
            .Select(group => new FillGroup(group.Key, group.ToList()))
            .OrderBy(group => group.Key.ToleranceCopyKind)
            .ThenByDescending(group => group.Key.Priority)
            .ThenByDescending(group => group.Key.Area)
            .ThenBy(group => group.Key.BaseName, StringComparer.Ordinal)
            .ToArray();
        var placedCount = 0;
        var attempts = 0;
        var counters = new FillCounters();

        bool placedInPass;
        // Passes repeat while something was placed. A Overproduction group skipped in one pass can become
        // eligible in the next once remainingOptional hits zero.
        do
        {
            placedInPass = false;
            foreach (var group in groups)
            {
                if (group.Key.ToleranceCopyKind == ToleranceCopyKind.Overproduction
                    && remainingOptional > 0)
                {
                    continue;
                }

                // Copies are taken from the front. The first copy that finds no spot ends this
                // group for the current pass, and its remaining copies are retried only if a later
                // pass runs.
                while (group.Copies.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var part = group.Copies[0];
                    attempts++;
                    var placement = SearchForPart(
                        part,
                        sheets,
                        settings,
                        cancellationToken,
                        counters);
                    if (placement is null)
                    {
                        break;
                    }

                    placement.Sheet.Add(PlacedPart.Create(
                        placement.Candidate,
                        placement.X,
                        placement.Y));
                    group.Copies.RemoveAt(0);
                    unplaced.Remove(part);
                    // Only placements of non-Overproduction copies count down toward unlocking the
                    // Overproduction groups.
                    if (part.ToleranceCopyKind != ToleranceCopyKind.Overproduction)
                    {
                        remainingOptional--;
                    }
                    placedCount++;
                    placedInPass = true;
                }
            }
        }
        while (placedInPass && groups.Any(group => group.Copies.Count > 0));

        stopwatch.Stop();
        // Attempts counts every SearchForPart call, including the failing one that ends a group's
        // inner loop.
        var workload = CoreNestingV2WorkloadSnapshot.Create(
            (CoreNestingV2WorkUnit.OptionalFillPlacementAttempt, attempts),
            (CoreNestingV2WorkUnit.OptionalFillCandidatePosition,
                counters.CandidatePositions),
            (CoreNestingV2WorkUnit.OptionalFillExactGridSearch,
                counters.ExactGridSearches));
        // Nothing placed: only telemetry is added. Sheets and Unplaced stay the input's, and
        // OptionalFillPlaced keeps its value from result.
        if (placedCount == 0)
        {
            return result with
            {
                TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
                EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
                OptionalFillAttempted = true,
                OptionalFillUsedSheetCountBefore = result.UsedSheetCount,
                OptionalFillWasteAreaBefore = result.WasteArea,
                OptionalFillLastRecoverableRemnantAreaBefore =
                    result.LastRecoverableRemnantArea,
                OptionalFillRequested = optionalUnits.Length,
                OptionalFillPlacementAttempts = attempts,
                OptionalFillCandidatePositions = counters.CandidatePositions,
                OptionalFillExactGridSearches = counters.ExactGridSearches,
                OptionalFillElapsed = stopwatch.Elapsed,
                Workload = result.Workload.Add(workload)
            };
        }

        // The filled layout is accepted only if it is safe and the fill changed neither the number
        // of used sheets nor the number of placed non-optional parts. Otherwise the input layout
        // is returned with OptionalFillSafetyRejected set, and every placement made here is
        // dropped.
        var safety = FinalLayoutSafety.Validate(sheets, settings);
        if (!safety.IsSafe
            || sheets.Count(sheet => sheet.IsUsed) != result.UsedSheetCount
            || sheets.Sum(sheet => sheet.Placed.Count(placed =>
                !placed.Candidate.Part.IsOptional)) != result.PlacedRequiredCount)
        {
            return result with
            {
                TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
                EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
                OptionalFillAttempted = true,
                OptionalFillUsedSheetCountBefore = result.UsedSheetCount,
                OptionalFillWasteAreaBefore = result.WasteArea,
                OptionalFillLastRecoverableRemnantAreaBefore =
                    result.LastRecoverableRemnantArea,
                OptionalFillRequested = optionalUnits.Length,
                OptionalFillPlacementAttempts = attempts,
                OptionalFillCandidatePositions = counters.CandidatePositions,
                OptionalFillExactGridSearches = counters.ExactGridSearches,
                OptionalFillElapsed = stopwatch.Elapsed,
                OptionalFillSafetyRejected = true,
                Workload = result.Workload.Add(workload)
            };
        }

        return result with
        {
            Sheets = sheets,
            Unplaced = unplaced,
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            OptionalFillAttempted = true,
            OptionalFillUsedSheetCountBefore = result.UsedSheetCount,
            OptionalFillWasteAreaBefore = result.WasteArea,
            OptionalFillLastRecoverableRemnantAreaBefore =
                result.LastRecoverableRemnantArea,
            OptionalFillRequested = optionalUnits.Length,
            OptionalFillPlaced = placedCount,
            OptionalFillPlacementAttempts = attempts,
            OptionalFillCandidatePositions = counters.CandidatePositions,
            OptionalFillExactGridSearches = counters.ExactGridSearches,
            OptionalFillElapsed = stopwatch.Elapsed,
            Workload = result.Workload.Add(workload)
        };
    }

    /// <summary>
    /// Returns the first acceptable placement, or null when no sheet takes the part. Phase one
    /// walks the ordered sheets and, inside each sheet, the rotations by ascending angle. For each,
    /// it tries the remnant corners, then NFP, then contact points, then a non-exact grid scan,
    /// each only when the one before returned null. Phase two repeats the walk with an exact grid
    /// scan, so it runs only after every cheaper search failed on every sheet.
    /// </summary>
    private static FillPlacement? SearchForPart(
        PartShape part,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        FillCounters counters)
    {
        var sheetCandidates = SheetChoicesFor(part, sheets);
        if (sheetCandidates.Length == 0)
        {
            return null;
        }

        var gap = PolygonNestingEngine.SearchGap(settings);
        var candidates = PolygonNestingEngine.AnglesFor(part, settings)
            .Select(angle => Candidate.Create(part, angle))
            .OrderBy(candidate => candidate.AngleDegrees)
            .ToArray();
        foreach (var sheet in sheetCandidates)
        {
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rotations that cannot fit by bounding box or by free area are skipped before any
                // position search is spent on them.
                if (!CanPlaceArea(part, candidate, sheet))
                {
                    continue;
                }

                // A corner rejected by CreatePlacement just moves on to the next corner, and then
                // to the general searches.
                foreach (var position in ReusableRemnantPositions(
                    sheet.LargestRemnantRectangle,
                    candidate,
                    gap))
                {
                    counters.CandidatePositions++;
                    var remnantPlacement = CreatePlacement(
                        candidate,
                        sheet,
                        position,
                        gap,
                        settings);
                    if (remnantPlacement is not null)
                    {
                        return remnantPlacement;
                    }
                }

                // Each position these searches report is counted through the callback, which only
                // increments the counter and returns true.
                var nfpPosition = NfpPlacementSearch.Search(
                    candidate,
                    sheet,
                    gap,
                    settings.AllowHoleNesting,
                    true,
                    cancellationToken,
                    () =>
                    {
                        counters.CandidatePositions++;
                        return true;
                    });
                var contactPosition = nfpPosition
                    ?? PlacementSearch.SearchByContactPoints(
                        candidate,
                        sheet,
                        gap,
                        settings.AllowHoleNesting,
                        settings.ConcavityThreshold,
                        cancellationToken,
                        () =>
                        {
                            counters.CandidatePositions++;
                            return true;
                        });
                var searchPosition = contactPosition
                    ?? PlacementSearch.Search(
                        candidate,
                        sheet,
                        gap,
                        settings.GridStep,
                        settings.AllowHoleNesting,
                        settings.ConcavityThreshold,
                        cancellationToken,
                        () =>
                        {
                            counters.CandidatePositions++;
                            return true;
                        },
                        exactScan: false,
                        exactJumpTarget: true);
                // searchPosition is null when all three searches fail; CreatePlacement then
                // returns null and the next rotation is tried.
                var placement = CreatePlacement(
                    candidate,
                    sheet,
                    searchPosition,
                    gap,
                    settings);
                if (placement is not null)
                {
                    return placement;
                }
            }
        }

        foreach (var sheet in sheetCandidates)
        {
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!CanPlaceArea(part, candidate, sheet))
                {
                    continue;
                }

                // Counts exact scans started, whether or not they find a position.
                counters.ExactGridSearches++;
                var position = PlacementSearch.Search(
                    candidate,
                    sheet,
                    gap,
                    settings.GridStep,
                    settings.AllowHoleNesting,
                    settings.ConcavityThreshold,
                    cancellationToken,
                    () =>
                    {
                        counters.CandidatePositions++;
                        return true;
                    },
                    exactScan: true,
                    exactJumpTarget: true);
                var placement = CreatePlacement(
                    candidate,
                    sheet,
                    position,
                    gap,
                    settings);
                if (placement is not null)
                {
                    return placement;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Yields up to eight positions inside the sheet's largest remnant rectangle: its four corners
    /// flush, and each corner moved inward by gap on both axes. Nothing is yielded when the rotated
    /// candidate does not fit the rectangle. Positions equal after rounding to millionths are
    /// yielded once. For example, with rectangle X 100, width 40 and candidate width 40, endX is
    /// also 100, so (endX, baseY) repeats (baseX, baseY) and is skipped; with gap 0 every inset
    /// position repeats its flush one.
    /// </summary>
    private static IEnumerable<(double X, double Y)> ReusableRemnantPositions(
        SheetRemnantRectangle rectangle,
        Candidate candidate,
        double gap)
    {
        if (rectangle.Width + Epsilon < candidate.Width
            || rectangle.Height + Epsilon < candidate.Height)
        {
            yield break;
        }

        var baseX = rectangle.X;
        var baseY = rectangle.Y;
        var endX = rectangle.X + rectangle.Width - candidate.Width;
        var endY = rectangle.Y + rectangle.Height - candidate.Height;
        var seen = new HashSet<(long X, long Y)>();
        var positions = new[]
        {
            (baseX, baseY),
            (baseX + gap, baseY + gap),
            (endX, baseY),
            (endX - gap, baseY + gap),
            (baseX, endY),
            (baseX + gap, endY - gap),
            (endX, endY),
            (endX - gap, endY - gap)
        };
        foreach (var (x, y) in positions)
        {
            var key = ((long)Math.Round(x * 1000000D),
                (long)Math.Round(y * 1000000D));
            if (seen.Add(key))
            {
                yield return (x, y);
            }
        }
    }

    /// <summary>
    /// Turns a search result into a placement or null. The settings and gap are first adjusted for
    /// this sheet's cutting tool, and those adjusted values drive refinement and the final checks,
    /// so a position found with the unadjusted gap can still be rejected here. The final spot must
    /// lie inside the sheet's effective area within Epsilon and have no blocker at the adjusted
    /// gap.
    /// </summary>
    private static FillPlacement? CreatePlacement(
        Candidate candidate,
        SheetInstance sheet,
        (double X, double Y)? position,
        double gap,
        NestingSettings settings)
    {
        settings = sheet.ApplyCuttingTool(settings);
        gap = sheet.SearchGap(gap);
        if (position is null)
        {
            return null;
        }

        double x;
        double y;
        // With adaptive refinement the search position is only a starting point; the bounds and
        // blocker checks below apply to the refined coordinates.
        if (settings.AdaptiveRefinement)
        {
            var refined = PlacementSearch.RefineAdaptive(
                candidate,
                position.Value.X,
                position.Value.Y,
                sheet,
                gap,
                settings.GridStep,
                settings.RefineFloorFor(candidate.Width, candidate.Height),
                settings.MaxRefineLevels,
                settings.AllowHoleNesting);
            (x, y) = refined;
        }
        else
        {
            (x, y) = position.Value;
        }

        if (x < sheet.MinX - Epsilon
            || y < sheet.MinY - Epsilon
            || x + candidate.Width > sheet.MinX + sheet.EffectiveWidth + Epsilon
            || y + candidate.Height > sheet.MinY + sheet.EffectiveHeight + Epsilon)
        {
            return null;
        }

        if (sheet.FirstBlocker(
                candidate,
                x,
                y,
                gap,
                settings.AllowHoleNesting) is not null)
        {
            return null;
        }

        return new FillPlacement(sheet, candidate, x, y);
    }

    /// <summary>
    /// A necessary but not sufficient prefilter. The candidate's bounding box must fit the sheet's
    /// effective size, and the part's area must not exceed the effective area minus the area
    /// already placed. For example, on a 1000 by 500 effective sheet with 480000 placed, 20000 is
    /// free. A part of area 25000 is skipped, while one of 15000 goes on to the position searches,
    /// which can still fail because the free area may be scattered.
    /// </summary>
    private static bool CanPlaceArea(
        PartShape part,
        Candidate candidate,
        SheetInstance sheet)
    {
        const double epsilon = 0.0000001;
        return candidate.Width <= sheet.EffectiveWidth + epsilon
            && candidate.Height <= sheet.EffectiveHeight + epsilon
            && sheet.EffectiveWidth * sheet.EffectiveHeight - sheet.PlacedArea + epsilon
                >= part.Area;
    }

    /// <summary>
    /// Lists used sheets that accept the part, in search order. For a part with a priority group
    /// and PreferSameSheet mode, the list shrinks to sheets already holding a part of that group,
    /// unless no such sheet exists. Sheets holding the group come first, then higher sheet
    /// priority, then lower index. An empty group name skips the group ordering.
    /// </summary>
    private static SheetInstance[] SheetChoicesFor(
        PartShape part,
        IReadOnlyList<SheetInstance> sheets)
    {
        IEnumerable<SheetInstance> usableSheets = sheets.Where(sheet =>
            sheet.IsUsed && sheet.Accepts(part));
        if (part.PriorityGroup.Length > 0
            && part.GroupingMode == PartGroupingMode.PreferSameSheet)
        {
            var preferred = usableSheets
                .Where(sheet => SheetHasPriorityGroup(sheet, part.PriorityGroup))
                .ToArray();
            if (preferred.Length > 0)
            {
                usableSheets = preferred;
            }
        }
        return usableSheets
            .OrderByDescending(sheet =>
                part.PriorityGroup.Length > 0
                && SheetHasPriorityGroup(sheet, part.PriorityGroup))
            .ThenByDescending(sheet => sheet.Priority)
            .ThenBy(sheet => sheet.Index)
            .ToArray();
    }

    /// <summary>
    /// Group names match ignoring case, so parts whose group names differ only in letter case count
    /// as the same group.
    /// </summary>
    private static bool SheetHasPriorityGroup(
        SheetInstance sheet,
        string groupName)
    {
        return sheet.Placed.Any(placed => string.Equals(
            placed.Candidate.Part.PriorityGroup,
            groupName,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the working sheets for Add by cloning each sheet through DeferredSheetStock and
    /// adding its existing placed parts in their original order.
    /// </summary>
    private static List<SheetInstance> CloneSheets(
        IReadOnlyList<SheetInstance> sheets)
    {
        var clones = new List<SheetInstance>(sheets.Count);
        foreach (var sheet in sheets)
        {
            var clone = DeferredSheetStock.Clone(sheet);
            foreach (var placed in sheet.Placed)
            {
                clone.Add(placed);
            }
            clones.Add(clone);
        }
        return clones;
    }

    /// <summary>
    /// Fields that make two unplaced copies interchangeable for fill; Area, Priority, BaseName and
    /// ToleranceCopyKind also set the group order in Add.
    /// </summary>
    private sealed record FillGroupKey(
        string BaseName,
        long GeometryVersion,
        Point2D[] Outline,
        Hole[] Holes,
        double Thickness,
        string MaterialKey,
        bool GrainLocked,
        int Priority,
        string PriorityGroup,
        PartGroupingMode GroupingMode,
        ToleranceCopyKind ToleranceCopyKind,
        double Area)
    {
        /// <summary>
        /// BaseName comes from the part Id through PartAccounting, so copies with different Ids can
        /// share one key.
        /// </summary>
        public static FillGroupKey From(PartShape part)
        {
            return new FillGroupKey(
                PartAccounting.BaseName(part.Id),
                part.GeometryVersion,
                part.Outline,
                part.Holes,
                part.Thickness,
                part.MaterialKey,
                part.GrainLocked,
                part.Priority,
                part.PriorityGroup,
                part.GroupingMode,
                part.ToleranceCopyKind,
                part.Area);
        }
    }

    /// <summary>
    /// Copies is consumed from the front by Add, and a group is finished once it is empty.
    /// </summary>
    private sealed record FillGroup(
        FillGroupKey Key,
        List<PartShape> Copies);

    /// <summary>
    /// The chosen sheet, the rotated candidate and the coordinates that Add passes to
    /// PlacedPart.Create.
    /// </summary>
    private sealed record FillPlacement(
        SheetInstance Sheet,
        Candidate Candidate,
        double X,
        double Y);

    /// <summary>
    /// A reference type, so the counting callbacks in SearchForPart increment the same totals that
    /// Add reports; one instance lives for a whole Add call.
    /// </summary>
    private sealed class FillCounters
    {
        public long CandidatePositions { get; set; }

        public int ExactGridSearches { get; set; }
    }
}
