/*
 * Tries to shrink the used area of the last used sheet by re-nesting its parts alone on a series
 * of narrower or shorter trial sheets, then moving each complete result back onto the real sheet.
 * Trials are solved in parallel into an array, but they are scored one by one in trial order, so
 * the kept layout does not depend on thread timing. A rebuilt layout replaces the old sheet only
 * if IsImprovement accepts it against both the starting result and the current best, and
 * FinalLayoutSafety also passes it. The returned result carries the attempt counts, timings and
 * workload of this pass.
 */
using System.Diagnostics;
using System.Globalization;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Orders results so that nulls go last and non-null results run in the reverse of the order given
/// by CoreNestingV2Quality.Compare.
/// </summary>
internal sealed class CoreNestingV2QualityComparer : IComparer<CoreNestingV2Result>
{
    public static CoreNestingV2QualityComparer Instance { get; } = new();

    public int Compare(CoreNestingV2Result? x, CoreNestingV2Result? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return 1;
        if (y is null) return -1;

        return -CoreNestingV2Quality.Compare(x, y);
    }
}

internal static class CoreNestingV2FinalRemnantRefiner
{
    internal const int MaximumLastSheetParts = 64;
    /// <summary>
    /// Fractions of the gap between the effective size and the area-derived minimum size that a
    /// trial cuts away.
    /// </summary>
    private static readonly double[] SlackShares = [0.10, 0.25, 0.45, 0.65, 0.85];
    /// <summary>
    /// Wider ladder used when FinalRemnantFineLadder is set; its first five entries repeat
    /// SlackShares.
    /// </summary>
    private static readonly double[] FineSlackShares =
    [
        0.10, 0.25, 0.45, 0.65, 0.85, 0.03, 0.06, 0.15, 0.20, 0.30,
        0.35, 0.40, 0.50, 0.55, 0.60, 0.70, 0.75, 0.80, 0.90, 0.95,
    ];
    private const double Eps = 1e-7;

    public static CoreNestingV2Result Refine(CoreNestingV2Result result, NestingSettings settings, CoreNestingV2SearchOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!options.UseFinalRemnantRefinement) return result;
        // The last used sheet is the used sheet with the highest Index, not the last one in the
        // list.
        var last = result.Sheets.Where(static sheet => sheet.IsUsed).MaxBy(static sheet => sheet.Index);
        if (last is null || last.Placed.Count < 2 || last.Placed.Count > MaximumLastSheetParts ||
            last.EffectiveWidth <= 0 || last.EffectiveHeight <= 0)
            return result;

        var parts = last.Placed.Select(static part => part.Candidate.Part).ToArray();
        // Only required parts with quantity 1 and zero tolerances qualify, so the re-nest never
        // has to choose which copies or optional parts to place.
        if (parts.Any(static part => part.IsOptional || part.Quantity != 1 || part.PlusTolerance != 0 || part.MinusTolerance != 0))
            return result;

