using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Sheet-level helpers shared by the repack finishes: copies of a sheet that keep a chosen subset
/// of its parts, the inventory check that a changed layout still holds exactly the same parts on
/// the same sheets, the ranking of two sheet layouts, and one seeded ruin-and-repack of a sheet.
/// </summary>
internal static class SheetRuinRepack
{
    private const double Eps = 1e-6;

    /// <summary>
    /// A fresh copy of the sheet holding the parts the filter keeps, in their original order, so
    /// adding to the copy never changes the source.
    /// </summary>
    internal static SheetInstance Replace(SheetInstance sheet, Func<PlacedPart, bool> keep)
    {
        var copy = DeferredSheetStock.Clone(sheet);
        foreach (var placed in sheet.Placed)
            if (keep(placed)) copy.Add(placed);
        return copy;
    }

    /// <summary>
    /// True when both layouts cover the same sheet indexes and hold the same parts, counted with
    /// duplicates; positions and angles may differ.
    /// </summary>
    internal static bool SameInventory(IReadOnlyList<SheetInstance> before, IReadOnlyList<SheetInstance> after) =>
        before.Select(sheet => sheet.Index).Order().SequenceEqual(after.Select(sheet => sheet.Index).Order())
        && Inventory(before).SequenceEqual(Inventory(after), StringComparer.Ordinal);

    private static IEnumerable<string> Inventory(IReadOnlyList<SheetInstance> sheets) =>
        sheets.SelectMany(sheet => sheet.Placed)
            .Select(placed => placed.Candidate.Part)
            .Select(part => $"{part.Id}\u001f{part.GeometryVersion}\u001f{BitConverter.DoubleToInt64Bits(part.Thickness)}\u001f{part.MaterialKey}")
            .Order(StringComparer.Ordinal);

    /// <summary>
    /// Positive when the candidate layout ranks above the current one: fewer used sheets, less
    /// used stock area, a larger verified free shape on the last used sheet, more verified free
    /// area over all sheets, then a smaller used extent. Differences within 1e-6 tie.
    /// </summary>
    internal static int Compare(IReadOnlyList<SheetInstance> candidate, IReadOnlyList<SheetInstance> current)
    {
        var comparison = UsedCount(current).CompareTo(UsedCount(candidate));
        if (comparison != 0) return comparison;
        comparison = Lower(UsedStockArea(candidate), UsedStockArea(current));
        if (comparison != 0) return comparison;
        comparison = Higher(LastFreeShapeArea(candidate), LastFreeShapeArea(current));
        if (comparison != 0) return comparison;
        comparison = Higher(
            candidate.Where(sheet => sheet.IsUsed).Sum(sheet => sheet.VerifiedFreeSpaceAnalysis.BestShape.Area),
            current.Where(sheet => sheet.IsUsed).Sum(sheet => sheet.VerifiedFreeSpaceAnalysis.BestShape.Area));
        if (comparison != 0) return comparison;
        return Lower(
            candidate.Sum(sheet => sheet.UsedWidth * sheet.UsedHeight),
            current.Sum(sheet => sheet.UsedWidth * sheet.UsedHeight));

        static int UsedCount(IReadOnlyList<SheetInstance> sheets) => sheets.Count(sheet => sheet.IsUsed);
        static double UsedStockArea(IReadOnlyList<SheetInstance> sheets) => sheets.Where(sheet => sheet.IsUsed).Sum(sheet => sheet.Area);
        static double LastFreeShapeArea(IReadOnlyList<SheetInstance> sheets) =>
            sheets.Where(sheet => sheet.IsUsed).MaxBy(sheet => sheet.Index)?.VerifiedFreeSpaceAnalysis.BestShape.Area ?? 0.0;
        static int Higher(double first, double second) => Math.Abs(first - second) <= Eps ? 0 : first.CompareTo(second);
        static int Lower(double first, double second) => Math.Abs(first - second) <= Eps ? 0 : second.CompareTo(first);
    }

    /// <summary>
    /// Ruins one seeded neighbourhood of the sheet with the given index (the parts whose centres
    /// lie within a seeded radius of a seeded part) and places those parts again, largest first,
    /// each at the lowest, then leftmost, spot over its allowed angles. The attempt improves only
    /// when every ruined part found a place, the layout ranks higher by <see cref="Compare"/> and,
    /// when <paramref name="requireSafe"/> is set, the final safety check passes.
    /// </summary>
    internal static SheetRepackAttempt Try(
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        int sheetIndex,
        int seed,
        CancellationToken cancellationToken,
        bool requireSafe)
    {
        var position = sheets.Select((sheet, index) => (sheet, index)).FirstOrDefault(item => item.sheet.Index == sheetIndex);
        var source = position.sheet;
        if (source == null || source.Placed.Count < 2) return Unchanged([], 0);
        var random = new Random(seed);
        var centre = source.Placed[random.Next(source.Placed.Count)];
        var radius = Math.Sqrt(source.EffectiveWidth * source.EffectiveWidth + source.EffectiveHeight * source.EffectiveHeight)
                     * (0.1 + 0.25 * random.NextDouble());
        var ruined = source.Placed
            .Where(placed => ReferenceEquals(placed, centre) || Distance(placed, centre) <= radius)
            .ToHashSet();
        var removed = ruined.Select(placed => placed.Candidate.Part.Id).ToArray();
        var positions = 0;
        var repacked = Replace(source, placed => !ruined.Contains(placed));
        var gap = PolygonNestingEngine.SearchGap(settings);
        foreach (var placed in ruined.OrderByDescending(placed => placed.Area).ThenBy(placed => placed.Candidate.Part.Id, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (Candidate Candidate, double X, double Y)? best = null;
            foreach (var angle in CoreNestingV2RotationAnalyzer.Analyze(placed.Candidate.Part, settings).AllowedAngles.Order())
            {
                var candidate = Candidate.Create(placed.Candidate.Part, angle);
                if (PlacementSearch.Search(candidate, repacked, gap, settings.GridStep, settings.AllowHoleNesting,
                        settings.ConcavityThreshold, cancellationToken) is not { } spot) continue;
                ++positions;
                if (best is not { } current || spot.Y + candidate.Height < current.Y + current.Candidate.Height - Eps
                    || (Math.Abs(spot.Y + candidate.Height - (current.Y + current.Candidate.Height)) <= Eps && spot.X < current.X))
                    best = (candidate, spot.X, spot.Y);
            }
            if (best is not { } chosen) return Unchanged(removed, positions);
            repacked.Add(PlacedPart.Create(chosen.Candidate, chosen.X, chosen.Y));
        }
        var result = sheets.ToArray();
        result[position.index] = repacked;
        var improved = Compare(result, sheets) > 0
                       && (!requireSafe || FinalLayoutSafety.Validate(result, settings).IsSafe);
        return improved
            ? new SheetRepackAttempt(result, sheetIndex, null, seed, "ruin", removed, positions, 1, true)
            : new SheetRepackAttempt(sheets, sheetIndex, null, seed, "ruin", removed, positions, 1, false);

        SheetRepackAttempt Unchanged(string[] removedParts, int positionCount) =>
            new(sheets, sheetIndex, null, seed, "ruin", removedParts, positionCount, 0, false);

        static double Distance(PlacedPart first, PlacedPart second)
        {
            var dx = (first.MinX + first.MaxX - second.MinX - second.MaxX) / 2.0;
            var dy = (first.MinY + first.MaxY - second.MinY - second.MaxY) / 2.0;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
