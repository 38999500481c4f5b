/*
 * Runs the nesting engine over fixed part orderings and keeps the best result by the constraint
 * policy's strict comparison. Workload, attempt counts and exact-placement failure counters are
 * summed over every run, not just the winner. SearchFixedOrderings decides which orderings run and
 * may compare the first ordering with and without a four-part hint. FixedOrderingPortfolio
 * executes a batch in parallel or in sequence. ResearchOrderCandidatesForPassProfiles then tries
 * generated orderings against an existing result and reports each run back to
 * ResearchOrderPortfolio.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    /// <summary>
    /// Both branches read sequences[0], directly or through FixedOrderingPortfolio, so at least one
    /// ordering is required.
    /// </summary>
    private CoreNestingV2Result SearchFixedOrderings(
        IReadOnlyList<CoreNestingV2FixedOrdering> sequences,
        CoreNestingV2SheetSource sheetSource, NestingSettings settings, CancellationToken cancellationToken,
        bool preferSoftGrouping)
    {
        if (_searchOptions.UseConditionalFixedSequenceSearch)
        {
            // The && chain short-circuits, so the per-part analysis in HasUsefulFourPartHint runs
            // only when both hint options are on.
            if (_searchOptions.UseFourPartImportHints
                && _searchOptions.CompareFourPartHintsWithPairBaseline
                && HasUsefulFourPartHint(sequences[0].Parts, settings, cancellationToken))
            {
                // The hint run and the baseline differ only in the seventh argument, null here and
                // false below, over the same first ordering.
                var hintResult = Execute(
                    sequences[0].Parts, sheetSource, settings, null, cancellationToken,
                    sequences[0].Name, null, preferSoftGrouping);
                // Classifying before combining keeps the summed workload consistent with the
                // sequential portfolio, which classifies each run the same way.
                hintResult = hintResult with
                {
                    FixedSequenceAttempts = 1,
                    Workload = hintResult.Workload.ClassifyPasses(false)
                };
                var directBaseline = Execute(
                    sequences[0].Parts, sheetSource, settings, null, cancellationToken,
                    sequences[0].Name, false, preferSoftGrouping);
                directBaseline = directBaseline with { Workload = directBaseline.Workload.ClassifyPasses(false) };
                // Strict comparison means a tie keeps the baseline, so the hint layout is accepted
                // only when it truly wins.
                var hintAccepted = CoreNestingV2ConstraintPolicy.IsStrictlyBetter(hintResult, directBaseline);
                // Counters come from both runs whichever wins. checked makes an overflow throw
                // instead of wrapping.
                var comparedResult = (hintAccepted ? hintResult : directBaseline) with
                {
                    FourPartBaselineCompared = true,
                    FourPartLayoutAccepted = hintAccepted,
                    FixedSequenceAttempts = 2,
                    Workload = hintResult.Workload.Add(directBaseline.Workload),
                    ExactPlacementFailureIndexHits =
                        checked(hintResult.ExactPlacementFailureIndexHits + directBaseline.ExactPlacementFailureIndexHits),
                    ExactPlacementFailureReplayedGridPositions =
                        checked(hintResult.ExactPlacementFailureReplayedGridPositions + directBaseline.ExactPlacementFailureReplayedGridPositions)
                };

                // Sequences 2 and 3 make three orderings in all, matching the Take(3) of the
                // no-hint path. The first ordering counts as two attempts because it ran twice.
                var regularSequences = sequences.Skip(1).Take(2).ToArray();
                if (regularSequences.Length == 0)
                    return comparedResult;
                var regularResult = FixedOrderingPortfolio(
                    regularSequences, sheetSource, settings,
                    cancellationToken: cancellationToken, preferSoftGrouping: preferSoftGrouping);
                // With three sequences the attempts become 2 + 2 = 4. A tie keeps the hint
                // comparison result.
                return (CoreNestingV2ConstraintPolicy.IsStrictlyBetter(regularResult, comparedResult) ? regularResult : comparedResult) with
                {
                    FixedSequenceAttempts = 2 + regularResult.FixedSequenceAttempts,
                    Workload = comparedResult.Workload.Add(regularResult.Workload),
                    ExactPlacementFailureIndexHits =
                        checked(comparedResult.ExactPlacementFailureIndexHits + regularResult.ExactPlacementFailureIndexHits),
                    ExactPlacementFailureReplayedGridPositions =
                        checked(comparedResult.ExactPlacementFailureReplayedGridPositions + regularResult.ExactPlacementFailureReplayedGridPositions)
                };
            }
            // With no useful hint, only the first three orderings run, in one batch.
            return FixedOrderingPortfolio(
                sequences.Take(3).ToArray(), sheetSource, settings,
                cancellationToken: cancellationToken, preferSoftGrouping: preferSoftGrouping);
        }
        // Without the conditional search, all orderings run when configured, otherwise the first
        // three.
        var scenarios = _searchOptions.UseAllFixedSequences
            ? sequences.ToArray()
            : sequences.Take(3).ToArray();
        var results = FixedOrderingPortfolio(scenarios, sheetSource, settings, cancellationToken, preferSoftGrouping);
        // The remaining orderings are tried only when the first batch left a last recoverable
        // remnant area below 40000.
        if (_searchOptions.UseAllFixedSequences || results.LastRecoverableRemnantArea >= 40000d)
            return results;

        // For five orderings the first batch runs three and this one runs two, giving 3 + 2 = 5
        // attempts.
        var researchSequences = sequences.Skip(3).ToArray();
        if (researchSequences.Length == 0)
            return results;
        var researchResult = FixedOrderingPortfolio(
            researchSequences, sheetSource, settings,
            cancellationToken: cancellationToken, preferSoftGrouping: preferSoftGrouping);
        // A tie keeps the first batch's result, and counters from both batches are combined either
        // way.
        return (CoreNestingV2ConstraintPolicy.IsStrictlyBetter(researchResult, results) ? researchResult : results) with
        {
            FixedSequenceAttempts = results.FixedSequenceAttempts + researchResult.FixedSequenceAttempts,
            Workload = results.Workload.Add(researchResult.Workload),
            ExactPlacementFailureIndexHits = checked(
                results.ExactPlacementFailureIndexHits + researchResult.ExactPlacementFailureIndexHits),
            ExactPlacementFailureReplayedGridPositions = checked(
                results.ExactPlacementFailureReplayedGridPositions + researchResult.ExactPlacementFailureReplayedGridPositions)
        };
    }

    /// <summary>
    /// Returns true as soon as any distinct part's pre-nesting profile reports a useful four-part
    /// hint. An empty list gives false.
    /// </summary>
    private bool HasUsefulFourPartHint(
        IReadOnlyList<PartShape> parts, NestingSettings settings, CancellationToken cancellationToken)
    {
        // The array members of the tuple compare by reference, so parts are skipped only when they
        // share the same outline and hole array instances, not merely equal contents.
        var seenGeometries = new HashSet<(long, Point2D[], Hole[], bool)>();
        foreach (var part in parts)
        {
            if (!seenGeometries.Add((part.GeometryVersion, part.Outline, part.Holes, part.GrainLocked)))
                continue;
            var profile = PartPreNestingAnalyzer.Analyze(
                part, settings, cancellationToken, _searchOptions.WorkloadPolicyOverride);
            if (profile.HasUsefulFourPartHint)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs extra generated orderings after the main search. Each one must strictly beat the best
    /// result so far to replace it.
    /// </summary>
    private CoreNestingV2Result ResearchOrderCandidatesForPassProfiles(
        CoreNestingV2Result result, IReadOnlyList<PartShape> parts,
        IReadOnlyList<CoreNestingV2FixedOrdering> alreadySearchedSequences,
        CoreNestingV2SheetSource sheetSource, NestingSettings settings,
        CancellationToken cancellationToken, bool preferSoftGrouping)
    {
        // The method does nothing when no research orderings are configured, under soft grouping,
        // without post-improvement, or when this engine is not the outermost one.
        var configuredCount = ResearchOrderPortfolio.Count;
        if (configuredCount == 0 || preferSoftGrouping
            || !_searchOptions.UsePostImprovement || !ResearchOrderPortfolio.IsOutermostEngine)
        {
            return result;
        }

        // The generator receives the orderings already searched, the seed and the skip value, and
        // may return none.
        var researchSequences = ResearchOrderPortfolio.Generate(
            parts, configuredCount, _searchOptions.RandomSeed, alreadySearchedSequences,
            ResearchOrderPortfolio.Skip);
        if (researchSequences.Count == 0)
            return result;

        // The stopwatch measures total portfolio time, while each iteration separately times its
        // own run.
        var portfolioStopwatch = Stopwatch.StartNew();
        var currentResult = result;
        var workload = result.Workload;
        var exactIndexHits = result.ExactPlacementFailureIndexHits;
        var exactReplayedPositions = result.ExactPlacementFailureReplayedGridPositions;
        foreach (var sequence in researchSequences)
        {
            // Cancellation between runs throws rather than returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();
            // The value is a raw Stopwatch timestamp, which GetElapsedTime converts into a
            // duration.
            var beforeMilliseconds = Stopwatch.GetTimestamp();
            var researchResult = Execute(
                sequence.Parts, sheetSource, settings, null, cancellationToken, sequence.Name,
                null, false);
            // Totals start from the incoming result's values, so the returned counters cover the
            // earlier search plus every research run.
            workload = workload.Add(researchResult.Workload.ClassifyPasses(false));
            exactIndexHits = checked(exactIndexHits + researchResult.ExactPlacementFailureIndexHits);
            exactReplayedPositions = checked(
                exactReplayedPositions + researchResult.ExactPlacementFailureReplayedGridPositions);
            // The comparison is against the current winner, so a later ordering must beat any
            // earlier accepted one.
            var accepted = CoreNestingV2ConstraintPolicy.IsStrictlyBetter(researchResult, currentResult);
            if (accepted)
                currentResult = researchResult;
            // Every run is reported, accepted or not, with its own duration and the running
            // portfolio time.
            ResearchOrderPortfolio.Observe(
                new ResearchOrderPortfolio.Observation(
                    sequence.Name, Stopwatch.GetElapsedTime(beforeMilliseconds).TotalSeconds,
                    portfolioStopwatch.Elapsed.TotalSeconds, accepted), researchResult);
        }

        // Attempts grow by one for each generated ordering, even when none was accepted.
        return currentResult with
        {
            FixedSequenceAttempts = result.FixedSequenceAttempts + researchSequences.Count,
            Workload = workload,
            ExactPlacementFailureIndexHits = exactIndexHits,
            ExactPlacementFailureReplayedGridPositions = exactReplayedPositions
        };
    }

    /// <summary>
    /// Requires at least one ordering, because both paths read index 0. On ties the lower-indexed
    /// ordering wins in either path.
    /// </summary>
    private CoreNestingV2Result FixedOrderingPortfolio(
        IReadOnlyList<CoreNestingV2FixedOrdering> sequences,
        CoreNestingV2SheetSource sheetSource, NestingSettings settings, CancellationToken cancellationToken,
        bool preferSoftGrouping)
    {
        // A single ordering skips the parallel scheduler and runs on the sequential path.
        if (_searchOptions.UseParallelFixedSequences && sequences.Count > 1)
        {
            // Each worker writes only its own slot, and the winner is chosen only after all runs
            // finish. Scanning in index order gives the same tie-breaking as the sequential loop.
            var results = new CoreNestingV2Result[sequences.Count];
            NestingWorkContext.Run(
                sequences.Count, NestingWorkContext.WorkerLimit(_searchOptions.FixedSequenceParallelism),
                "Fixed sequences", cancellationToken,
                index => results[index] = Execute(
                    sequences[index].Parts, sheetSource, settings, null,
                    cancellationToken, sequences[index].Name, null, preferSoftGrouping));
            var best = results[0];
            for (var index = 1; index < results.Length; index++)
                if (CoreNestingV2ConstraintPolicy.IsStrictlyBetter(results[index], best))
                    best = results[index];
            // Workloads fold from the empty snapshot, so every run's workload is included.
            var workload = results.Select(result => result.Workload).Aggregate(
                CoreNestingV2WorkloadSnapshot.Empty,
                (combined, item) => combined.Add(item));
            return best with
            {
                FixedSequenceAttempts = sequences.Count,
                Workload = workload,
                ExactPlacementFailureIndexHits = results.Sum(result => result.ExactPlacementFailureIndexHits),
                ExactPlacementFailureReplayedGridPositions =
                    results.Sum(result => result.ExactPlacementFailureReplayedGridPositions)
            };
        }

        // The first result is both the running best and the seed of the counters, and the loop
        // starts at index 1.
        var firstResult = Execute(
            sequences[0].Parts, sheetSource, settings, null,
            cancellationToken, sequences[0].Name, null, preferSoftGrouping);
        var aggregateWorkload = firstResult.Workload.ClassifyPasses(false);
        var exactIndexHits = firstResult.ExactPlacementFailureIndexHits;
        var exactReplayedPositions = firstResult.ExactPlacementFailureReplayedGridPositions;
        for (var index = 1; index < sequences.Count; index++)
        {
            var result = Execute(
                sequences[index].Parts, sheetSource, settings, null,
                cancellationToken, sequences[index].Name, null, preferSoftGrouping);
            aggregateWorkload = aggregateWorkload.Add(result.Workload.ClassifyPasses(false));
            exactIndexHits = checked(exactIndexHits + result.ExactPlacementFailureIndexHits);
            exactReplayedPositions = checked(exactReplayedPositions + result.ExactPlacementFailureReplayedGridPositions);
            // Only a strictly better result replaces the best, so with equal results the earliest
            // ordering is kept.
            if (CoreNestingV2ConstraintPolicy.IsStrictlyBetter(result, firstResult))
                firstResult = result;
        }
        return firstResult with
        {
            FixedSequenceAttempts = sequences.Count,
            Workload = aggregateWorkload,
            ExactPlacementFailureIndexHits = exactIndexHits,
            ExactPlacementFailureReplayedGridPositions = exactReplayedPositions
        };
    }
}
