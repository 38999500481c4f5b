/*
 * Places single parts and two-part pairs onto sheets, and picks a mixed partner for a part. The
 * partner search keeps partners with distinct geometry and ranks them by how closely their
 * rotation offset lines up with the part's angle step. It then builds filler templates for the
 * three best and keeps the highest savings ratio. Pair placement tries existing sheet tiers in
 * order before falling back to deduplicated empty sheets. On each sheet it collects anchors from a
 * spot search and from four-part block tiling, then rejects any anchor that leaves the sheet or
 * collides. Single-part placement builds one work item per sheet and rotation, reuses or computes
 * evaluations (in parallel when there are several), and merges results in work-item order into
 * counters, rejections, sheet failure caches and the best proposal.
 */
using Clipper2Lib;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    /// <summary>
    /// Returns (-1, null) in three cases: no accepting sheet has a positive usable size, no
    /// candidate passes the filters, or every filler attempt returns null. Scanning starts at index
    /// 1, so parts[0] is never considered as a partner.
    /// </summary>
    private static (int PartnerIndex, PartPairTemplate Template) FindMixedFourPartner(
        IReadOnlyList<PartShape> parts,
        PartShape part,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        Func<bool> isAuthoritative,
        CancellationToken cancellationToken)
    {
        // The width and height maxima are taken independently over accepting sheets, so the bound
        // passed to the filler can pair one sheet's width with another's height. Example:
        // accepting sheets of 1000x500 and 600x800 give a bound of 1000x800.
        var maximumEffectiveWidth = 0.0;
        var maximumEffectiveHeight = 0.0;

        foreach (var sheet in sheets)
        {
            if (!sheet.Accepts(part))
            {
                continue;
            }

            maximumEffectiveWidth = Math.Max(maximumEffectiveWidth, sheet.EffectiveWidth);
            maximumEffectiveHeight = Math.Max(maximumEffectiveHeight, sheet.EffectiveHeight);
        }

        // If no sheet accepts the part, both maxima stay 0 and the search ends before any partner
        // is examined.
        if (maximumEffectiveWidth <= 0.0 || maximumEffectiveHeight <= 0.0)
        {
            return (-1, null);
        }

        var offsetA = CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(part, settings);
        // A non-positive step becomes 360. The modulo then leaves the normalized delta unchanged,
        // so distance is simply the shorter way round the circle.
        var step = settings.AngleStepDegrees > 0.0 ? settings.AngleStepDegrees : 360.0;
        // Seeding the set with the part's own geometry version excludes partners with identical
        // geometry. Add returning false keeps only the first index of each later geometry version.
        var seenGeometryVersions = new HashSet<long> { part.GeometryVersion };
        var candidatePartnerIndices = new List<(int Index, double OffsetDistance)>();
        // Only the first MaximumMixedPairPartnerScan entries are examined, whatever the list
        // length.
        var scanLimit = Math.Min(parts.Count, MaximumMixedPairPartnerScan);

        for (var index = 1; index < scanLimit; index++)
        {
            var partner = parts[index];
            if (!seenGeometryVersions.Add(partner.GeometryVersion) ||
                !MixedPartPairing.ArePartsCompatible(part, partner))
            {
                continue;
            }

            var partnerOffset = CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(partner, settings);
            // Distance is how far the partner's offset sits from the part's angle grid. Example
            // with step 90: offsets 10 and 100 give delta 90 % 90 = 0, distance 0. Offsets 10 and
            // 55 give delta 45, distance min(45, 45) = 45.
            var rawDelta = NormalizeAngle(partnerOffset - offsetA) % step;
            candidatePartnerIndices.Add((index, Math.Min(rawDelta, step - rawDelta)));
        }

        var bestPartnerIndex = -1;
        PartPairTemplate bestTemplate = null;

        // Only the three best-aligned candidates reach the filler. Ordering ties by lower index
        // keeps the choice deterministic.
        foreach (var candidatePartner in candidatePartnerIndices
                     .OrderBy(candidatePartner => candidatePartner.OffsetDistance)
                     .ThenBy(candidatePartner => candidatePartner.Index)
                     .Take(3))
        {
            var partnerIndex = candidatePartner.Index;

            cancellationToken.ThrowIfCancellationRequested();
            // When isAuthoritative reports false the loop stops, but the best template found so
            // far is still returned.
            if (!isAuthoritative())
            {
                break;
            }

            // The filler gets the combined maximum sheet bounds, so a template can be built even
            // if no single sheet fits both dimensions.
            var template = MixedPartPairing.TryCreateBestFiller(
                part,
                parts[partnerIndex],
                settings,
                maximumEffectiveWidth,
                maximumEffectiveHeight,
                cancellationToken,
                false);
            if (template is null)
            {
                continue;
            }

            // A later template must beat the current one by more than 1e-9. On near-equal savings
            // the earlier, better-aligned candidate is kept.
            if (bestTemplate is null || template.SavingsRatio > bestTemplate.SavingsRatio + 1e-9)
            {
                bestTemplate = template;
                bestPartnerIndex = partnerIndex;
            }
        }

        return (bestPartnerIndex, bestTemplate);
    }

    /// <summary>
    /// Returns the first index from 1 onward whose part matches on geometry version and every
    /// listed attribute, or -1 when none does. PriorityGroup is compared case-insensitively and
    /// thickness within 1e-6.
    /// </summary>
    private static int FindMixedPartnerIndex(
        IReadOnlyList<PartShape> parts,
        PartShape part)
    {
        for (var index = 1; index < parts.Count; index++)
        {
            var candidate = parts[index];
            if (candidate.GeometryVersion == part.GeometryVersion &&
                candidate.Outline == part.Outline &&
                candidate.Holes == part.Holes &&
                candidate.IsOptional == part.IsOptional &&
                candidate.ToleranceCopyKind == part.ToleranceCopyKind &&
                candidate.Priority == part.Priority &&
                candidate.GrainLocked == part.GrainLocked &&
                candidate.GroupingMode == part.GroupingMode &&
                string.Equals(candidate.PriorityGroup, part.PriorityGroup, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(candidate.Thickness - part.Thickness) <= 1e-6 &&
                candidate.MaterialKey == part.MaterialKey)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Parts without a priority group are always included and PriorityOnly parts never are. Any
    /// other grouped part is excluded only when includeOptional is true and its mode is
    /// RequiredOnly. Example: a RequiredOnly part gives true with includeOptional false and false
    /// with includeOptional true.
    /// </summary>
    private static bool IncludePartnerOnlyDrawing(PlacedPart placement, bool includeOptional)
    {
        var part = placement.Candidate.Part;
        if (part.PriorityGroup.Length == 0)
        {
            return true;
        }

        if (part.GroupingMode == PartGroupingMode.PriorityOnly)
        {
            return false;
        }

        return !includeOptional ||
            part.GroupingMode != PartGroupingMode.RequiredOnly;
    }

    /// <summary>
    /// Sheet indices are joined with commas into the key, so the same part checked against a
    /// different eligible sheet set gets its own entry. Example: sheets 0 and 2 give "0,2".
    /// </summary>
    private static OnePartRepairFailureCacheKey CreateOnePartRepairFailureCacheKey(
        PartShape part,
        IReadOnlyList<SheetInstance> eligibleSheets)
    {
        return new OnePartRepairFailureCacheKey(
            part.GeometryVersion,
            part.Outline,
            part.Holes,
            part.GrainLocked,
            BitConverter.DoubleToInt64Bits(part.Thickness),
            part.MaterialKey,
            part.Priority,
            part.PriorityGroup,
            part.GroupingMode,
            string.Join(',', eligibleSheets.Select(static sheet => sheet.Index)));
    }

    /// <summary>
    /// Charges a cached failure's recorded position counts against both budgets, so replaying a
    /// cache hit costs what the original search cost. Returns false without charging either budget
    /// when either lacks room.
    /// </summary>
    private static bool TryConsumeCachedOnePartRepairFailureBudget(
        OnePartRepairFailureCacheEntry evidence,
        CoreNestingV2WorkBudget workBudget,
        CoreNestingV2WorkBudget gridWorkBudget)
    {
        // Remaining room is Maximum minus Started. Example: Maximum 1000, Started 900 and evidence
        // of 150 positions gives false, and nothing is consumed.
        if (evidence.CandidatePositions > workBudget.Maximum - workBudget.Started ||
            evidence.GridCandidatePositions > gridWorkBudget.Maximum - gridWorkBudget.Started)
        {
            return false;
        }

        // Zero counts skip TryStart. A refusal after the pre-check is treated as an inconsistent
        // budget and throws.
        if (evidence.CandidatePositions > 0 && !workBudget.TryStart(evidence.CandidatePositions))
        {
            throw new InvalidOperationException(EngineMessage.Txt(
                "Work budget for candidate positions was exhausted while replaying a cached placement failure.",
                "Гүйцэтгэлийн төсөв кэшэлсэн төлөвлөлтийн алдааг дахин үзэж байх явцад эцсэлсэн байна."));
        }

        if (evidence.GridCandidatePositions > 0 &&
            !gridWorkBudget.TryStart(evidence.GridCandidatePositions))
        {
            throw new InvalidOperationException(EngineMessage.Txt(
                "Work budget for fine grid candidate positions was exhausted while replaying a cached placement failure.",
                "Гүйцэтгэлийн төсөв барааны нарийн торын байршлыг кэшэлсэн төлөвлөлтийн алдааг дахин үзэж байх явцад эцсэлсэн байна."));
        }

        return true;
    }

    /// <summary>
    /// Returns true only when refinement is enabled, the step is positive, the grain is not locked,
    /// and the angle relative to the part's alignment offset is off the step grid.
    /// </summary>
    private static bool ShouldRefineAngle(PartShape part, double angle, NestingSettings settings)
    {
        if (!settings.AdaptiveAngleRefinement ||
            settings.AngleStepDegrees <= 0.0 ||
            part.GrainLocked)
        {
            return false;
        }

        var coreAngle = NormalizeAngle(angle - CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(part, settings));
        // Example with step 15 and offset 0: angle 22.5 rounds 1.5 to 2, giving 30. The difference
        // 7.5 exceeds 1e-6, so the result is true. Angle 30 gives false.
        var refinedAngle = Math.Round(coreAngle / settings.AngleStepDegrees) * settings.AngleStepDegrees;
        return Math.Abs(NormalizeAngle(refinedAngle) - coreAngle) > 1e-6;
    }

    private static double NormalizeAngle(double angle)
    {
        // C# remainder keeps the dividend's sign, so -30 % 360 is -30 and becomes 330. Similarly
        // 720 becomes 0, so results lie in [0, 360).
        var normalized = angle % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }

    /// <summary>
    /// Existing sheet tiers are tried in the order SelectExistingSheetTiers yields them, and the
    /// first tier giving any placement wins. Empty sheets are searched only after every tier fails.
    /// Searches on existing tiers count into nfpSearches; those on empty sheets count into
    /// gridFallbacks.
    /// </summary>
    private static SheetPairPlacement FindPairPlacement(
        PartShape partA,
        PartShape partB,
        PartPairTemplate template,
        PartFourTemplate fourTemplate,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        CoreNestingV2ConstraintSession constraints,
        ref int nfpSearches,
        ref int gridFallbacks,
        ref int holeSearches,
        CancellationToken cancellationToken,
        IReadOnlyList<PartPairTemplate> alternatives = null,
        IReadOnlyList<PartShape> future = null)
    {
        // With more than one alternative, `template` is not used and the list overload ranks every
        // alternative per sheet. With zero or one alternative, the single `template` drives the
        // search.
        if (alternatives is { Count: > 1 })
        {
            // A missing future list becomes empty, so capacity counting in the list overload
            // always gets a list.
            foreach (var eligibleSheets in constraints.SelectExistingSheetTiers(partA, sheets))
            {
                var selected = FindPairPlacement(
                    partA,
                    partB,
                    alternatives,
                    fourTemplate,
                    eligibleSheets,
                    settings,
                    future ?? Array.Empty<PartShape>(),
                    ref nfpSearches,
                    ref holeSearches,
                    cancellationToken);
                if (selected is not null)
                {
                    return selected;
                }
            }

            // Empty sheets of identical setup are collapsed first, so each distinct empty sheet
            // kind is searched once.
            return FindPairPlacement(
                partA,
                partB,
                alternatives,
                fourTemplate,
                BuildPreparationSheets(
                    constraints.SelectEmptySheets(partA, sheets)),
                settings,
                future ?? Array.Empty<PartShape>(),
                ref gridFallbacks,
                ref holeSearches,
                cancellationToken);
        }

        // Rotated candidates are built once and reused for every tier and for the empty-sheet
        // fallback.
        var candidateA = Candidate.Create(partA, template.AngleA);
        var candidateB = Candidate.Create(partB, template.AngleB);

        foreach (var eligibleSheets in constraints.SelectExistingSheetTiers(partA, sheets))
        {
            var selected = FindPairPlacement(
                eligibleSheets,
                candidateA,
                candidateB,
                template,
                fourTemplate,
                settings,
                ref nfpSearches,
                ref holeSearches,
                cancellationToken);
            if (selected is not null)
            {
                return selected;
            }
        }

        return FindPairPlacement(
            BuildPreparationSheets(
                constraints.SelectEmptySheets(partA, sheets)),
            candidateA,
            candidateB,
            template,
            fourTemplate,
            settings,
            ref gridFallbacks,
            ref holeSearches,
            cancellationToken);
    }

    private static SheetInstance[] BuildPreparationSheets(
        IEnumerable<SheetInstance> sheets)
    {
        // Sheets sharing size, thickness, material, stock and cutting tool are reduced to one, the
        // first by input order, then sorted by highest priority and lowest index.
        return sheets
            .GroupBy(sheet => (
                sheet.Width,
                sheet.Height,
                sheet.Thickness,
                sheet.MaterialKey,
                sheet.Stock?.Key,
                sheet.CuttingToolDiameter,
                sheet.CuttingGap))
            .Select(sheet => sheet.First())
            .OrderByDescending(sheet => sheet.Priority)
            .ThenBy(sheet => sheet.Index)
            .ToArray();
    }

    /// <summary>
    /// Finds the best anchor across all given sheets for one fixed pair of rotated candidates,
    /// ranked with IsBetter, or returns null. nfpSearches rises once per sheet that passes the area
    /// filter. holeSearches rises once per newly added four-block anchor.
    /// </summary>
    private static SheetPairPlacement FindPairPlacement(
        IEnumerable<SheetInstance> sheets,
        Candidate candidateA,
        Candidate candidateB,
        PartPairTemplate template,
        PartFourTemplate fourTemplate,
        NestingSettings settings,
        ref int nfpSearches,
        ref int holeSearches,
        CancellationToken cancellationToken)
    {
        // The global search gap is adjusted per sheet by SearchGap and then used as the spacing
        // for every blocker and clash test on that sheet.
        var gapReal = PolygonNestingEngine.SearchGap(settings);
        SheetPairPlacement selected = null;

        foreach (var sheet in sheets)
        {
            var offset = sheet.SearchGap(gapReal);
            cancellationToken.ThrowIfCancellationRequested();

            // Free area is the usable rectangle minus placed area, which is a necessary condition
            // only. Example: a 100x50 sheet with 4900 placed leaves 100, so a pair of 60 + 50 =
            // 110 is skipped.
            var freeArea = sheet.EffectiveWidth * sheet.EffectiveHeight - sheet.PlacedArea;
            var pairArea = candidateA.Part.Area + candidateB.Part.Area;
            if (freeArea + 1e-7 < pairArea)
            {
                continue;
            }

            nfpSearches++;
            var candidate = PairPlacementSearch.FindSpot(
                candidateA,
                candidateB,
                template,
                sheet,
                offset,
                settings.GridStep,
                settings.AllowHoleNesting,
                cancellationToken);
            // Anchors are keyed by coordinates scaled by 1000 and rounded, so anchors within
            // rounding of each other collapse to one. Example: 12.3449 and 12.3451 both map to
            // 12345.
            var positions = new Dictionary<(long X, long Y), (double DownX, double DownY, bool Reflected)>();
            if (candidate is not null)
            {
                // TryAdd keeps the first entry. A spot-search anchor therefore wins over a
                // coinciding four-block anchor and keeps reflected false.
                Add(candidate.Value.originX, candidate.Value.originY, reflected: false);
            }

            if (fourTemplate is not null)
            {
                // Comparing the count before and after each Add means duplicate four-block anchors
                // are not counted as searches.
                var previousCount = positions.Count;
                foreach (var (baselineX, baselineY) in EnumerateFourBlockOrigins(
                             sheet,
                             candidateA,
                             candidateB,
                             template,
                             fourTemplate))
                {
                    Add(baselineX, baselineY, reflected: true);
                    if (positions.Count > previousCount)
                    {
                        holeSearches++;
                    }

                    previousCount = positions.Count;
                }
            }

            // Positions are checked in ascending scaled X then Y so tie handling in
            // IsBetter sees a stable order.
            foreach (var position in positions
                         .OrderBy(position => position.Key.X)
                         .ThenBy(position => position.Key.Y))
            {
                // The anchor is the pair origin and the template offsets place each part from it.
                // The reflected flag only records that the anchor came from the four-block tiling.
                var (anchorDownX, anchorDownY, reflected) = position.Value;
                var downX = anchorDownX + template.OffsetAX;
                var downY = anchorDownY + template.OffsetAY;
                var upX = anchorDownX + template.OffsetBX;
                var upY = anchorDownY + template.OffsetBY;
                // Anchors putting either part outside the sheet's usable area are dropped before
                // any collision test.
                if (!IsWithinSheet(candidateA, downX, downY, sheet) ||
                    !IsWithinSheet(candidateB, upX, upY, sheet))
                {
                    continue;
                }

                // Either part meeting an already placed part within the spacing offset rejects the
                // anchor.
                if (sheet.FirstBlocker(
                        candidateA,
                        downX,
                        downY,
                        offset,
                        settings.AllowHoleNesting) is not null ||
                    sheet.FirstBlocker(
                        candidateB,
                        upX,
                        upY,
                        offset,
                        settings.AllowHoleNesting) is not null)
                {
                    continue;
                }

                // The sheet does not yet contain A, so B is tested against a temporary placement
                // of A to keep the two apart.
                var placedDown = PlacedPart.Create(candidateA, downX, downY);
                if (Collision.Clash(
                        candidateB,
                        upX,
                        upY,
                        placedDown,
                        offset,
                        settings.AllowHoleNesting))
                {
                    continue;
                }

                var current = new SheetPairPlacement(
                    sheet,
                    candidateA,
                    candidateB,
                    downX,
                    downY,
                    upX,
                    upY,
                    reflected);
                if (selected is null || IsBetter(current, selected))
                {
                    selected = current;
                }
            }

            // This is the last statement of the iteration. The local function below is only a
            // declaration inside the loop body.
            continue;

            // Add writes into the current sheet's dictionary, which is created fresh for each
            // sheet.
            void Add(double downX, double downY, bool reflected)
            {
                var key = (
                    (long)Math.Round(downX * 1000.0),
                    (long)Math.Round(downY * 1000.0));
                positions.TryAdd(key, (downX, downY, reflected));
            }
        }

        return selected;
    }

    /// <summary>
    /// Pair anchors of four-part blocks tiled from the sheet's usable corner: each block of the
    /// four-part template holds the pair at its first and second origin. At most 64 blocks are
    /// offered, row by row.
    /// </summary>
    private static IEnumerable<(double X, double Y)> EnumerateFourBlockOrigins(
        SheetInstance sheet,
        Candidate candidateA,
        Candidate candidateB,
        PartPairTemplate template,
        PartFourTemplate fourTemplate)
    {
        // A non-positive block size would make the column and row counts meaningless, so nothing
        // is produced.
        if (fourTemplate.CombinedWidth <= 0.0 || fourTemplate.CombinedHeight <= 0.0)
        {
            yield break;
        }

        // Example: usable 1000x600 with a 300x250 block gives 3 columns and 2 rows. That is 6
        // blocks and 12 anchors, starting at MinX and MinY.
        var columns = (int)Math.Floor(sheet.EffectiveWidth / fourTemplate.CombinedWidth);
        var rows = (int)Math.Floor(sheet.EffectiveHeight / fourTemplate.CombinedHeight);
        var blocks = 0;
        for (var row = 0; row < rows && blocks < 64; row++)
        {
            // The block counter advances in the inner loop's update, so both loops stop once 64
            // blocks (128 anchors) are produced.
            for (var column = 0; column < columns && blocks < 64; column++, blocks++)
            {
                var blockX = sheet.MinX + column * fourTemplate.CombinedWidth;
                var blockY = sheet.MinY + row * fourTemplate.CombinedHeight;
                yield return (blockX + fourTemplate.FirstPairOriginX, blockY + fourTemplate.FirstPairOriginY);
                yield return (blockX + fourTemplate.SecondPairOriginX, blockY + fourTemplate.SecondPairOriginY);
            }
        }
    }

    /// <summary>
    /// Places two copies of one part, trying each given template, and returns the sheet and both
    /// placed parts, or null. The search counters are local and discarded. No four-part template is
    /// used, and all sheets go straight to the ranked list search without tiering.
    /// </summary>
    internal static (
        SheetInstance Sheet,
        PlacedPart PartA,
        PlacedPart PartB)? TryPlacePair(
        PartShape part,
        IReadOnlyList<PartPairTemplate> templates,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        IReadOnlyList<PartShape> future,
        CancellationToken cancellationToken = default)
    {
        var gridFallbacks = 0;
        var holeSearches = 0;
        var selected = FindPairPlacement(
            part,
            part,
            templates,
            null,
            sheets,
            settings,
            future,
            ref gridFallbacks,
            ref holeSearches,
            cancellationToken);
        return selected is null
            ? null
            : (selected.Sheet, PlacedPart.Create(selected.CandidateA, selected.AX, selected.AY), PlacedPart.Create(selected.CandidateB, selected.BX, selected.BY));
    }

    /// <summary>
    /// Each template is tried on each sheet separately, and only a template equal to templates[0]
    /// gets the four-block anchors. Ranking goes by higher sheet priority, then more narrow anchors
    /// left for future parts, then IsBetter.
    /// </summary>
    private static SheetPairPlacement FindPairPlacement(
        PartShape partA,
        PartShape partB,
        IReadOnlyList<PartPairTemplate> templates,
        PartFourTemplate four,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        IReadOnlyList<PartShape> future,
        ref int gridFallbacks,
        ref int holeSearches,
        CancellationToken cancellationToken)
    {
        SheetPairPlacement selected = null;
        var selectedCapacityAtPlacement = -1;

        foreach (var sheet in sheets)
        {
            foreach (var template in templates)
            {
                var placement = FindPairPlacement(
                [sheet],
                Candidate.Create(partA, template.AngleA),
                Candidate.Create(partB, template.AngleB),
                template,
                template == templates[0] ? four : null,
                settings,
                ref gridFallbacks,
                ref holeSearches,
                cancellationToken);
                if (placement is null)
                {
                    continue;
                }

                // Capacity is measured with the candidate pair placed. On equal sheet priority
                // this decides before geometry: capacity 5 beats capacity 3 even when IsBetter
                // prefers the placement with 3.
                var capacityAtPlacement = PairPortfolioResearch.CountNarrowAnchors(
                    sheet,
                    PlacedPart.Create(placement.CandidateA, placement.AX, placement.AY),
                    PlacedPart.Create(placement.CandidateB, placement.BX, placement.BY),
                    future,
                    settings,
                    cancellationToken);
                // A later placement replaces the current one only when strictly ahead on priority
                // or capacity, or when tied on both and IsBetter prefers it.
                if (selected is null ||
                    sheet.Priority > selected.Sheet.Priority ||
                    (sheet.Priority == selected.Sheet.Priority &&
                     (capacityAtPlacement > selectedCapacityAtPlacement ||
                      (capacityAtPlacement == selectedCapacityAtPlacement &&
                       IsBetter(placement, selected)))))
                {
                    selected = placement;
                    selectedCapacityAtPlacement = capacityAtPlacement;
                }
            }
        }

        return selected;
    }

    /// <summary>
    /// Runs in two phases. The first turns every sheet and rotation into a work item after area,
    /// bounds and failure-cache filters. The second evaluates the items and merges them in
    /// work-item order. Counters accumulate into the ref arguments, and the best proposal by
    /// IsBetter is returned, or null.
    /// </summary>
    private SheetPlacement FindBestPlacement(
        PartShape part,
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        IReadOnlyDictionary<string, double> preferredAngles,
        ref int placements,
        ref int nfpSearches,
        ref int nfpHits,
        ref int nfpCandidatePositions,
        ref int nfpRejectedCandidates,
        ref int gridFallbacks,
        ref TimeSpan nfpTime,
        ref int holeSearches,
        ref int holeCandidatePositions,
        ref int holeRejectedCandidates,
        ref int exactFailureIndexHits,
        ref long exactFailureIndexSavedPositions,
        CoreNestingV2PlacementDiagnostics diagnostics,
        CoreNestingV2PlacementDiagnostics.Attempt diagnosticAttempt,
        CoreNestingV2WorkBudget workBudget,
        CancellationToken cancellationToken,
        DecisionSearch trace = null)
    {
        var searchGap = PolygonNestingEngine.SearchGap(settings);
        // A preferred angle stored under the part's Id is passed to the rotation preparation as a
        // forced angle. Parts without one use the normal rotation choices.
        var forcedAngle = preferredAngles is not null &&
                          preferredAngles.TryGetValue(part.Id, out var preferredAngle)
            ? (double?)preferredAngle
            : null;
        var workItems = new List<PlacementCandidateWork>();
        // The preparation is built once per call and asked for each sheet's rotation choices.
        var preparation = new SheetRotationPreparation(
            part,
            settings,
            _searchOptions.UseAngleOrdering,
            forcedAngle);
        foreach (var sheet in sheets)
        {
            var sheetOffset = sheet.SearchGap(searchGap);
            cancellationToken.ThrowIfCancellationRequested();

            // The same free-area rule as the pair search applies. A failing sheet adds one
            // InsufficientFreeArea rejection and no work items.
            if (sheet.EffectiveWidth * sheet.EffectiveHeight - sheet.PlacedArea + 1e-7 < part.Area)
            {
                trace?.TracePartAngle(new DecisionAngle(
                    sheet.Index,
                    null,
                    EngineMessage.Txt(
                        "area filter: the remaining sheet area is below the part area",
                        "талбайн шүүлтүүр: үлдсэн хүрээний талбай сэрвэний талбайгаас бага"),
                    0,
                    0L,
                    0));
                Reject(
                    sheet,
                    V2PlacementRejection.InsufficientFreeArea,
                    1);
                continue;
            }

            var angles = preparation.Get(sheet);
            foreach (var angleChoice in angles)
            {
                var candidateDocument = angleChoice.Candidate;
                // Rotations wider than the sheet interior, or already marked failed on this sheet
                // for the same outline, holes and angle, are skipped with one rejection each.
                if (angleChoice.ExceedsSheetBounds ||
                    sheet.HasFailedBefore(
                        candidateDocument.Outline,
                        candidateDocument.Holes,
                        candidateDocument.AngleDegrees))
                {
                    trace?.TracePartAngle(new DecisionAngle(
                        sheet.Index,
                        candidateDocument.AngleDegrees,
                        angleChoice.ExceedsSheetBounds
                            ? EngineMessage.Txt(
                                "boundary guard: this rotation exceeds the sheet interior",
                                "захын хамгаалалт: энэ эргүүлэлт хүрээний дотоод хэмжээсээс хэтэрсэн")
                            : EngineMessage.Txt(
                                "failure cache: an identical exact placement failure was retained",
                                "алдааны кэш: адил нарийн байрлалын алдааг хадгалсан байна"),
                        0,
                        0L,
                        0));
                    Reject(
                        sheet,
                        angleChoice.ExceedsSheetBounds
                            ? V2PlacementRejection.TooLarge
                            : V2PlacementRejection.PreviouslyFailed,
                        1);
                    continue;
                }

                ExactSheetPlacementFailureKey failureKey = default;
                ExactSheetPlacementFailureEvidence? cachedFailure = null;
                // The exact failure key combines the candidate, the sheet's cutting-tool settings,
                // the search options, the NFP flag and the sheet offset. A hit found here is
                // carried in the work item, so evaluation returns it without searching.
                var useExactFailureIndex = sheet.ExactPlacementFailureIndexEnabled;
                if (useExactFailureIndex)
                {
                    failureKey = ExactSheetPlacementFailureKey.Create(
                        candidateDocument,
                        sheet.ApplyCuttingTool(settings),
                        _searchOptions,
                        _useNfpCandidateSearch,
                        sheetOffset);
                    if (sheet.TryGetExactPlacementFailure(failureKey, out var evidence))
                    {
                        cachedFailure = evidence;
                    }
                }

                workItems.Add(new PlacementCandidateWork(
                    sheet,
                    angleChoice,
                    useExactFailureIndex,
                    failureKey,
                    cachedFailure));
            }
        }

        var evaluations = new PlacementCandidateEvaluation[workItems.Count];
        // Each search switch sets its own bit and the value goes into the evaluation key, so
        // results found under different switches are not reused. Example: NFP search and hole
        // search on give 1 | 8 = 9.
        var partialSearchFingerprint =
            (_useNfpCandidateSearch ? 1 : 0) |
            (_searchOptions.UseDeepnestBoundingBoxScoring ? 2 : 0) |
            (_searchOptions.UseFreeSpaceCandidateRanking ? 4 : 0) |
            (_searchOptions.UseHoleAndConcavitySearch ? 8 : 0);
        // When keys are disabled, evaluations are neither reused nor stored.
        var evaluationKeys = PlacementEvaluationKey.Enabled
            ? new PlacementEvaluationKey?[workItems.Count]
            : null;
        var pending = new List<int>(workItems.Count);

        for (var index = 0; index < workItems.Count; index++)
        {
            var work = workItems[index];
            // Items with a cached failure skip the lookup and go straight to pending, where
            // evaluation returns the cached result.
            if (evaluationKeys is not null && !work.CachedFailure.HasValue)
            {
                var evaluationKey = PlacementEvaluationKey.From(
                    work.AngleChoice.Candidate,
                    work.AngleChoice.PreferenceRank,
                    settings,
                    searchGap,
                    partialSearchFingerprint);
                // Only a retained evaluation with a proposal is reused.
                if (work.Sheet.TryGetPlacementEvaluation(evaluationKey, out var retained) &&
                    retained is PlacementCandidateEvaluation retainedCandidate &&
                    retainedCandidate.Proposal is { } retainedPlacement)
                {
                    // The reused proposal takes this item's candidate and preference rank, and
                    // NfpElapsed is zeroed so reuse adds no time. Its other counters are still
                    // added during the merge.
                    evaluations[index] = retainedCandidate with
                    {
                        Proposal = retainedPlacement with
                        {
                            Candidate = work.AngleChoice.Candidate,
                            AnglePreferenceRank = work.AngleChoice.PreferenceRank
                        },
                        NfpElapsed = TimeSpan.Zero
                    };
                    continue;
                }

                // Keys are kept only for pending items, so reused results are not stored again.
                evaluationKeys[index] = evaluationKey;
            }

            pending.Add(index);
        }

        // A single pending item is evaluated inline without throttling. Several run in parallel,
        // each worker writing only its own array slot.
        if (pending.Count == 1)
        {
            evaluations[pending[0]] = EvaluateAngleChoice(
                workItems[pending[0]],
                settings,
                searchGap,
                cancellationToken,
                false);
        }
        else if (pending.Count > 1)
        {
            NestingWorkContext.Run(
                pending.Count,
                NestingWorkContext.WorkerLimit(_placementCandidateParallelism),
                EngineMessage.Txt(
                    "Nesting was cancelled while evaluating placement candidates.",
                    "Төлөвлөлтийн нэр дэвшигчдийг шалгах үед нестингийг цуцаллаа."),
                cancellationToken,
                index =>
                {
                    // The same authoritative proof can be shared by independent
                    // parts/runs. Reserve its owner slot outside the bounded
                    // search gate so an owner is not blocked behind waiters.
                    evaluations[pending[index]] = EvaluateAngleChoice(
                        workItems[pending[index]],
                        settings,
                        searchGap,
                        cancellationToken,
                        true);
                });
        }

        // Storing runs on the calling thread after every worker has finished. Only successful
        // proposals that did not come from the failure index are kept.
        if (evaluationKeys is not null)
        {
            foreach (var index in pending)
            {
                if (evaluationKeys[index] is { } evaluationKey)
                {
                    var value = evaluations[index];
                    if (value is not null && value.Proposal is not null &&
                        !value.FromExactFailureIndex)
                    {
                        workItems[index].Sheet.StorePlacementEvaluation(evaluationKey, value);
                    }
                }
            }
        }

        SheetPlacement best = null;
        // Every slot is filled, either reused or evaluated. Merging in work-item order rather than
        // completion order makes counters, rejections, failure records and the chosen placement
        // independent of worker scheduling.
        for (var index = 0; index < evaluations.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var evaluation = evaluations[index];
            var currentSheet = workItems[index].Sheet;
            placements++;
            nfpSearches += evaluation.NfpSearches;
            nfpHits += evaluation.NfpHits;
            nfpCandidatePositions += evaluation.NfpCandidatePositions;
            nfpRejectedCandidates += evaluation.NfpRejectedCandidates;
            gridFallbacks += evaluation.GridFallbacks;
            nfpTime += evaluation.NfpElapsed;
            holeSearches += evaluation.HoleSearches;
            holeCandidatePositions += evaluation.HoleCandidatePositions;
            holeRejectedCandidates += evaluation.HoleRejectedCandidates;
            // Grid positions are charged to the budget here, after evaluation, and an exhausted
            // budget throws.
            if (evaluation.GridCandidatePositions > 0 &&
                !workBudget.TryStart(evaluation.GridCandidatePositions))
            {
                throw new InvalidOperationException(EngineMessage.Txt(
                    "Work budget for fine grid placement positions was exhausted.",
                    "Сайжруулалтын сүлжээний байршлын гүйцэтгэлийн төсөв эцсэлсэн."));
            }

            if (evaluation.NfpRejectedCandidates > 0)
            {
                Reject(
                    currentSheet,
                    V2PlacementRejection.NfpCollisionRejected,
                    evaluation.NfpRejectedCandidates);
            }

            if (evaluation.NfpNoPosition)
            {
                Reject(currentSheet, V2PlacementRejection.NfpNoPosition, 1);
            }

            if (evaluation.GridNoPosition)
            {
                Reject(currentSheet, V2PlacementRejection.GridNoPosition, 1);
            }

            if (evaluation.FinalCollisionOrEdge)
            {
                Reject(currentSheet, V2PlacementRejection.FinalCollisionOrEdge, 1);
            }

            // A failed candidate is marked on the sheet so later calls skip it through
            // HasFailedBefore. With the exact index enabled, a result that came from the index
            // counts as a hit and adds its grid positions as saved work. A fresh failure is
            // recorded as new evidence instead.
            var markCandidateFailed = evaluation.MarkCandidateFailed;
            if (markCandidateFailed)
            {
                var work = workItems[index];
                var candidate = work.AngleChoice.Candidate;
                if (work.UseExactFailureIndex)
                {
                    currentSheet.MarkCandidateFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);
                    if (evaluation.FromExactFailureIndex)
                    {
                        exactFailureIndexHits++;
                        exactFailureIndexSavedPositions += evaluation.GridCandidatePositions;
                    }
                    else
                    {
                        currentSheet.RecordExactPlacementFailure(
                            work.FailureKey,
                            CreateExactPlacementFailureEvidence(evaluation));
                    }
                }
                else
                {
                    currentSheet.MarkCandidateFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);
                }
            }

            // The same flag drives both the trace entry and the replacement of best, so the trace
            // marks exactly the proposals that became best.
            var improved = evaluation.Proposal is not null && IsBetter(evaluation.Proposal, best);
            trace?.TracePartAngle(new DecisionAngle(
                currentSheet.Index,
                workItems[index].AngleChoice.Candidate.AngleDegrees,
                evaluation.FromExactFailureIndex
                    ? EngineMessage.Txt(
                        "failure cache: an identical proof established no candidate",
                        "алдааны кэш: адил батламж нэр дэвшигч олдуулаагүйг баталсан")
                    : evaluation.Proposal == null
                        ? EngineMessage.Txt(
                            "evaluated: collision proof found no valid candidate on this sheet",
                            "үнэлсэн: энэ хүрээн дээр зөвшөөрөгдөх нэр дэвшигч олдсонгүй")
                        : EngineMessage.Txt(
                            "evaluated: collision proof found a candidate",
                            "үнэлсэн: мөргөлдөөний батламж дээр нэр дэвшигч олдсон"),
                evaluation.NfpCandidatePositions,
                evaluation.GridCandidatePositions,
                evaluation.HoleCandidatePositions,
                ToDecision(evaluation.Proposal),
                improved,
                null));
            if (improved)
            {
                best = evaluation.Proposal;
            }
        }

        return best;

        // Sheet indices go to diagnostics 1-based. Both sinks are optional.
        void Reject(SheetInstance sheet, V2PlacementRejection rejection, int count)
        {
            diagnostics?.AddSheetRejection(sheet.Index + 1, rejection, count);
            diagnosticAttempt?.AddRejection(rejection, count);
        }
    }

    /// <summary>
    /// A failure carried in the work item returns at once. Otherwise, with the exact index enabled,
    /// the lookup either returns evidence recorded meanwhile or hands back a reservation. A failed
    /// evaluation completes that reservation. The reservation is disposed in every case, including
    /// exceptions and cancellation.
    /// </summary>
    private PlacementCandidateEvaluation EvaluateAngleChoice(
        PlacementCandidateWork work,
        NestingSettings settings,
        double placementGap,
        CancellationToken cancellationToken,
        bool throttleConcurrency)
    {
        if (work.CachedFailure is { } cachedFailure)
        {
            return FromCachedFailure(cachedFailure);
        }

        var reservation = default(ExactSheetPlacementFailureReservation);
        if (work.UseExactFailureIndex)
        {
            var lookup = NestingWorkContext.Await(() =>
                work.Sheet.LookupExactPlacementFailure(work.FailureKey, cancellationToken));
            if (lookup.Evidence is { } evidence)
            {
                return FromCachedFailure(evidence);
            }

            reservation = lookup.Reservation;
        }

        try
        {
            PlacementCandidateEvaluation evaluation;
            // The limiter is used only when the caller asks for throttling and the work context is
            // not shared. It is released in finally so a throwing evaluation does not hold a slot.
            if (throttleConcurrency && !NestingWorkContext.IsShared)
            {
                _placementCandidateLimiter.Wait(cancellationToken);
                try
                {
                    evaluation = EvaluateCandidateForPlacement(
                        work,
                        settings,
                        placementGap,
                        cancellationToken);
                }
                finally
                {
                    _placementCandidateLimiter.Release();
                }
            }
            else
            {
                evaluation = EvaluateCandidateForPlacement(
                    work,
                    settings,
                    placementGap,
                    cancellationToken);
            }

            // Only failures are completed through the reservation; a successful evaluation just
            // disposes it.
            if (reservation is not null &&
                evaluation.MarkCandidateFailed)
            {
                reservation.CompleteFailed(CreateExactPlacementFailureEvidence(evaluation));
            }

            return evaluation;
        }
        finally
        {
            reservation?.Dispose();
        }
    }

    /// <summary>
    /// The evidence keeps the search counters and the two no-position flags. FinalCollisionOrEdge
    /// and elapsed time are not part of it.
    /// </summary>
    private static ExactSheetPlacementFailureEvidence CreateExactPlacementFailureEvidence(
        PlacementCandidateEvaluation evaluation)
    {
        return new ExactSheetPlacementFailureEvidence(
            evaluation.NfpSearches,
            evaluation.NfpCandidatePositions,
            evaluation.NfpRejectedCandidates,
            evaluation.GridFallbacks,
            evaluation.GridCandidatePositions,
            evaluation.HoleSearches,
            evaluation.HoleCandidatePositions,
            evaluation.HoleRejectedCandidates,
            evaluation.NfpNoPosition,
            evaluation.GridNoPosition);
    }
}
