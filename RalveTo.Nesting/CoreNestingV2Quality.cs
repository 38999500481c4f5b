/*
 * Ranks Core v2 nesting results by a fixed chain of criteria, where the first criterion that
 * differs decides. The order is unplaced required parts, placed required parts, used sheets, used
 * area, waste and optional parts, followed by measures of the last sheet's remnant. Some criteria
 * are switched on or moved by RotationExperimentSwitches. Compare returns a positive value when
 * the candidate ranks higher, and IsBetter and IsAcceptablePostImprovement build on it. Other
 * helpers decide whether a remnant is useful by its shorter side, score how closely parts with the
 * same geometry sit together, and expose per-sheet ranking keys.
 */
namespace RalveTo.Nesting;

public static class CoreNestingV2Quality
{
    // 20 cm. Smaller pieces are treated as waste.
    public const double MinimumUsefulRemnantSide = 200.0;

    /// <summary>
    /// Tolerance below which two areas count as equal in CompareNumber and CompareHigherNumber; it
    /// also absorbs rounding in the bottom-right check.
    /// </summary>
    private const double Epsilon = 1e-7;
    /// <summary>
    /// Multiplicative bonuses that AdjustedRemnantArea applies to the recoverable remnant.
    /// </summary>
    private const double RectangleAdvantage = 1.05;
    private const double BottomRightCornerAdvantage = 1.05;

    /// <summary>
    /// Applies both bonuses cumulatively. For example, a 100,000 rectangular remnant lying wholly
    /// in the bottom-right corner scores 100,000 × 1.05 × 1.05 = 110,250.
    /// </summary>
    internal static double AdjustedRemnantArea(CoreNestingV2Result result)
    {
        var adjusted = result.LastRecoverableRemnantArea;
        if (result.LastRemnantShape.Kind == SheetRemnantShapeKind.Rectangle)
            adjusted *= RectangleAdvantage;

        var bottomArea = result.LastBottomRightRecoverableArea;
        var whole = result.LastRecoverableRemnantArea;
        // The bottom-right bonus applies only when the bottom-right area covers the whole
        // recoverable remnant, within Epsilon.
        if (bottomArea + Epsilon >= whole && whole > 0.0)
            adjusted *= BottomRightCornerAdvantage;

        return adjusted;
    }

    public static bool IsBetter(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current) =>
        Compare(candidate, current) > 0;

    /// <summary>
    /// Accepts a change that ranks better only if it saves a sheet, if the current remnant is
    /// small, or if it does not shrink the recoverable remnant.
    /// </summary>
    public static bool IsAcceptablePostImprovement(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current)
    {
        if (!IsBetter(candidate, current))
            return false;

        if (candidate.UsedSheetCount < current.UsedSheetCount)
            return true;

        var currentRecoverable = current.LastRecoverableRemnantArea;
        // 40,000 equals MinimumUsefulRemnantSide squared.
        if (currentRecoverable < 40_000.0) // small remnant: freely rearrange
            return true;

        // Example: with a current remnant of 150,000 and a candidate remnant of 149,000, this
        // returns false even though IsBetter passed.
        return candidate.LastRecoverableRemnantArea + Epsilon >= currentRecoverable;
    }

    /// <summary>
    /// Passing null selects the nullable overload, so the waste criteria fall back to WasteArea and
    /// TotalUnrecoverableWasteArea.
    /// </summary>
    public static int Compare(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current) =>
        Compare(candidate, current, null, null);

    /// <summary>
    /// Turns unrecoverable waste into an effective waste area, computed as used sheet area minus
    /// unrecoverable waste and clamped at zero. For example, 3,000,000 used minus 500,000
    /// unrecoverable gives 2,500,000.
    /// </summary>
    internal static int Compare(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current,
        double candidateUnrecoverableWasteArea,
        double currentUnrecoverableWasteArea)
    {
        if (!double.IsFinite(candidateUnrecoverableWasteArea) ||
            candidateUnrecoverableWasteArea < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(candidateUnrecoverableWasteArea));
        }

