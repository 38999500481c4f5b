/*
 * Searches for a spot to place the lead shape together with one partner as a pre-arranged pair on
 * one of the eligible sheets. Search first tries an identical partner, using the cached pair
 * template turned through four quarter turns. Only if that yields nothing, and the budget is not
 * spent, does it try up to three different partners. For those it docks the partner against the
 * lead on a padded scratch sheet and turns the best offsets into pair templates. Every template
 * goes through TryTemplate, which tests the pair at many origins on each sheet and keeps the best
 * by BetterPlacement. All phases draw from one shared candidate-position budget, and once that
 * budget refuses a position, the refusal stays in force.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2ComplementaryPairs
{
    /// <summary>
    /// Total positions allowed per Search call, counted across the same-shape phase, the mixed
    /// phase, the docking probes and the nested NFP searches.
    /// </summary>
    internal const int MaximumCandidatePositions = 1024;
    internal const int MaximumMixedPartners = 3;
    /// <summary>
    /// Cap on NFP docking runs across all mixed partners and angle pairs together, not per partner.
    /// </summary>
    private const int MaximumDockingSearches = 12;
    private const int MaximumOriginsPerTemplate = 96;
    private const int MaximumObstacleSources = 16;
    private const int MaximumPartnerScan = 64;
    private const double Epsilon = 1e-7;
    /// <summary>
    /// A mixed template is kept only if its combined bounding box is at least 3% smaller than the
    /// two parts' separate bounding boxes added together.
    /// </summary>
    private const double MinimumSavings = 0.03;

    public static SearchResult Search(
        PartShape workingShape,
        IReadOnlyList<PartShape> partShapes,
        IReadOnlyList<SheetInstance> eligibleSheets,
        NestingSettings settings,
        CoreNestingV2ResolvedWorkloadPolicy? policy = null,
        CancellationToken cancellationToken = default,
        Func<bool>? tryStartCandidatePosition = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var attempts = 0;
        var positions = 0;
        var dockingSearches = 0;
        var denied = false;
        var gap = 0.0;
        Placement? best = null;
        // Shared budget gate, also handed to NfpPlacementSearch so that docking draws from the
        // same pool. The first refusal sets denied, and every later call returns false without
        // asking the callback again. The counter rises only when a position is allowed.
        bool AllowCandidatePosition()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (denied ||
                positions >= MaximumCandidatePositions ||
                tryStartCandidatePosition?.Invoke() == false)
            {
                denied = true;
                return false;
            }

            positions++;
            return true;
        }

        SearchResult Result()
        {
            return new SearchResult(
                best,
                attempts,
                positions,
                dockingSearches,
                denied);
        }

        // Places one pair template on every eligible sheet and updates best in place, so the
        // winner carries across all templates, partners and sheets of the call.
        void TryTemplate(
            PartShape shapeA,
            PartShape shapeB,
            PartPairTemplate template,
            int partnerIndex,
            bool mixed)
        {
            var rawA = Candidate.Create(shapeA, template.AngleA);
            var rawB = Candidate.Create(shapeB, template.AngleB);
            foreach (var sheet in eligibleSheets)
            {
                // The sheet-adjusted gap is used only for the clash test between A and B; the
                // blocker checks against parts already placed get the plain gap.
                var sheetGap = sheet.SearchGap(gap);
                cancellationToken.ThrowIfCancellationRequested();
                if (denied)
                    return;
                // Optional parts may not be the reason a fresh, unused sheet gets opened. A pair
                // whose combined box exceeds the effective area is dropped before any origin is
                // tried.
                if (!sheet.Accepts(shapeA) || !sheet.Accepts(shapeB) ||
                    (!sheet.IsUsed && (shapeA.IsOptional || shapeB.IsOptional)) ||
                    template.CombinedWidth > sheet.EffectiveWidth + Epsilon ||
                    template.CombinedHeight > sheet.EffectiveHeight + Epsilon)
                {
                    continue;
                }

                // Counts sheets that passed the filter, not positions.
                attempts++;
                foreach (var origin in Origins(sheet, template, gap).Take(MaximumOriginsPerTemplate))
                {
                    if (!AllowCandidatePosition())
                        break;
                    // Template offsets are relative to the pair origin, which is the lower-left
                    // corner of the combined bounding box.
                    var ax = origin.X + template.OffsetAX;
                    var ay = origin.Y + template.OffsetAY;
                    var bx = origin.X + template.OffsetBX;
                    var by = origin.Y + template.OffsetBY;
                    // Cheap bounds checks run first. B is then tested against A as a temporary
                    // placed part, because A is not yet on the sheet.
                    if (!WithinSheet(rawA, ax, ay, sheet) ||
                        !WithinSheet(rawB, bx, by, sheet) ||
                        sheet.FirstBlocker(rawA, ax, ay, gap, settings.AllowHoleNesting) is not null ||
                        sheet.FirstBlocker(rawB, bx, by, gap, settings.AllowHoleNesting) is not null ||
                        Collision.Clash(
                            rawB,
                            bx,
                            by,
                            PlacedPart.Create(rawA, ax, ay),
                            sheetGap,
                            settings.AllowHoleNesting))
                    {
                        continue;
                    }

                    var candidate = new Placement(
                        sheet,
                        rawA,
                        rawB,
                        ax,
                        ay,
                        bx,
                        by,
                        partnerIndex,
                        mixed);
                    if (best is null || BetterPlacement(candidate, best))
                        best = candidate;
                }
            }
        }

        // The lead must be the very object at index 0; otherwise nothing is searched and an
        // all-zero result comes back.
        if (!settings.UsePartPairing ||
            partShapes.Count < 2 ||
            !ReferenceEquals(partShapes[0], workingShape) ||
            eligibleSheets.Count == 0 ||
            !CompatibleLead(workingShape))
        {
            return Result();
        }

        // A NaN, infinite or negative gap ends the search with an empty result.
        gap = PolygonNestingEngine.SearchGap(settings);
        if (!double.IsFinite(gap) || gap < 0)
            return Result();

        // Finds the first partner within the first 64 entries that has identical geometry and
        // compatible attributes.
        var matchingPartner = -1;
        for (var partner = 1; partner < Math.Min(partShapes.Count, MaximumPartnerScan); partner++)
        {
            if (CompatibleSameShape(workingShape, partShapes[partner]) &&
                SameGeometry(workingShape, partShapes[partner]))
            {
                matchingPartner = partner;
                break;
            }
        }
        // The same-shape phase runs only when a cached profile exists and carries a pair template.
        if (matchingPartner >= 1 &&
            PartPreNestingAnalyzer.TryGetCachedProfile(
                workingShape,
                settings,
                out var profile,
                policy) &&
            profile?.PairTemplate is { } canonicalTemplate)
        {
            var samePartner = partShapes[matchingPartner];
            // When the research flag is on and alternatives exist, those replace the single
            // canonical template.
            foreach (var template in PairPortfolioResearch.Enabled && profile.PairAlternatives.Count > 0
                ? profile.PairAlternatives
                : [canonicalTemplate])
                foreach (var quarterTurn in new[] { 0, 90, 180, 270 })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (denied)
                        break;
                    // Each quarter turn gives a new template whose angles must still be allowed
                    // for both shapes under the rotation settings.
                    var candidate = Rotate(workingShape, samePartner, template, quarterTurn);
                    if (!CompatibleAngle(workingShape, candidate.AngleA, settings) ||
                        !CompatibleAngle(samePartner, candidate.AngleB, settings))
                    {
                        continue;
                    }
                    TryTemplate(workingShape, samePartner, candidate, matchingPartner, false);
                }
            // A same-shape result, or a spent budget, skips the mixed phase entirely.
            if (best is not null || denied)
                return Result();
        }

        // Seeded with the lead's geometry version, so each distinct geometry is tried at most once
        // as a mixed partner.
        var evaluatedPartners = new HashSet<long>
        {
            workingShape.GeometryVersion
        };
        var mixedPartners = 0;
        for (var partnerIndex = 1;
            partnerIndex < Math.Min(partShapes.Count, MaximumPartnerScan);
            partnerIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (denied || mixedPartners >= MaximumMixedPartners)
                break;
            var partner = partShapes[partnerIndex];
            if (!CompatibleSameShape(workingShape, partner) ||
                !CompatibleLead(partner) ||
                SameGeometry(workingShape, partner) ||
                !evaluatedPartners.Add(partner.GeometryVersion) ||
                !BenefitsFromMixedPair(workingShape, partner))
            {
                continue;
            }

            // The partner is counted before any docking, so one that yields no template still uses
            // up one of the three slots.
            mixedPartners++;
            // Both parts upright, B flipped, both turned 90, and A at 90 with B at 270.
            var angles = new (double AngleA, double AngleB)[]
            {
                (0, 0), (0, 180), (90, 90), (90, 270)
            };
            for (var angleIndex = 0; angleIndex < angles.Length; angleIndex++)
            {
                if (denied || dockingSearches >= MaximumDockingSearches)
                    break;
                var (angleA, angleB) = angles[angleIndex];
                if (!CompatibleAngle(workingShape, angleA, settings) ||
                    !CompatibleAngle(partner, angleB, settings))
                {
                    continue;
                }

                var rawA = Candidate.Create(workingShape, angleA);
                var rawB = Candidate.Create(partner, angleB);
                // The pad leaves room for B plus two gaps on every side of A. Example: A is
                // 100x50, B is 40x30 and gap is 2, so padX = 44 and padY = 34. The scratch sheet
                // is then 188x118, with A at (44, 34).
                var padX = rawB.Width + gap * 2;
                var padY = rawB.Height + gap * 2;
                var padWidth = rawA.Width + padX * 2;
                var padHeight = rawA.Height + padY * 2;
                if (!double.IsFinite(padWidth) || !double.IsFinite(padHeight))
                    continue;
                // A single-use scratch sheet carrying the lead's thickness and material, holding
                // only A, so docking sees no other obstacles.
                var padded = SheetInstance.CreateSingle(
                    padWidth,
                    padHeight,
                    0,
                    workingShape.Thickness,
                    0,
                    0,
                    0,
                    500,
                    workingShape.Material);
                padded.Add(PlacedPart.Create(rawA, padX, padY));
                dockingSearches++;
                var docking = NfpPlacementSearch.SearchWithMetrics(
                    rawB,
                    padded,
                    gap,
                    settings.AllowHoleNesting,
                    true,
                    cancellationToken,
                    AllowCandidatePosition,
                    false,
                    true,
                    false);
                // No docking position, or a budget refusal during docking, skips this angle pair.
                if (docking.Position is not { } primary || denied)
                    continue;

                List<(double X, double Y)> validOffsets = docking.CompactAlternatives
                    .Append(primary)
                    .ToList();
                // Extra probes put each corner of B's box on one of A's first eight outline
                // points. Each is nudged diagonally by just over the gap in four directions, and
                // only positions that A does not block are kept.
                var probeStep = gap + 1e-6;
                foreach (var anchor in rawA.Outline.Take(8))
                {
                    foreach (var child in new (double X, double Y)[]
                    {
                        (0, 0), (rawB.Width, 0),
                        (0, rawB.Height), (rawB.Width, rawB.Height)
                    })
                    {
                        foreach (var sign in new (double X, double Y)[]
                        {
                            (probeStep, probeStep), (-probeStep, probeStep),
                            (probeStep, -probeStep), (-probeStep, -probeStep)
                        })
                        {
                            var ax = padX + anchor.X - child.X + sign.X;
                            var ay = padY + anchor.Y - child.Y + sign.Y;
                            if (!WithinSheet(rawB, ax, ay, padded))
                                continue;
                            // Break leaves only the innermost loop. Because denied latches, every
                            // later probe also stops here.
                            if (!AllowCandidatePosition())
                                break;
                            if (padded.FirstBlocker(
                                    rawB,
                                    ax,
                                    ay,
                                    gap,
                                    settings.AllowHoleNesting) is null)
                            {
                                validOffsets.Add((ax, ay));
                            }
                        }
                    }
                }

                // Each offset is shifted so the union box starts at (0,0). Savings is 1 minus the
                // union box area over the summed box areas. Example with A 100x50 at (44,34) and B
                // 40x30 at (146,34), side by side: the union is 142x50 = 7100 against 5000+1200 =
                // 6200, so savings is negative and the template is filtered out. Only interlocking
                // boxes pass. The top two are kept, ties going to the narrower width, then to the
                // smaller offsets of B.
                foreach (var template in validOffsets
                    .Distinct()
                    .Select(position => new PartPairTemplate(
                        angleA,
                        angleB,
                        padX - Math.Min(padX, position.X),
                        padY - Math.Min(padY, position.Y),
                        position.X - Math.Min(padX, position.X),
                        position.Y - Math.Min(padY, position.Y),
                        Math.Max(padX + rawA.Width, position.X + rawB.Width) - Math.Min(padX, position.X),
                        Math.Max(padY + rawA.Height, position.Y + rawB.Height) - Math.Min(padY, position.Y),
                        1 -
                        ((Math.Max(padX + rawA.Width, position.X + rawB.Width) -
                          Math.Min(padX, position.X)) *
                         (Math.Max(padY + rawA.Height, position.Y + rawB.Height) -
                          Math.Min(padY, position.Y))) /
                        (rawA.Width * rawA.Height + rawB.Width * rawB.Height)))
                    .Where(candidate => candidate.SavingsRatio >= MinimumSavings)
                    .OrderByDescending(candidate => candidate.SavingsRatio)
                    .ThenBy(candidate => candidate.CombinedWidth)
                    .ThenBy(candidate => candidate.OffsetBX)
                    .ThenBy(candidate => candidate.OffsetBY)
                    .Take(2)
                    .ToArray())
                {
                    TryTemplate(workingShape, partner, template, partnerIndex, true);
                }
            }
        }

        return Result();
    }

    /// <summary>
    /// Turns a whole pair layout by a quarter turn inside its combined box. Each part's offset is
    /// remapped using its box size at the old angle, width and height swap at 90 and 270, and
    /// savings stays the same. Example at 90 with a 142x50 box: B at (102,0) with size 40x30 moves
    /// to (50-0-30, 102) = (20, 102).
    /// </summary>
    internal static PartPairTemplate Rotate(
        PartShape shapeA,
        PartShape shapeB,
        PartPairTemplate template,
        int quarterTurn)
    {
        if (quarterTurn is not (0 or 90 or 180 or 270))
        {
            throw new ArgumentOutOfRangeException(nameof(quarterTurn));
        }
        var rawA = Candidate.Create(shapeA, template.AngleA);
        var rawB = Candidate.Create(shapeB, template.AngleB);
        var (offsetAX, offsetAY) = RotatePosition(
            template.OffsetAX,
            template.OffsetAY,
            rawA);
        var (offsetBX, offsetBY) = RotatePosition(
            template.OffsetBX,
            template.OffsetBY,
            rawB);
        var swaps = quarterTurn is 90 or 270;
        return new PartPairTemplate(
            NormalizeAngle(template.AngleA + quarterTurn),
            NormalizeAngle(template.AngleB + quarterTurn),
            offsetAX,
            offsetAY,
            offsetBX,
            offsetBY,
            swaps ? template.CombinedHeight : template.CombinedWidth,
            swaps ? template.CombinedWidth : template.CombinedHeight,
            template.SavingsRatio);

        (double X, double Y) RotatePosition(double x, double y, Candidate candidate)
        {
            return quarterTurn switch
            {
                90 => (template.CombinedHeight - y - candidate.Height, x),
                180 => (
                    template.CombinedWidth - x - candidate.Width,
                    template.CombinedHeight - y - candidate.Height),
                270 => (y, template.CombinedWidth - x - candidate.Width),
                _ => (x, y)
            };
        }
    }

    /// <summary>
    /// Lazily yields unique pair origins. The four corners of the sheet area come first, with the
    /// far corners set so the whole pair fits. Then come positions beside each of the 16 placed
    /// parts that are lowest by MinX then MinY. The caller takes only the first 96, so the earlier
    /// entries carry the most weight.
    /// </summary>
    private static IEnumerable<(double X, double Y)> Origins(
        SheetInstance sheet,
        PartPairTemplate template,
        double gap)
    {
        // Gap is replaced by the sheet-adjusted value for all the abutting positions below.
        gap = sheet.SearchGap(gap);
        var minX = sheet.MinX;
        var minY = sheet.MinY;
        var maximumX = minX + sheet.EffectiveWidth - template.CombinedWidth;
        var maximumY = minY + sheet.EffectiveHeight - template.CombinedHeight;
        var seen = new HashSet<(double X, double Y)>();
        foreach (var start in new[]
                 {
                     (minX, minY),
                     (maximumX, minY),
                     (minX, maximumY),
                     (maximumX, maximumY)
                 })
        {
            if (seen.Add(start))
                yield return start;
        }

        foreach (var obstacle in sheet.Placed
            .OrderBy(part => part.MinX)
            .ThenBy(part => part.MinY)
            .Take(MaximumObstacleSources))
        {
            // Each offset makes a different point touch the obstacle: the pair origin, part A or
            // part B.
            var offsets = new[]
            {
                (X: 0.0, Y: 0.0),
                (X: template.OffsetAX, Y: template.OffsetAY),
                (X: template.OffsetBX, Y: template.OffsetBY)
            };
            foreach (var offset in offsets)
            {
                // Four variants: right of the obstacle at the sheet bottom, above it at the
                // sheet's left edge, right of it aligned to its bottom, and above it aligned to
                // its left.
                var origins = new[]
                {
                    (obstacle.MaxX + gap - offset.X, minY),
                    (minX, obstacle.MaxY + gap - offset.Y),
                    (obstacle.MaxX + gap - offset.X, obstacle.MinY - offset.Y),
                    (obstacle.MinX - offset.X, obstacle.MaxY + gap - offset.Y)
                };
                foreach (var origin in origins)
                {
                    // Duplicates are removed by exact coordinate equality, so origins that differ
                    // only by rounding are both yielded.
                    if (seen.Add(origin))
                        yield return origin;
                }
            }
        }
    }

    /// <summary>
    /// Two shapes may share a pair only if every scheduling, grouping, thickness and material
    /// attribute matches; the priority group is compared ignoring case.
    /// </summary>
    private static bool CompatibleSameShape(PartShape left, PartShape right)
    {
        return left.Priority == right.Priority &&
               left.IsOptional == right.IsOptional &&
               left.ToleranceCopyKind == right.ToleranceCopyKind &&
               left.GrainLocked == right.GrainLocked &&
               left.GroupingMode == right.GroupingMode &&
               string.Equals(
                   left.PriorityGroup,
                   right.PriorityGroup,
                   StringComparison.OrdinalIgnoreCase) &&
               left.GroupWasteAllowancePercent == right.GroupWasteAllowancePercent &&
               ThicknessIdentity.Matches(left.Thickness, right.Thickness) &&
               left.MaterialKey == right.MaterialKey;
    }

    private static bool SameGeometry(PartShape left, PartShape right)
    {
        return left.GeometryVersion == right.GeometryVersion &&
               left.Outline == right.Outline &&
               left.Holes == right.Holes;
    }

    /// <summary>
    /// True when either shape fills less than 90% of its own bounding box. Example: a 100x50 box
    /// with area 4400 qualifies, since 4400 is below 4500.
    /// </summary>
    private static bool BenefitsFromMixedPair(
        PartShape workingShape,
        PartShape partnerShape)
    {
        return workingShape.Area < workingShape.Width * workingShape.Height * 0.90 ||
            partnerShape.Area < partnerShape.Width * partnerShape.Height * 0.90;
    }

    /// <summary>
    /// Requires finite, strictly positive width, height and area.
    /// </summary>
    private static bool CompatibleLead(PartShape shape)
    {
        return double.IsFinite(shape.Width) &&
               double.IsFinite(shape.Height) &&
               double.IsFinite(shape.Area) &&
               shape.Width > 0 &&
               shape.Height > 0 &&
               shape.Area > 0;
    }

    /// <summary>
    /// The angle is first brought into [0, 360). A step of zero or less allows only 0. Grain-locked
    /// shapes allow 0 or 180, whatever the step. Otherwise the angle, minus the import alignment
    /// offset, must be a whole multiple of the step within 1e-6. Example: with step 90 and offset
    /// 0, 270 passes, while 45 fails because it is 45 away from the nearest multiple.
    /// </summary>
    internal static bool CompatibleAngle(
        PartShape shape,
        double angle,
        NestingSettings settings)
    {
        var normalized = NormalizeAngle(angle);
        if (!double.IsFinite(normalized))
            return false;
        if (settings.AngleStepDegrees <= 0)
            return normalized <= 1e-6;
        if (shape.GrainLocked)
        {
            return normalized <= 1e-6 ||
                Math.Abs(normalized - 180.0) <= 1e-6;
        }
        normalized = NormalizeAngle(
            normalized -
            CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(shape, settings));
        var step = settings.AngleStepDegrees;
        return double.IsFinite(step) &&
            Math.Abs(normalized - Math.Round(normalized / step) * step) <= 1e-6;
    }

    /// <summary>
    /// Maps any finite angle into [0, 360); for example, -90 becomes 270.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        return ((angle % 360) + 360) % 360;
    }

    /// <summary>
    /// Checks the candidate's box against the sheet's effective area with an Epsilon tolerance, and
    /// rejects coordinates that are not finite.
    /// </summary>
    private static bool WithinSheet(
        Candidate candidate,
        double x,
        double y,
        SheetInstance sheet)
    {
        return double.IsFinite(x) &&
               double.IsFinite(y) &&
               x >= sheet.MinX - Epsilon &&
               y >= sheet.MinY - Epsilon &&
               x + candidate.Width <= sheet.MinX + sheet.EffectiveWidth + Epsilon &&
               y + candidate.Height <= sheet.MinY + sheet.EffectiveHeight + Epsilon;
    }

    /// <summary>
    /// Ranks by: a sheet already in use, then a higher sheet priority, then smaller used waste
    /// beyond Epsilon, then a lower sheet index. Equal indexes return false, so the earlier
    /// placement wins ties.
    /// </summary>
    private static bool BetterPlacement(Placement left, Placement right)
    {
        if (left.Sheet.IsUsed != right.Sheet.IsUsed)
            return left.Sheet.IsUsed;
        if (left.Sheet.Priority != right.Sheet.Priority)
            return left.Sheet.Priority > right.Sheet.Priority;
        var usedWaste = UsedWaste(left) - UsedWaste(right);
        if (Math.Abs(usedWaste) > Epsilon)
            return usedWaste < 0;
        return left.Sheet.Index != right.Sheet.Index && left.Sheet.Index < right.Sheet.Index;
    }

    /// <summary>
    /// Area of the rectangle from the sheet's min corner to the farthest extent of the used region
    /// and both parts. Example: MinX and MinY are 0, UsedMaxX is 200, the pair reaches x 250,
    /// UsedMaxY is 100 and the pair reaches y 80, giving 250*100 = 25000.
    /// </summary>
    internal static double UsedWaste(Placement placement)
    {
        return
            (Math.Max(
                    placement.Sheet.UsedMaxX,
                    Math.Max(
                        placement.AX + placement.CandidateA.Width,
                        placement.BX + placement.CandidateB.Width)) -
                placement.Sheet.MinX) *
            (Math.Max(
                    placement.Sheet.UsedMaxY,
                    Math.Max(
                        placement.AY + placement.CandidateA.Height,
                        placement.BY + placement.CandidateB.Height)) -
                placement.Sheet.MinY);
    }

    /// <summary>
    /// The chosen pair: sheet, both rotated candidates, their absolute positions, the partner's
    /// index in the shape list, and whether the partner differs from the lead.
    /// </summary>
    internal sealed record Placement(
        SheetInstance Sheet,
        Candidate CandidateA,
        Candidate CandidateB,
        double AX,
        double AY,
        double BX,
        double BY,
        int PartnerIndex,
        bool IsMixed);

    /// <summary>
    /// The proposal, which may be null, together with the counters collected along the way.
    /// BudgetDenied reports whether the shared budget refused any position.
    /// </summary>
    internal sealed record SearchResult(
        Placement? Proposal,
        int TemplateAttempts,
        int CandidatePositions,
        int MixedDockingSearches,
        bool BudgetDenied);
}
