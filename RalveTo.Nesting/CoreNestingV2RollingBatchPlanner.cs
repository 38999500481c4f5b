/*
 * Splits one globally ordered part list into consecutive windows and lets an external optimizer
 * place each window on a limited view of a planner-owned sheet stock. For each window, the view
 * holds every empty sheet, the highest-indexed used sheets for each thickness/material pair, and
 * any used sheet that already holds a priority group present in the window. The caller calls
 * CreateInitialSheets, runs the optimizer on those sheets and parts, and passes the result to
 * AcceptInitialResult. That call checks the result against the window, then either accepts it and
 * moves to the next window, reports completion, or asks for one retry with every sheet visible. On
 * a retry, the full-stock result replaces the limited one only when it is strictly better, and
 * each accepted candidate replaces the master sheets and the unplaced list.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed class CoreNestingV2RollingBatchPlanner
{
    /// <summary>
    /// Window size in parts; the last window takes the remainder, e.g. 1450 ordered parts give
    /// windows of 600, 600 and 250.
    /// </summary>
    public const int DefaultNewPartsPerWindow = 600;

    // Ordinary V2 attempts should start from the used material already exposed
    // by the user. A full-stock retry remains enabled as the explicit escape
    // path when that limited stock cannot place every part. Callers may opt
    // into the previous non-empty-sheet subset, but never into an empty-board
    // limit that disables the fallback.
    public const int NormalActiveUsedSheetCount = 1;
    /// <summary>
    /// Applied per distinct thickness/material pair, so one window can expose more used sheets than
    /// this count.
    /// </summary>
    public const int DefaultActiveUsedSheetCount = 3;

    /// <summary>
    /// Windows are consecutive slices of its Parts list, taken in order.
    /// </summary>
    private readonly CoreNestingV2GlobalBatchOrder _globalOrder;
    private readonly NestingSettings _settings;
    private readonly int _newPartsPerWindow;
    private readonly int _activeUsedSheetCount;
    private readonly bool _allowFullStockRetry;
    /// <summary>
    /// Placements already on the stock at construction; added to _nextPartIndex to give the
    /// expected total in the conservation check in BuildCandidate.
    /// </summary>
    private readonly int _initialPlacedCount;

    /// <summary>
    /// Owned by the planner and replaced wholesale on each Accept, never edited in place.
    /// </summary>
    private List<SheetInstance> _masterSheets;
    /// <summary>
    /// Cumulative unplaced parts across all accepted windows, rebuilt from each accepted candidate.
    /// </summary>
    private readonly List<PartShape> _unplaced = [];
    private PartShape[] _currentParts = Array.Empty<PartShape>();
    /// <summary>
    /// Ascending sheet indices visible to the optimizer for the current attempt; during a retry
    /// this holds every master index.
    /// </summary>
    private int[] _activeSheetIndices = Array.Empty<int>();
    /// <summary>
    /// Exclusive end of the parts released so far; it advances when a window begins, so it already
    /// counts the current window.
    /// </summary>
    private int _nextPartIndex;
    /// <summary>
    /// Set together with _limitedCandidate when a retry starts; BeginNextWindow clears both, so at
    /// most one retry happens per window.
    /// </summary>
    private bool _retryUsesAllSheets;
    private CandidateState? _limitedCandidate;

    private CoreNestingV2RollingBatchPlanner(
        CoreNestingV2GlobalBatchOrder globalOrder,
        IReadOnlyList<SheetInstance> masterSheets,
        NestingSettings settings,
        int newPartsPerWindow,
        int activeUsedSheetCount,
        bool allowFullStockRetry)
    {
        if (newPartsPerWindow <= 0)
            throw new ArgumentOutOfRangeException(nameof(newPartsPerWindow));
        if (activeUsedSheetCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(activeUsedSheetCount));

        _globalOrder = globalOrder;
        _settings = settings;
        _newPartsPerWindow = newPartsPerWindow;
        _activeUsedSheetCount = activeUsedSheetCount;
        _allowFullStockRetry = allowFullStockRetry;
        // The planner keeps its own copies, so later accepted candidates can replace them without
        // touching the caller's stock; used sheets get their deferred remainder as a visible slot.
        _masterSheets = CoreNestingV2SheetSource.CopySheetStock(masterSheets);
        // The stock order is checked after Reify, so it checks the same directory that windows and
        // result matching use.
        DeferredSheetStock.Reify(_masterSheets);
        ValidateDeferredStockOrder(_masterSheets);
        // Counted on the planner's copies before any window runs; this is the baseline for the
        // product-count check.
        _initialPlacedCount = _masterSheets.Sum(static sheet => sheet.Placed.Count);
        // If there are no ordered parts, this marks the planner complete at once, and
        // CreateInitialSheets then throws.
        BeginNextWindow();
    }

    /// <summary>
    /// The global order is built here from orderedParts; the constructor rejects non-positive
    /// window sizes and sheet counts.
    /// </summary>
    public static CoreNestingV2RollingBatchPlanner Create(
        IReadOnlyList<PartShape> orderedParts,
        IReadOnlyList<SheetInstance> masterSheets,
        NestingSettings settings,
        int newPartsPerWindow = DefaultNewPartsPerWindow,
        int activeUsedSheetCount = DefaultActiveUsedSheetCount,
        bool allowFullStockRetry = true)
    {
        ArgumentNullException.ThrowIfNull(orderedParts);
        ArgumentNullException.ThrowIfNull(masterSheets);
        ArgumentNullException.ThrowIfNull(settings);
        return new CoreNestingV2RollingBatchPlanner(
            CoreNestingV2GlobalBatchOrder.Create(orderedParts),
            masterSheets,
            settings,
            newPartsPerWindow,
            activeUsedSheetCount,
            allowFullStockRetry);
    }

    public IReadOnlyList<PartShape> CurrentParts => _currentParts;
    public IReadOnlyList<int> CurrentActiveSheetIndices => _activeSheetIndices;
    public IReadOnlyList<PartShape> DeferredOverproduction => _globalOrder.DeferredOverproduction;
    public IReadOnlyList<PartShape> Unplaced => _unplaced;
    public int TotalOrderedPartCount => _globalOrder.Parts.Count;
    public int AcceptedWindowCount { get; private set; }
    public int FullStockRetryCount { get; private set; }
    public int FullStockRetryWinnerCount { get; private set; }
    public bool IsComplete { get; private set; }
    public bool CurrentAttemptUsesAllSheets => _retryUsesAllSheets;

    public double MasterUsedSheetArea =>
        _masterSheets.Where(static sheet => sheet.IsUsed).Sum(static sheet => sheet.Area);
    public int MasterUsedSheetCount => _masterSheets.Count(static sheet => sheet.IsUsed);

    /// <summary>
    /// Returns copies of only the active sheets, in index order, so the optimizer can change them
    /// without touching the master stock; after RetryWithAllSheets the same call returns every
    /// sheet.
    /// </summary>
    public IReadOnlyList<SheetInstance> CreateInitialSheets()
    {
        if (IsComplete)
            throw new InvalidOperationException("Batch planning is complete.");
        HashSet<int> active = new(_activeSheetIndices);
        return CoreNestingV2SheetSource.CopyConcreteSheets(
            _masterSheets
                .Where(sheet => active.Contains(sheet.Index))
                .OrderBy(static sheet => sheet.Index)
                .ToArray());
    }

    /// <summary>
    /// Copies the whole master stock, whatever the active set is.
    /// </summary>
    public IReadOnlyList<SheetInstance> CreateFreshSheets()
    {
        return CoreNestingV2SheetSource.CopySheetStock(_masterSheets);
    }

    internal IReadOnlyList<SheetInstance> CreateCleanRetryFreshSheets()
    {
        return CoreNestingV2SheetSource.CopyConcreteSheets(_masterSheets);
    }

    /// <summary>
    /// Checks the optimizer result for the current attempt and then accepts it, asks for a retry,
    /// or completes; the result must have been built from the sheets and parts this planner
    /// currently exposes.
    /// </summary>
    public CoreNestingV2RollingBatchAcceptance AcceptInitialResult(CoreNestingV2Result result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (IsComplete)
            throw new InvalidOperationException("Batch planning is complete.");

        ValidateResultBelongsToCurrentWindow(result);
        CandidateState candidate = BuildCandidate(result);

        // A retry starts only when it is enabled, has not already run for this window, and some
        // excluded used sheet looks able to take a part the limited attempt left unplaced or put
        // on a newly opened sheet.
        if (_allowFullStockRetry &&
            !_retryUsesAllSheets &&
            ExcludedUsedSheetsReceivedPlacements(result))
        {
            _limitedCandidate = candidate;
            _retryUsesAllSheets = true;
            FullStockRetryCount++;
            // Every master sheet becomes active, so the next CreateInitialSheets call exposes the
            // full stock.
            _activeSheetIndices = _masterSheets.OrderBy(static sheet => sheet.Index).Select(static sheet => sheet.Index).ToArray();
            return CoreNestingV2RollingBatchAcceptance.RetryWithAllSheets;
        }

        // On the retry result, a tie or a worse score keeps the limited candidate; only a strictly
        // better full-stock result wins and is counted.
        if (_retryUsesAllSheets && _limitedCandidate is not null &&
            !CoreNestingV2ConstraintPolicy.IsStrictlyBetter(
                candidate.GlobalResult,
                _limitedCandidate.GlobalResult))
        {
            candidate = _limitedCandidate;
        }
        else if (_retryUsesAllSheets && _limitedCandidate is not null)
        {
            FullStockRetryWinnerCount++;
        }
        Accept(candidate);
        AcceptedWindowCount++;

        // _nextPartIndex already includes this window, so reaching the part count means no parts
        // remain to release.
        if (_nextPartIndex >= _globalOrder.Parts.Count)
        {
            _currentParts = Array.Empty<PartShape>();
            _activeSheetIndices = Array.Empty<int>();
            IsComplete = true;
            return CoreNestingV2RollingBatchAcceptance.Completed;
        }

        BeginNextWindow();
        return CoreNestingV2RollingBatchAcceptance.Accepted;
    }

    private void BeginNextWindow()
    {
        _retryUsesAllSheets = false;
        _limitedCandidate = null;
        if (_nextPartIndex >= _globalOrder.Parts.Count)
        {
            IsComplete = true;
            _currentParts = Array.Empty<PartShape>();
            _activeSheetIndices = Array.Empty<int>();
            return;
        }

        // Take may return fewer parts than the window size at the end of the order; the index
        // advances by the real length.
        _currentParts = _globalOrder.Parts.Skip(_nextPartIndex).Take(_newPartsPerWindow).ToArray();
        _nextPartIndex += _currentParts.Length;
        _activeSheetIndices = SelectActiveSheets(
            _masterSheets,
            _currentParts,
            _activeUsedSheetCount);
    }

    /// <summary>
    /// Chooses the sheet indices for a window. Example with a cap of 3: empty sheets 7 and 8, used
    /// 3 mm steel sheets 0 to 5, and parts that are all 3 mm steel give {3, 4, 5, 7, 8}, plus any
    /// used sheet holding a current priority group.
    /// </summary>
    internal static int[] SelectActiveSheets(
        IReadOnlyList<SheetInstance> masterSheets,
        IReadOnlyList<PartShape> currentParts,
        int maximumUsedSheetCount = DefaultActiveUsedSheetCount)
    {
        if (maximumUsedSheetCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumUsedSheetCount));

        HashSet<int> active = new();
        // Every empty sheet is visible in every window.
        foreach (SheetInstance sheet in masterSheets.Where(static sheet => !sheet.IsUsed))
            active.Add(sheet.Index);

        // One part stands for each distinct exact thickness bit pattern and material key pair, so
        // 3 mm and 5 mm steel parts give two representatives, each adding up to the cap of the
        // highest-indexed used sheets that accept it.
        foreach (RalveTo.Core.PartShape thicknessRepresentative in currentParts
                     .DistinctBy(static part => (
                         System.BitConverter.DoubleToInt64Bits(part.Thickness),
                         part.MaterialKey)))
        {
            foreach (SheetInstance sheet in masterSheets
                         .Where(sheet =>
                             sheet.IsUsed &&
                             sheet.Accepts(thicknessRepresentative))
                         .OrderByDescending(static sheet => sheet.Index)
                         .Take(maximumUsedSheetCount))
            {
                active.Add(sheet.Index);
            }
        }

        // Group names compare case-insensitively and empty names are ignored; sheets found this
        // way bypass the per-material cap so a group's new parts can join its existing placements.
        HashSet<string> currentGroups = new(
            currentParts.Select(static part => part.PriorityGroup)
                        .Where(static group => group.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        if (currentGroups.Count > 0)
        {
            foreach (SheetInstance sheet in masterSheets.Where(static sheet => sheet.IsUsed))
            {
                if (sheet.Placed.Any(placement => currentGroups.Contains(placement.Candidate.Part.PriorityGroup)))
                    active.Add(sheet.Index);
            }
        }

        return active.OrderBy(static index => index).ToArray();
    }

    /// <summary>
    /// Rejects any result that does not cover exactly the visible stock slots, breaks layout
    /// safety, or fails to conserve the parts involved.
    /// </summary>
    private void ValidateResultBelongsToCurrentWindow(CoreNestingV2Result result)
    {
        // Result sheets in index order must tile each visible slot's range from its Index up to
        // its terminal index. For example, slot [4, 7) is matched by a sheet at 4 ending at 5 and
        // then one at 5 ending at 7.
        SheetInstance[] resultSheets = result.Sheets.OrderBy(static sheet => sheet.Index).ToArray();
        SheetInstance[] visibleSheets = _masterSheets.Where(IsActiveSheet).OrderBy(static sheet => sheet.Index).ToArray();
        int resultIndex = 0;
        foreach (SheetInstance visible in visibleSheets)
        {
            int expectedIndex = visible.Index;
            // An ignored deferred-stock artifact can be followed by the next
            // physical stock slot. The displayed sheet's count identifies the
            // half-open interval of authenticated copies represented by that
            // slot; a normal result sheet uses the same representation.
            int exclusiveStockEnd = DeferredSheetStock.TerminalIndex(visible);
            while (expectedIndex < exclusiveStockEnd)
            {
                if (resultIndex >= resultSheets.Length)
                    throw new InvalidOperationException(
                        "A batch result omitted one or more authenticated stock copies.");

                SheetInstance resultSheet = resultSheets[resultIndex++];
                // Each result sheet must start where the previous one ended, must carry no
                // deferred count if it is used, must stay within the slot, and must match the
                // stock copy derived from the slot at that index, including its deferred step.
                if (resultSheet.Index != expectedIndex ||
                    resultSheet.DeferredSheetCount < 0 ||
                    (resultSheet.IsUsed && resultSheet.DeferredSheetCount != 0) ||
                    DeferredSheetStock.TerminalIndex(resultSheet) > DeferredSheetStock.TerminalIndex(visible) ||
                    !ExactSpecificationMatches(DeferredSheetStock.CreateFromStart(visible, expectedIndex), resultSheet) ||
                    (resultSheet.DeferredSheetCount > 0 &&
                        resultSheet.DeferredSheetStep != visible.DeferredSheetStep))
                {
                    throw new InvalidOperationException(
                        "A batch result does not match the current sheet window.");
                }
                expectedIndex = DeferredSheetStock.TerminalIndex(resultSheet);
            }
        }

        // Any result sheet left after all visible slots are tiled lies outside the window's stock.
        if (resultIndex != resultSheets.Length)
            throw new InvalidOperationException(
                "A batch result contains material outside the visible deferred-stock directory.");
        FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(resultSheets, _settings);
        if (!safety.IsSafe)
            throw new InvalidOperationException(
                "Batch optimizer emitted an unsafe sheet: " +
                $"{safety.CollisionCount} collision(s), " +
                $"{safety.EdgeViolationCount} edge violation(s).");

        // Parts already on visible sheets plus the window's parts must equal the parts on result
        // sheets plus the result's unplaced parts, as multisets; earlier unplaced parts are not
        // part of the window and are not counted.
        var expectedCounts = CountIdentities(visibleSheets.SelectMany(static sheet => sheet.Placed)
            .Select(static placement => placement.Candidate.Part)
            .Concat(_currentParts));
        var actualCounts = CountIdentities(resultSheets.SelectMany(static sheet => sheet.Placed)
            .Select(static placement => placement.Candidate.Part)
            .Concat(result.Unplaced));
        if (!CountsMatch(expectedCounts, actualCounts))
            throw new InvalidOperationException("Batch optimizer did not return the current part window exactly.");
    }

    /// <summary>
    /// Merges the untouched inactive master sheets with copies of the result sheets into a full
    /// stock, sorted by index, and adds the result's unplaced parts to the cumulative list.
    /// </summary>
    private CandidateState BuildCandidate(CoreNestingV2Result result)
    {
        HashSet<int> activeIndices = new(_activeSheetIndices);
        var candidateSheets = _masterSheets.Where(sheet => !activeIndices.Contains(sheet.Index)).ToList();
        foreach (SheetInstance resultSheet in result.Sheets)
        {
            // Finds the master slot whose range contains the result index; the earlier tiling
            // check means one exists, and First would throw otherwise.
            SheetInstance masterSheet = _masterSheets.First(sheet =>
                sheet.Index <= resultSheet.Index &&
                DeferredSheetStock.TerminalIndex(sheet) > resultSheet.Index);
            SheetInstance candidateSheet = CoreNestingV2SheetSource.CopySheetStock(resultSheet);
            // When the stock profile is unchanged, the master's exact-placement failure index is
            // shared unless the copy already has one enabled; a used sheet with a different
            // profile gets its own index enabled.
            if (SpecificationMatches(masterSheet, resultSheet))
            {
                if (!candidateSheet.ExactPlacementFailureIndexEnabled)
                    candidateSheet.ShareExactPlacementFailureIndex(masterSheet);
            }
            else if (candidateSheet.IsUsed && !candidateSheet.ExactPlacementFailureIndexEnabled)
            {
                candidateSheet.EnableExactPlacementFailureIndex();
            }

            candidateSheets.Add(candidateSheet);
        }

        candidateSheets.Sort(static (a, b) => a.Index.CompareTo(b.Index));
        PartShape[] candidateUnplaced = _unplaced.Concat(result.Unplaced).ToArray();
        ValidateGlobalCandidate(candidateSheets, candidateUnplaced);
        // Worked check: 20 parts placed at construction and two released windows of 600 give 1220
        // expected placed-plus-unplaced parts.
        int expectedTotalCount = _initialPlacedCount + _nextPartIndex;
        int actualTotalCount = candidateSheets.Sum(static sheet => sheet.Placed.Count) +
                               candidateUnplaced.Length;
        if (actualTotalCount != expectedTotalCount)
        {
            throw new InvalidOperationException(
                $"Batch global conservation failed. Expected {expectedTotalCount} products but found {actualTotalCount}.");
        }

        return new CandidateState(
            candidateSheets,
            candidateUnplaced,
            result with { Sheets = candidateSheets, Unplaced = candidateUnplaced });
    }

    // Use the same shared-orientation identity as sheet exact-failure
    // memoization so the rolling coordinator does not distinguish otherwise
    // identical sheets by incidental candidate ordering.
    internal static bool SpecificationMatches(SheetInstance expected, SheetInstance actual) =>
        CoreNestingV2SheetSource.HasSameSheetStockProfile(expected, actual);

    /// <summary>
    /// A cheap check of whether the limited view probably cost placements: true when an excluded
    /// used sheet could take an unplaced part, or a part the result put on a sheet that was empty
    /// before this window.
    /// </summary>
    private bool ExcludedUsedSheetsReceivedPlacements(CoreNestingV2Result result)
    {
        HashSet<int> active = new(_activeSheetIndices);
        SheetInstance[] excludedUsed = _masterSheets
            .Where(sheet => sheet.IsUsed && !active.Contains(sheet.Index))
            .ToArray();
        if (excludedUsed.Length == 0)
            return false;

        if (result.Unplaced.Any(part => ExcludedUsedSheetCanPlace(part, excludedUsed)))
            return true;

        foreach (SheetInstance after in result.Sheets)
        {
            // Before is the master slot that contained this result sheet's index before the window
            // ran.
            SheetInstance? before = _masterSheets.FirstOrDefault(sheet =>
                sheet.Index <= after.Index &&
                DeferredSheetStock.TerminalIndex(sheet) > after.Index);
            if (after.IsUsed && before is not null && !before.IsUsed &&
                after.Placed.Any(placement => ExcludedUsedSheetCanPlace(
                    placement.Candidate.Part,
                    excludedUsed)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Necessary conditions only, not a real placement. The sheet must accept the part, be the
    /// group's required sheet if there is one, have enough free area, and fit the part's bounding
    /// box at some allowed angle.
    /// </summary>
    private bool ExcludedUsedSheetCanPlace(
        PartShape part,
        IReadOnlyList<SheetInstance> excludedUsed)
    {
        int? requiredSheetIndex = RequiredSheetIndexFor(part);
        foreach (SheetInstance sheet in excludedUsed)
        {
            if (!sheet.Accepts(part) ||
                requiredSheetIndex is int required &&
                sheet.Index != required)
            {
                continue;
            }
            double effectiveSheetArea = sheet.EffectiveWidth * sheet.EffectiveHeight;
            double remainingArea = Math.Max(0, effectiveSheetArea - sheet.PlacedArea);
            // Example: a 1000 x 500 effective sheet with 480000 placed leaves 20000, with a
            // tolerance of 0.0005, so a part of area 25000 is skipped.
            double areaTolerance = Math.Max(1, effectiveSheetArea) * 1e-9;
            if (part.Area > remainingArea + areaTolerance)
                continue;
            IEnumerable<double> pieceAngles = PolygonNestingEngine.AnglesFor(part, _settings);
            if (pieceAngles.Select(angle => Candidate.Create(part, angle)).Any(candidate =>
                    candidate.Width <= sheet.EffectiveWidth + 1e-7 &&
                    candidate.Height <= sheet.EffectiveHeight + 1e-7))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For a RequireSameSheet part with a non-empty group, returns the first master sheet in list
    /// order that already holds a placement of that group (names compared case-insensitively), or
    /// null.
    /// </summary>
    private int? RequiredSheetIndexFor(PartShape part)
    {
        if (part.GroupingMode != PartGroupingMode.RequireSameSheet ||
            part.PriorityGroup.Length == 0)
        {
            return null;
        }

        foreach (SheetInstance sheet in _masterSheets)
        {
            if (sheet.Placed.Any(placement => string.Equals(
                    placement.Candidate.Part.PriorityGroup,
                    part.PriorityGroup,
                    StringComparison.OrdinalIgnoreCase)))
            {
                return sheet.Index;
            }
        }
        return null;
    }

    /// <summary>
    /// The candidate's sheet list becomes the master stock directly, so later windows build on it.
    /// </summary>
    private void Accept(CandidateState candidate)
    {
        _masterSheets = candidate.MasterSheets;
        _unplaced.Clear();
        _unplaced.AddRange(candidate.Unplaced);
    }

    /// <summary>
    /// Checks the merged full stock, not only the window: layout safety across every sheet, and no
    /// RequireSameSheet group spread over more than one sheet number.
    /// </summary>
    private void ValidateGlobalCandidate(
        IReadOnlyList<SheetInstance> sheets,
        IReadOnlyList<PartShape> unplaced)
    {
        FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(sheets, _settings);
        if (!safety.IsSafe)
        {
            throw new InvalidOperationException(
                "Batch candidate contains an unsafe layout: " +
                $"{safety.CollisionCount} collision(s), " +
                $"{safety.EdgeViolationCount} edge violation(s).");
        }

        var priorityOutcomes = PriorityGroupingEngine.Analyze(sheets, unplaced);
        if (priorityOutcomes.Where(static outcome => outcome.Mode == PartGroupingMode.RequireSameSheet)
                            .Any(static outcome => outcome.SheetNumbers.Count > 1))
        {
            throw new InvalidOperationException("Batch candidate split an ordered group across sheets.");
        }
    }

    /// <summary>
    /// Sorted slots must start at 0, and each slot must start at the previous slot's terminal
    /// index; for example 0→1, 1→4, 4→… passes, while a slot at 5 after a terminal of 4 throws.
    /// </summary>
    private static void ValidateDeferredStockOrder(IReadOnlyList<SheetInstance> sheets)
    {
        SheetInstance[] ordered = sheets.OrderBy(static sheet => sheet.Index).ToArray();
        int expected = 0;
        for (int i = 0; i < ordered.Length; i++)
        {
            if (ordered[i].Index != expected)
                throw new ArgumentException(
                    "Batch planning requires a contiguous visible sheet directory.",
                    nameof(sheets));
            expected = DeferredSheetStock.TerminalIndex(ordered[i]);
        }
    }

    /// <summary>
    /// Geometry, margins and thickness compare within 1e-7; material, stock key (null-safe), tool
    /// diameter, gap and priority compare exactly.
    /// </summary>
    private static bool ExactSpecificationMatches(SheetInstance expected, SheetInstance actual)
    {
        return expected.Index == actual.Index &&
               ApproximatelyEqual(expected.Width, actual.Width) &&
               ApproximatelyEqual(expected.Height, actual.Height) &&
               ApproximatelyEqual(expected.OriginX, actual.OriginX) &&
               ApproximatelyEqual(expected.OriginY, actual.OriginY) &&
               ApproximatelyEqual(expected.MarginLeft, actual.MarginLeft) &&
               ApproximatelyEqual(expected.MarginRight, actual.MarginRight) &&
               ApproximatelyEqual(expected.MarginBottom, actual.MarginBottom) &&
               ApproximatelyEqual(expected.MarginTop, actual.MarginTop) &&
               ApproximatelyEqual(expected.Thickness, actual.Thickness) &&
               expected.MaterialKey == actual.MaterialKey &&
               expected.Stock?.Key == actual.Stock?.Key &&
               expected.CuttingToolDiameter == actual.CuttingToolDiameter &&
               expected.CuttingGap == actual.CuttingGap &&
               expected.Priority == actual.Priority;
    }

    /// <summary>
    /// Builds a multiset: the count of each distinct PartIdentity.
    /// </summary>
    private static Dictionary<PartIdentity, int> CountIdentities(IEnumerable<PartShape> parts)
    {
        Dictionary<PartIdentity, int> counts = new();
        foreach (PartShape part in parts)
        {
            PartIdentity key = PartIdentity.From(part);
            counts.TryGetValue(key, out int current);
            counts[key] = current + 1;
        }
        return counts;
    }

    private static bool CountsMatch(
        IReadOnlyDictionary<PartIdentity, int> expected,
        IReadOnlyDictionary<PartIdentity, int> actual)
    {
        // Equal key counts plus a matching count for every expected key together mean the two
        // multisets are equal.
        return expected.Count == actual.Count &&
               expected.All(item => actual.TryGetValue(item.Key, out int count) && count == item.Value);
    }

    private static bool ApproximatelyEqual(double a, double b) =>
        Math.Abs(a - b) <= 1e-7;

    /// <summary>
    /// A linear scan over the active indices, run once per master sheet during validation.
    /// </summary>
    private bool IsActiveSheet(SheetInstance sheet) =>
        _activeSheetIndices.AsSpan().Contains(sheet.Index);

    // Doubles are keyed by their bit patterns so the multiset key stays exact.
    readonly record struct PartIdentity(
        string Id,
        long GeometryVersion,
        long WidthBits,
        long HeightBits,
        long AreaBits,
        int Priority,
        bool GrainLocked,
        bool IsOptional,
        ToleranceCopyKind ToleranceCopyKind,
        long ThicknessBits,
        string MaterialKey,
        string PriorityGroup,
        PartGroupingMode GroupingMode,
        long GroupWasteBits)
    {
        /// <summary>
        /// Every identity field is copied from the part, and each double is stored by its exact bit
        /// pattern.
        /// </summary>
        public static PartIdentity From(PartShape part) => new(
            part.Id,
            part.GeometryVersion,
            BitConverter.DoubleToInt64Bits(part.Width),
            BitConverter.DoubleToInt64Bits(part.Height),
            BitConverter.DoubleToInt64Bits(part.Area),
            part.Priority,
            part.GrainLocked,
            part.IsOptional,
            part.ToleranceCopyKind,
            BitConverter.DoubleToInt64Bits(part.Thickness),
            part.MaterialKey,
            part.PriorityGroup,
            part.GroupingMode,
            BitConverter.DoubleToInt64Bits(part.GroupWasteAllowancePercent));
    }

    /// <summary>
    /// GlobalResult is the optimizer result with its Sheets and Unplaced replaced by the merged
    /// full stock; IsStrictlyBetter compares these results when choosing between a limited attempt
    /// and a full-stock attempt.
    /// </summary>
    private sealed record CandidateState(
        List<SheetInstance> MasterSheets,
        PartShape[] Unplaced,
        CoreNestingV2Result GlobalResult);
}
