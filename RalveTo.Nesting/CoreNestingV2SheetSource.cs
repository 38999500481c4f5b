/*
 * Builds a factory that produces the starting sheet list for a nesting run, either fresh
 * candidates from sheet definitions or copies of an already placed continuation layout. Create
 * captures a snapshot of the definitions and defers to DeferredSheetStock, while
 * CreateContinuation checks every supplied sheet for index range, deferred stock, dimensions,
 * margins, material fit, physical safety and hard groups before storing the accepted list. Each
 * call to the instance Create reruns the stored factory, and for continuations copies sheets
 * through CopySheetStock so placements and the exact-placement failure index are shared with the
 * stored list. The remaining static helpers copy sheets and carry that failure index across copies
 * whose stock profile matches bit for bit.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed class CoreNestingV2SheetSource
{
    /// <summary>
    /// Factory rerun by each Create() call; besides the three flags it is the only state a source
    /// holds.
    /// </summary>
    private readonly Func<List<SheetInstance>> _createSequenceSheets;

    /// <summary>
    /// Private, so instances come only from the two static factories below.
    /// </summary>
    private CoreNestingV2SheetSource(
        Func<List<SheetInstance>> createSequenceSheets,
        bool hasInitialGrouping,
        bool isContinuation,
        bool protectInitialSoftGrouping)
    {
        _createSequenceSheets = createSequenceSheets;
        HasInitialGrouping = hasInitialGrouping;
        IsContinuation = isContinuation;
        ProtectInitialSoftGrouping = protectInitialSoftGrouping;
    }

    public bool HasInitialGrouping { get; }
    public bool IsContinuation { get; }
    public bool ProtectInitialSoftGrouping { get; }

    public static CoreNestingV2SheetSource Create(
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(settings);
        // Copies the list into an array so later changes to the caller's list do not alter what
        // the deferred factory sees; the SheetDefinition objects are the same references.
        var snapshot = sheets.ToArray();
        return new CoreNestingV2SheetSource(
            () => DeferredSheetStock.CreateCandidates(snapshot, settings),
            false,
            false,
            false);
    }

    public static CoreNestingV2SheetSource CreateContinuation(
        IReadOnlyList<SheetInstance> sheets,
        NestingSettings settings,
        bool protectInitialSoftGrouping = false,
        bool trustInitialConcreteSnapshot = false)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(settings);
        if (sheets.Count == 0)
            throw new ArgumentException("Continuation requires at least one sheet.", nameof(sheets));
        if (sheets.Count > settings.MaxSheetInstances)
        {
            throw new ArgumentException(
                $"Continuation contains {sheets.Count} physical sheets, above the configured ceiling of {settings.MaxSheetInstances}.",
                nameof(sheets));
        }
        // Null entries are rejected before ordering, because the OrderBy key selector below reads
        // s.Index and would otherwise fail with a NullReferenceException.
        for (var i = 0; i < sheets.Count; i++)
        {
            if (sheets[i] == null)
                throw new ArgumentException("Continuation contains a null sheet.", nameof(sheets));
        }

        // Sorted by Index so each sheet's deferred range can be checked against the one before it;
        // previousDeferredIndex starts at -1 so index 0 passes first.
        var ordered = sheets.OrderBy(s => s.Index).ToArray();
        var previousDeferredIndex = -1;
        for (var i = 0; i < ordered.Length; i++)
        {
            var sheet = ordered[i];
            if (sheet.Index < 0 || sheet.Index >= settings.MaxSheetInstances)
            {
                throw new ArgumentException(
                    $"Sheet index {sheet.Index} is outside the configured ceiling [0, {settings.MaxSheetInstances - 1}].",
                    nameof(sheets));
            }

            // Rejects negative deferred counts, deferred ranges reaching the ceiling, non-finite
            // steps, non-positive steps when sheets are deferred, used sheets carrying deferred
            // stock, and an index not above the previous bound. The long cast keeps Index +
            // DeferredSheetCount from overflowing int; with MaxSheetInstances 5, Index 3 and count
            // 2 gives 5 and fails, while count 1 gives 4 and passes.
            if (sheet.DeferredSheetCount < 0 ||
                (long)sheet.Index + sheet.DeferredSheetCount >= settings.MaxSheetInstances ||
                !double.IsFinite(sheet.DeferredSheetStep) ||
                (sheet.DeferredSheetCount > 0 && sheet.DeferredSheetStep <= 0) ||
                sheet.IsUsed && sheet.DeferredSheetCount != 0 ||
                sheet.Index <= previousDeferredIndex)
            {
                throw new ArgumentException(
                    "Continuation contains an invalid deferred stock specification.",
                    nameof(sheets));
            }
            // The next sheet in order must have an Index of at least TerminalIndex of this one,
            // which the Index <= previousDeferredIndex test enforces.
            previousDeferredIndex = DeferredSheetStock.TerminalIndex(sheet) - 1;

            if (!double.IsFinite(sheet.Width) ||
                !double.IsFinite(sheet.Height) ||
                sheet.Width <= 0 ||
                sheet.Height <= 0 ||
                !double.IsFinite(sheet.OriginX) ||
                !double.IsFinite(sheet.OriginY))
            {
                throw new ArgumentException(
                    $"Continuation sheet {sheet.Index + 1} has invalid dimensions or origin.",
                    nameof(sheets));
            }
            // Margins must match the resolved settings within an absolute 1e-7, so 10 against
            // 10.00000005 passes while 10 against 10.000001 fails.
            if (!WithinTolerance(sheet.MarginLeft, settings.ResolvedLeftEdgeMargin) ||
                !WithinTolerance(sheet.MarginRight, settings.ResolvedRightEdgeMargin) ||
                !WithinTolerance(sheet.MarginBottom, settings.ResolvedBottomEdgeMargin) ||
                !WithinTolerance(sheet.MarginTop, settings.ResolvedTopEdgeMargin))
            {
                throw new ArgumentException(
                    $"Continuation sheet {sheet.Index + 1} uses edge margins that do not match the current settings.",
                    nameof(sheets));
            }

            // Each placed part must be accepted by its own sheet; the first one that is not stops
            // validation with an exception.
            foreach (var placement in sheet.Placed)
            {
                if (!sheet.Accepts(placement.Candidate.Part))
                {
                    throw new ArgumentException(
                        $"Continuation sheet {sheet.Index + 1} contains part {placement.Candidate.Part.Id} outside its material or thickness envelope.",
                        nameof(sheets));
                }
            }
        }

        // Collision and usage-area checking runs on the whole ordered set only after every sheet
        // passed the per-sheet checks above.
        var safety = FinalLayoutSafety.Validate(ordered, settings);
        if (!safety.IsSafe)
        {
            throw new ArgumentException(
                "Continuation contains a physical layout conflict or a part outside the usage area: " +
                $"{safety.CollisionCount} physical collision(s), usage-area violations: {safety.EdgeViolationCount}.",
                nameof(sheets));
        }
        ValidatePriorityGroups(ordered, nameof(sheets));

        // With trustInitialConcreteSnapshot the caller's SheetInstance objects are stored as they
        // are; otherwise each sheet is cloned and every placement rebuilt with PlacedPart.Create,
        // so the stored list holds new placement objects rather than the caller's.
        var usable = trustInitialConcreteSnapshot ? ordered : CopyConcreteSheets(ordered).ToArray();
        // Any non-empty PriorityGroup counts here, soft or hard, unlike ValidatePriorityGroups,
        // which looks only at RequireSameSheet groups.
        var hasInitialGrouping = usable.Any(sheet => sheet.Placed.Any(placed =>
            placed.Candidate.Part.PriorityGroup.Length > 0));
        return new CoreNestingV2SheetSource(
            () => CopySheetStock(usable),
            hasInitialGrouping,
            true,
            protectInitialSoftGrouping);
    }

    /// <summary>
    /// Returns what the stored factory yields on this call; for continuations that is a new list of
    /// copies of the validated sheets.
    /// </summary>
    public List<SheetInstance> Create()
    {
        return _createSequenceSheets();
    }

    internal static List<SheetInstance> CopyConcreteSheets(IReadOnlyList<SheetInstance> sheets)
    {
        return sheets.Select(CopyConcreteSheet).ToList();
    }

    /// <summary>
    /// Builds new PlacedPart objects from the same candidate and position and leaves the
    /// exact-placement failure index unshared, unlike CopySheetStock.
    /// </summary>
    internal static SheetInstance CopyConcreteSheet(SheetInstance sheet)
    {
        var copy = DeferredSheetStock.Clone(sheet);
        foreach (var placed in sheet.Placed)
            copy.Add(PlacedPart.Create(placed.Candidate, placed.MinX, placed.MinY));
        return copy;
    }

    internal static List<SheetInstance> CopySheetStock(IReadOnlyList<SheetInstance> sheets)
    {
        return sheets.Select(CopySheetStock).ToList();
    }

    /// <summary>
    /// Reuses the existing PlacedPart objects in their original order and shares the source's
    /// exact-placement failure index with the copy.
    /// </summary>
    internal static SheetInstance CopySheetStock(SheetInstance sheet)
    {
        var copy = DeferredSheetStock.Clone(sheet);
        foreach (var placed in sheet.Placed)
            copy.Add(placed);
        copy.ShareExactPlacementFailureIndex(sheet);
        return copy;
    }

    /// <summary>
    /// Links each sequence sheet to the source sheet with the same Index, only when the original
    /// has a failure index enabled and HasSameSheetStockProfile confirms stock and placements are
    /// identical. ToDictionary throws if source holds two sheets with the same Index.
    /// </summary>
    internal static void TransferExactPlacementFailureStateTo(
        IReadOnlyList<SheetInstance> source,
        IReadOnlyList<SheetInstance> sequence)
    {
        var sourceByIndex = source.ToDictionary(sheet => sheet.Index);
        foreach (var copied in sequence)
        {
            // Sheets already sharing a failure index are skipped, so an existing link is never
            // replaced.
            if (copied.ExactPlacementFailureIndexEnabled)
                continue;
            if (sourceByIndex.TryGetValue(copied.Index, out var original) &&
                original.ExactPlacementFailureIndexEnabled &&
                HasSameSheetStockProfile(original, copied))
            {
                copied.ShareExactPlacementFailureIndex(original);
            }
        }
    }

    /// <summary>
    /// Dimensions, origin, margins and thickness are compared bit-exactly through SameMeasurement,
    /// material and stock keys ordinally with two null stocks matching, and placements pairwise in
    /// list order with candidates compared by reference, so the same placements in another order
    /// count as a different profile.
    /// </summary>
    internal static bool HasSameSheetStockProfile(SheetInstance left, SheetInstance right)
    {
        if (left.Index != right.Index ||
            left.Priority != right.Priority ||
            !SameMeasurement(left.Width, right.Width) ||
            !SameMeasurement(left.Height, right.Height) ||
            !SameMeasurement(left.OriginX, right.OriginX) ||
            !SameMeasurement(left.OriginY, right.OriginY) ||
            !SameMeasurement(left.MarginLeft, right.MarginLeft) ||
            !SameMeasurement(left.MarginRight, right.MarginRight) ||
            !SameMeasurement(left.MarginBottom, right.MarginBottom) ||
            !SameMeasurement(left.MarginTop, right.MarginTop) ||
            !SameMeasurement(left.Thickness, right.Thickness) ||
            !string.Equals(left.MaterialKey, right.MaterialKey, StringComparison.Ordinal) ||
            !string.Equals(left.Stock?.Key, right.Stock?.Key, StringComparison.Ordinal) ||
            left.CuttingToolDiameter != right.CuttingToolDiameter ||
            left.CuttingGap != right.CuttingGap ||
            left.Placed.Count != right.Placed.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Placed.Count; i++)
        {
            var leftPlacement = left.Placed[i];
            var rightPlacement = right.Placed[i];
            if (!ReferenceEquals(leftPlacement.Candidate, rightPlacement.Candidate) ||
                !SameMeasurement(leftPlacement.MinX, rightPlacement.MinX) ||
                !SameMeasurement(leftPlacement.MinY, rightPlacement.MinY))
            {
                return false;
            }
        }
        return true;
    }

    private static bool SameMeasurement(double left, double right)
    {
        // Compares raw bits, so 0.0 and -0.0 differ, two NaN values match only when their bit
        // patterns are identical, and 0.1 + 0.2 does not equal 0.3.
        return BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);
    }

    /// <summary>
    /// Only RequireSameSheet groups count as hard; each may sit on one sheet only. Group names match
    /// case-insensitively.
    /// </summary>
    private static void ValidatePriorityGroups(IReadOnlyList<SheetInstance> sheets, string paramName)
    {
        var groupSheets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in sheets)
        {
            foreach (var placement in sheet.Placed)
            {
                var part = placement.Candidate.Part;
                if (part.PriorityGroup.Length == 0 ||
                    part.GroupingMode != PartGroupingMode.RequireSameSheet)
                {
                    continue;
                }
                // The first sheet to hold a hard group owns it and TryAdd keeps that owner, so
                // group "A" on sheet 0 followed by "a" on sheet 2 throws, while repeats on sheet 0
                // pass.
                if (groupSheets.TryGetValue(part.PriorityGroup, out var owner) &&
                    owner != sheet.Index)
                {
                    throw new ArgumentException(
                        $"Hard priority group '{part.PriorityGroup}' is split across physical sheets. A hard group may not cross a sheet boundary.",
                        paramName);
                }
                groupSheets.TryAdd(part.PriorityGroup, sheet.Index);
            }
        }
    }

    private static bool WithinTolerance(double actual, double expected)
    {
        // The tolerance is absolute, not relative, so it is equally tight for large and small
        // margins.
        return Math.Abs(actual - expected) <= 1e-7;
    }
}
