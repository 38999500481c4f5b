using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The Core v2 production path: decides which jobs v2 takes, prepares the parts, chooses the
/// route (direct, rolling batches for large jobs, pattern batches, pocket reservation) and runs
/// the engine, the post-improvement phase and the packing finish.
/// </summary>
internal static class CoreNestingV2ProductionPipeline
{
    /// <summary>Jobs above this many copies go through rolling windows of the same size.</summary>
    private const int RollingWindowSize = CoreNestingV2RollingBatchPlanner.DefaultNewPartsPerWindow;

    /// <summary>
    /// Core v2 takes specification-eligible parts whose extent in either axis lies in the
    /// NFP-eligible range; everything else goes to the polygon engine with the returned reason.
    /// </summary>
    internal static bool CanHandle(
        IReadOnlyList<PartShape> parts,
        NestingSettings settings,
        [NotNullWhen(false)] out string? reason)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(settings);
        if (parts.Count == 0)
        {
            reason = "Core v2 needs at least one part.";
            return false;
        }
        if (!CoreNestingV2ConstraintPolicy.SupportsParts(parts))
        {
            reason = "Core v2 does not support the quantity, tolerance or grouping specification of these parts.";
            return false;
        }
        var outside = parts.FirstOrDefault(static part =>
            !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(part.Width) ||
            !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(part.Height));
        if (outside is not null)
        {
            reason = $"Part '{outside.Id}' exceeds the Core v2 limit of 5,000 mm in either axis.";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>Production entry: chooses the route for the job and returns its execution.</summary>
    internal static CoreNestingV2ProductionExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken = default,
        bool useRectangularMicrobenchmark = false,
        bool useBatchExecution = true,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal,
        CoreNestingV2LargeJobMode largeJobMode = CoreNestingV2LargeJobMode.Automatic,
        IProgress<CoreNestingV2RollingProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        if (!CanHandle(parts, settings, out var reason)) throw new NotSupportedException(reason);
        // The outermost call owns the work context, so its resource report covers the whole run
        // and reaches an active run protection when it is disposed.
        using var context = NestingWorkContext.Current is null
            ? new NestingWorkContext(NestingResourcePolicy.Capture(performanceMode), true)
            : null;
        var execution = NestRoute(parts, sheets, settings, cancellationToken, useRectangularMicrobenchmark,
            useBatchExecution, performanceMode, largeJobMode, progress);
        var finished = Checkpoint(execution.Result, settings, execution.SearchOptions,
            CoreNestingV2CheckpointStage.Finished, cancellationToken, null, null);
        return execution with
        {
            Result = context is null ? finished : finished with { ResourceUsage = context.Report() }
        };
    }

    private static CoreNestingV2ProductionExecution NestRoute(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool useRectangularMicrobenchmark,
        bool useBatchExecution,
        NestingPerformanceMode performanceMode,
        CoreNestingV2LargeJobMode largeJobMode,
        IProgress<CoreNestingV2RollingProgress>? progress)
    {
        // Pocket-first reservation is a research route; jobs outside its envelope continue on the
        // ordinary routes.
        if (PocketReservationResearch.Enabled)
        {
            try
            {
                return PocketReservationConstruction.Nest(parts, sheets, settings, cancellationToken);
            }
            catch (NotSupportedException)
            {
            }
        }
        var total = parts.Sum(static part => (long)Math.Max(0, part.Quantity));
        if (useBatchExecution && PatternBatchProduction.ShouldTry(parts, sheets, settings,
                sheets.All(static sheet => sheet.Stock is null), largeJobMode))
        {
            return PatternBatchProduction.Nest(parts, sheets, settings, cancellationToken, true,
                performanceMode, progress);
        }
        if (useBatchExecution && (largeJobMode is CoreNestingV2LargeJobMode.RollingBatches
                or CoreNestingV2LargeJobMode.FullStockQualityBatches ||
            largeJobMode == CoreNestingV2LargeJobMode.Automatic && total > RollingWindowSize))
        {
            return NestRolling(parts, sheets, settings, cancellationToken, performanceMode, largeJobMode, progress);
        }
        var direct = Run(parts, sheets, settings, cancellationToken, false, false, performanceMode,
            useNfpCandidateSearch: !useRectangularMicrobenchmark);
        // A job made of equal sets may nest better as one set repeated per sheet.
        var repeated = CoreNestingV2RepeatedSetRefiner.Apply(direct.Result, parts, sheets, settings,
            cancellationToken, true, performanceMode);
        return ReferenceEquals(repeated, direct.Result) ? direct : direct with { Result = repeated };
    }

