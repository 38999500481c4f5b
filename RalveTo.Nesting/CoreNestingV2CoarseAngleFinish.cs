/*
 * Re-runs the final remnant refiner on the last used sheet at coarser angle steps and keeps a
 * result only when it beats the best layout found so far. ResearchAngleSteps picks the steps, and
 * TryRefine gates on the layout shape and runs one refinement per step. AcceptIfBetter decides
 * acceptance, and the finish adds its elapsed time, workload and a phase note to the returned
 * result.
 */
namespace RalveTo.Nesting;
using System.Diagnostics;
using RalveTo.Core;

/// <summary>
/// Optionally tries a smaller, bounded remnant-refinement angle step after
/// adaptive refinement when adaptive search is disabled.
/// </summary>
internal static class CoreNestingV2CoarseAngleFinish
{
    internal const int MaximumParts = 16;

    /// <summary>
    /// Returns an empty array when adaptive refinement is on or the step is not one of the listed
    /// values. For example, 10 yields [90, 30], because 45/10 = 4.5 is not a whole multiple, and 15
    /// yields [90, 45, 30].
    /// </summary>
    internal static double[] ResearchAngleSteps(NestingSettings settings)
    {
        if (settings.AdaptiveAngleRefinement
            || !new[] { 45d, 30d, 15d, 10d, 5d }.Contains(settings.AngleStepDegrees))
        {
            return [];
        }

        // A step qualifies only if it is strictly coarser than the configured step and divides
        // evenly by it, within 1e-9.
        return new[] { 90d, 45d, 30d }
            .Where(step => step > settings.AngleStepDegrees
                           && Math.Abs(step / settings.AngleStepDegrees
                           - Math.Round(step / settings.AngleStepDegrees)) < 1e-9)
            .ToArray();
    }

    internal static (CoreNestingV2Result Result, CoarseAngleFinishMetrics Metrics) TryRefine(
        CoreNestingV2Result original,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        var trials = new List<CoarseAngleFinishTrial>();
        // The highest-indexed used sheet, which is the only sheet the finish may change.
        var largest = original.Sheets
            .Where(sheet => sheet.IsUsed)
            .MaxBy(sheet => sheet.Index);
        var current = original;
        var workload = CoreNestingV2WorkloadSnapshot.Empty;
        CoarseAngleFinishMetrics metrics;

        // Runs trials only when every part is placed, that sheet has no stock geometry, it holds 2
        // to 16 placed parts, and each part is required, single-quantity and zero-tolerance.
        if (original.Unplaced.Count == 0
            && largest is not null
            && largest.Stock?.Geometry is null
            && largest.Placed.Count is >= 2 and <= MaximumParts
            && largest.Placed.All(placed => !placed.Candidate.Part.IsOptional
                                           && placed.Candidate.Part.Quantity == 1
                                           && placed.Candidate.Part.PlusTolerance == 0
                                           && placed.Candidate.Part.MinusTolerance == 0))
        {
            foreach (var angle in ResearchAngleSteps(settings))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var localSettings = settings with { AngleStepDegrees = angle };
                var localOptions = options with
                {
                    UseFinalRemnantRefinement = true,
                    UseFinalCandidateRanking = false
                };
                // Each trial starts from the original result with an empty workload, not from an
                // earlier accepted trial, so its workload can be summed into the total without
                // double counting.
                var seed = original with { Workload = CoreNestingV2WorkloadSnapshot.Empty };
                var localStopwatch = Stopwatch.StartNew();
                var result = CoreNestingV2FinalRemnantRefiner.Refine(
                    seed,
                    localSettings,
                    localOptions,
                    cancellationToken);
                localStopwatch.Stop();
                workload = workload.Add(result.Workload);
                // Compares against both the original and the best accepted result so far, so a
                // later step must also beat any earlier winner.
                var accepted = AcceptIfBetter(
                    original,
                    current,
                    result,
                    localSettings);
                if (accepted)
                {
                    // Keeps the original's other fields and takes only the refined sheets;
                    // diagnostics are cleared because they no longer match the new sheets.
                    current = original with
                    {
                        Sheets = result.Sheets,
                        PlacementDiagnostics = null
                    };
                }
                trials.Add(new CoarseAngleFinishTrial(
                    angle,
                    localStopwatch.Elapsed.TotalSeconds,
                    result.LastRecoverableRemnantArea,
                    result.LargestRecoverableRemnantArea,
                    accepted,
                    result.FinalRemnantRefinementAttempts));
            }
        }

        stopwatch.Stop();
        metrics = new CoarseAngleFinishMetrics(
            stopwatch.Elapsed.TotalSeconds,
            trials.ToArray(),
            !ReferenceEquals(current, original),
            original.LastRecoverableRemnantArea,
            current.LastRecoverableRemnantArea);
        // With no trials the original is returned untouched, so no time or phase text is added.
        if (trials.Count == 0)
        {
            return (original, metrics);
        }

        // The whole finish time, including rejected trials, is added to the total, engine and
        // post-improvement timers.
        var finished = current with
        {
            TotalElapsed = original.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = original.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = original.PostImprovementElapsed + stopwatch.Elapsed,
            Workload = original.Workload.Add(workload),
            PostImprovementPhaseBreakdown = original.PostImprovementPhaseBreakdown
                + FormattableString.Invariant(
                    $"coarseAngleFinishElapsed={stopwatch.Elapsed.TotalSeconds} coarseAngleTrials={trials.Count} coarseAngleAccepted={(metrics.Accepted ? "True" : "False")}")
        };
        return (finished, metrics);
    }

    internal static bool AcceptIfBetter(
        CoreNestingV2Result before,
        CoreNestingV2Result after,
        CoreNestingV2Result refined,
        NestingSettings settings)
    {
        var source = before.Sheets
            .Where(sheet => sheet.IsUsed)
            .MaxBy(sheet => sheet.Index);
        // Rejects unless the sheet count is unchanged and every other sheet is the very same
        // instance in the refined result, which confirms that only the source sheet changed.
        if (source is null
            || before.Sheets.Count != refined.Sheets.Count
            || before.Sheets.Where(sheet => sheet.Index != source.Index)
                .Any(sheet => !refined.Sheets.Any(candidate => ReferenceEquals(candidate, sheet))))
        {
            return false;
        }
        var destination = refined.Sheets.SingleOrDefault(sheet => sheet.Index == source.Index);
        // The refined layout may not leave more parts unplaced or use more sheets, area or waste
        // than the current best, and it may not shrink the largest remnant (1e-7 tolerance). It
        // must also hold the same parts at compatible angles.
        if (destination is null
            || refined.Unplaced.Count != before.Unplaced.Count
            || refined.UsedSheetCount > after.UsedSheetCount
            || refined.UsedSheetArea > after.UsedSheetArea + 1e-7
            || refined.WasteArea > after.WasteArea + 1e-7
            || refined.LargestRecoverableRemnantArea + 1e-7 < after.LargestRecoverableRemnantArea
            || !CoreNestingV2FinalRemnantRefiner.SameMultiset(source.Placed, destination.Placed)
            || !destination.Placed.All(placed => CoreNestingV2ComplementaryPairs.CompatibleAngle(
                placed.Candidate.Part,
                placed.Candidate.AngleDegrees,
                settings))
            || !CoreNestingV2FinalRemnantRefiner.IsImprovement(
                before,
                after,
                refined))
        {
            return false;
        }
        // Only the changed sheet is checked for safety, because every other sheet is shared
        // unchanged with the original.
        return FinalLayoutSafety.Validate(
            new SingleItemList<SheetInstance>(destination),
            settings).IsSafe;
    }
}