        if (!double.IsFinite(currentUnrecoverableWasteArea) ||
            currentUnrecoverableWasteArea < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentUnrecoverableWasteArea));
        }

        // The casts to double? select the private overload; without them, this call would bind to
        // this same method and recurse.
        return Compare(
            candidate,
            current,
            (double?)Math.Max(0.0, candidate.UsedSheetArea - candidateUnrecoverableWasteArea),
            (double?)Math.Max(0.0, current.UsedSheetArea - currentUnrecoverableWasteArea));
    }

    /// <summary>
    /// A positive value means the candidate ranks higher. CompareCount and CompareNumber prefer the
    /// lower value, and the Higher variants prefer the larger one.
    /// </summary>
    private static int Compare(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current,
        double? candidateEffectiveWasteArea,
        double? currentEffectiveWasteArea)
    {
        // Leaving fewer required parts unplaced outranks everything else.
        var uplift = CompareCount(
            candidate.UnplacedRequiredCount,
            current.UnplacedRequiredCount);
        if (uplift != 0)
            return uplift;

        var placedRequired = CompareHigherCount(
            candidate.PlacedRequiredCount,
            current.PlacedRequiredCount);
        if (placedRequired != 0)
            return placedRequired;

        var sheets = CompareCount(
            candidate.UsedSheetCount,
            current.UsedSheetCount);
        if (sheets != 0)
            return sheets;

        // When this switch is on, useful remnants across sheets are compared before used area; the
        // later copy of this check is then skipped.
        if (RotationExperimentSwitches.UsefulRemnantBeforeLastSheet)
        {
            var usefulRemnants = CompareUsefulRemnants(candidate, current);
            if (usefulRemnants != 0)
                return usefulRemnants;
        }

        // Less used sheet area wins; differences within Epsilon fall through to the next
        // criterion.
        var usedArea = CompareNumber(
            candidate.UsedSheetArea,
            current.UsedSheetArea);
        if (usedArea != 0)
            return usedArea;

        // Effective waste from the internal overload replaces WasteArea when it is given.
        var effectiveWaste = CompareNumber(
            candidateEffectiveWasteArea ?? candidate.WasteArea,
            currentEffectiveWasteArea ?? current.WasteArea);
        if (effectiveWaste != 0)
            return effectiveWaste;

        var placedOptional = CompareHigherCount(
            candidate.PlacedOptionalCount,
            current.PlacedOptionalCount);
        if (placedOptional != 0)
            return placedOptional;

        // When this switch is on, the count of parts nested in holes outranks all the remnant
        // criteria below.
        if (RotationExperimentSwitches.RewardHoleNestingAboveRemnant)
        {
            var holeEarly = CompareHigherCount(
                candidate.HoleNestedPartCount,
                current.HoleNestedPartCount);
            if (holeEarly != 0)
                return holeEarly;
        }

        // Adjusted area includes the rectangle and bottom-right bonuses; the raw area below only
        // breaks ties those bonuses leave.
        var recoverable = CompareHigherNumber(
            AdjustedRemnantArea(candidate),
            AdjustedRemnantArea(current));
        if (recoverable != 0)
            return recoverable;

        var rawRecoverable = CompareHigherNumber(
            candidate.LastRecoverableRemnantArea,
            current.LastRecoverableRemnantArea);
        if (rawRecoverable != 0)
            return rawRecoverable;

        // A wider narrowest arm ranks higher.
        var armWidth = CompareHigherNumber(
            candidate.LastRemnantShape.MinimumArmWidth,
            current.LastRemnantShape.MinimumArmWidth);
        if (armWidth != 0)
            return armWidth;

        var bottomRight = CompareHigherNumber(
            candidate.LastRemnantBottomRightPreference,
            current.LastRemnantBottomRightPreference);
        if (bottomRight != 0)
            return bottomRight;

        var selfNest = CompareHigherNumber(
            candidate.LastSelfNestingAffinity,
            current.LastSelfNestingAffinity);
        if (selfNest != 0)
            return selfNest;

        // A lower enum value ranks higher, so the declaration order of SheetRemnantShapeKind
        // matters.
        var compactShape = CompareCount(
            (int)candidate.LastRemnantShape.Kind,
            (int)current.LastRemnantShape.Kind);
        if (compactShape != 0)
            return compactShape;

        // Estimated unrecoverable waste is effective waste minus the total recoverable remnant,
        // clamped at zero; lower wins.
        var candidateWaste = candidateEffectiveWasteArea is { } candidateEffective
            ? Math.Max(0.0, candidateEffective - candidate.TotalRecoverableRemnantArea)
            : candidate.TotalUnrecoverableWasteArea;
        var currentWaste = currentEffectiveWasteArea is { } currentEffective
            ? Math.Max(0.0, currentEffective - current.TotalRecoverableRemnantArea)
            : current.TotalUnrecoverableWasteArea;
        var estimatedRemnants = CompareNumber(
            candidateWaste,
            currentWaste);
        if (estimatedRemnants != 0)
            return estimatedRemnants;

        // Runs only when the earlier placement at the useful-remnant check did not, so the
        // comparison is never made twice.
        if (RotationExperimentSwitches.UsefulRemnantAcrossSheets &&
            !RotationExperimentSwitches.UsefulRemnantBeforeLastSheet)
        {
            var usefulRemnants = CompareUsefulRemnants(candidate, current);
            if (usefulRemnants != 0)
                return usefulRemnants;
        }

        // Counts hole-nested parts here only when they were not already ranked above the remnant
        // criteria.
        if (RotationExperimentSwitches.RewardHoleNesting &&
            !RotationExperimentSwitches.RewardHoleNestingAboveRemnant)
        {
            var holes = CompareHigherCount(
                candidate.HoleNestedPartCount,
                current.HoleNestedPartCount);
            if (holes != 0)
                return holes;
        }

        var singleRemnant = CompareHigherNumber(
            candidate.LastUsefulRemnantArea,
            current.LastUsefulRemnantArea);
        if (singleRemnant != 0)
            return singleRemnant;

        // Final tie-breaker: a smaller used extent wins, and zero means the results are
        // equivalent.
        return CompareNumber(
            candidate.UsedExtentArea,
            current.UsedExtentArea);
    }

    /// <summary>
    /// More sheets with a useful remnant rank first; then the larger total useful area wins.
    /// </summary>
    private static int CompareUsefulRemnants(
        CoreNestingV2Result candidate,
        CoreNestingV2Result current)
    {
        var sheetCount = CompareHigherCount(
            candidate.UsefulRemnantSheetCount,
            current.UsefulRemnantSheetCount);
        return sheetCount != 0
            ? sheetCount
            : CompareHigherNumber(
                candidate.TotalUsefulRemnantArea,
                current.TotalUsefulRemnantArea);
    }

    /// <summary>
    /// Both sides must reach the minimum, otherwise the remnant counts as none. For example, 250 ×
    /// 150 returns (0, 0).
    /// </summary>
    public static (double Width, double Height) UsefulRemnant(
        (double Width, double Height) remnant) =>
        remnant.Width >= MinimumUsefulRemnantSide &&
        remnant.Height >= MinimumUsefulRemnantSide
            ? remnant
            : (0.0, 0.0);

    /// <summary>
    /// Compares areas after the usefulness filter; on equal areas, the first remnant is returned.
    /// </summary>
    public static (double Width, double Height) BestUsefulRemnant(
        (double Width, double Height) first,
        (double Width, double Height) second)
    {
        var left = UsefulRemnant(first);
        var right = UsefulRemnant(second);
        var leftArea = left.Width * left.Height;
        return right.Width * right.Height > leftArea
            ? right
            : left;
    }

    /// <summary>
    /// Sums the pair score over every pair of placed parts with the same GeometryVersion, so the
    /// cost grows with the square of the placed count.
    /// </summary>
    internal static double SameGeometryEngagement(SheetInstance sheet)
    {
        double result = 0;
        for (var lower = 0; lower < sheet.Placed.Count; lower++)
        {
            for (var upper = lower + 1; upper < sheet.Placed.Count; upper++)
            {
                var first = sheet.Placed[lower];
                var second = sheet.Placed[upper];
                if (first.Candidate.Part.GeometryVersion !=
                    second.Candidate.Part.GeometryVersion)
                    continue;

                result += SameGeometryEngagement(
                    first.MinX,
                    first.MinY,
                    first.MaxX,
                    first.MaxY,
                    first.Candidate.Width * first.Candidate.Height,
                    second.MinX,
                    second.MinY,
                    second.MaxX,
                    second.MaxY,
                    second.Candidate.Width * second.Candidate.Height);
            }
        }
        return result;
    }

    /// <summary>
    /// Score = bounding-box overlap divided by the smaller area, plus proximity = 1 / (1 + gap /
    /// √smaller). Example: two 100 × 100 boxes that touch score 0 + 1 = 1, and boxes 100 apart
    /// score 0 + 1 / (1 + 1) = 0.5.
    /// </summary>
    internal static double SameGeometryEngagement(
        double firstMinX,
        double firstMinY,
        double firstMaxX,
        double firstMaxY,
        double firstArea,
        double secondMinX,
        double secondMinY,
        double secondMaxX,
        double secondMaxY,
        double secondArea)
    {
        // The floor of 1e-9 keeps zero-area parts from dividing by zero.
        var smaller = Math.Max(1e-9, Math.Min(firstArea, secondArea));
        var overlapX = Math.Max(
            0.0,
            Math.Min(firstMaxX, secondMaxX) -
            Math.Max(firstMinX, secondMinX));
        var overlapY = Math.Max(
            0.0,
            Math.Min(firstMaxY, secondMaxY) -
            Math.Max(firstMinY, secondMinY));
        var overlap = overlapX * overlapY / smaller;

        // The gap along an axis is positive only when the boxes are apart on that axis, so
        // overlapping boxes get full proximity.
        var gapX = Math.Max(
            0.0,
            Math.Max(firstMinX, secondMinX) -
            Math.Min(firstMaxX, secondMaxX));
        var gapY = Math.Max(
            0.0,
            Math.Max(firstMinY, secondMinY) -
            Math.Min(firstMaxY, secondMaxY));
        var normalizedGap = Math.Sqrt(gapX * gapX + gapY * gapY) /
                            Math.Sqrt(smaller);
        var proximity = 1.0 / (1.0 + normalizedGap);
        return overlap + proximity;
    }

    // Sheet-level ranking keys for beam searches over single-sheet layouts, in the terms the
    // result comparison uses for the last sheet. Higher is better except BestRemnantKindKey,
    // where a lower enum value (a rectangle) ranks first.
    internal static double AreaKey(SheetInstance sheet) => sheet.BestRemnantShape.Area;

    internal static double RemnantKey(SheetInstance sheet) => sheet.BestRemnantShape.MinimumArmWidth;

    internal static double SecondBestRemnantKey(SheetInstance sheet) => sheet.LargestUsefulRemnantRectangle.Area;

    internal static double BottomRightKey(SheetInstance sheet) => sheet.BestBottomRightRemnantShape.Area;

    /// <summary>Free length left beyond the used extent, along the axis that leaves more.</summary>
    internal static double MinimumRemainingLengthKey(SheetInstance sheet) =>
        Math.Max(sheet.EffectiveWidth - sheet.UsedWidth, sheet.EffectiveHeight - sheet.UsedHeight);

    /// <summary>
    /// A lower value ranks first.
    /// </summary>
    internal static int BestRemnantKindKey(SheetInstance sheet) => (int)sheet.BestRemnantShape.Kind;

    /// <summary>
    /// Returns a positive value when the candidate is lower.
    /// </summary>
    private static int CompareCount(int candidate, int current) =>
        current.CompareTo(candidate);

    /// <summary>
    /// Treats values within Epsilon as equal; otherwise the lower candidate wins.
    /// </summary>
    private static int CompareNumber(double candidate, double current)
    {
        if (Math.Abs(candidate - current) <= Epsilon)
            return 0;
        return current.CompareTo(candidate);
    }

    private static int CompareHigherCount(int candidate, int current) =>
        candidate.CompareTo(current);

    /// <summary>
    /// Treats values within Epsilon as equal; otherwise the higher candidate wins.
    /// </summary>
    private static int CompareHigherNumber(double candidate, double current)
    {
        if (Math.Abs(candidate - current) <= Epsilon)
            return 0;
        return candidate.CompareTo(current);
    }
}