    private static CoreNestingV2ProductionExecution NestRolling(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        NestingPerformanceMode performanceMode,
        CoreNestingV2LargeJobMode largeJobMode,
        IProgress<CoreNestingV2RollingProgress>? progress)
    {
        var options = CreateOptions(settings, performanceMode, false);
        // Windows take the job copy by copy, so quantities are expanded into single copies first.
        var prepared = CalculationTwins.Create(PolygonNestingEngine.ExpandQuantities(parts),
            ConservativeContourSimplifier.ConfiguredToleranceMm);
        var preprocessing = Preprocess(prepared, settings, options, cancellationToken);
        var rolling = CoreNestingV2RollingBatchRunner.Run(prepared, sheets, settings, options, cancellationToken,
            progress, RollingWindowSize,
            largeJobMode == CoreNestingV2LargeJobMode.FullStockQualityBatches
                ? CoreNestingV2RollingBatchPolicy.FullStockQuality
                : CoreNestingV2RollingBatchPolicy.Normal);
        var result = Checkpoint(rolling.Result, settings, options, CoreNestingV2CheckpointStage.EngineCompleted,
            cancellationToken, null, null);
        result = Improve(result, settings, options, cancellationToken, false, false, null);
        return new CoreNestingV2ProductionExecution(CalculationTwins.Restore(result), preprocessing, options,
            rolling.Metrics);
    }

