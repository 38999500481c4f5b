/*
 * Support routines for a pass that improves a nesting result. They compare two results by sheet
 * layout, by sorted part signatures and by a tie-break on the bottom-right remnant, and they copy
 * sheets. They also search for free positions for a candidate. ExactTopLeftToolCollisionAnchors
 * builds anchor coordinates from the target edges and from the edges of placed parts.
 * ExactBottomRightPosition scans a grid inside a region that leaves out a band above MinY and a
 * column at the maximum-X edge. Both searches first replace the settings and margin with the
 * sheet's ApplyCuttingTool and SearchGap. BuildPackingUnits groups parts into families and pairs
 * them with a template that FitPairTemplate turns through RotatePairTemplate and RotateBox. The
 * remaining members are sheet and part keys and stepped coordinate ranges.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Five fixed shares in ascending order, from 0.10 to 0.85.
    /// </summary>
    private static readonly double[] SqueezeSlackShares = [.10, .25, .45, .65, .85];

    /// <summary>
    /// True when the current result uses no original stock. Otherwise, every original sheet used
    /// before must still exist in the current result with the same stock key. A sheet with stock
    /// geometry must also have no parts whose Quantity is zero.
    /// </summary>
    private static bool HasSameSheetLayout(CoreNestingV2Result previous, CoreNestingV2Result current)
    {
        if (!current.Sheets.Any(IsUsedOriginalStock))
            return true;

        foreach (var sheet in previous.Sheets.Where(IsUsedOriginalStock))
        {
            // Sheets are matched by their Index value, not by list position. If several current
            // sheets share an index, FirstOrDefault takes the first one.
            var match = current.Sheets.FirstOrDefault(s => s.Index == sheet.Index);
            // The previous sheet passed IsUsedOriginalStock, so its Stock is set. A match with no
            // Stock gives a null key, which fails unless the previous key is also null.
            if (match == null || match.Stock?.Key != sheet.Stock?.Key) return false;
            // The zero-quantity test looks at the parts placed on the previous sheet, not on the
            // matched current sheet.
            if (sheet.Stock?.Geometry != null && sheet.Placed.Any(p => p.Candidate.Part.Quantity == 0))
                return false;
        }
        return true;
    }

	    private static IEnumerable<string> PartSignatures(CoreNestingV2Result result)
	    {
	        // Placed parts from every sheet and the unplaced parts are pooled and sorted
	        // ordinally. Two results holding the same parts therefore give equal sequences,
	        // whatever the sheet or placement order. Duplicates are kept. The sequence is lazy and
	        // is built only when enumerated.
	        return result.Sheets.SelectMany(s => s.Placed).Select(part => PartSignature(part.Candidate.Part))
	            .Concat(result.Unplaced.Select(PartSignature))
	            .OrderBy(s => s, StringComparer.Ordinal);
	    }

    /// <summary>
    /// Fields are joined with the unit-separator control character, so adjacent fields cannot run
    /// together unless a field contains that character. Thickness is written as raw bits, so
    /// formatting cannot round it, and 0.0 and -0.0 give different signatures.
    /// </summary>
    private static string PartSignature(PartShape part) =>
        $"{part.Id}\u001f{part.GeometryVersion}\u001f{BitConverter.DoubleToInt64Bits(part.Thickness)}\u001f{part.MaterialKey}";

    private static bool IsTieBreakBetter(CoreNestingV2Result challenger, CoreNestingV2Result incumbent)
    {
        // The challenger can win only if it matches the incumbent on placements, counts and both
        // areas, with areas equal within Eps.
        if (!HasSamePlacements(challenger, incumbent) ||
            challenger.Unplaced.Count != incumbent.Unplaced.Count ||
            challenger.PlacedCount != incumbent.PlacedCount ||
            challenger.UsedSheetCount != incumbent.UsedSheetCount ||
            Math.Abs(challenger.UsedSheetArea - incumbent.UsedSheetArea) > Eps ||
            Math.Abs(challenger.WasteArea - incumbent.WasteArea) > Eps)
        {
            return false;
        }

        // The preference must be at least 20 and beat the incumbent by more than Eps. With both at
        // 30.0, the challenger is not better.
        if (challenger.LastRemnantBottomRightPreference < 20 ||
            challenger.LastRemnantBottomRightPreference <= incumbent.LastRemnantBottomRightPreference + Eps)
        {
            return false;
        }

        // The challenger's bottom-right recoverable area is compared with the incumbent's
        // LastRecoverableRemnantArea. The remnant's narrowest arm must also reach 200.
        return challenger.LastBottomRightRecoverableArea + Eps >= incumbent.LastRecoverableRemnantArea &&
               challenger.LastBottomRightRemnantShape.MinimumArmWidth + Eps >= 200;
    }

    private static List<SheetInstance> CloneSheets(IReadOnlyList<SheetInstance> sheets)
    {
        // The output keeps the input order and count. Each sheet is copied through
        // DeferredSheetStock.Clone, and its placed parts are then re-added through Add in their
        // original order.
        var clone = new List<SheetInstance>(sheets.Count);
        foreach (var sheet in sheets)
        {
            var copy = DeferredSheetStock.Clone(sheet);
            foreach (var part in sheet.Placed)
                copy.Add(part);
            clone.Add(copy);
        }

        return clone;
    }

    private static SheetInstance CreateEmptyCopy(SheetInstance sheet) => DeferredSheetStock.Clone(sheet);

    private static SheetInstance CloneSheet(SheetInstance sheet)
    {
        var clone = CreateEmptyCopy(sheet);
        foreach (var part in sheet.Placed)
            clone.Add(part);
        return clone;
    }

    /// <summary>
    /// FitsBoundary runs first and short-circuits the rest. The four comparisons then keep the
    /// candidate's box within the effective rectangle, allowing Eps of slack on each side.
    /// </summary>
    private static bool IsCandidatePositionInsideSheet(Candidate candidate, double x, double y, SheetInstance sheet) =>
        sheet.FitsBoundary(candidate, x, y) &&
        x >= sheet.MinX - Eps && y >= sheet.MinY - Eps &&
        x + candidate.Width <= sheet.MinX + sheet.EffectiveWidth + Eps &&
        y + candidate.Height <= sheet.MinY + sheet.EffectiveHeight + Eps;

    private static IReadOnlyList<(double X, double Y)> ExactTopLeftToolCollisionAnchors(
        Candidate candidate,
        SheetInstance sheet,
        double margin,
        NestingSettings settings,
        CancellationToken ct,
        TopLeftPackingTarget packingTarget,
        int maxBudget,
        int limit)
    {
        // Settings and margin are replaced before any anchor is computed, so the margin offsets
        // below already include the sheet's search gap.
        var target = packingTarget;
        settings = sheet.ApplyCuttingTool(settings);
        margin = sheet.SearchGap(margin);
        var xs = new SortedSet<double>();
        // The reversed comparer makes ys yield the largest Y first, while xs ascend. The scan
        // below therefore walks rows from the highest Y down and moves along each row by rising X.
        // SortedSet drops only exactly equal values.
        var ys = new SortedSet<double>(Comparer<double>.Create((left, right) => right.CompareTo(left)));
        // Anchors come from the target edges and from each blocker's edges. A blocker adds
        // coordinates that touch it, align with it, or sit one margin away on either side.
        // Example: with width 300 and margin 10, a blocker spanning X 500..650 adds 500, 350, 660
        // and 190.
        AddX(target.MinX);
        AddX(target.MaxX - candidate.Width);
        AddY(target.MaxY - candidate.Height);
        AddY(target.MinY);

        foreach (var blocker in sheet.Placed)
        {
            ct.ThrowIfCancellationRequested();
            AddX(blocker.MinX);
            AddX(blocker.MaxX - candidate.Width);
            AddX(blocker.MaxX + margin);
            AddX(blocker.MinX - candidate.Width - margin);
            AddY(blocker.MaxY - candidate.Height);
            AddY(blocker.MinY);
            AddY(blocker.MinY - candidate.Height - margin);
            AddY(blocker.MaxY + margin);
        }

        var placements = new List<(double X, double Y)>(limit);
        var positionChecks = 0;
        foreach (var y in ys)
            foreach (var x in xs)
        {
            ct.ThrowIfCancellationRequested();
            // Every tried pair counts toward the budget, including pairs that are rejected. At
            // most maxBudget positions are tested, and a maxBudget of 0 returns an empty list.
            if (++positionChecks > maxBudget)
                return placements;
            if (!target.Fits(candidate, x, y))
                continue;
            if (sheet.FirstBlocker(candidate, x, y, margin, settings.AllowHoleNesting) is not null)
                continue;
            placements.Add((x, y));
            if (placements.Count >= limit)
                return placements;
        }

        return placements;

        void AddX(double x)
        {
            // A value outside [MinX, MaxX - Width] by more than Eps is dropped. Anything else is
            // clamped into range. If the candidate is wider than the target, no X survives and the
            // method returns no anchors.
            var maximum = target.MaxX - candidate.Width;
            if (maximum < target.MinX - Eps || x < target.MinX - Eps || x > maximum + Eps)
                return;
            xs.Add(Math.Clamp(x, target.MinX, Math.Max(target.MinX, maximum)));
        }

        void AddY(double y)
        {
            var maximum = target.MaxY - candidate.Height;
            if (maximum < target.MinY - Eps || y < target.MinY - Eps || y > maximum + Eps)
                return;
            ys.Add(Math.Clamp(y, target.MinY, Math.Max(target.MinY, maximum)));
        }
    }

    private static bool IsBottomRightEdgePreference(Candidate candidate, double x, double y, SheetInstance sheet)
    {
        // Example: EffectiveHeight 2000 gives bandDist max(200, 500) = 500, and EffectiveWidth
        // 3000 gives colDist max(200, 240) = 240. The part must then lie in X MinX..MinX+2760 and
        // Y MinY+500..MinY+2000.
        var bandDist = Math.Max(200.0, sheet.EffectiveHeight * 0.25);
        var colDist = Math.Max(200.0, sheet.EffectiveWidth * 0.08);
        var bandMinX = sheet.MinX + sheet.EffectiveWidth - colDist;
        var bandMinY = sheet.MinY + bandDist;
        return x >= sheet.MinX - Eps && y >= bandMinY - Eps &&
               x + candidate.Width <= bandMinX + Eps &&
               y + candidate.Height <= sheet.MinY + sheet.EffectiveHeight + Eps;
    }

    private static (double X, double Y)? ExactBottomRightPosition(
        Candidate candidate,
        SheetInstance sheet,
        double margin,
        NestingSettings settings,
        CancellationToken ct)
    {
        settings = sheet.ApplyCuttingTool(settings);
        margin = sheet.SearchGap(margin);
        // These are the same band and column sizes as IsBottomRightEdgePreference, so any position
        // returned here also satisfies that test.
        var bandDist = Math.Max(200.0, sheet.EffectiveHeight * 0.25);
        var colDist = Math.Max(200.0, sheet.EffectiveWidth * 0.08);
        var minX = sheet.MinX;
        var maxX = sheet.MinX + sheet.EffectiveWidth - colDist - candidate.Width;
        var minY = sheet.MinY + bandDist;
        var maxY = sheet.MinY + sheet.EffectiveHeight - candidate.Height;
        if (maxX < minX - Eps || maxY < minY - Eps)
            return null;

        // The grid step is at least 1. Example: an X range of 0..100 with step 10 gives 11
        // positions per row.
        var gridStep = Math.Max(1, settings.GridStep);
        var blockers = sheet.Placed;
        var nearbyBlockers = new List<PlacedPart>(blockers.Count);
        CollisionRowSweep? sweep = null;
        var candidateOrdinal = 0;
        try
        {
            // Rows start exactly at maxY and descend. Columns start at minX and ascend. The first
            // free position found is returned, so higher rows win.
            foreach (var y in DescendingSteps(maxY, minY, gridStep))
            {
            ct.ThrowIfCancellationRequested();
            if (sweep is not null)
                sweep.BeginRow(y);
            else
            {
                // Until a sweep exists, each row prefilters blockers whose Y extent touches the
                // row band widened by margin. Once the sweep takes over, this list is no longer
                // refreshed.
                var bandMinY = y - margin;
                var bandMaxY = y + candidate.Height + margin;
                nearbyBlockers.Clear();
                for (var blockerIndex = 0; blockerIndex < blockers.Count; blockerIndex++)
                {
                    var blocker = blockers[blockerIndex];
                    if (blocker.MaxY >= bandMinY && blocker.MinY <= bandMaxY)
                        nearbyBlockers.Add(blocker);
                }
            }
            foreach (var x in AscendingSteps(minX, maxX, gridStep))
            {
                // The ordinal keeps counting across rows, so IsBeneficial sees the total number of
                // positions tried so far.
                candidateOrdinal++;
                // The sweep is created at most once, when CollisionRowSweep.IsBeneficial decides the blocker
                // count and the number of positions tried justify it. It is positioned on the
                // current row before use.
                if (sweep is null && CollisionRowSweep.IsBeneficial(blockers.Count, candidateOrdinal))
                {
                    sweep = new CollisionRowSweep(
                        candidate,
                        blockers,
                        margin,
                        settings.AllowHoleNesting);
                    sweep.BeginRow(y);
                }
                var blocked = sweep is null
                    ? Collision.FirstBlocker(
                        candidate,
                        x,
                        y,
                        nearbyBlockers,
                        margin,
                        settings.AllowHoleNesting)
                    : sweep.FirstBlocker(x);
                // The boundary test runs only on positions that are already free of collisions.
                if (blocked is null && sheet.FitsBoundary(candidate, x, y))
                    return (x, y);
            }
            }
        }
        finally
        {
            // The finally block disposes the sweep on every exit, including an early return and
            // cancellation.
            sweep?.Dispose();
        }
        return null;
    }

    private readonly partial record struct TopLeftPackingTarget(
        double MinX,
        double MinY,
        double MaxX,
        double MaxY,
        double RequiredArea,
        bool IsFeasible)
    {
        public static TopLeftPackingTarget First(SheetInstance sheet, double margin, double requiredArea)
        {
            // When Create yields nothing, this returns default(TopLeftPackingTarget), with all
            // bounds at zero and IsFeasible false.
            return Create(sheet, requiredArea, margin).FirstOrDefault();
        }
    }

    internal static IReadOnlyList<IReadOnlyList<PartShape>> CollectOrderings(
        IEnumerable<IReadOnlyList<PartShape>> clusters)
    {
        // Enumerates the clusters once into an array snapshot.
        return clusters.ToArray();
    }

    internal static bool SameBits(double left, double right)
    {
        // Compares raw bits, so 0.0 and -0.0 differ, and a NaN equals a NaN with the same bits,
        // unlike with ==.
        return BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);
    }

    internal static bool SameBits(double? left, double? right)
    {
        // Two nulls are equal, one null against a value is not, and two values compare by bits.
        return left.HasValue == right.HasValue && (!left.HasValue || SameBits(left.Value, right.Value));
    }

    private static PackingUnit[] BuildPackingUnits(
        IEnumerable<PartShape> parts,
        NestingSettings settings,
        TopLeftPackingTarget packingTarget,
        CancellationToken ct,
        CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        var units = new List<PackingUnit>();
        // The fourth key separates hole-free parts whose area equals their box area within Eps.
        // The template derived from members[0] is applied to every member, so members must share
        // these traits. Groups keep their first-seen order.
        foreach (var family in parts.GroupBy(p => (p.GeometryVersion, p.Thickness, p.MaterialKey, p.Holes.Length == 0 && Math.Abs(p.Area - p.Width * p.Height) <= Eps)))
        {
            var members = family.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
            PartPairTemplate? template = null;
            if (workloadPolicy is not null)
            {
                // Pair analysis runs only when a workload policy is given. Without one, every part
                // becomes a single unit.
                template = PartPreNestingAnalyzer
                    .Analyze(members[0], settings, ct, workloadPolicy)
                    .PairTemplate;
            }
            if (template is not null)
                template = FitPairTemplate(members[0], template, settings, packingTarget);
            var index = 0;
            // Consecutive members in Id order are paired, and an odd member is left as a single.
            // Example: five members with a template give two pairs and one single.
            if (template is not null)
                for (; index + 1 < members.Length; index += 2)
                    units.Add(PackingUnit.Pair(members[index], members[index + 1], template));
            for (; index < members.Length; index++)
                units.Add(PackingUnit.Single(members[index]));
        }

        return units.ToArray();
    }

    private static PartPairTemplate FitPairTemplate(
        PartShape shape,
        PartPairTemplate seed,
        NestingSettings settings,
        TopLeftPackingTarget target)
    {
        var profile = CoreNestingV2RotationAnalyzer.Analyze(shape, settings);
        var targetWidth = target.MaxX - target.MinX;
        var targetHeight = target.MaxY - target.MinY;
        // Allowed angles become keys in thousandths of a degree after normalizing, so 90.0004
        // matches 90.
        var allowed = profile.AllowedAngles.Select(angle => (long)Math.Round(NormalizeAngle(angle) * 1000)).ToHashSet();
        var best = seed;
        var bestScore = Score(seed);
        // Turns 1 to 3 are tried against the seed. A rotation is skipped if either of its angles
        // is not allowed.
        for (var turn = 1; turn < 4; turn++)
        {
            var candidate = RotatePairTemplate(shape, seed, turn);
            if (!allowed.Contains((long)Math.Round(NormalizeAngle(candidate.AngleA) * 1000)) ||
                !allowed.Contains((long)Math.Round(NormalizeAngle(candidate.AngleB) * 1000)))
            {
                continue;
            }

            var score = Score(candidate);
            // A lower score wins only when it is lower by more than Eps, so ties keep the seed or
            // the earlier turn.
            if (score + Eps < bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }
        return best;

        // The score is the larger of the width and height ratios to the target, with target sizes
        // floored at 1. Example: target 1000x500 with the seed at 800x400 scores 0.8, while its
        // quarter turn at 400x800 scores 1.6, so the seed stays.
        double Score(PartPairTemplate pair) =>
            Math.Max(
                pair.CombinedWidth / Math.Max(1, targetWidth),
                pair.CombinedHeight / Math.Max(1, targetHeight));
    }

    internal static PartPairTemplate RotatePairTemplate(PartShape shape, PartPairTemplate seed, int turns)
    {
        // Folds any turn count into the range 0..3. For example, -1 becomes 3 and 5 becomes 1.
        turns = ((turns % 4) + 4) % 4;
        // Sizes come from candidates at the seed angles. RotateBox then swaps width and height for
        // odd turns.
        var first = Candidate.Create(shape, seed.AngleA);
        var second = Candidate.Create(shape, seed.AngleB);
        var (ax, ay, aw, ah) = RotateBox(seed.OffsetAX, seed.OffsetAY, first.Width, first.Height, turns);
        var (bx, by, bw, bh) = RotateBox(seed.OffsetBX, seed.OffsetBY, second.Width, second.Height, turns);
        // Both rotated boxes are shifted so that their joint minimum corner sits at (0,0). The
        // combined size is their joint extent, and SavingsRatio is carried over unchanged.
        var minX = Math.Min(ax, bx);
        var minY = Math.Min(ay, by);
        var maxX = Math.Max(ax + aw, bx + bw);
        var maxY = Math.Max(ay + ah, by + bh);
        var transform = turns * 90.0;
        return new(NormalizeAngle(seed.AngleA + transform), NormalizeAngle(seed.AngleB + transform),
            ax - minX, ay - minY, bx - minX, by - minY, maxX - minX, maxY - minY,
            seed.SavingsRatio);
    }

    /// <summary>
    /// Rotates a box by 90 degrees per turn about the origin, with (x,y) mapped to (-y,x), and
    /// returns the new minimum corner and size. Example: turn 1 of (0,0,100,50) gives
    /// (-50,0,50,100). Any turns value other than 1, 2 or 3 leaves the box unchanged.
    /// </summary>
    internal static (double X, double Y, double Width, double Height) RotateBox(
        double x, double y, double width, double height, int turns) => turns switch
        {
            1 => (-y - height, x, height, width),
            2 => (-x - width, -y - height, width, height),
            3 => (y, -x - width, height, width),
            _ => (x, y, width, height),
        };

    internal static double NormalizeAngle(double degrees)
    {
        // C#'s % keeps the sign of the dividend, so -90 stays -90 and is then shifted to 270.
        // Likewise 450 maps to 90 and 360 maps to 0.
        var value = degrees % 360.0;
        return value < 0 ? value + 360.0 : value;
    }

    internal static bool TryAddPair(SheetInstance sheet, Candidate firstCandidate, Candidate secondCandidate,
        PartPairTemplate pair, double x, double y, NestingSettings settings)
    {
        // The gap comes from PolygonNestingEngine.SearchGap with the settings as passed in.
        var margin = PolygonNestingEngine.SearchGap(settings);
        var firstX = x + pair.OffsetAX;
        var firstY = y + pair.OffsetAY;
        var secondX = x + pair.OffsetBX;
        var secondY = y + pair.OffsetBY;
        // Both parts must lie inside the sheet and be clear of every placed part. They must also
        // not clash with each other. The sheet changes only when all checks pass, and then both
        // parts are added.
        if (!IsCandidatePositionInsideSheet(firstCandidate, firstX, firstY, sheet) || !IsCandidatePositionInsideSheet(secondCandidate, secondX, secondY, sheet))
            return false;
        if (sheet.FirstBlocker(firstCandidate, firstX, firstY, margin, settings.AllowHoleNesting) is not null ||
            sheet.FirstBlocker(secondCandidate, secondX, secondY, margin, settings.AllowHoleNesting) is not null)
        {
            return false;
        }
        // The first part is created before the clash test so the second can be tested against it.
        // It is added to the sheet only after the test passes.
        var first = PlacedPart.Create(firstCandidate, firstX, firstY);
        if (Collision.Clash(
            secondCandidate,
            secondX,
            secondY,
            first,
            margin,
            settings.AllowHoleNesting))
        {
            return false;
        }

        sheet.Add(first);
        sheet.Add(PlacedPart.Create(secondCandidate, secondX, secondY));
        return true;
    }

    internal static PartShape[] CreateGroupedCompactionOrder(PartShape[] parts,
        Func<IEnumerable<PartShape>, double> familySlender)
    {
        // Families are ordered by the delegate's score, with ties broken by GeometryVersion.
        // OrderBy is stable, so members keep their input order inside a family.
        return parts.GroupBy(p => (p.GeometryVersion, p.Thickness, p.MaterialKey))
            .OrderBy(family => familySlender(family))
            .ThenBy(family => family.Key.GeometryVersion)
            .SelectMany(family => family)
            .ToArray();
    }

    internal static double SlenderScore(PartShape part)
    {
        // The first term is 1 minus the part's fill of its box, times 4. The aspect ratio is
        // capped at 8. Example: a solid 100x20 part scores 0 + 5 = 5.
        var box = Math.Max(1e-9, part.Width * part.Height);
        var solidity = 1 - Math.Clamp(part.Area / box, 0, 1);
        var slender = Math.Max(part.Width, part.Height) /
                      Math.Max(1e-9, Math.Min(part.Width, part.Height));
        return solidity * 4.0 + Math.Min(8.0, slender);
    }

    internal static double AspectRatio(PartShape part) =>
        Math.Max(part.Width, part.Height) / Math.Max(1e-9, Math.Min(part.Width, part.Height));

    internal static double ExtentKey(SheetInstance sheet)
    {
        // An unused sheet scores 0. Otherwise the result is the area of the box around all placed
        // parts.
        if (!sheet.IsUsed) return 0;
        var minX = sheet.Placed.Min(p => p.MinX);
        var minY = sheet.Placed.Min(p => p.MinY);
        var maxX = sheet.Placed.Max(p => p.MaxX);
        var maxY = sheet.Placed.Max(p => p.MaxY);
        return (maxX - minX) * (maxY - minY);
    }

    internal static double RemnantAreaKey(SheetInstance sheet)
    {
        // An unused sheet counts its whole effective area. Otherwise, the strip beyond the largest
        // MaxX spans full height and the strip below the smallest MinY spans full width. Each
        // counts only if at least 200 thick, and their overlap is subtracted once. Example: on
        // 3000x1500, widths 500 and 300 give 750000 + 900000 - 150000 = 1500000.
        if (!sheet.IsUsed) return sheet.EffectiveWidth * sheet.EffectiveHeight;
        var maxX = sheet.Placed.Max(p => p.MaxX);
        var minY = sheet.Placed.Min(p => p.MinY);
        var width = Math.Max(0.0, sheet.MinX + sheet.EffectiveWidth - maxX);
        var height = Math.Max(0.0, minY - sheet.MinY);
        var right = width >= 200 ? width * sheet.EffectiveHeight : 0.0;
        var bottom = height >= 200 ? height * sheet.EffectiveWidth : 0.0;
        return right + bottom - (right > 0 && bottom > 0 ? width * height : 0.0);
    }

    internal static string LayoutSignature(SheetInstance sheet) =>
        string.Join('|', sheet.Placed.Select(placed => FormattableString.Invariant(
            $"{placed.Candidate.Part.Id}@{placed.Candidate.AngleDegrees:R}:{placed.MinX:R},{placed.MinY:R}")));

    internal static double FillKey(SheetInstance sheet) => sheet.Utilization;

    /// <summary>
    /// Box area of the candidate at its placed angle minus the part's own area.
    /// </summary>
    internal static double WastedFootprint(PlacedPart part) =>
        part.Candidate.Width * part.Candidate.Height - part.Candidate.Part.Area;

    internal static double Footprint(PlacedPart part) => part.Candidate.Width * part.Candidate.Height;

    internal static string BaseName(PlacedPart part) => PartAccounting.BaseName(part.Candidate.Part.Id);

    internal static bool AngleMatches(double left, double right)
    {
        // Compares angles on a circle. For example, 10 and 370 match, and 359.9999999 matches 0
        // because the gap is 1e-7.
        var diff = Math.Abs((left - right) % 360.0);
        diff = Math.Min(diff, 360.0 - diff);
        return diff <= 1e-6;
    }

    internal static IEnumerable<double> AscendingSteps(double min, double max, double step)
    {
        // Step must be positive. Math.Min only pulls values back when rounding pushes them past
        // max. Values only rise, as the collision row sweep of ExactBottomRightPosition requires.
        var count = (int)Math.Floor((max - min) / step);
        // Floor drops a final partial step. Example: 0 to 10 with step 3 yields 0, 3, 6 and 9.
        // When max is below min, the count is negative and nothing is yielded.
        for (var i = 0; i <= count; i++)
        {
            var value = min + i * step;
            yield return Math.Min(value, max);
        }
    }

    internal static IEnumerable<double> DescendingSteps(double max, double min, double step)
    {
        // Mirrors AscendingSteps from the top. Example: 10 down to 0 with step 3 yields 10, 7, 4
        // and 1.
        var count = (int)Math.Floor((max - min) / step);
        for (var i = 0; i <= count; i++)
        {
            var value = max - i * step;
            yield return Math.Max(value, min);
        }
    }

    /// <summary>
    /// A sheet counts only when it is used and has a Stock.
    /// </summary>
    private static bool IsUsedOriginalStock(SheetInstance sheet) => sheet.IsUsed && sheet.Stock is not null;

    private static bool MatchesTopLeftTarget(SheetInstance sheet, TopLeftPackingTarget target) =>
        sheet.Placed.All(placed => target.Fits(placed.Candidate, placed.MinX, placed.MinY));

    private static double LongestSide(PartShape part) => Math.Max(part.Width, part.Height);
}
