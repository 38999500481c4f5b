/*
 * Nests part copies onto sheets by running many placement trials and keeping the best result. Nest
 * expands quantities into single copies and builds one attempt per sort order, strategy and random
 * order, with grouped and paired variants where the job allows them. It runs the attempts in
 * parallel through PlaceSequence, which takes parts in order, tries each rotated candidate on each
 * sheet, refines the winner and commits it. It then picks the best result, attaches diagnostics
 * and checks the final layout. The angle-set cache and its counters are static, so every engine
 * instance and thread shares them.
 */
using System.Diagnostics;
using System.Linq;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed partial class PolygonNestingEngine
{
    /// <summary>
    /// Tolerance for score and angle tie-breaks; it also scales the angle term that separates
    /// candidates with equal bounding-box area.
    /// </summary>
    private const double Eps = 1e-9;
    private const double AngleGainMm = 0.5;
    /// <summary>
    /// Both counters are raised with Interlocked: requests on every AnglesFor call, builds only
    /// when a new angle set is actually computed.
    /// </summary>
    private static int _angleRequests, _angleBuilds;
    /// <summary>
    /// The key holds the part's geometry version plus every symmetry and settings value that
    /// AnglesFor passes in, so parts with equal inputs share one array. A Lazy value lets
    /// concurrent callers of one key share a single build. The size limit is read through a
    /// delegate from NestingResourcePolicy.
    /// </summary>
    private static readonly BoundedGeometryCache<(long, double, bool, bool, bool, double, bool, double?), Lazy<double[]>> AngleCache = new(
        () => NestingResourcePolicy.CacheLimits.AngleSets);
    /// <summary>
    /// The margin is 0.002 when a particular environment variable matches a particular value,
    /// ignoring case; otherwise it is 0. It is read once, at type initialization.
    /// </summary>
    internal static readonly double SearchSafetyMargin =
        string.Equals(Environment.GetEnvironmentVariable(vj.avp.pV()), vj.avp.S(), StringComparison.OrdinalIgnoreCase) ? 0.002d : 0d;
    internal static BoundedCacheStatistics AngleCacheRetention => AngleCache.Statistics;
    /// <summary>
    /// May be null; Nest then captures a Normal-mode decision on each call.
    /// </summary>
    private readonly NestingResourceDecision _resourceDecision;

    /// <summary>
    /// When UseAllSortOrders is off, BuildAttempts takes only the first entry, BoundingBoxArea.
    /// </summary>
    private static readonly SortOrder[] AllOrders =
    [
        SortOrder.BoundingBoxArea, SortOrder.LongestSide, SortOrder.RealArea,
        SortOrder.Height, SortOrder.Width, SortOrder.Perimeter, SortOrder.Difficulty
    ];

    public PolygonNestingEngine(NestingResourceDecision? resourceDecision = null) => _resourceDecision = resourceDecision;
    public static int CachedAngleSets => AngleCache.Count;
    /// <summary>
    /// The two counters are read separately, so under concurrent use they may come from slightly
    /// different moments.
    /// </summary>
    public static GeometryCacheCounters AngleCacheCounters =>
        new(Volatile.Read(ref _angleRequests), Volatile.Read(ref _angleBuilds));
    /// <summary>
    /// Clears the shared angle cache and zeroes both counters. AnglesFor calls already running on
    /// other threads can still raise the counters after the reset.
    /// </summary>
    public static void ResetAngleCache()
    {
        AngleCache.Clear();
        Interlocked.Exchange(ref _angleRequests, 0);
        Interlocked.Exchange(ref _angleBuilds, 0);
    }

    /// <summary>
    /// A negative MinGap is clamped to zero before the margin is added. For example, MinGap -1
    /// gives 0 plus the margin, and MinGap 2 with a margin of 0.002 gives 2.002.
    /// </summary>
    internal static double SearchGap(NestingSettings settings) => Math.Max(0d, settings.MinGap) + SearchSafetyMargin;

    public PolygonNestingResult Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheetDefinitions,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // For overproduction jobs, the recursive call nests policy.BaseParts through the normal
        // path, and policy.Apply then works on that result. The code below runs only inside the
        // recursive call.
        var policy = OverproductionPolicy.From(parts);
        if (policy is not null)
        {
            var baseResult = Nest(policy.BaseParts, sheetDefinitions, settings, cancellationToken);
            return policy.Apply(baseResult, settings, cancellationToken);
        }
        var resourceDecision = _resourceDecision ?? NestingResourcePolicy.Capture(NestingPerformanceMode.Normal);
        using var timingBranch = NestingTimeObservation.BeginStageBranch(vj.avp.jW());
        timingBranch?.Step(vj.avp.GB());
        var stopwatch = Stopwatch.StartNew();
        // Zero means no attempt has yet placed every required part. Parallel workers lower the
        // value through UpdateMinimum.
        long firstFeasibleTicks = 0;
        var profile = settings.EnableProfiling ? new EngineProfile() : null;
        using var profileContext = EngineProfiler.Begin(profile);
        // These cache snapshots are taken before any work so the profile can report deltas. The
        // counters are static, so activity from other concurrent runs also shows up in the deltas.
        var candidateCacheBefore = Candidate.CacheCounters;
        var angleCacheBefore = AngleCacheCounters;
        var hullCacheBefore = ConvexDecomposition.CacheCounters;
        var nfpCacheBefore = NoFitPolygon.CacheCounters;
        // GetTotalAllocatedBytes counts process-wide allocations, so the final figure includes
        // allocations made by other threads.
        var allocationBefore = GC.GetTotalAllocatedBytes(precise: false);
        var expandedParts = ExpandQuantities(parts);
        // Templates are keyed by the outline and holes arrays themselves. Array tuple members
        // compare by reference, so a match needs the very same arrays.
        var pairTemplates = settings.UsePartPairing ? PartPairing.BuildTemplates(expandedParts, settings) : new Dictionary<(Point2D[], Hole[]), PartPairTemplate>();
        var priorityGroupingSelected = PriorityGroupingEngine.HasRequiredGrouping(expandedParts);
        // Pairing variants are built only when templates exist and no priority grouping is
        // required.
        var attempts = BuildAttempts(expandedParts, settings, pairTemplates.Count > 0 && !priorityGroupingSelected);
        timingBranch?.Step(vj.avp.Gb());
        // Each attempt writes only its own slot, so parallel workers never share a result entry.
        var results = new PolygonNestingResult[attempts.Count];

        void RunAttempt(int index)
        {
            results[index] = EvaluateAttempt(attempts[index], sheetDefinitions, settings, pairTemplates, cancellationToken);
            if (results[index].UnplacedRequiredCount == 0)
                UpdateMinimum(ref firstFeasibleTicks, stopwatch.Elapsed.Ticks);
        }

        // A single attempt runs on the calling thread without Parallel.For.
        if (attempts.Count == 1) RunAttempt(0);
        else
        {
            // Parallelism is clamped to between 1 and the attempt count. For example, 28 attempts
            // with a legacy parallelism of 4 use 4 workers, and a parallelism of 0 uses 1.
            var parallel = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(attempts.Count, resourceDecision.LegacyEngineParallelism))
            };
            // On cancellation, Parallel.For stops starting new attempts and throws an
            // OperationCanceledException.
            Parallel.For(0, attempts.Count, parallel, RunAttempt);
        }

        timingBranch?.Step(vj.avp.mX());
        var bestIndex = PriorityGroupingEngine.SelectBestResult(
            results,
            attempts.Select(static attempt => attempt.UsePriorityGrouping).ToList(),
            expandedParts);
        var best = results[bestIndex];
        // Diagnostics from every attempt are folded into the chosen result's diagnostics object,
        // which the later steps also extend.
        AttachPairingDiagnostics(attempts, results, bestIndex, best.Diagnostics);
        // Uses the unexpanded parts, so quantities are weighted by MaximumQuantity inside
        // AttachSymmetry.
        AttachSymmetry(best.Diagnostics, parts, settings);
        best.Diagnostics.RecordRefinedPlacements(best);
        best.Diagnostics.RecordSequenceTimings(results
            .Select(static result => new SequenceTiming(result.SelectionName, result.SequenceElapsed, result.ThreadId))
            .ToList());
        // Verify only records violations in diagnostics; it does not move, remove or reject
        // placements.
        Verify(best, settings);
        stopwatch.Stop();
        best.Elapsed = stopwatch.Elapsed;
        // Stays null when no attempt placed every required part.
        best.FirstFeasibleElapsed = firstFeasibleTicks <= 0
            ? null
            : TimeSpan.FromTicks(firstFeasibleTicks);
        // Clamped at zero so a smaller allocation reading never yields a negative figure.
        best.AllocatedBytes = Math.Max(0L, GC.GetTotalAllocatedBytes(precise: false) - allocationBefore);
        best.SequencesTried = attempts.Count;
        if (profile is not null)
        {
            best.Diagnostics.RecordOperations(profile.Snapshot());
            best.Diagnostics.RecordGeometryCache(new GeometryCacheProfile(
                GeometryCacheUsage.During(candidateCacheBefore, Candidate.CacheCounters),
                GeometryCacheUsage.During(angleCacheBefore, AngleCacheCounters),
                GeometryCacheUsage.During(hullCacheBefore, ConvexDecomposition.CacheCounters),
                GeometryCacheUsage.During(nfpCacheBefore, NoFitPolygon.CacheCounters)));
        }
        timingBranch?.Complete();
        return best;
    }

    /// <summary>
    /// A lock-free minimum in which 0 means unset, so the first candidate always wins. Example: the
    /// target is 0, a worker offers 500 and it is stored; 300 then replaces it; 700 leaves it
    /// unchanged. When another thread changes the value first, the loop retries against the value
    /// it observed.
    /// </summary>
    private static void UpdateMinimum(ref long target, long candidate)
    {
        var current = Volatile.Read(ref target);
        while (current == 0 || candidate < current)
        {
            var observed = Interlocked.CompareExchange(ref target, candidate, current);
            if (observed == current) break;
            current = observed;
        }
    }

    /// <summary>
    /// Compares the best paired score with the best unpaired score across all attempts. The pair
    /// count comes from the highest-scoring paired attempt.
    /// </summary>
    private static void AttachPairingDiagnostics(
        List<Attempt> attempts,
        PolygonNestingResult[] results,
        int selectedIndex,
        NestingDiagnostics diagnostics)
    {
        var hasPaired = false;
        var bestPaired = double.NegativeInfinity;
        var bestUnpaired = double.NegativeInfinity;
        var pairsFormed = 0;
        for (var index = 0; index < attempts.Count; index++)
        {
            if (attempts[index].UsePairing)
            {
                hasPaired = true;
                if (results[index].Score > bestPaired)
                {
                    bestPaired = results[index].Score;
                    pairsFormed = results[index].Diagnostics.PairsFormed;
                }
            }
            else if (results[index].Score > bestUnpaired)
            {
                bestUnpaired = results[index].Score;
            }
        }
        // The advantage is reported only when both kinds ran. Example: a best paired score of 0.82
        // and a best unpaired score of 0.80 give 0.02.
        var advantage = hasPaired && !double.IsNegativeInfinity(bestPaired) && !double.IsNegativeInfinity(bestUnpaired)
            ? bestPaired - bestUnpaired
            : 0d;
        diagnostics.RecordPairingOutcome(hasPaired, attempts[selectedIndex].UsePairing, pairsFormed, advantage);
    }

    /// <summary>
    /// Checks every placed part against its sheet's boundary and every pair of parts on a sheet for
    /// a clash, using each sheet's own resolved gap. The pair check grows with the square of the
    /// part count on a sheet.
    /// </summary>
    private static void Verify(PolygonNestingResult result, NestingSettings settings)
    {
        var effectiveGap = settings.MinGap;
        var allowNesting = settings.AllowHoleNesting;
        foreach (var sheet in result.Sheets)
        {
            effectiveGap = sheet.ResolveGap(settings.MinGap);
            var sheetParts = sheet.Placed;
            var minX = sheet.MinX;
            var minY = sheet.MinY;
            var maxX = sheet.MinX + sheet.EffectiveWidth;
            var maxY = sheet.MinY + sheet.EffectiveHeight;
            for (var first = 0; first < sheetParts.Count; first++)
            {
                // A part fails when the sheet's own boundary test rejects it, or when its bounding
                // box leaves the effective rectangle by more than 1e-6.
                if (!sheet.FitsBoundary(sheetParts[first].Candidate,
                        sheetParts[first].MinX, sheetParts[first].MinY) ||
                    sheetParts[first].MinX < minX - 1e-6 || sheetParts[first].MinY < minY - 1e-6 ||
                    sheetParts[first].MaxX > maxX + 1e-6 || sheetParts[first].MaxY > maxY + 1e-6)
                    result.Diagnostics.RecordFinalEdgeViolation(sheet.Index, sheetParts[first]);
                // Starting at first + 1 checks each unordered pair exactly once.
                for (var second = first + 1; second < sheetParts.Count; second++)
                    if (Collision.Clash(sheetParts[first].Candidate,
                        sheetParts[first].MinX, sheetParts[first].MinY, sheetParts[second], effectiveGap, allowNesting))
                        result.Diagnostics.RecordFinalCollision(sheet.Index, sheetParts[first], sheetParts[second]);
            }
        }
    }

    private static PolygonNestingResult EvaluateAttempt(Attempt attempt,
        IReadOnlyList<SheetDefinition> sheetDefinitions,
        NestingSettings settings,
        IReadOnlyDictionary<(Point2D[], Hole[]), PartPairTemplate> pairTemplates,
        CancellationToken cancellationToken)
    {
        // The whole attempt, including its result copy, counts as one sort-order trial in the
        // profile.
        using var _ = EngineProfiler.Measure(EngineOperation.SortOrderTrials);
        var stopwatch = Stopwatch.StartNew();
        var result = PlaceSequence(attempt, sheetDefinitions, settings, pairTemplates, cancellationToken);
        NestingRunProtection.CaptureActive(result.Sheets, vj.avp.pS());
        stopwatch.Stop();
        result.SequenceElapsed = stopwatch.Elapsed;
        // The thread id goes into the sequence timings recorded by Nest.
        result.ThreadId = Environment.CurrentManagedThreadId;
        return result;
    }

    /// <summary>
    /// Counts angle tests with and without symmetry pruning, weighted by each part's
    /// MaximumQuantity, clamped to at least 1. Example: with a 15° step the plain grid has 24
    /// angles. A part with 180° symmetry, no import offset and no extra rotation keeps 12. With
    /// MaximumQuantity 3 that adds 72 and 36 tests.
    /// </summary>
    private static void AttachSymmetry(NestingDiagnostics diagnostics, IReadOnlyList<PartShape> parts, NestingSettings settings)
    {
        var coarse = Angles(settings.AngleStepDegrees).Length;
        var finestRequiredStep = double.MaxValue;
        foreach (var part in parts)
        {
            var instances = Math.Max(1, part.MaximumQuantity);
            var retained = AnglesFor(part, settings).Length;
            diagnostics.AngleTestsWithoutPruning += coarse * instances;
            diagnostics.AngleTestsAfterPruning += retained * instances;
            if (part.Symmetry.IsFullyRotational)
                diagnostics.FullyRotationalParts++;
            else if (retained < coarse)
                diagnostics.PartsPrunedBySymmetry++;
            // The reported position step is the finest refinement floor over all parts. With no
            // parts, it falls back to GridStep.
            finestRequiredStep = Math.Min(finestRequiredStep, settings.RefineFloorFor(part.Width, part.Height));
        }
        diagnostics.FinestPositionStepMm = finestRequiredStep == double.MaxValue ? settings.GridStep : finestRequiredStep;
    }

    /// <summary>
    /// The sequences one run tries: each sort order (all, or only the first) with each placement
    /// strategy (all, or only the configured one), then seeded random orders with the configured
    /// strategy. A job with priority groups adds a grouping variant of each, a job with pair
    /// templates a pairing variant.
    /// </summary>
    private static List<Attempt> BuildAttempts(IReadOnlyList<PartShape> parts, NestingSettings settings, bool usePairing)
    {
        var grouping = PriorityGroupingEngine.HasGrouping(parts);
        // Example: all seven orders, all four strategies, grouping on, pairing off and two
        // restarts give 7 × 4 × 2 + 2 × 1 × 2 = 60 attempts.
        var attempts = new List<Attempt>();
        void Add(IReadOnlyList<PartShape> sequence, SortOrder? order, string name, PlacementStrategy[] strategies)
        {
            foreach (var strategy in strategies)
            {
                // The plain variant is always added; the grouped and paired variants follow it
                // under the same order and strategy.
                attempts.Add(new Attempt(sequence, order, strategy, $"{name} / {strategy}", false, false));
                if (grouping) attempts.Add(new Attempt(sequence, order, strategy, $"{name} / {strategy} / grouped", false, true));
                if (usePairing) attempts.Add(new Attempt(sequence, order, strategy, $"{name} / {strategy} / paired", true, false));
            }
        }
        PlacementStrategy[] allStrategies = [PlacementStrategy.LowestPosition, PlacementStrategy.LowestProfile, PlacementStrategy.Compact, PlacementStrategy.FirstFit];
        foreach (var order in settings.UseAllSortOrders ? AllOrders : AllOrders[..1])
            Add(PriorityGroupingEngine.BuildGroupedSequence(parts, part => order.Key(part)), order, order.DisplayName(),
                settings.TryAllStrategies ? allStrategies : [settings.Strategy]);
        for (var restart = 0; restart < settings.RandomRestarts; restart++)
        {
            // Seeding with RandomSeed plus the restart number makes each random order repeatable
            // from run to run.
            var random = new Random(settings.RandomSeed + restart);
            Add(PriorityGroupingEngine.BuildGroupedSequence(parts, _ => random.NextDouble()), null, $"random {restart + 1}", [settings.Strategy]);
        }
        return attempts;
    }

    /// <summary>
    /// Lower is better. LowestProfile scores the top edge, for example y 100 plus height 40 gives
    /// 140. Compact scores the used envelope. LowestPosition and FirstFit both score y alone.
    /// </summary>
    private static double Score(PlacementStrategy strategy, Candidate candidate, double x, double y, SheetInstance sheet) =>
        strategy == PlacementStrategy.LowestProfile ? y + candidate.Height :
        strategy == PlacementStrategy.Compact ? EnvelopeScore(sheet, candidate, x, y) : y;

    /// <summary>
    /// The geometric mean of the used envelope after this placement. Example: MinX 0, UsedMaxX 500
    /// and a candidate at x 450 with width 100 give a width of 550. UsedMaxY 300 and a candidate at
    /// y 0 with height 200 give a height of 300. The score is √165000 ≈ 406.2.
    /// </summary>
    private static double EnvelopeScore(SheetInstance sheet, Candidate candidate, double x, double y)
    {
        var width = Math.Max(sheet.UsedMaxX, x + candidate.Width) - sheet.MinX;
        var height = Math.Max(sheet.UsedMaxY, y + candidate.Height) - sheet.MinY;
        return Math.Sqrt(Math.Max(0d, width) * Math.Max(0d, height));
    }

    internal static (double X, double Y)? FindFirstFit(Candidate candidate, SheetInstance sheet, double gap, double step,
        bool allowNesting, double concavityThreshold, bool useContactPoints, NestingDiagnostics diagnostics,
        bool useNfpCandidates = false)
        => FindFirstFit(candidate, sheet, gap, step, allowNesting, concavityThreshold, useContactPoints, diagnostics, useNfpCandidates, CancellationToken.None);

    /// <summary>
    /// Searches in a fixed order: contact points, then no-fit-polygon candidates, then the stepped
    /// grid search. The first search that finds a position wins, and the enabled fast searches
    /// count their hits in diagnostics. The gap first passes through the sheet's SearchGap.
    /// </summary>
    internal static (double X, double Y)? FindFirstFit(Candidate candidate, SheetInstance sheet, double gap, double step,
        bool allowNesting, double concavityThreshold, bool useContactPoints, NestingDiagnostics diagnostics,
        bool useNfpCandidates,
        CancellationToken cancellationToken)
    {
        gap = sheet.SearchGap(gap);
        cancellationToken.ThrowIfCancellationRequested();
        if (useContactPoints)
        {
            diagnostics.ContactPointSearchesTotal++;
            var contact = PlacementSearch.SearchByContactPoints(candidate, sheet, gap, allowNesting, concavityThreshold, cancellationToken);
            if (contact.HasValue)
            {
                diagnostics.ContactPointSearchesHit++;
                return contact;
            }
        }
        if (useNfpCandidates)
        {
            diagnostics.NfpCandidateSearchesTotal++;
            var nfpCandidate = NfpPlacementSearch.Search(candidate, sheet, gap, allowNesting, false, cancellationToken);
            if (nfpCandidate.HasValue)
            {
                diagnostics.NfpCandidateSearchesHit++;
                return nfpCandidate;
            }
        }
        return PlacementSearch.Search(candidate, sheet, gap, step, allowNesting, concavityThreshold, cancellationToken);
    }

    private static PolygonNestingResult PlaceSequence(Attempt attempt,
        IReadOnlyList<SheetDefinition> sheetDefinitions, NestingSettings settings,
        IReadOnlyDictionary<(Point2D[], Hole[]), PartPairTemplate> pairTemplates,
        CancellationToken cancellationToken)
    {
        // This is only the starting value; the gap is reassigned for each sheet inside the loop.
        var effectiveGap = SearchGap(settings);
        var step = settings.GridStep;
        var allowNesting = settings.AllowHoleNesting;
        var concavityThreshold = settings.ConcavityThreshold;
        var strategy = attempt.Strategy;
        var simplePlacement = strategy == PlacementStrategy.FirstFit;
        // At least one refined spot is always considered.
        var candidateLimit = Math.Max(1, settings.RefineCandidateAngles);
        var diagnostics = new NestingDiagnostics
        {
            CoarseAngleStepDegrees = settings.AngleStepDegrees,
            CoarseGridStepMm = settings.GridStep,
            AdaptiveAngleRefinement = settings.AdaptiveAngleRefinement && settings.AngleRefineLevels > 0,
            AdaptivePositionRefinement = settings.AdaptiveRefinement,
            SymmetryReduction = settings.UseSymmetryReduction
        };
        // The inner block ends the profiling measurement as soon as the sheets exist.
        List<SheetInstance> sheets;
        {
            using var materializationBranch = EngineProfiler.Measure(EngineOperation.SheetOpeningAndResultCopying);
            sheets = DeferredSheetStock.CreateCandidates(sheetDefinitions, settings);
        }
        var unplaced = new List<PartShape>();
        var spots = new List<Spot>();
        // Holds one entry per distinct outline and holes pair, keyed by array reference, with that
        // shape's angle count. Their sum is the number of failed candidates at which a sheet
        // counts as exhausted. For example, shapes with 12 and 24 angles give a limit of 36.
        var failedCandidateLimits = new Dictionary<(Point2D[], Hole[]), int>();
        foreach (var partType in attempt.Sequence)
        {
            var key = (partType.Outline, partType.Holes);
            if (!failedCandidateLimits.ContainsKey(key))
                failedCandidateLimits[key] = AnglesFor(partType, settings).Length;
        }
        var fullyFailedCandidateLimit = failedCandidateLimits.Values.Sum();
        var firstSheet = 0;
        var pairedParts = attempt.UsePairing ? new bool[attempt.Sequence.Count] : null;
        var priorityGroupingSession = new PriorityGroupingEngine.Session(attempt.UsePriorityGrouping);
        for (var partIndex = 0; partIndex < attempt.Sequence.Count; partIndex++)
        {
            // Reify may open more sheets. When the count changes, firstSheet drops back to 0 so
            // retired sheets are scanned again.
            NestingRunProtection.CaptureActive(sheets, vj.avp.pu());
            var sheetCountBeforeStock = sheets.Count;
            DeferredSheetStock.Reify(sheets);
            if (sheets.Count != sheetCountBeforeStock)
                firstSheet = 0;
            cancellationToken.ThrowIfCancellationRequested();
            // A copy already placed as the second half of a pair is skipped.
            if (pairedParts is not null && pairedParts[partIndex]) continue;
            var part = attempt.Sequence[partIndex];
            // The mate is searched only later in the sequence, and only for a geometry that has a
            // pair template.
            if (attempt.UsePairing && pairTemplates.TryGetValue((part.Outline, part.Holes), out var template))
            {
                var templateMateIndex = FindPairMate(attempt.Sequence, pairedParts!, partIndex, part);
                if (templateMateIndex >= 0 && TryPlacePair(part, attempt.Sequence[templateMateIndex], template,
                        sheets, firstSheet, SearchGap(settings), step, allowNesting, diagnostics))
                {
                    // Marking the mate here makes the loop skip it when its index is reached.
                    pairedParts![templateMateIndex] = true;
                    continue;
                }
            }
            var angleValues = AnglesFor(part, settings);
            // The candidate order is: a preferred angle for this part id first, within 1e-6, then
            // the smaller bounding-box area. The Eps term breaks area ties toward the smaller
            // angle. Example: angles 0 and 90 with area 2000 get keys 2000 and 2000 + 9e-8, so 0
            // comes first.
            var candidates = angleValues.Select(angle => Candidate.Create(part, angle))
                .OrderBy(candidate => attempt.PreferredAngles is { } preferredAngles &&
                    preferredAngles.TryGetValue(part.Id, out var preferred)
                    && Math.Abs(candidate.AngleDegrees - preferred) < 1e-6 ? 0 : 1)
                .ThenBy(candidate => candidate.Width * candidate.Height + Eps * candidate.AngleDegrees)
                .ToArray();
            // Without adaptive refinement, positions are refined at the grid step in a single
            // level.
            var finestStep = settings.AdaptiveRefinement ? settings.RefineFloorFor(part.Width, part.Height) : step;
            var levels = settings.AdaptiveRefinement ? settings.MaxRefineLevels : 1;
            var placed = false;
            // The priority-grouping session decides which sheets to visit and in what order,
            // starting from firstSheet.
            foreach (var sheetIndex in priorityGroupingSession.SheetOrderFor(part, sheets, firstSheet))
            {
                var sheet = sheets[sheetIndex];
                effectiveGap = sheet.SearchGap(SearchGap(settings));
                if (!sheet.Accepts(part)) continue;
                // Optional copies never open a fresh sheet; they only go onto sheets that already
                // hold parts.
                if (part.IsOptional && !sheet.IsUsed) continue;
                diagnostics.SheetAreaChecksTotal++;
                // A cheap check: the sheet is skipped when its free area is smaller than the
                // part's area.
                if (part.Area > sheet.Area - sheet.PlacedArea)
                {
                    diagnostics.SheetAreaChecksSkipped++;
                    continue;
                }
                spots.Clear();
                foreach (var candidate in candidates)
                {
                    // Candidates larger than the sheet are skipped without counting as a search or
                    // a failure.
                    if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight) continue;
                    diagnostics.SheetCandidateSearchesTotal++;
                    if (sheet.HasFailedBefore(part.Outline, part.Holes, candidate.AngleDegrees))
                    {
                        diagnostics.SheetCandidateSearchesSkipped++;
                        continue;
                    }
                    var firstFit = FindFirstFit(candidate, sheet, effectiveGap, step, allowNesting, concavityThreshold,
                        settings.UseContactPointSearch, diagnostics, settings.UseNfpCandidateSearch, cancellationToken);
                    if (!firstFit.HasValue)
                    {
                        // Recorded failures let later copies of the same shape skip this angle.
                        // They also raise the sheet's FailedCandidateCount toward retirement.
                        sheet.MarkCandidateFailed(part.Outline, part.Holes, candidate.AngleDegrees);
                        continue;
                    }
                    spots.Add(new Spot(candidate, firstFit.Value.X, firstFit.Value.Y));
                    // FirstFit stops at the first feasible candidate in the sorted order, usually
                    // the smallest bounding box.
                    if (simplePlacement) break;
                }
                if (spots.Count == 0) continue;
                // Angle refinement appends extra spots at finer angles, so the shortlist below can
                // choose among them.
                if (!simplePlacement && settings.AdaptiveAngleRefinement && settings.AngleRefineLevels > 0 && angleValues.Length > 1)
                    RefineAngles(part, sheet, spots, angleValues, settings, strategy,
                        effectiveGap, step, allowNesting, concavityThreshold, diagnostics);

                // Spots are ranked by score and then by X, and only the best candidateLimit go on
                // to position refinement. FirstFit keeps its single spot.
                IEnumerable<Spot> shortlist = simplePlacement ? spots :
                    spots.OrderBy(spot => Score(strategy, spot.Candidate, spot.X, spot.Y, sheet))
                        .ThenBy(spot => spot.X).Take(candidateLimit);
                Candidate? selected = null;
                double selectedScore = 0d, selectedX = 0d, selectedY = 0d;
                // Each shortlisted spot is refined, and the lowest score wins. Ties within Eps go
                // to the smaller X.
                foreach (var spot in shortlist)
                {
                    var refined = PlacementSearch.RefineAdaptive(spot.Candidate,
                        spot.X, spot.Y, sheet, effectiveGap, step, finestStep, levels,
                        allowNesting);
                    var refinedX = refined.X;
                    var refinedY = refined.Y;
                    var score = Score(strategy, spot.Candidate, refinedX, refinedY, sheet);
                    if (selected is null || score < selectedScore - Eps ||
                        (score <= selectedScore + Eps && refinedX < selectedX - Eps))
                    {
                        selected = spot.Candidate;
                        selectedScore = score;
                        selectedX = refinedX;
                        selectedY = refinedY;
                    }
                }
                if (selected is not null)
                {
                    // Refinement can move a part into contact, so the collision check is repeated.
                    // The boundary is also checked when the sheet has stock geometry.
                    var blocker = Collision.FirstBlocker(selected, selectedX, selectedY, sheet.Placed, effectiveGap, allowNesting);
                    if (sheet.Stock?.Geometry is { } stockGeometry && !sheet.FitsBoundary(selected, selectedX, selectedY))
                        blocker = SheetBoundary.RejectionMarker(stockGeometry);
                    if (blocker is not null)
                    {
                        diagnostics.RecordRejectedAdaptiveCandidate(part, selected, selectedX, selectedY, blocker);
                        // As a fallback, the selected candidate is searched again on the grid. The
                        // alternative is kept only when nothing blocks it; otherwise the part is
                        // not placed on this sheet.
                        var alternative = PlacementSearch.Search(selected, sheet, effectiveGap, step, allowNesting, concavityThreshold, cancellationToken);
                        if (alternative.HasValue && Collision.FirstBlocker(selected, alternative.Value.X, alternative.Value.Y, sheet.Placed, effectiveGap, allowNesting) is null)
                        {
                            selectedX = alternative.Value.X;
                            selectedY = alternative.Value.Y;
                        }
                        else
                            selected = null;
                    }
                }
                if (selected is not null)
                {
                    // Local repair is tried only when committing here would put the first part on
                    // an unused sheet. When repair succeeds, LocalRepair has already placed the
                    // part on a used sheet, so this sheet stays empty.
                    if (settings.EnableLocalRepair && !sheet.IsUsed &&
                        LocalRepair.TryAcrossUsedSheets(
                            sheets, part, candidates, SearchGap(settings),
                            step, allowNesting, concavityThreshold,
                            settings.UseContactPointSearch, settings, diagnostics, cancellationToken) is { } repair)
                    {
                        var repairSheetIndex = sheets.IndexOf(repair.Sheet);
                        priorityGroupingSession.NotePlaced(part, repairSheetIndex);
                        placed = true;
                        break;
                    }
                    // This is the only point where a normally chosen placement is committed to the
                    // sheet.
                    sheet.Add(PlacedPart.Create(selected, selectedX, selectedY));
                    priorityGroupingSession.NotePlaced(part, sheetIndex);
                    placed = true;
                    break;
                }
            }
            if (!placed)
                unplaced.Add(part);
            // Only consecutive leading sheets are retired: a sheet is skipped once every angle of
            // every distinct shape has failed on it.
            while (firstSheet < sheets.Count && sheets[firstSheet].FailedCandidateCount >= fullyFailedCandidateLimit)
            {
                firstSheet++;
                diagnostics.SheetsRetiredEarly++;
            }
        }
        // A final Reify runs before the result is built, inside the same profiling measurement.
        using (EngineProfiler.Measure(EngineOperation.SheetOpeningAndResultCopying))
        {
            DeferredSheetStock.Reify(sheets);
            return new PolygonNestingResult(sheets, unplaced, attempt.Order, attempt.Strategy, attempt.Name, diagnostics,
                null, null, 1);
        }
    }

    /// <summary>
    /// Returns the first later, unpaired copy that has the same outline and holes arrays (compared
    /// by reference), the same optional flag, tolerance kind, priority and material key, and a
    /// matching thickness. Returns -1 when there is none.
    /// </summary>
    private static int FindPairMate(IReadOnlyList<PartShape> sequence, bool[] pairedParts, int partIndex, PartShape part)
    {
        for (var index = partIndex + 1; index < sequence.Count; index++)
        {
            if (pairedParts[index]) continue;
            var candidate = sequence[index];
            if (candidate.Outline == part.Outline && candidate.Holes == part.Holes &&
                candidate.IsOptional == part.IsOptional && candidate.ToleranceCopyKind == part.ToleranceCopyKind &&
                candidate.Priority == part.Priority && ThicknessIdentity.Matches(candidate.Thickness, part.Thickness) &&
                candidate.MaterialKey == part.MaterialKey)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Places both parts at the template's relative offsets or places neither. Sheets are scanned
    /// in index order from firstSheet, not in the grouping session's order. Only the first part's
    /// sheet acceptance is checked, and optional pairs avoid unused sheets.
    /// </summary>
    private static bool TryPlacePair(PartShape first, PartShape second,
        PartPairTemplate template, List<SheetInstance> sheets, int firstSheet, double gap, double step, bool allowNesting, NestingDiagnostics diagnostics)
    {
        var firstCandidate = Candidate.Create(first, template.AngleA);
        var secondCandidate = Candidate.Create(second, template.AngleB);
        for (var sheetIndex = firstSheet; sheetIndex < sheets.Count; sheetIndex++)
        {
            var sheet = sheets[sheetIndex];
            var sheetGap = sheet.SearchGap(gap);
            if (!sheet.Accepts(first)) continue;
            if ((first.IsOptional || second.IsOptional) && !sheet.IsUsed) continue;
            if (template.CombinedWidth > sheet.EffectiveWidth || template.CombinedHeight > sheet.EffectiveHeight ||
                first.Area + second.Area > sheet.Area - sheet.PlacedArea) continue;
            var combinedSpot = PairPlacementSearch.FindSpot(
                firstCandidate, secondCandidate, template, sheet, sheetGap, step, allowNesting);
            if (combinedSpot is null) continue;

            // The offsets are relative to the pair origin. Example: origin (100, 50), offset A (0,
            // 0) and offset B (30, 10) put A at (100, 50) and B at (130, 60).
            var aX = combinedSpot.Value.originX + template.OffsetAX;
            var aY = combinedSpot.Value.originY + template.OffsetAY;
            var bX = combinedSpot.Value.originX + template.OffsetBX;
            var bY = combinedSpot.Value.originY + template.OffsetBY;
            if (!sheet.FitsBoundary(firstCandidate, aX, aY) ||
                Collision.FirstBlocker(firstCandidate, aX, aY, sheet.Placed, sheetGap, allowNesting) is not null)
                continue;
            // A temporary list lets the second part be checked against the first part without
            // committing either one.
            var withFirst = new List<PlacedPart>(sheet.Placed) { PlacedPart.Create(firstCandidate, aX, aY) };
            if (!sheet.FitsBoundary(secondCandidate, bX, bY) ||
                Collision.FirstBlocker(secondCandidate, bX, bY, withFirst, sheetGap, allowNesting) is not null) continue;

            // Both parts are added only after both have passed their checks, so no half-placed
            // pair is ever left on the sheet.
            sheet.Add(PlacedPart.Create(firstCandidate, aX, aY));
            sheet.Add(PlacedPart.Create(secondCandidate, bX, bY));
            diagnostics.RecordPair(template.SavingsRatio);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A hill climb on the angle. Each level halves the step and tries one step either side of the
    /// current best spot's angle, folded into the part's symmetry span. It stops when the step
    /// falls below AngleFloor, or when no new spot beats the best by more than 0.5. Example: a 10°
    /// step, three levels and a 2° floor try 5°, then 2.5°, then stop at 1.25°.
    /// </summary>
    private static void RefineAngles(PartShape part, SheetInstance sheet, List<Spot> spots, double[] angleValues, NestingSettings settings, PlacementStrategy strategy, double gap, double step, bool allowNesting, double concavityThreshold, NestingDiagnostics diagnostics)
    {
        // The sheet may replace the settings with cutting-tool-specific ones, and those govern the
        // step, floor and search flags below.
        settings = sheet.ApplyCuttingTool(settings);
        gap = sheet.SearchGap(gap);
        // Grain-locked parts and a zero step are never refined.
        if (settings.AngleStepDegrees <= 0 || part.GrainLocked) return;
        var symmetrySpan = settings.UseSymmetryReduction && part.Symmetry.IsFullyRotational ? 360d
            : settings.UseSymmetryReduction ? part.Symmetry.DistinctSpanDegrees
            : 360d;
        if (symmetrySpan <= 0) return;
        var floor = settings.AngleFloor;
        // Seeding with the coarse angles, keyed to a thousandth of a degree, keeps refinement from
        // retrying them.
        var tried = new HashSet<long>();
        foreach (var angle in angleValues) tried.Add(AngleKey(angle));
        var angleStep = settings.AngleStepDegrees;
        for (var level = 0; level < settings.AngleRefineLevels; level++)
        {
            angleStep *= 0.5;
            if (angleStep < floor - Eps) break;
            // The best spot is chosen again at each level, because spots added by the previous
            // level may now lead.
            var bestSpot = spots[0];
            var bestScore = Score(strategy, bestSpot.Candidate, bestSpot.X, bestSpot.Y, sheet);
            for (var s = 1; s < spots.Count; s++)
            {
                var score = Score(strategy, spots[s].Candidate, spots[s].X, spots[s].Y, sheet);
                if (score < bestScore - Eps || (score <= bestScore + Eps && spots[s].X < bestSpot.X - Eps))
                { bestSpot = spots[s]; bestScore = score; }
            }
            var improved = false;
            foreach (var direction in new[] { angleStep, -angleStep })
            {
                var angle = Fold(bestSpot.Candidate.AngleDegrees + direction, symmetrySpan);
                if (!tried.Add(AngleKey(angle))) continue;
                var candidate = Candidate.Create(part, angle);
                if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight) continue;
                diagnostics.RecordRefinedAngle(angleStep);
                // This search runs without a cancellation token.
                var firstFit = FindFirstFit(candidate, sheet, gap, step, allowNesting, concavityThreshold, settings.UseContactPointSearch, diagnostics, settings.UseNfpCandidateSearch);
                if (!firstFit.HasValue) continue;
                spots.Add(new Spot(candidate, firstFit.Value.X, firstFit.Value.Y));
                // Only an improvement that would move the best candidate counts.
                if (Score(strategy, candidate, firstFit.Value.X, firstFit.Value.Y, sheet) < bestScore - 0.5)
                    improved = true;
            }
            if (!improved) break;
        }
    }

    /// <summary>
    /// Maps a value into [0, span). Example: Fold(-30, 180) gives 150, and Fold(370, 360) gives 10.
    /// </summary>
    private static double Fold(double value, double span)
    {
        var folded = value % span;
        return folded < 0 ? folded + span : folded;
    }
    /// <summary>
    /// Rounds to thousandths of a degree for set lookups. For example, 12.3454 becomes 12345 and
    /// 12.3456 becomes 12346.
    /// </summary>
    private static long AngleKey(double angle) => (long)Math.Round(angle * 1000d);

    /// <summary>
    /// The angle set the engine uses for a part under these settings.
    /// </summary>
    public static double[] AnglesFor(PartShape part, NestingSettings settings)
    {
        Interlocked.Increment(ref _angleRequests);
        var key = (part.GeometryVersion, settings.AngleStepDegrees, settings.UseSymmetryReduction,
            part.GrainLocked, part.Symmetry.IsFullyRotational, part.Symmetry.DistinctSpanDegrees,
            settings.UseImportAlignment, part.AuthorizedExtraRotationDegrees);
        if (AngleCache.TryGet(key, out var cached)) return cached.Value;
        var created = new Lazy<double[]>(() =>
        {
            Interlocked.Increment(ref _angleBuilds);
            return BuildAngles(part, settings);
        }, LazyThreadSafetyMode.ExecutionAndPublication);
        return AngleCache.GetOrAdd(key, created).Value;
    }

    /// <summary>
    /// The rules apply in this order. Full rotational symmetry gives only 0; a non-positive span
    /// gives 0; a zero step gives 0 plus any extra rotation. Grain-locked parts get 0, or 0 and 180
    /// when the span exceeds 180. Otherwise the stepped angles, shifted by the import alignment
    /// offset, keep the first angle of each symmetry class. Example: step 30, span 180 and no
    /// offset keep 0 to 150, six angles.
    /// </summary>
    private static double[] BuildAngles(PartShape part, NestingSettings settings)
    {
        var step = settings.AngleStepDegrees;
        var symmetrySpan = 360d;
        if (settings.UseSymmetryReduction)
        {
            if (part.Symmetry.IsFullyRotational) return [0d];
            symmetrySpan = part.Symmetry.DistinctSpanDegrees;
        }
        if (symmetrySpan <= 0) return [0d];
        if (step <= 0) return AddExtraRotation([0d], part, symmetrySpan);
        if (part.GrainLocked)
        {
            return 180d >= symmetrySpan - 1e-6 ? [0d] : [0d, 180d];
        }
        var candidates = new List<double>();
        var distinct = new List<double>();
        var orientationOffset = CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(part, settings);
        for (int index = 0; index * step < 359.999999; index++)
        {
            var angle = (index * step + orientationOffset) % 360d;
            var folded = Fold(angle, symmetrySpan);
            if (distinct.Any(existing => Math.Abs(existing - folded) < 1e-6)) continue;
            distinct.Add(folded);
            // The unfolded angle is stored, while the folded value serves only to detect
            // duplicates.
            candidates.Add(angle);
        }
        return AddExtraRotation(candidates.ToArray(), part, symmetrySpan);
    }

    /// <summary>
    /// Appends the authorized extra rotation, folded into [0, 360), unless an existing angle falls
    /// in the same symmetry class. Example: angles [0, 90] with span 180 ignore an extra of 270,
    /// whose class is 90, but append an extra of 45.
    /// </summary>
    private static double[] AddExtraRotation(double[] angles, PartShape part, double symmetrySpan)
    {
        var extra = part.GrainLocked ? null : part.AuthorizedExtraRotationDegrees;
        if (extra is null) return angles;
        var folded = Fold(extra.Value, 360d);
        var foldedSymmetry = Fold(folded, symmetrySpan);
        if (angles.Any(angle => Math.Abs(Fold(angle, symmetrySpan) - foldedSymmetry) < 1e-6)) return angles;
        return [.. angles, folded];
    }

    /// <summary>
    /// The plain grid without symmetry or offset, accumulated by repeated addition. Example: a 15°
    /// step gives 24 angles, and a 50° step gives 0 to 350, eight angles.
    /// </summary>
    public static double[] Angles(double stepDegrees)
    {
        if (stepDegrees <= 0) return [0d];
        var values = new List<double> { 0d };
        for (double angle = stepDegrees; angle < 359.9999; angle += stepDegrees)
            values.Add(angle);
        return values.ToArray();
    }

    /// <summary>
    /// Turns each part into single copies. A part with at most one copy and at least one required
    /// keeps its own id. Otherwise there are MaximumQuantity copies: those up to MinimumQuantity
    /// are required, those up to Quantity are optional ShortfallAllowed copies, and the rest are
    /// optional Overproduction copies. Example: minimum 2, quantity 3 and maximum 5 give None,
    /// None, ShortfallAllowed, Overproduction, Overproduction. A maximum of 0 gives no copies.
    /// </summary>
    public static List<PartShape> ExpandQuantities(IReadOnlyList<PartShape> parts)
    {
        var expanded = new List<PartShape>();
        foreach (var part in parts)
        {
            if (part.MaximumQuantity <= 1 && part.MinimumQuantity >= 1)
            {
                expanded.Add(part.With(quantity: 1, isOptional: part.IsOptional, toleranceCopyKind: part.ToleranceCopyKind));
                continue;
            }
            for (var copy = 1; copy <= part.MaximumQuantity; copy++)
            {
                var optional = copy > part.MinimumQuantity;
                var kind = copy <= part.MinimumQuantity
                    ? ToleranceCopyKind.None
                    : copy <= part.Quantity
                        ? ToleranceCopyKind.ShortfallAllowed
                        : ToleranceCopyKind.Overproduction;
                // Each copy's id is part.Id followed by an inserted string and the copy number, so
                // the copies stay distinct.
                expanded.Add(part.With(1, part.Priority, part.GrainLocked, 0, 0,
                    optional, $"{part.Id}{vj.avp.nh()}{copy}", part.Thickness, part.PriorityGroup,
                    part.GroupingMode, part.GroupWasteAllowancePercent, kind, part.Material));
            }
        }
        return expanded;
    }

    /// <summary>
    /// One trial: a part sequence, a placement strategy and the pairing or grouping flags.
    /// PreferredAngles maps part ids to angles that PlaceSequence tries first.
    /// </summary>
    private sealed class Attempt
    {
        public Attempt(IReadOnlyList<PartShape> sequence, SortOrder? order, PlacementStrategy strategy, string name,
            bool usePairing, bool usePriorityGrouping, IReadOnlyDictionary<string, double>? preferredAngles = null)
        {
            Sequence = sequence;
            Order = order;
            Strategy = strategy;
            Name = name;
            UsePairing = usePairing;
            UsePriorityGrouping = usePriorityGrouping;
            PreferredAngles = preferredAngles;
        }
        public IReadOnlyList<PartShape> Sequence { get; }
        public SortOrder? Order { get; }
        public PlacementStrategy Strategy { get; }
        public string Name { get; }
        public bool UsePairing { get; }
        public bool UsePriorityGrouping { get; }
        public IReadOnlyDictionary<string, double>? PreferredAngles { get; }
    }

    /// <summary>
    /// A feasible first-fit position for one rotated candidate on the current sheet, before
    /// position refinement.
    /// </summary>
    private readonly struct Spot
    {
        public Spot(Candidate candidate, double x, double y)
        {
            Candidate = candidate;
            X = x;
            Y = y;
        }
        public Candidate Candidate { get; }
        public double X { get; }
        public double Y { get; }
    }
}
