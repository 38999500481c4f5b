/*
 * Runs one nesting request on Core v2 when the pipeline reports it can handle the parts and
 * settings, otherwise on the legacy polygon engine. Core v2 output is checked for overlaps, edge
 * and material violations before it is returned. An unsafe v2 layout either raises an error
 * carrying the sheets, during a protected run, or is replaced by a legacy run on the same input.
 * Each path records in NestingTimeObservation whether v2 was used and runs a final-summary timing
 * stage.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Single authority for automatic production nesting: Core-v2 where it can
/// handle the request, legacy polygon fallback for the rest.
/// </summary>
public static class ProductionNestingRouter
{
    /// <summary>
    /// Chooses and executes the production nesting engine for one operator request.
    /// </summary>
    public static ProductionNestingExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken = default,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal)
    {
        // The reason reported by CanHandle becomes the reason returned on the legacy path.
        if (!CoreNestingV2ProductionPipeline.CanHandle(parts, settings, out var coreV2Reason))
        {
            NestingTimeObservation.Set(false, CoreNestingV2PreprocessingMetrics.DisabledReason);
            // Resource limits are captured from the performance mode for this run.
            var legacyBaseline = new PolygonNestingEngine(NestingResourcePolicy.Capture(performanceMode))
                .Nest(parts, sheets, settings, cancellationToken);
            // The null-conditional calls let this path work when no stage is returned.
            using var legacyStage = NestingTimeObservation.BeginStageBranch(NestingTimeStageNames.FinalSummary);
            legacyStage?.Step(NestingTimeStageNames.FinalSummary);
            legacyStage?.Complete();
            // Zero remnant area, no remnant shape and null preprocessing and search data, because
            // v2 never ran on this path.
            return new ProductionNestingExecution(
                legacyBaseline, false, coreV2Reason, null, 0, SheetRemnantShapeKind.None, null, null);
        }

        // Batch execution is on and the rectangular microbenchmark is off.
        var batchExecution = CoreNestingV2ProductionPipeline.Nest(
            parts, sheets, settings, cancellationToken,
            useRectangularMicrobenchmark: false,
            useBatchExecution: true,
            performanceMode);
        var coreV2Result = batchExecution.Result;
        // Held outside a using block so the finally below disposes it on every exit, including the
        // throw; Complete is reached only on success.
        var finalValidationStage = NestingTimeObservation.BeginStageBranch(NestingTimeStageNames.FinalSummary);
        try
        {
        finalValidationStage?.Step(NestingTimeStageNames.FinalSummary);
        var layoutSafety = FinalLayoutSafety.Validate(coreV2Result.Sheets, settings);
        if (!layoutSafety.IsSafe)
        {
            // Marked failed before deciding whether to throw or fall back.
            NestingTimeObservation.Set(false, "final-validation-failed-v2");
            if (NestingRunProtection.Active)
            {
                // A protected production run must never downgrade evidence: the
                // v2 failure is recorded with its metrics and surfaced to the
                // operator instead of being replaced by a legacy layout.
                throw NestingFailureEvidence.Attach(new InvalidOperationException(
                    $"Protected production run produced an unsafe Core v2 layout " +
                    $"(overlaps={layoutSafety.CollisionCount}, edge={layoutSafety.EdgeViolationCount}, " +
                    $"material={layoutSafety.MaterialViolationCount}); the run was not redone on legacy."),
                    coreV2Result.Sheets);
            }

            // The fallback nests the original parts from scratch and discards the v2 sheets; v2
            // preprocessing and search options are still returned.
            var fallback = new PolygonNestingEngine(NestingResourcePolicy.Capture(performanceMode))
                .Nest(parts, sheets, settings, cancellationToken);
            var reason = $"Core v2 produced an unsafe layout (overlaps={layoutSafety.CollisionCount}, " +
                         $"edge={layoutSafety.EdgeViolationCount}, material={layoutSafety.MaterialViolationCount}); rerouted to polygon engine.";
            return new ProductionNestingExecution(
                fallback, false, reason, batchExecution.Preprocessing, 0, SheetRemnantShapeKind.None,
                batchExecution.SearchOptions, null);
        }

        // Wraps the v2 output in the legacy result type with a fixed MaximizeMaterialUse strategy.
        // The confirmed description applies only when a pattern batch exists and did not fall
        // back; the repeated-set wording applies when RepeatedSetCopies is above zero.
        var result = new PolygonNestingResult(
            coreV2Result.Sheets,
            coreV2Result.Unplaced,
            null,
            PlacementStrategy.MaximizeMaterialUse,
            batchExecution.PatternBatch is { UsedFallback: false }
                ? (coreV2Result.RepeatedSetCopies > 0
                    ? $"BatchNest production used Confirmed repeated-set planning and sequential v2 unions; {coreV2Result.SequencesTried} bounded placement promotions were validated; FinalLayoutSafety passed."
                    : $"BatchNest production used Confirmed v2 recall with batch preprocessing/probability-cluster hashing; {coreV2Result.SequencesTried} bounded placement promotions were validated; FinalLayoutSafety passed.")
                : $"Production Core v2 primary path with BatchNest-style recall, preprocessing/caching, probability-cluster hashing, hosted batch diagnostics, {coreV2Result.SequencesTried} bounded placement promotions, and FinalLayoutSafety.",
            default,
            coreV2Result.TotalElapsed,
            coreV2Result.EngineElapsed,
            coreV2Result.SequencesTried)
        {
            // Carries over resource usage and the grouping outcome that the v2 run set.
            ResourceUsage = coreV2Result.ResourceUsage,
            PriorityGroupingApplied = coreV2Result.PriorityGroupingApplied,
            GroupingMaterialIncreasePercent = coreV2Result.GroupingMaterialIncreasePercent
        };
        // An empty reason marks a v2 run that passed the layout safety check.
        NestingTimeObservation.Set(true, string.Empty);
        finalValidationStage?.Complete();
        return new ProductionNestingExecution(
            result,
            true,
            string.Empty,
            batchExecution.Preprocessing,
            coreV2Result.LargestRecoverableRemnantArea,
            coreV2Result.LargestRecoverableRemnantShape.Kind,
            batchExecution.SearchOptions,
            coreV2Result.PocketReservations)
        {
            GuardedAssemblyStrips = coreV2Result.GuardedAssemblyStrips,
            PackingFinish = coreV2Result.PackingFinish
        };
        }
        finally
        {
            finalValidationStage?.Dispose();
        }
    }
}
