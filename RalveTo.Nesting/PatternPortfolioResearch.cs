/*
 * Searches for a small set of repeated sheet patterns that covers the demand. It nests a few
 * scaled-down demand samples with the production pipeline and stores each fully placed sheet as a
 * pattern in a shared library. It then builds up to four plans that repeat those patterns, replays
 * each plan and nests its residual parts onto the last pattern sheet and the unused sheets. Each
 * plan is validated and compared against the best so far, and an optional sparse repair may
 * replace the winner. The local functions share the library, demand, proxies, limit and stopwatch
 * with the main body. Samples must be captured through Track before allocation reads the library.
 * When no sample or plan survives, the work goes to PatternBatchResearch.Nest under another mode
 * and is flagged as a fallback.
 */
using System.Diagnostics;
using System.Runtime;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class PatternPortfolioResearch
{
    /// <summary>
    /// Only stock[0] feeds the sheet limit, sheet area, replay and refinement, so stock must hold
    /// at least one entry.
    /// </summary>
    internal static PatternBatchExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> stock,
        NestingSettings settings,
        PatternBatchOptions options,
        CancellationToken token,
        Action<PatternBatchRound>? progress,
        NestingPerformanceMode performanceMode,
        bool enableDiagnostics)
    {
        var watch = Stopwatch.StartNew();
        // The joint modes use the uniform-sheet optimizer, and every other mode uses the greedy
        // allocator. The metrics report this choice as the allocation strategy.
        var joint = options.Mode is PatternBatchMode.OptimizedRelaxed or PatternBatchMode.OptimizedCanonical;
        // Canonical mode turns on several extra steps: area-weighted seed sizing, the guard on
        // unsampled quantity, area-aware comparison of candidates and sparse refinement. It also
        // makes the fallback use DenseWholeSeed instead of RecycleTail.
        var canonicalComparison = options.Mode == PatternBatchMode.OptimizedCanonical;
        var demand = parts.Select(static part => part.Quantity).ToArray();
        // Rebuilds each part through PartShape.Create with the same id, geometry, quantity and
        // material. The remaining arguments are passed as zero, false, an empty string and a
        // default tolerance kind.
        var proxies = parts
            .Select(static part => PartShape.Create(part.Id, part.Outline.ToArray(), part.Holes, part.Quantity,
                part.Symmetry, part.Priority, part.GrainLocked, 0, 0, false, part.Thickness, string.Empty,
                part.GroupingMode, part.GroupWasteAllowancePercent, default(ToleranceCopyKind), part.Material,
                part.SourceGeometry))
            .Select((proxy, index) =>
            {
                // Parts that carry CalculationOriginal pass it on as calculation geometry, so the
                // proxy keeps the same index as its part.
                var original = parts[index].CalculationOriginal;
                return original is null ? proxy : proxy.WithCalculationGeometry(proxy, original);
            })
            .ToArray();
        // Registers the proxies against the caller's parts before any nesting callback or
        // CaptureActive call runs.
        NestingRunProtection.DeclareActiveRows(proxies, parts);
        // Maps each proxy outline back to its part index. Validation, pattern capture and
        // renumbering use this map to tell which part a placement belongs to.
        var rows = proxies.Select((proxy, index) => (proxy.Outline, index)).ToDictionary(static row => row.Outline, static row => row.index);
        var runSettings = settings with { UseEvolutionarySearch = false };
        // Example: with 50 sheets in stock and MaxSheetInstances 30 the limit is 30. It caps seed
        // cycles and allocations, and Complete checks the final used-sheet count against it.
        var limit = Math.Min(stock[0].Quantity, settings.MaxSheetInstances);
        var library = new List<PatternBatchResearch.Pattern>();
        var seeds = new List<Seed>();
        var rounds = new List<PatternBatchRound>();
        var preprocessing = new List<CoreNestingV2PreprocessingMetrics>();
        // Areas are only passed to AllocateSeedCounts in canonical mode; otherwise it receives
        // null.
        var areas = canonicalComparison ? proxies.Select(static part => part.Area).ToArray() : null;
        // Example: SeedSize 30 gives 30, 20, 10, and SeedSize 3 gives 3, 2, 2, which Distinct
        // reduces to 3, 2. MaximumSeedRounds then caps how many sizes are tried.
        var seedSizes = new[] { options.SeedSize, Math.Max(2, options.SeedSize * 2 / 3), Math.Max(2, options.SeedSize / 3) }
            .Distinct()
            .Take(options.MaximumSeedRounds)
            .ToArray();
        var samples = seedSizes.Select(size => PatternBatchResearch.AllocateSeedCounts(demand, size, areas)).ToArray();
        // Sums the demand of parts that get zero copies in every sample. Those parts can only be
        // placed by residual nesting. Example: demand [4,1,2] with index 1 always zero gives 1.
        var totalLargeQuantity = Enumerable.Range(0, demand.Length).Where(index => samples.All(sample => sample[index] == 0))
            .Sum(index => (long)demand[index]);
        // In canonical mode, falls back when the never-sampled quantity alone exceeds the seed
        // size.
        if (canonicalComparison && totalLargeQuantity > options.SeedSize)
        {
            return NormalFallback("canonical quantity-preserving pairs exceed guarded seed size");
        }
        foreach (var quantities in samples)
        {
            // Only samples equal to an already completed seed are skipped.
            if (seeds.Any(seed => seed.Demand.SequenceEqual(quantities))) continue;
            // Keeps only the parts with a positive sample count, each with its quantity replaced
            // by that count.
            var sample = proxies
                .Select((part, index) => (part, index))
                .Where(item => quantities[item.index] > 0)
                .Select(item => item.part.With(quantity: quantities[item.index]))
                .ToArray();
            var seedBudget = Stopwatch.StartNew();
            // Portfolio pattern search should reveal better realizable combinations.
            // Keep the expensive grouped full-assembly phases deferred until the winner.
            var engine = CoreNestingV2ProductionPipeline.Run(
                sample,
                stock,
                runSettings,
                token,
                enableDiagnostics,
                deferPostImprovement: true,
                performanceMode,
                NestingRunProtection.Active ? (result, searchOptions) =>
                {
                    // Built only when run protection is active. It checks intermediate sheets and
                    // allows fewer parts than the sample asks for.
                    PatternBatchResearch.ValidateSheets(result.Sheets, rows, quantities, runSettings, allowFewer: true,
                        searchOptions.UseTargetedRotationRescue);
                } : null,
                options.FinishMixedSheets);
            // Preprocessing is recorded even for samples that are rejected on the next line.
            preprocessing.Add(engine.Preprocessing);
            // A sample with any unplaced required part is dropped, so every seed realizes exactly
            // its quantities.
            if (engine.Result.UnplacedRequiredCount != 0) continue;
            // Strict check: the captured sheets must hold the full sample, not just a subset.
            PatternBatchResearch.ValidateSheets(engine.Result.Sheets, rows, quantities, runSettings, allowFewer: false,
                engine.SearchOptions.UseTargetedRotationRescue);
            // Each used sheet in index order becomes a pattern whose per-part count vector has
            // parts.Count entries.
            var patterns = Enumerable.Where(engine.Result.Sheets, static sheet => sheet.IsUsed).OrderBy(static sheet => sheet.Index)
                .Select(sheet => PatternBatchResearch.CapturePattern(sheet, rows, parts.Count)).ToArray();
            // Track deduplicates by placement sequence, so a sheet repeated across samples reuses
            // one library slot.
            var libraryIndices = patterns.Select(Track).ToArray();
            seeds.Add(new(quantities, patterns, libraryIndices, engine.SearchOptions));
            var round = new PatternBatchRound(seeds.Count, quantities.Sum(), patterns.Length, library.Count, 0,
                demand.Sum(), seedBudget.Elapsed.TotalSeconds)
            { Phase = "pair-seed", MixedSheetFinish = engine.Result.PackingFinish?.MixedSheets };
            rounds.Add(round);
            progress?.Invoke(round);
            if (NestingTimeObservation.Enabled("Whole"))
            {
                // The remaining-work estimate is the geometry work of the samples still to run
                // plus twice the largest sample's work.
                NestingTimeObservation.ReportProgress("Whole", "PairSample",
                    NestingTimePlan.EstimateGeometryWork(sample, null), seedBudget.Elapsed.TotalSeconds,
                    samples.Skip(Array.IndexOf(samples, quantities) + 1).Sum(next => NestingTimePlan.EstimateGeometryWork(proxies, next)) +
                    2.0 * samples.Max(next => NestingTimePlan.EstimateGeometryWork(proxies, next)), demand.Sum(static value => (long)value));
            }
        }
        // Every later step needs at least one seed, so falling back is the only option here.
        if (seeds.Count == 0) return NormalFallback("no guarded VSA sample completed");
        // The first completed seed's search options drive all residual nesting and checkpoints in
        // Complete.
        var search = seeds[0].Options;
        // The sequential plan repeats the first seed as a block and is tried before any optimizer
        // allocation.
        var sequential = Solve(seeds[0]);
        var plans = new List<Plan>();
        if (sequential is not null) plans.Add(sequential);
        // Both allocators get the pattern count vectors, pattern areas, part areas, demand, sheet
        // limit and sheet area.
        var exactAllocations = joint
            ? PatternMultiplicityOptimizer.Optimize(
                library.Select(static pattern => pattern.Counts).ToArray(),
                library.Select(static pattern => pattern.Area).ToArray(),
                proxies.Select(static part => part.Area).ToArray(), demand, limit,
                stock[0].Width * stock[0].Height, token)
            : PatternMultiplicityOptimizer.OptimizeGreedy(
                library.Select(static pattern => pattern.Counts).ToArray(),
                library.Select(static pattern => pattern.Area).ToArray(),
                proxies.Select(static part => part.Area).ToArray(), demand, limit,
                stock[0].Width * stock[0].Height, token);
        // Tried in priority order: the first allocation, the first portfolio- method, the one with
        // the smallest residual, then all the rest. Distinct drops repeats, so these favored
        // entries claim the four plan slots first.
        foreach (var allocation in exactAllocations
            .Take(1)
            .Concat(exactAllocations
                .Where(static item => item.Method.StartsWith("portfolio-", StringComparison.Ordinal))
                .Take(1))
            .Concat(exactAllocations
                .OrderBy(static item => item.Remaining.Sum(static value => (long)value))
                .Take(1))
            .Concat(exactAllocations)
            .Distinct())
        {
            // A residual larger than the seed size would leave too much for the complement
            // nesting. An allocation with no sheets has nothing to replay.
            if (allocation.Remaining.Sum() > options.SeedSize || allocation.UsedSheets == 0) continue;
            var runs = new List<PatternBatchResearch.Run>();
            // Each pattern with positive repetitions becomes its own run. Runs are ordered by
            // pattern area descending, then by library index, so replay order is deterministic.
            foreach (var libraryIndex in Enumerable.Range(0, library.Count)
                .Where(index => allocation.Repetitions[index] > 0)
                .OrderByDescending(index => library[index].Area)
                .ThenBy(static index => index))
            {
                runs.Add(new PatternBatchResearch.Run(
                    [library[libraryIndex]],
                    allocation.Repetitions[libraryIndex]));
            }
            var plan = new Plan("portfolio-" + allocation.Method, runs,
                allocation.Remaining, allocation.UsedSheets);
            // Plans equal to one already listed are skipped. At most four plans are kept, counting
            // the sequential one.
            if (!plans.Any(candidate => Same(candidate, plan))) plans.Add(plan);
            if (plans.Count >= 4) break;
        }
        // Later seeds only fill the slots the allocations left free.
        foreach (var seed in seeds.Skip(1))
        {
            if (plans.Count >= 4) break;
            var plan = Solve(seed);
            if (plan is not null && !plans.Any(candidate => Same(candidate, plan))) plans.Add(plan);
        }
        if (plans.Count == 0) return NormalFallback("no verified joint plan");
        CoreNestingV2Result? best = null;
        Plan? winningPlan = null;
        double bestPlaced = 0;
        var candidates = new List<PatternPortfolioCandidate>();
        foreach (var plan in plans)
        {
            token.ThrowIfCancellationRequested();
            var round = Stopwatch.StartNew();
            // These estimates feed time observation only; with observation off both are zero and
            // do not affect the result.
            var remainingEstimate = NestingTimeObservation.Enabled("Whole")
                ? plans.Skip(plans.IndexOf(plan) + 1).Sum(next => NestingTimePlan.EstimateGeometryWork(proxies, next.Remaining)) : 0.0;
            var remainingWork = NestingTimeObservation.Enabled("Whole")
                ? plans.Skip(plans.IndexOf(plan) + 1).Sum(next =>
                    demand.Sum(static value => (long)value) - next.Remaining.Sum())
                : 0L;
            var evaluation = Complete(plan, remainingEstimate, remainingWork);
            var result = evaluation.Result;
            var placed = evaluation.CanonicalArea;
            // Raw comparison by result quality. In canonical mode the accepted comparison also
            // weighs the canonical placed areas.
            var comparison = best is null ? 1 : CoreNestingV2Quality.Compare(result, best);
            var acceptedComparison = best is null ? 1 : canonicalComparison
                ? CoreNestingV2Quality.Compare(result, best, placed, bestPlaced)
                : comparison;
            // The guard blocks any winner that has more unplaced parts, fewer placed parts or more
            // sheets than the current best.
            var guard = best is null || QualityGuardAccepted(result, best);
            var candidate = new PatternPortfolioCandidate(
                plan.Method, plan.UsedSheets, plan.Remaining.Sum(), result.UsedSheetCount,
                result.UnplacedRequiredCount, result.LastRecoverableRemnantArea,
                result.LargestRecoverableRemnantArea, round.Elapsed.TotalSeconds)
            {
                UsedSheetArea = result.UsedSheetArea,
                RawWasteArea = result.WasteArea,
                CanonicalPlacedArea = placed,
                CanonicalWasteArea = Math.Max(0.0, result.UsedSheetArea - placed),
                WeightedRemnantArea = CoreNestingV2Quality.AdjustedRemnantArea(result),
                RawComparisonAgainstBest = comparison,
                ComparisonAgainstBest = acceptedComparison,
                PrimaryQualityGuardAccepted = guard
            };
            candidates.Add(candidate);
            // The first plan is always accepted because both checks default to accepting when best
            // is null. Later plans must be strictly better and pass the guard.
            if (acceptedComparison > 0 && guard)
            {
                best = result;
                winningPlan = plan;
                bestPlaced = placed;
            }
            var progressRound = new PatternBatchRound(candidates.Count,
                plan.Remaining.Sum(), result.UsedSheetCount, plan.UsedSheets, 0,
                result.UnplacedRequiredCount, candidate.Seconds)
            { Phase = "portfolio-evaluation" };
            rounds.Add(progressRound);
            progress?.Invoke(progressRound);
        }
        SparsePatternRefinementMetrics? sparseRefinement = null;
        var sparseRefinementSheets = 0;
        // winningPlan is set here because at least one plan was evaluated and the first one is
        // always accepted.
        if (canonicalComparison && PackingFinishPolicy.SparsePatterns)
        {
            NestingTimeObservation.Stage("Whole", "SparseRepair");
            var refinement = Stopwatch.StartNew();
            var refined = SparsePatternRefinement.Refine(winningPlan!.Runs, proxies, stock[0],
                runSettings, token, performanceMode, options.FinishMixedSheets);
            sparseRefinement = refined.Metrics;
            preprocessing.AddRange(refined.Preprocessing);
            if (refined.Metrics.ImprovedPatterns > 0)
            {
                // The refined plan keeps the winner's residual and recounts its sheets. Example:
                // runs of 2 patterns × 3 and 1 × 4 give 10.
                var refinedPlan = winningPlan with
                {
                    Method = winningPlan.Method + "+verified-sparse-repair",
                    Runs = refined.Runs,
                    UsedSheets = refined.Runs.Sum(static run => run.Patterns.Length * run.Repetitions)
                };
                // Re-evaluated through the same replay, residual nesting and validation as every
                // other plan.
                var refinedEvaluation = Complete(refinedPlan);
                var refinedResult = refinedEvaluation.Result;
                var comparison = CoreNestingV2Quality.Compare(refinedResult, best!, refinedEvaluation.CanonicalArea, bestPlaced);
                var guard = QualityGuardAccepted(refinedResult, best!);
                candidates.Add(new PatternPortfolioCandidate(refinedPlan.Method, refinedPlan.UsedSheets,
                    refinedPlan.Remaining.Sum(), refinedResult.UsedSheetCount, refinedResult.UnplacedRequiredCount,
                    refinedResult.LastRecoverableRemnantArea, refinedResult.LargestRecoverableRemnantArea, refinement.Elapsed.TotalSeconds)
                {
                    UsedSheetArea = refinedResult.UsedSheetArea,
                    RawWasteArea = refinedResult.WasteArea,
                    CanonicalPlacedArea = refinedEvaluation.CanonicalArea,
                    CanonicalWasteArea = Math.Max(0.0, refinedResult.UsedSheetArea - refinedEvaluation.CanonicalArea),
                    WeightedRemnantArea = CoreNestingV2Quality.AdjustedRemnantArea(refinedResult),
                    RawComparisonAgainstBest = CoreNestingV2Quality.Compare(refinedResult, best!),
                    ComparisonAgainstBest = comparison,
                    PrimaryQualityGuardAccepted = guard
                });
                // The refinement must pass the same area-aware comparison and quality guard as the
                // portfolio candidates.
                if (comparison > 0 && guard)
                {
                    // Records the change in used sheets for the phase breakdown text.
                    sparseRefinementSheets = best!.UsedSheetCount - refinedResult.UsedSheetCount;
                    best = refinedResult;
                    winningPlan = refinedPlan;
                    bestPlaced = refinedEvaluation.CanonicalArea;
                    // Adds the refined patterns to the library so the reported counts and selected
                    // repetitions include them.
                    foreach (var pattern in refined.Runs.SelectMany(static run => run.Patterns)) Track(pattern);
                }
                var refinedRound = new PatternBatchRound(candidates.Count, refined.Metrics.SampleParts,
                    refinedResult.UsedSheetCount, refinedPlan.UsedSheets, 0, refinedResult.UnplacedRequiredCount,
                    refinement.Elapsed.TotalSeconds) { Phase = "sparse-guillotine-repair" };
                rounds.Add(refinedRound);
                progress?.Invoke(refinedRound);
            }
        }
        NestingTimeObservation.Stage("Whole", "Complete");
        watch.Stop();
        // Timing is replaced with the whole method's duration, and the sparse repair summary is
        // appended to the phase breakdown.
        var compositeResult = best! with
        {
            TotalElapsed = watch.Elapsed,
            EngineElapsed = watch.Elapsed,
            PostImprovementPhaseBreakdown = best!.PostImprovementPhaseBreakdown +
                (sparseRefinement is null ? string.Empty :
                    $"Sparse gaps: {sparseRefinement.Attempts}/{sparseRefinement.SampleParts}; " +
                    $"sheets reduced by {sparseRefinementSheets}."
                )
        };
        // SelectedRepetitions counts, for each library pattern, the sheets in the winning runs
        // whose placements match it, multiplied by the run repetitions.
        return new PatternBatchExecution(compositeResult, search, rounds,
            winningPlan!.UsedSheets, library.Count, winningPlan.Remaining.Sum(), false, null)
        {
            PreprocessingPasses = preprocessing.ToArray(),
            Portfolio = new PatternPortfolioMetrics(seeds.Count, library.Count,
                exactAllocations.Count, candidates.Count, winningPlan.Method, candidates)
            {
                PatternCounts = library.Select(static pattern => pattern.Counts.ToArray()).ToArray(),
                PatternAreas = library.Select(static pattern => pattern.Area).ToArray(),
                PartAreas = proxies.Select(static part => part.Area).ToArray(),
                Demand = demand,
                StockLimit = limit,
                SheetArea = stock[0].Width * stock[0].Height,
                AllocationStrategy = joint ? "uniform-sheet-constraints" : "additive-lp",
                CanonicalAreaComparison = canonicalComparison,
                SparseRefinement = sparseRefinement,
                SelectedRepetitions = library.Select(pattern =>
                    winningPlan.Runs.Sum(run => run.Patterns.Count(candidate =>
                        candidate.Placements.SequenceEqual(pattern.Placements)) * run.Repetitions)).ToArray()
            }
        };

        // Linear search by placement sequence. It returns the existing index or appends the
        // pattern and returns its new index.
        int Track(PatternBatchResearch.Pattern pattern)
        {
            var existing = library.FindIndex(candidate => candidate.Placements.SequenceEqual(pattern.Placements));
            if (existing >= 0) return existing;
            library.Add(pattern);
            return library.Count - 1;
        }

        // Repeats the whole seed block as often as the residual demand and the sheet limit allow.
        // Example: a limit of 30 with 4 patterns allows at most 7 cycles, or 28 sheets. Returns
        // null when the seed has no patterns, no cycle fits, or the residual exceeds the seed
        // size.
        Plan? Solve(Seed seed)
        {
            if (seed.Patterns.Length == 0) return null;
            var remaining = demand.ToArray();
            var runs = new List<PatternBatchResearch.Run>();
            var cycles = PatternBatchResearch.MaximumRepetitions(remaining, seed.Demand, limit / seed.Patterns.Length);
            if (cycles == 0) return null;
            runs.Add(new PatternBatchResearch.Run(seed.Patterns, cycles));
            PatternBatchResearch.Consume(remaining, seed.Demand, cycles);
            if (remaining.Sum() > options.SeedSize) return null;
            // The seed's sample size is appended to the method name, so plans from different seeds
            // get different names.
            return new Plan("production-seed-plus-vsa-refill" + seed.Demand.Sum(), runs,
                remaining, seed.Patterns.Length * cycles);
        }

        (CoreNestingV2Result Result, double CanonicalArea) Complete(Plan plan,
            double remainingSheetFlowEstimate = 0, long remainingFlow = 0)
        {
            // Times only the replay for the copy progress report, and only when observation is on.
            var budget = NestingTimeObservation.Enabled("Whole")
                ? Stopwatch.StartNew() : null;
            var sheets = PatternBatchResearch.ReplayRuns(plan.Runs, proxies, stock[0], runSettings,
                limit, token);
            if (budget is not null)
            {
                NestingTimeObservation.CopyProgress("Whole",
                    demand.Sum(static value => (long)value) - plan.Remaining.Sum(),
                    budget.Elapsed.TotalSeconds,
                    NestingTimePlan.EstimateGeometryWork(proxies, plan.Remaining) + remainingSheetFlowEstimate,
                    remainingFlow);
            }
            // Marks the replayed sheets as the current protected state before residual nesting
            // changes them.
            NestingRunProtection.CaptureActive(sheets, "VSA pair-assembly refill", true);
            if (plan.Remaining.Sum() > 0)
            {
                // Each repeated pair pattern is a deterministic subset of its sheets.
                // Keep all but the trailing sheet and let the production V2 path
                // nest the residual large parts, active small gaps, and final sheet.
                var complements = proxies
                    .Select((part, index) => (part, index))
                    .Where(item => plan.Remaining[item.index] > 0)
                    .Select(item => item.part.With(quantity: plan.Remaining[item.index]))
                    .ToArray();
                // The residual goes onto unused sheets plus the last used sheet. Every earlier
                // pattern sheet is kept as it is.
                var usedSheets = sheets.Where(static sheet => sheet.IsUsed).ToArray();
                var activeSheets = sheets
                    .Where(sheet => !sheet.IsUsed || ReferenceEquals(sheet, usedSheets.LastOrDefault()))
                    .ToArray();
                // With no sheet free, the residual stays unplaced and is reported below as
                // unplaced copies.
                if (activeSheets.Length != 0)
                {
                    var complementBudget = NestingTimeObservation.Enabled("Whole")
                        ? Stopwatch.StartNew() : null;
                    // A fresh engine nests only the residual parts, using the first seed's search
                    // options.
                    var completed = new CoreNestingV2Engine(true, search).Nest(complements, activeSheets,
                        runSettings, token, false, null, false);
                    completed = CoreNestingV2ProductionPipeline.Checkpoint(completed, runSettings, search,
                        CoreNestingV2CheckpointStage.EngineCompleted, token, null, null);
                    if (options.FinishMixedSheets && PackingFinishPolicy.MixedSheets)
                    {
                        completed = ProductionPackingFinish.Apply(completed, runSettings, search, token,
                            false, false, true, false);
                    }
                    // Drops the original last used sheet, because the completed result holds its
                    // re-nested version.
                    sheets = usedSheets.Take(Math.Max(0, usedSheets.Length - 1)).Concat(completed.Sheets).ToList();
                    if (complementBudget is not null)
                    {
                        NestingTimeObservation.ReportProgress("Whole", "ResidualAssemblyComplement",
                            NestingTimePlan.EstimateGeometryWork(complements, null), complementBudget.Elapsed.TotalSeconds,
                            remainingSheetFlowEstimate, remainingFlow);
                    }
                }
            }
            var placedCounts = new int[parts.Count];
            // Renumber fills placedCounts with the copies found per part.
            sheets = PatternBatchResearch.Renumber(sheets, proxies, rows, placedCounts, token);
            var unplaced = new List<PartShape>();
            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                // Creates one instance per missing copy. Example: demand 5 with 3 placed adds
                // copies 3 and 4.
                for (var copy = placedCounts[partIndex]; copy < demand[partIndex]; copy++)
                {
                    unplaced.Add(PatternBatchResearch.Instance(proxies[partIndex], copy));
                }
            }
            // Fewer placements are allowed here because missing copies are already listed as
            // unplaced.
            PatternBatchResearch.ValidateSheets(sheets, rows, demand, runSettings, allowFewer: true,
                search.UseTargetedRotationRescue);
            // Guards against exceeding the sheet limit and against two sheets sharing an index.
            if (sheets.Count(static sheet => sheet.IsUsed) > limit ||
                sheets.Select(static sheet => sheet.Index).Distinct().Count() != sheets.Count)
            {
                throw new InvalidOperationException("VSA plan exceeded the stock limit or repeated a sheet index.");
            }
            // The canonical area is proxy area times placed copies; plans are compared on it in
            // canonical mode.
            var placed = 0.0;
            for (var partIndex = 0; partIndex < placedCounts.Length; partIndex++)
            {
                placed += proxies[partIndex].Area * placedCounts[partIndex];
            }
            if (!double.IsFinite(placed))
            {
                throw new InvalidOperationException("VSA canonical placed area is not finite.");
            }
            // The cache profile is empty and the remaining counters are zero. Verified remnant
            // metrics are switched on for later quality comparison.
            var result = new CoreNestingV2Result(sheets, unplaced, watch.Elapsed, watch.Elapsed, 0, 0, 0,
                new GeometryCacheProfile(default, default, default, default))
            {
                UseVerifiedRemnantMetrics = true
            };
            return (result, placed);
        }

        // Canonical mode falls back to DenseWholeSeed, and other modes fall back to RecycleTail.
        // Preprocessing from the failed attempt is kept, and the elapsed time covers both
        // attempts.
        PatternBatchExecution NormalFallback(string reason)
        {
            var execution = PatternBatchResearch.Nest(parts, stock, settings,
                options with { Mode = canonicalComparison
                    ? PatternBatchMode.DenseWholeSeed : PatternBatchMode.RecycleTail },
                token, progress, performanceMode, enableDiagnostics);
            return execution with
            {
                Result = execution.Result with
                {
                    TotalElapsed = watch.Elapsed,
                    EngineElapsed = watch.Elapsed
                },
                UsedFallback = true,
                PreprocessingPasses = preprocessing.Concat(execution.PreprocessingPasses).ToArray(),
                FallbackReason = "VSA fallback: " + reason
            };
        }
    }

    /// <summary>
    /// One completed sample: its per-part quantities, the captured sheet patterns, their library
    /// positions and the search options used.
    /// </summary>
    private sealed record Seed(
        int[] Demand,
        PatternBatchResearch.Pattern[] Patterns,
        int[] LibraryIndices,
        CoreNestingV2SearchOptions Options);

    /// <summary>
    /// Remaining holds the per-part copies left after the runs, and UsedSheets counts the sheets
    /// the runs occupy.
    /// </summary>
    private sealed record Plan(
        string Method,
        List<PatternBatchResearch.Run> Runs,
        int[] Remaining,
        int UsedSheets);

    /// <summary>
    /// Lexicographic test: fewer unplaced parts wins, then more placed parts, then the sheet count
    /// must not grow. Example: equal counts with 12 sheets against 12 passes, and 13 against 12
    /// fails.
    /// </summary>
    internal static bool QualityGuardAccepted(CoreNestingV2Result candidate, CoreNestingV2Result best)
    {
        if (candidate.UnplacedRequiredCount != best.UnplacedRequiredCount)
            return candidate.UnplacedRequiredCount < best.UnplacedRequiredCount;

        if (candidate.PlacedRequiredCount != best.PlacedRequiredCount)
            return candidate.PlacedRequiredCount > best.PlacedRequiredCount;

        return candidate.UsedSheetCount <= best.UsedSheetCount;
    }

    /// <summary>
    /// Plans match when sheet totals, run counts and each run's repetitions and pattern sequence
    /// agree in order.
    /// </summary>
    private static bool Same(Plan left, Plan right) =>
        left.UsedSheets == right.UsedSheets && left.Runs.Count == right.Runs.Count &&
        left.Runs.Zip(right.Runs).All(pair => pair.First.Repetitions == pair.Second.Repetitions &&
            pair.First.Patterns.SequenceEqual(pair.Second.Patterns));
}