    /// <summary>
    /// One direct Core v2 run: calculation twins and pre-nesting analysis, the engine, then the
    /// post-improvement phase and the packing finish unless they are deferred.
    /// </summary>
    internal static CoreNestingV2ProductionExecution Run(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool enableDiagnostics,
        bool deferPostImprovement,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal,
        Action<CoreNestingV2Result, CoreNestingV2SearchOptions>? validate = null,
        bool finishMixedSheets = false,
        bool useNfpCandidateSearch = true)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        var timer = Stopwatch.StartNew();
        var options = CreateOptions(settings, performanceMode, enableDiagnostics);
        var prepared = CalculationTwins.Create(parts, ConservativeContourSimplifier.ConfiguredToleranceMm);
        var preprocessing = Preprocess(prepared, settings, options, cancellationToken);
        var result = new CoreNestingV2Engine(useNfpCandidateSearch, options)
            .Nest(prepared, sheets, settings, cancellationToken);
        result = Checkpoint(result, settings, options, CoreNestingV2CheckpointStage.EngineCompleted,
            cancellationToken, validate, null);
        result = Improve(result, settings, options, cancellationToken, deferPostImprovement, finishMixedSheets,
            validate);
        timer.Stop();
        return new CoreNestingV2ProductionExecution(
            CalculationTwins.Restore(result) with { TotalElapsed = timer.Elapsed },
            preprocessing,
            options);
    }

    /// <summary>
    /// Stage boundary of a run: a stage result that lost safety or admissibility is replaced by
    /// the previous stage's result; the kept layout is checked by the caller's validation and
    /// offered to the active run protection, which always keeps the final stages.
    /// </summary>
    internal static CoreNestingV2Result Checkpoint(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CoreNestingV2CheckpointStage stage,
        CancellationToken cancellationToken,
        Action<CoreNestingV2Result, CoreNestingV2SearchOptions>? validate,
        CoreNestingV2Result? previous)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (previous is not null && !ReferenceEquals(previous, result) &&
            (!FinalLayoutSafety.Validate(result.Sheets, settings).IsSafe ||
             !CoreNestingV2ConstraintPolicy.CanApplyBalancing(previous, result)))
        {
            result = previous;
        }
        // Callers validate against their own part rows, so they see the true geometry.
        validate?.Invoke(CalculationTwins.Restore(result), options);
        NestingRunProtection.CaptureActive(result.Sheets, "core_v2_" + stage,
            stage >= CoreNestingV2CheckpointStage.Completed);
        return result;
    }

    /// <summary>
    /// The post-improvement phase (final remnant refinement, local placement, boundary compaction,
    /// tail transfer, guarded assembly strips) and the packing finish, each gated by its option
    /// and closed by a checkpoint. A deferred run keeps only the mixed-sheet finish its caller asks
    /// for.
    /// </summary>
    private static CoreNestingV2Result Improve(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken,
        bool deferPostImprovement,
        bool finishMixedSheets,
        Action<CoreNestingV2Result, CoreNestingV2SearchOptions>? validate)
    {
        if (deferPostImprovement)
        {
            return finishMixedSheets && PackingFinishPolicy.MixedSheets
                ? Checkpoint(ProductionPackingFinish.Apply(result, settings, options, cancellationToken, false, false, true, false),
                    settings, options, CoreNestingV2CheckpointStage.Completed, cancellationToken, validate, result)
                : result;
        }
        if (options.UseFinalRemnantRefinement)
        {
            result = Checkpoint(CoreNestingV2FinalRemnantRefiner.Refine(result, settings, options, cancellationToken),
                settings, options, CoreNestingV2CheckpointStage.RemnantCompleted, cancellationToken, validate, result);
        }
        result = Checkpoint(CoreNestingV2LocalPlacementRefiner.Refine(result, settings, options, cancellationToken),
            settings, options, CoreNestingV2CheckpointStage.LocalPlacementCompleted, cancellationToken, validate, result);
        var compacted = result;
        if (options.UseFinalBoundaryCompaction)
            compacted = CoreNestingV2BoundaryCompactor.Run(compacted, settings, options, cancellationToken);
        if (options.UseFinalTailTransfer)
            compacted = CoreNestingV2TailTransferRefiner.Refine(compacted, settings, options, cancellationToken);
        result = Checkpoint(compacted, settings, options, CoreNestingV2CheckpointStage.BoundaryCompleted,
            cancellationToken, validate, result);
        var finished = CoreNestingV2GuardedAssemblyStrips.Repair(result, settings, options, cancellationToken);
        finished = ProductionPackingFinish.Apply(finished, settings, options, cancellationToken,
            useMixedSheets: finishMixedSheets ? true : null);
        return Checkpoint(finished, settings, options, CoreNestingV2CheckpointStage.Completed, cancellationToken,
            validate, result);
    }

    /// <summary>Production search options from the job settings and the performance mode.</summary>
    private static CoreNestingV2SearchOptions CreateOptions(
        NestingSettings settings,
        NestingPerformanceMode performanceMode,
        bool enableDiagnostics) =>
        CoreNestingV2SearchOptions.Baseline with
        {
            UseEvolutionarySearch = settings.UseEvolutionarySearch,
            MutationCount = Math.Max(1, settings.EvolutionaryMutationCount),
            RandomSeed = settings.RandomSeed,
            UseImportPairHints = settings.UsePartPairing,
            EnablePlacementDiagnostics = enableDiagnostics,
            ResourceDecisionOverride = NestingResourcePolicy.Capture(performanceMode)
        };

    /// <summary>
    /// Analyses each distinct geometry once (rotation analysis, and pair and four-part hints when
    /// import pair hints are on), filling the shared caches the engine reads.
    /// </summary>
    private static CoreNestingV2PreprocessingMetrics Preprocess(
        IReadOnlyList<PartShape> parts,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        var rotationsBefore = CoreNestingV2RotationAnalyzer.CacheCounters;
        var unique = parts.DistinctBy(static part => (part.Outline, part.Holes)).ToArray();
        int adaptive45 = 0, adaptive15 = 0, additionalAngles = 0, pairHints = 0, fourPartHints = 0;
        long pairPositions = 0, fourPartPositions = 0;
        var budgetReached = false;
        foreach (var part in unique)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CoreNestingV2RotationAnalysis rotation;
            if (options.UseImportPairHints)
            {
                var profile = PartPreNestingAnalyzer.Analyze(part, settings, cancellationToken,
                    options.WorkloadPolicyOverride);
                rotation = profile.RotationAnalysis;
                if (profile.HasUsefulPair) pairHints++;
                if (profile.HasUsefulFourPartHint) fourPartHints++;
                pairPositions += profile.PairAnalysisCandidatePositions;
                fourPartPositions += profile.FourPartAnalysisCandidatePositions;
                budgetReached |= profile.PairWorkBudgetDenied || profile.FourPartWorkBudgetDenied;
            }
            else
            {
                rotation = CoreNestingV2RotationAnalyzer.Analyze(part, settings);
            }
            if (rotation.UsesAdaptive45) adaptive45++;
            if (rotation.UsesAdaptive15) adaptive15++;
            additionalAngles += rotation.AdditionalAngleCount;
        }
        var rotationReuses = CoreNestingV2RotationAnalyzer.CacheCounters.Reuses - rotationsBefore.Reuses;
        return new CoreNestingV2PreprocessingMetrics(timer.Elapsed, unique.Length, adaptive45, adaptive15,
            additionalAngles, pairHints, Math.Max(0, rotationReuses), budgetReached, fourPartHints, pairPositions,
            fourPartPositions);
    }
}