        var stopwatch = Stopwatch.StartNew();
        var best = result;
        var workload = CoreNestingV2WorkloadSnapshot.Empty;
        var attempts = 0;
        var rankingAttempts = 0;
        TimeSpan? firstRankingStarted = null;
        var beforeRanking = result;
        // The trial sheets copy the margins of the real last sheet, so offsets measured inside the
        // effective area carry over unchanged.
        var soloSettings = settings with
        {
            LeftEdgeMargin = last.MarginLeft,
            RightEdgeMargin = last.MarginRight,
            BottomEdgeMargin = last.MarginBottom,
            TopEdgeMargin = last.MarginTop,
        };
        // Every improvement, repair and ranking stage is off in the inner engine, so it cannot
        // call this refiner again.
        var soloOptions = options with
        {
            UsePostImprovement = false,
            UseFastLastSheetRepair = false,
            CompareNewSheetRepairVariants = false,
            UseOnePartNewSheetRepair = false,
            UseEvolutionarySearch = false,
            UseTargetedRotationRescue = false,
            UseFinalRemnantRefinement = false,
            UseFinalCandidateRanking = false,
            UseFreeSpaceCandidateRanking = false,
            EnablePlacementDiagnostics = false,
            PlacementStrategies = ConstructionPlacementExperiment.FinalRemnantPairs
                ? CoreNestingV2LocalPlacementStrategies.ComplementaryPairs
                : CoreNestingV2LocalPlacementStrategies.None,
            FinalPlacementStrategies = CoreNestingV2LocalPlacementStrategies.None,
        };
        var totalPartArea = parts.Sum(static part => part.Area);
        // Smallest width that could hold the total part area at full effective height;
        // minimumHeight below is the same bound for the other axis.
        var minimumWidth = totalPartArea / last.EffectiveHeight;
        var minimumHeight = totalPartArea / last.EffectiveWidth;
        var shares = ConstructionPlacementExperiment.FinalRemnantFineLadder ? FineSlackShares : SlackShares;
        // Each share is tried on both axes, with and without Deepnest bounding-box scoring: 5
        // shares give 20 trials, or 80 with the fine ladder.
        var slackTrials = new[] { true, false }
            .SelectMany(width => shares.Select(share => new { width, share }))
            .SelectMany(value => new[] { true, false }, (value, rotate) => (value.width, value.share, rotate, ranking: false));
        if (options.UseFinalCandidateRanking)
        {
            // Free-space ranking trials (10 of them) are added after all plain trials, so they are
            // always scored last.
            var rankingTrials = new[] { true, false }
                .SelectMany(
                    static width => SlackShares,
                    static (width, share) => (width, share, rotate: true, ranking: true));
            slackTrials = slackTrials.Concat(rankingTrials);
        }
        var trialList = slackTrials.ToArray();
        // Example: Width 1000, EffectiveWidth 980, minimumWidth 400 and share 0.25 give a trial
        // width of 1000 - 580 * 0.25 = 855, while the height stays at full size.
        var trialAreas = trialList.Select(trial => (
            width: trial.width ? last.Width - (last.EffectiveWidth - minimumWidth) * trial.share : last.Width,
            height: trial.width ? last.Height : last.Height - (last.EffectiveHeight - minimumHeight) * trial.share
        )).ToArray();

        var solos = new CoreNestingV2Result[trialList.Length];
        NestingWorkContext.Run(
            trialList.Length,
            ParallelRemnantTrials.Enabled
                ? NestingWorkContext.WorkerLimit(options.LastSheetCompactionParallelism)
                : 1,
            "final remnant refinement",
            cancellationToken,
            solveIndex =>
            {
                var trial = trialList[solveIndex];
                var (width, height) = trialAreas[solveIndex];
                // When the part area exceeds the effective area, the minimum is larger than the
                // effective size and the trial grows instead of shrinking, so it is skipped. That
                // slot in solos stays null, and the scoring loop must skip the same trials.
                if (width > last.Width || height > last.Height) return;
                var sheet = new SheetDefinition(width, height, 1, last.Priority, last.Thickness, last.Material, last.Stock, last.CuttingToolDiameter);
                solos[solveIndex] = new CoreNestingV2Engine(true, soloOptions with { UseDeepnestBoundingBoxScoring = trial.rotate, UseFreeSpaceCandidateRanking = trial.ranking })
                    .Nest(parts, new SingleItemList<SheetDefinition>(sheet), soloSettings, cancellationToken);
            });

        for (var solveIndex = 0; solveIndex < trialList.Length; solveIndex++)
        {
            var trial = trialList[solveIndex];
            cancellationToken.ThrowIfCancellationRequested();
            var (width, height) = trialAreas[solveIndex];
            // Mirrors the check in the worker, which left this slot unsolved.
            if (width > last.Width || height > last.Height) continue;

            // Ranking trials come last, so beforeRanking holds the best result found by the plain
            // trials alone.
            if (trial.ranking && firstRankingStarted is null)
            {
                beforeRanking = best;
                firstRankingStarted = stopwatch.Elapsed;
            }
            attempts++;
            if (trial.ranking) rankingAttempts++;
            var solo = solos[solveIndex];
            // Work from every solved trial is counted, including trials whose layouts are thrown
            // away below.
            workload = workload.Add(solo.Workload);
            var single = solo.Sheets.SingleOrDefault(static sheet => sheet.IsUsed);
            // Only a single sheet that holds exactly the same parts, with none unplaced, can stand
            // in for the original sheet.
            if (single is null || solo.Unplaced.Count != 0 || !SameMultiset(last.Placed, single.Placed)) continue;
            // The non-mirrored variant keeps the layout's bottom-left corner at the sheet's
            // MinX/MinY. The mirrored variant shifts it up so that its UsedMaxY meets the top of
            // the effective area.
            foreach (var mirrored in new[] { false, true })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var rebuilt = SheetInstance.CreateSingle(
                    last.Width,
                    last.Height,
                    last.MarginLeft,
                    last.MarginRight,
                    last.MarginBottom,
                    last.MarginTop,
                    last.Thickness,
                    last.Index,
                    last.OriginX,
                    last.OriginY,
                    last.Priority,
                    last.Material,
                    last.Stock,
                    last.CuttingToolDiameter,
                    last.CuttingGap);
                foreach (var part in single.Placed) rebuilt.Add(PlacedPart.Create(part.Candidate, last.MinX + (part.MinX - single.MinX), mirrored
                    ? last.MinY + last.EffectiveHeight - single.UsedMaxY + part.MinY
                    : last.MinY + (part.MinY - single.MinY)));
                // Only the last sheet is swapped; every other sheet in the result is kept as it
                // is.
                var candidate = result with { Sheets = result.Sheets.Select(sheet => sheet.Index == last.Index ? rebuilt : sheet).ToArray() };
                // The comparison baseline is the pre-ranking result, not the original input.
                if (!IsImprovement(beforeRanking, best, candidate))
                {
                    continue;
                }

                // Safety is checked on the rebuilt sheet alone, using the caller's settings rather
                // than the trial settings.
                var safety = FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(rebuilt), settings);
                if (safety.IsSafe) best = candidate;
            }
        }

        stopwatch.Stop();
        var rankingElapsed = firstRankingStarted is null
            ? TimeSpan.Zero
            : stopwatch.Elapsed - firstRankingStarted.Value;
        var accepted = !ReferenceEquals(best, result);
        // Produces a string such as "finalRemnant=1.5s/20/accepted" in invariant culture.
        var phaseDetail = string.Create(CultureInfo.InvariantCulture, $"finalRemnant={stopwatch.Elapsed.TotalSeconds}s/{attempts}/{(accepted ? "accepted" : "retained")}");
        // The new timings are added onto the earlier totals. Placement diagnostics are dropped
        // once a new layout is accepted.
        return best with
        {
            FinalRemnantRefinementAttempted = attempts > 0,
            FinalRemnantRefinementAccepted = accepted,
            FinalRemnantRefinementAttempts = attempts,
            FinalCandidateRankingAttempts = rankingAttempts,
            FinalCandidateRankingElapsed = rankingElapsed,
            BeforeFinalCandidateRankingArea = beforeRanking.LastRecoverableRemnantArea,
            FinalCandidateRankingAccepted = rankingAttempts > 0 && !ReferenceEquals(best, beforeRanking),
            FinalRemnantRefinementElapsed = stopwatch.Elapsed,
            BeforeFinalRemnantRefinementArea = result.LastRecoverableRemnantArea,
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = result.PostImprovementElapsed + stopwatch.Elapsed,
            PostImprovementPhaseBreakdown = string.Join(
                ';',
                new[] { result.PostImprovementPhaseBreakdown, phaseDetail }
                    .Where(static value => value.Length > 0)),
            Workload = result.Workload.Add(workload).Add(CoreNestingV2WorkUnit.PostImprovementProposalStarted, attempts).Add(CoreNestingV2WorkUnit.PostImprovementProposalCompleted, attempts),
            PlacementDiagnostics = accepted ? null : result.PlacementDiagnostics,
        };
    }

    /// <summary>
    /// A candidate whose recoverable remnant area matches the initial one within 1e-6 is rejected
    /// if its used-region metric is larger. It must also keep at least the incumbent's remnant
    /// area, within Eps, beat the incumbent on quality, and pass the balancing rule.
    /// </summary>
    internal static bool IsImprovement(
        CoreNestingV2Result initial,
        CoreNestingV2Result incumbent,
        CoreNestingV2Result candidate)
    {
        // Same largest rectangle does not automatically mean same value.
        if (Math.Abs(candidate.LastRecoverableRemnantArea - initial.LastRecoverableRemnantArea) <= 1e-6)
        {
            var candidateMetric = initial.UseVerifiedRemnantMetrics
                ? RemnantSquareMillimeters(candidate)
                : candidate.UsedExtentArea;
            var initialMetric = initial.UseVerifiedRemnantMetrics
                ? RemnantSquareMillimeters(initial)
                : initial.UsedExtentArea;
            if (candidateMetric > initialMetric + 1e-6) return false;
        }

        return candidate.LastRecoverableRemnantArea + Eps >= incumbent.LastRecoverableRemnantArea &&
               CoreNestingV2Quality.IsBetter(candidate, incumbent) &&
               CoreNestingV2ConstraintPolicy.CanApplyBalancing(initial, candidate);
    }

    /// <summary>
    /// For each used sheet, takes the bounding box from the lowest placed MinX/MinY up to
    /// UsedMaxX/UsedMaxY and sums these areas.
    /// </summary>
    internal static double RemnantSquareMillimeters(CoreNestingV2Result result) => result.Sheets
        .Where(static sheet => sheet.IsUsed)
        .Sum(static sheet => (sheet.UsedMaxX
            - sheet.Placed.Min(static part => part.MinX))
            * (sheet.UsedMaxY
            - sheet.Placed.Min(static part => part.MinY)));

    /// <summary>
    /// Pairs each placed part with an unmatched expected part that has equal identity and geometry
    /// fields. Removing each match means duplicates must appear the same number of times on both
    /// sides.
    /// </summary>
    internal static bool SameMultiset(IReadOnlyList<PlacedPart> expected, IReadOnlyList<PlacedPart> actual)
    {
        if (expected.Count != actual.Count) return false;
        var remaining = expected.Select(static part => part.Candidate.Part).ToList();
        foreach (var part in actual)
        {
            var index = remaining.FindIndex(candidate =>
                candidate.Id == part.Candidate.Part.Id &&
                candidate.Outline == part.Candidate.Part.Outline &&
                candidate.Holes == part.Candidate.Part.Holes &&
                candidate.GeometryVersion == part.Candidate.Part.GeometryVersion &&
                candidate.Thickness == part.Candidate.Part.Thickness &&
                candidate.MaterialKey == part.Candidate.Part.MaterialKey &&
                candidate.Priority == part.Candidate.Part.Priority &&
                candidate.GrainLocked == part.Candidate.Part.GrainLocked &&
                candidate.PriorityGroup == part.Candidate.Part.PriorityGroup &&
                candidate.GroupingMode == part.Candidate.Part.GroupingMode &&
                candidate.GroupWasteAllowancePercent == part.Candidate.Part.GroupWasteAllowancePercent &&
                candidate.IsOptional == part.Candidate.Part.IsOptional &&
                candidate.ToleranceCopyKind == part.Candidate.Part.ToleranceCopyKind);
            if (index < 0) return false;
            remaining.RemoveAt(index);
        }

        return remaining.Count == 0;
    }
}

internal static class ParallelRemnantTrials
{
    /// <summary>
    /// Read once per process; only the value "false", ignoring case and surrounding spaces,
    /// disables parallel trials, and an unset variable leaves them on.
    /// </summary>
    internal static bool Enabled { get; } = !string.Equals(
        Environment.GetEnvironmentVariable("RALVETO_NESTING_V2_PARALLEL_REMNANT_TRIALS")?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
}
