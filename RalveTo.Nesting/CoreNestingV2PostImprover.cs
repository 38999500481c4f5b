/*
 * Improves a finished nesting result after placement by proposing rebuilt layouts and keeping a
 * proposal only when it passes inventory, safety and quality checks. Improve is the entry point:
 * it can run a fast last-sheet repair, then ImproveFullPlan, and keeps whichever result
 * CoreNestingV2Quality ranks highest while merging both runs' metrics. ImproveFullPlan runs named
 * phases in a fixed order on one shared proposal budget; each phase starts from the best layout so
 * far, so gains carry forward. TryTerminalPairRepackCore is a separate path that rebuilds the last
 * used sheet together with the sheet just before it.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Tolerance for waste-area comparisons and for deciding that the last sheet has any waste at
    /// all.
    /// </summary>
    private const double Eps = 1e-7;
    /// <summary>
    /// Placed-part count up to which Improve also runs a second full-plan search starting from the
    /// fast repair's result.
    /// </summary>
    private const int DualStartPartLimit = 250;
    private const int MaximumCompactCandidates = 640;
    private const int ExactRemnantShortlist = 18;
    /// <summary>
    /// Number of compaction orderings tried in last-sheet compaction, and the beam width passed to
    /// the fewer-sheets repack in the guide search.
    /// </summary>
    private const int CompactBeamWidth = 4;
    private const int PlacementsPerBeamState = 4;
    private const int BottomRightBeamWidth = 8;
    private const int FastCompactBeamWidth = 8;
    private const int FastPlacementsPerBeamState = 6;
    private const int FastPositionCandidates = 64;
    private const int FastSparseAnchorChecks = 160;
    /// <summary>
    /// Area a proposal must gain in recoverable remnant, or cut in unrecoverable waste, before it
    /// counts as progress.
    /// </summary>
    private const double MaterialGainArea = 10000d;
    /// <summary>
    /// Run of scored but unproductive proposals after which the ordering loops stop.
    /// </summary>
    private const int MaximumConsecutiveUnproductiveProposals = 16;
    /// <summary>
    /// Utilization below which the last used sheet forces the full plan even when post-improvement
    /// is switched off.
    /// </summary>
    private const double NearlyEmptyLastSheetUtilization = 0.15;
    private const int MaxSwapDepartures = 3;
    private const int MaxSwapDonorSheets = 2;
    private const int MaxSwapArrivals = 4;

    /// <summary>
    /// Rebuilds the last two used sheets in up to four compaction orders and keeps the strictly
    /// best safe rebuild. It then runs a polishing finish on the winner's last sheet alone. Each
    /// early exit returns the input unchanged, with a skip reason and zeroed metrics.
    /// </summary>
    internal static (CoreNestingV2Result Result, TerminalPairRepackMetrics Metrics)
        TryTerminalPairRepackCore(
            CoreNestingV2Result result,
            NestingSettings settings,
            CoreNestingV2SearchOptions options,
            CancellationToken cancellationToken,
        bool? enabledOverride = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An explicit override takes precedence over the global policy flag, in both directions.
        var enabled = enabledOverride ?? TerminalPairRepackPolicy.Enabled;
        if (!enabled)
            return (result, new TerminalPairRepackMetrics(TimeSpan.Zero, 0, 0, false, [], 0,
                TerminalPairRepackSkipReason.Disabled));
        // Runs only when every required part is placed and at least two sheets are in use;
        // otherwise there is no pair to merge.
        if (result.UnplacedRequiredCount != 0 || result.UsedSheetCount < 2)
            return (result, new TerminalPairRepackMetrics(TimeSpan.Zero, 0, 0, false, [], 0,
                TerminalPairRepackSkipReason.IneligibleWorkload));
        if (result.RepeatedSetCopies > 0)
            return (result, new TerminalPairRepackMetrics(TimeSpan.Zero, 0, 0, false, [], 0,
                TerminalPairRepackSkipReason.RepeatedSetCopies));
        // Null when the last used sheet has no used neighbour directly before it.
        var sourceIndexes = ChoosePair(result);
        if (sourceIndexes == null)
            return (result, new TerminalPairRepackMetrics(TimeSpan.Zero, 0, 0, false, [], 0,
                TerminalPairRepackSkipReason.NoTerminalBoundaryPair));
        var stopwatch = Stopwatch.StartNew();
        // The memo lives for the whole method and is disposed in the finally block, so
        // cancellation or a failed rebuild still releases it.
        var compactMemo = CompactSearchMemo.Start();
        try
        {
            // A resolved policy is passed to the rebuilds only when import pair hints are on;
            // checked arithmetic throws rather than wrapping if the part count overflows.
            var workloadPolicy = options.UseImportPairHints
                ? options.WorkloadPolicyOverride ?? CoreNestingV2WorkloadPolicy.ResolveDeterministicPolicy(
                    options.WorkloadProfile,
                    checked(result.PlacedCount + result.Unplaced.Count),
                    options.SearchWorkPercent,
                    options.PostImprovementWorkPercent,
                    options.RepairWorkPercent,
                    CoreNestingV2WorkloadPolicy.PlannedEvolutionaryPasses(options))
                : null;
            // The copy turns on verified remnant metrics, so the candidates are scored on the same
            // footing as the baseline; it is also the reference object that tells whether anything
            // was accepted.
            var baseline = result with { UseVerifiedRemnantMetrics = true };
            var best = baseline;
            var candidateCount = 0;
            var acceptedCandidateCount = 0;
            // Each ordering rebuilds from the untouched baseline, not from the current winner, so
            // the candidates are independent alternatives.
            foreach (var ordering in EnumerateCompactionOrders(baseline, sourceIndexes).Take(4))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ++candidateCount;
                var candidate = TryRebuildSelectedSheets(baseline, sourceIndexes, ordering, settings,
                    cancellationToken, workloadPolicy);
                cancellationToken.ThrowIfCancellationRequested();
                if (candidate != null) ++acceptedCandidateCount;
                // A candidate must keep the input's sheet inventory and unplaced list, be allowed
                // by the balancing constraints, pass the layout safety check and rank no worse
                // than the baseline. It must also beat the current winner by the sheet comparison,
                // so a later ordering replaces an earlier one only if it is strictly better.
                if (candidate != null
                    && SheetRuinRepack.SameInventory(result.Sheets, candidate.Sheets)
                    && result.Unplaced.SequenceEqual(candidate.Unplaced)
                    && CoreNestingV2ConstraintPolicy.CanApplyBalancing(result, candidate)
                    && FinalLayoutSafety.Validate(candidate.Sheets, settings).IsSafe
                    && CoreNestingV2Quality.Compare(candidate, baseline) >= 0
                    && SheetRuinRepack.Compare(candidate.Sheets, best.Sheets) > 0)
                {
                    best = candidate;
                }
            }
            // True only when some ordering replaced the baseline.
            var accepted = !ReferenceEquals(best, baseline);
            var rawPairTotalRemnantArea = 0d;
            var rawPairLargestRemnantArea = 0d;
            var finalFinishSeconds = 0d;
            var finalFinishAccepted = false;
            if (accepted)
            {
                rawPairTotalRemnantArea = best.TotalRecoverableRemnantArea;
                rawPairLargestRemnantArea = best.LargestRecoverableRemnantArea;
                // The highest-index sheet that still holds parts after the rebuild; the finish
                // pass polishes only this sheet.
                var last = best.Sheets.Where(sheet => sheet.Placed.Count > 0).MaxBy(sheet => sheet.Index)!;
                // A single-sheet result with the compaction records cleared, so the finish works
                // on the last sheet in isolation.
                var compacted = best with
                {
                    Sheets = [last],
                    Unplaced = [],
                    SingleSheetCompaction = null,
                    BoundaryCompaction = null,
                };
                var finishStopwatch = Stopwatch.StartNew();
                var refined = ProductionPackingFinish.Apply(
                    compacted,
                    settings,
                    options,
                    cancellationToken,
                    useLongStrips: false,
                    polishEverySheet: true,
                    useMixedSheets: false,
                    useTerminalPairRepack: false);
                finishStopwatch.Stop();
                finalFinishSeconds = finishStopwatch.Elapsed.TotalSeconds;
                cancellationToken.ThrowIfCancellationRequested();
                // Splices the refined sheet back in by index and keeps the original sheet if the
                // finish returned no sheet with that index.
                var rebuiltSheets = best.Sheets
                    .Select(sheet => sheet.Index == last.Index
                        ? refined.Sheets.FirstOrDefault(refinedSheet => refinedSheet.Index == last.Index) ?? sheet
                        : sheet).ToArray();
                var rebuilt = best with { Sheets = rebuiltSheets };
                // The same acceptance gate as for the orderings, now measured against the winner,
                // so the finish is kept only when it strictly improves it.
                if (SheetRuinRepack.SameInventory(best.Sheets, rebuilt.Sheets)
                    && best.Unplaced.SequenceEqual(rebuilt.Unplaced)
                    && CoreNestingV2ConstraintPolicy.CanApplyBalancing(best, rebuilt)
                    && FinalLayoutSafety.Validate(rebuilt.Sheets, settings).IsSafe
                    && CoreNestingV2Quality.Compare(rebuilt, best) >= 0
                    && SheetRuinRepack.Compare(rebuilt.Sheets, best.Sheets) > 0)
                {
                    best = rebuilt;
                    finalFinishAccepted = true;
                }
            }
            stopwatch.Stop();
            // The sheets-saved figure is the drop in used sheet count from the input to the final
            // best.
            return (accepted ? best : result, new TerminalPairRepackMetrics(
                stopwatch.Elapsed, candidateCount, acceptedCandidateCount, accepted, sourceIndexes,
                result.UsedSheetCount - best.UsedSheetCount, TerminalPairRepackSkipReason.Evaluated)
            { FinalFinishSeconds = finalFinishSeconds, FinalFinishAccepted = finalFinishAccepted,
                RawPairTotalRemnantArea = rawPairTotalRemnantArea,
                RawPairLargestRemnantArea = rawPairLargestRemnantArea });
        }
        finally
        {
            compactMemo?.Dispose();
        }
    }

    /// <summary>
    /// Returns the index of the sheet directly before the last used sheet, paired with the last
    /// one. With used sheets 0, 1 and 3, the last is 3 and sheet 2 is unused, so the result is
    /// null.
    /// </summary>
    internal static int[]? ChoosePair(CoreNestingV2Result result)
    {
        // Sorting by index makes the last element the highest used sheet and the next-to-last the
        // only possible donor.
        var sheets = result.Sheets.Where(sheet => sheet.Placed.Count > 0).OrderBy(sheet => sheet.Index).ToArray();
        if (sheets.Length < 2) return null;
        var last = sheets[^1];
        var donor = sheets.Take(sheets.Length - 1).LastOrDefault(sheet => sheet.Index == last.Index - 1);
        // Returned numbers are the sheet indexes themselves, so sheets 3 and 4 come back as 3 and 4.
        return donor == null ? null : new[] { donor.Index, last.Index };
    }

    /// <summary>
    /// Entry point for post-improvement. An optional fast last-sheet repair runs first, then the
    /// full plan, and the best of the candidates is returned with both runs' counters combined.
    /// </summary>
    public static PostImprovementOutcome Improve(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        // The phase scope and the compact search memo cover both full-plan runs and the fast
        // repair.
        using (NestingWorkContext.Phase(nameof(Improve)))
        using (CompactSearchMemo.Start())
        {
        // An explicit policy override wins; otherwise the policy is resolved from the profile,
        // total part count and work percentages.
        var workloadProfile = options.WorkloadPolicyOverride ?? CoreNestingV2WorkloadPolicy.ResolveDeterministicPolicy(
            options.WorkloadProfile, checked(result.PlacedCount + result.Unplaced.Count),
            options.SearchWorkPercent, options.PostImprovementWorkPercent, options.RepairWorkPercent,
            CoreNestingV2WorkloadPolicy.PlannedEvolutionaryPasses(options));
        // Downstream rebuilds see the resolved policy only when import pair hints are enabled;
        // otherwise they get null.
        options = options with { WorkloadPolicyOverride = options.UseImportPairHints ? workloadProfile : null };
        // The fast repair and every full-plan run draw proposals from this one budget.
        var workBudget = workloadProfile.CreateBudget(CoreNestingV2WorkUnit.PostImprovementProposalStarted, long.MaxValue);
        var fastRepair = options.UseFastLastSheetRepair
            ? ImproveLastSheet(result, settings, options, workBudget, cancellationToken)
            : null;
        var searchStart = fastRepair?.Result ?? result;
        // With post-improvement off, a last sheet under 15% utilization still forces the full
        // plan; otherwise the fast repair, or the unchanged input, is returned.
        if (!options.UsePostImprovement && !NearlyEmptyLastSheet(searchStart))
        {
            return fastRepair ?? new PostImprovementOutcome(result, false, false, 0, 0, [], TimeSpan.Zero,
                result.LastRecoverableRemnantArea, result.LastUnrecoverableWasteArea, []);
        }
        // The full plan starts from the original result, not from the fast repair's output.
        var fullImproved = ImproveFullPlan(result, settings, options, workloadProfile, workBudget, cancellationToken);
        if (fastRepair == null) return fullImproved;
        // The second start runs only for workloads of up to 250 placed parts, and only when the
        // fast repair actually produced a different result.
        if (result.PlacedCount <= DualStartPartLimit && !ReferenceEquals(fastRepair.Result, result))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullFromRepaired = ImproveFullPlan(
                fastRepair.Result, settings, options, workloadProfile, workBudget, cancellationToken);
            if (CoreNestingV2Quality.Compare(fullFromRepaired.Result, fullImproved.Result) > 0) fullImproved = fullFromRepaired;
        }
        // If the fast repair alone outranks every full-plan result, it replaces the result but
        // keeps the full plan's other fields; the counters are merged below.
        if (CoreNestingV2Quality.Compare(fastRepair.Result, fullImproved.Result) > 0)
        {
            var selected = fullImproved with { Result = fastRepair.Result, Accepted = true };
            fullImproved = selected;
        }
        // Counts and times are summed, flags are ORed, and selected sheet indexes are united and
        // sorted. The best remnant takes the maximum and the best unrecoverable waste the minimum
        // across both runs.
        return fullImproved with
        {
            Attempted = fastRepair.Attempted || fullImproved.Attempted,
            Accepted = fastRepair.Accepted || fullImproved.Accepted,
            Attempts = fastRepair.Attempts + fullImproved.Attempts,
            CompletedProposals = fastRepair.CompletedProposals + fullImproved.CompletedProposals,
            SelectedSheetIndexes = fastRepair.SelectedSheetIndexes.Concat(fullImproved.SelectedSheetIndexes).Distinct()
                .OrderBy(index => index).ToArray(),
            Elapsed = fastRepair.Elapsed + fullImproved.Elapsed,
            BestObservedRemnantArea = Math.Max(fastRepair.BestObservedRemnantArea, fullImproved.BestObservedRemnantArea),
            BestObservedUnrecoverableWaste = Math.Min(fastRepair.BestObservedUnrecoverableWaste,
                fullImproved.BestObservedUnrecoverableWaste),
            Phases = [.. fastRepair.Phases, .. fullImproved.Phases],
            Workload = fastRepair.Workload.Add(fullImproved.Workload),
            WorkBudgetReached = fastRepair.WorkBudgetReached || fullImproved.WorkBudgetReached,
        };
        }
    }

    /// <summary>
    /// Runs the improvement phases on the lowest-utilization sheets and the last sheet, each phase
    /// starting from the current best. Every phase's time, attempts and gains are recorded. The
    /// result is reverted to the input if the final best ranks below it.
    /// </summary>
    private static PostImprovementOutcome ImproveFullPlan(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CoreNestingV2ResolvedWorkloadPolicy workloadProfile,
        CoreNestingV2WorkBudget workBudget,
        CancellationToken cancellationToken)
    {
        if (result.UsedSheetCount < 2)
        {
            return new PostImprovementOutcome(
                result,
                false,
                false,
                0,
                0,
                [],
                TimeSpan.Zero,
                result.LastRecoverableRemnantArea,
                result.LastUnrecoverableWasteArea,
                []);
        }

        // Picks up to three used sheets, emptiest first; ties go to the higher index. With
        // utilizations 0.9, 0.5, 0.5 and 0.7 for sheets 0 to 3, the order is 2, 1, 3.
        var sheets = result.Sheets
            .Where(sheet => sheet.Placed.Count > 0)
            .OrderBy(sheet => sheet.Utilization)
            .ThenByDescending(sheet => sheet.Index)
            .Take(3)
            .ToArray();
        if (sheets.Length == 0)
        {
            return new PostImprovementOutcome(
                result,
                false,
                false,
                0,
                0,
                [],
                TimeSpan.Zero,
                result.LastRecoverableRemnantArea,
                result.LastUnrecoverableWasteArea,
                []);
        }

        var stopwatch = Stopwatch.StartNew();
        // All phases share this tracker, so once the budget is reached every later phase is
        // skipped.
        var proposalTracker = new PostProposalTracker(workBudget);
        var best = result;
        var accepted = false;
        var attempts = 0;
        var completedProposals = 0;
        var bestObservedRemnantArea = result.LastRecoverableRemnantArea;
        var bestObservedUnrecoverableWaste = result.LastUnrecoverableWasteArea;
        var selected = sheets.Select(sheet => sheet.Index).ToArray();
        var phases = new List<PostImprovementPhase>();
        // An empty name means no phase is open yet, so the first StartPhase has nothing to
        // finalize.
        var phaseName = string.Empty;
        var phaseStart = TimeSpan.Zero;
        var phaseAttempts = 0;
        CoreNestingV2WorkloadSnapshot phaseProfileStart = null;
        var consecutiveUnproductiveCompletedProposals = 0;
        var phaseGained = false;
        var phaseRemnant = 0.0;
        var phaseWaste = 0.0;
        var phaseSheets = 0;

        // Closes the open phase, if any, and snapshots the counters and the best layout's metrics
        // as the new phase's starting point.
        void StartPhase(string name, CoreNestingV2Result phaseBest)
        {
            if (phaseName.Length > 0) FinalizePhase();
            phaseName = name;
            phaseStart = stopwatch.Elapsed;
            phaseAttempts = attempts;
            phaseProfileStart = proposalTracker.Workload;
            phaseGained = false;
            phaseRemnant = phaseBest.LastRecoverableRemnantArea;
            phaseWaste = phaseBest.LastUnrecoverableWasteArea;
            phaseSheets = phaseBest.UsedSheetCount;
        }

        // Records deltas from the phase start to the current best. A phase that begins on 4 sheets
        // and ends on 3 reports one sheet saved.
        void FinalizePhase()
        {
            phases.Add(new PostImprovementPhase(
                phaseName,
                stopwatch.Elapsed - phaseStart,
                attempts - phaseAttempts,
                phaseGained,
                phaseSheets - best.UsedSheetCount,
                best.LastRecoverableRemnantArea - phaseRemnant,
                phaseWaste - best.LastUnrecoverableWasteArea));
        }

        bool ShouldStop() => consecutiveUnproductiveCompletedProposals >= MaximumConsecutiveUnproductiveProposals;

        bool ReserveProposal() => proposalTracker.TryStart();

        // A null proposal still counts as an attempt but not as a completed proposal.
        void RecordProposal(CoreNestingV2Result? candidate)
        {
            ++attempts;
            if (candidate == null) return;
            ++completedProposals;
            bestObservedRemnantArea = Math.Max(bestObservedRemnantArea, candidate.LastRecoverableRemnantArea);
            bestObservedUnrecoverableWaste = Math.Min(bestObservedUnrecoverableWaste,
                candidate.LastUnrecoverableWasteArea);
        }

        void NotePostFullBest(CoreNestingV2Result candidate)
        {
            phaseGained = true;
            consecutiveUnproductiveCompletedProposals = 0;
        }

        // Tries each ordering against the current best and returns true when the caller should
        // stop its outer loop. That happens on the time deadline, on a stall, or when the budget
        // is reached.
        bool Evaluate(
            IEnumerable<IReadOnlyList<PartShape>> orderings,
            Func<CoreNestingV2Result, IReadOnlyList<PartShape>, CoreNestingV2Result> factory)
        {
            foreach (var ordering in orderings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (UnrecoverableDeferralPolicy.Deadline(workloadProfile) is { } transferDeadline
                    && stopwatch.Elapsed >= transferDeadline)
                    return true;
                if (ShouldStop() || proposalTracker.WorkBudgetReached) return true;
                // Built from the current best, so an ordering accepted earlier becomes the base
                // for the next one.
                var candidate = factory(best, ordering);
                var outcome = EvaluateProposal(best, candidate, settings, cancellationToken);
                // With 3 sheets before and after and a remnant rising from 50000 to 62000, the
                // gain is 12000, which exceeds 10000, so it is material.
                var gain = PostProposalGainPolicy.IsMaterialGain(best.UsedSheetCount, outcome.UsedSheetCount,
                    outcome.Result.LastRecoverableRemnantArea - best.LastRecoverableRemnantArea);
                var unrecoverableImprovement = best.LastUnrecoverableWasteArea -
                    outcome.Result.LastUnrecoverableWasteArea;
                var unrecoverableGain = PostProposalGainPolicy.IsMaterialUnrecoverableGain(
                    best.UsedSheetCount, outcome.UsedSheetCount,
                    unrecoverableImprovement, MaterialGainArea);
                var meaningfulProgress = gain || unrecoverableGain;
                ++attempts;
                proposalTracker.Complete();
                // A rejected proposal comes back as the current best itself; only scored proposals
                // count as completed or as unproductive.
                if (!ReferenceEquals(outcome.Candidate, best)) ++completedProposals;
                if (meaningfulProgress)
                {
                    consecutiveUnproductiveCompletedProposals = 0;
                    phaseGained = true;
                }
                else if (!ReferenceEquals(outcome.Candidate, best)) ++consecutiveUnproductiveCompletedProposals;
                if (gain)
                {
                    best = outcome.Candidate;
                    accepted = true;
                }
                else if (unrecoverableGain && CandidateIsAtLeastAsBest(outcome.Candidate, best))
                {
                    best = outcome.Candidate;
                    accepted = true;
                }
                bestObservedRemnantArea = Math.Max(bestObservedRemnantArea, best.LastRecoverableRemnantArea);
                bestObservedUnrecoverableWaste = Math.Min(bestObservedUnrecoverableWaste,
                    best.LastUnrecoverableWasteArea);
                if (proposalTracker.WorkBudgetReached) return true;
            }
            return false;
        }

        StartPhase("baseline", best);
        // Repacks each selected sheet on its own, in every compaction order for that sheet.
        foreach (var compactedSheet in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ShouldStop() || proposalTracker.WorkBudgetReached) break;
            if (Evaluate(CollectOrderings(EnumerateCompactionOrders(best, [compactedSheet])),
                    (baseline, ordering) => RepackSheet(baseline, compactedSheet, ordering, settings, cancellationToken)))
                break;
        }

        // Captures whether the first phase gained before StartPhase clears the flag; adaptive
        // scheduling uses it to decide whether the multi-sheet rebuilds run.
        var targetedRegionWasProductive = phaseGained;
        StartPhase("targetedRegion", best);
        foreach (var repackedSheet in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ShouldStop() || proposalTracker.WorkBudgetReached) break;
            if (Evaluate(CollectOrderings(EnumerateCompactionOrders(best, [repackedSheet])),
                    (baseline, ordering) => RepackSheet(baseline, repackedSheet, ordering, settings, cancellationToken)))
                break;
        }

        // This phase also covers the three-sheet rebuild below, since no new phase starts between
        // them.
        StartPhase("twoSheetRepack", best);
        if (!options.UseAdaptivePostPhaseScheduling || targetedRegionWasProductive)
        {
            if (selected.Length > 1 && !proposalTracker.WorkBudgetReached)
            {
                // The two emptiest selected sheets.
                var pair = selected.Take(2).ToArray();
                Evaluate(CollectOrderings(EnumerateCompactionOrders(best, pair)),
                    (baseline, ordering) => TryRebuildSelectedSheets(baseline, pair, ordering, settings, cancellationToken, options.WorkloadPolicyOverride));
            }
        }

        if (!options.UseAdaptivePostPhaseScheduling || targetedRegionWasProductive)
        {
            if (selected.Length > 2 && !proposalTracker.WorkBudgetReached)
            {
                // All three selected sheets together, limited to the first three orderings.
                Evaluate(CollectOrderings(EnumerateCompactionOrders(best, selected).Take(3)),
                    (baseline, ordering) => TryRebuildSelectedSheets(baseline, selected, ordering, settings, cancellationToken, options.WorkloadPolicyOverride));
            }
        }

        if (LastPairRepackExperiment.Enabled && !proposalTracker.WorkBudgetReached)
        {
            // LastTwoSheetIndexes reports sheet numbers (index plus one).
            var lastPair = LastTwoSheetIndexes(best)?.Select(number => number - 1).ToArray();
            if (lastPair != null)
            {
                StartPhase("lastPairRepack", best);
                Evaluate(CollectOrderings(EnumerateCompactionOrders(best, lastPair)),
                    (baseline, ordering) => TryRebuildSelectedSheets(baseline, lastPair, ordering, settings, cancellationToken, options.WorkloadPolicyOverride));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!proposalTracker.WorkBudgetReached)
        {
            // The highest-index used sheet is the one compacted.
            var last = best.Sheets.Where(sheet => sheet.Placed.Count > 0).Max(sheet => sheet.Index);
            var compactBaseline = best;
            var compactBest = best;
            // Every proposal in this phase starts from the same snapshot rather than chaining, so
            // the proposals can run in parallel.
            var groupedOrderings = EnumerateCompactionOrders(compactBaseline, [last]).Take(CompactBeamWidth).ToArray();

            void EvaluateCompactSelection(CoreNestingV2Result? candidate)
            {
                if (candidate != null && IsAcceptedImprovement(candidate, compactBest))
                {
                    compactBest = candidate;
                    NotePostFullBest(candidate);
                }
            }

            StartPhase("lastSheetCompaction", compactBaseline);
            // The parallel path needs more than one ordering and a parallelism setting above one.
            if (options.UseParallelLastSheetCompaction && groupedOrderings.Length > 1
                && options.LastSheetCompactionParallelism > 1)
            {
                var proposals = new CoreNestingV2Result[groupedOrderings.Length];
                var completed = new bool[groupedOrderings.Length];
                var permittedIndexes = new List<int>(groupedOrderings.Length);
                // Budget slots are reserved in index order before any work starts, so which
                // proposals run does not depend on thread timing.
                for (var index = 0; index < groupedOrderings.Length; ++index)
                {
                    if (ShouldStop() || proposalTracker.WorkBudgetReached || !ReserveProposal()) break;
                    permittedIndexes.Add(index);
                }
                NestingWorkContext.Run(permittedIndexes.Count,
                    NestingWorkContext.WorkerLimit(options.LastSheetCompactionParallelism),
                    "post.lastSheetCompaction", cancellationToken, index =>
                {
                    var proposalIndex = permittedIndexes[index];
                    // Each worker writes only to its own slot, so no locking is needed.
                    proposals[proposalIndex] = RepackSheet(compactBaseline, last, groupedOrderings[proposalIndex],
                        settings, cancellationToken, true, true, false, null, options.WorkloadPolicyOverride);
                    completed[proposalIndex] = true;
                });
                cancellationToken.ThrowIfCancellationRequested();
                // Results are applied in index order, as in the sequential path, so a later
                // proposal wins only if it beats the earlier winners.
                foreach (var proposalIndex in permittedIndexes)
                {
                    if (!completed[proposalIndex])
                        throw new InvalidOperationException("A lower-index last-sheet proposal did not complete.");
                    RecordProposal(proposals[proposalIndex]);
                    EvaluateCompactSelection(proposals[proposalIndex]);
                }
            }
            else
            {
                foreach (var compactionOrdering in groupedOrderings)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (ShouldStop() || proposalTracker.WorkBudgetReached || !ReserveProposal()) break;
                    var candidate = RepackSheet(compactBaseline, last, compactionOrdering, settings,
                        cancellationToken, true, true, false, null, options.WorkloadPolicyOverride);
                    RecordProposal(candidate);
                    EvaluateCompactSelection(candidate);
                }
            }
            if (!ReferenceEquals(compactBest, best))
            {
                best = compactBest;
                accepted = true;
            }
        }

        StartPhase("stabilization", best);
        // Tries sliding down only, then left only, then down followed by left, each chained on the
        // current best.
        foreach (var pair in new[] { (false, true), (true, false), (true, true) })
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (proposalTracker.WorkBudgetReached || !ReserveProposal()) break;
            var candidate = Stabilize(best, settings, pair.Item1, pair.Item2);
            RecordProposal(candidate);
            // A slide is also kept when it leaves the sheet count and unrecoverable waste
            // unchanged within Eps, even without a measurable gain.
            if (candidate != null && (IsAcceptedImprovement(candidate, best) || EquivalentUnrecoverable(candidate, best)))
            {
                best = candidate;
                NotePostFullBest(candidate);
                accepted = true;
            }
        }

        StartPhase("sheetRuin", best);
        cancellationToken.ThrowIfCancellationRequested();
        if (!proposalTracker.WorkBudgetReached && ReserveProposal())
        {
            var candidate = RuinAndRepackSheets(best, settings, true, cancellationToken,
                options.WorkloadPolicyOverride, EvacuationOrder.LargestWastedFootprintFirst);
            RecordProposal(candidate);
            if (candidate != null && IsAcceptedImprovement(candidate, best))
            {
                best = candidate;
                NotePostFullBest(candidate);
                accepted = true;
            }
        }

        // The full-area ruin runs only when the last sheet has waste and its recoverable remnant
        // is below the configured share of it. With waste 200000 and a share of 0.6, it runs if
        // the recoverable remnant is under 120000.
        var remnant = best.LastSheetWasteArea;
        var runConsolidated = remnant > Eps
            && best.LastRecoverableRemnantArea < remnant * options.ResolvedConsolidatedRemnantShare;
        StartPhase("fullAreaSheetRuin", best);
        cancellationToken.ThrowIfCancellationRequested();
        if (runConsolidated && !proposalTracker.WorkBudgetReached && ReserveProposal())
        {
            var candidate = RuinAndRepackSheets(best, settings, false, cancellationToken,
                options.WorkloadPolicyOverride, EvacuationOrder.LargestWastedFootprintFirst);
            RecordProposal(candidate);
            if (candidate != null && IsAcceptedImprovement(candidate, best))
            {
                best = candidate;
                NotePostFullBest(candidate);
                accepted = true;
            }
        }

        StartPhase("guideSearch", best);
        cancellationToken.ThrowIfCancellationRequested();
        if (!proposalTracker.WorkBudgetReached && ReserveProposal())
        {
            var candidate = TryImproveFullArea(best, settings, options, workloadProfile, cancellationToken);
            RecordProposal(candidate);
            if (candidate != null && IsAcceptedImprovement(candidate, best))
            {
                best = candidate;
                NotePostFullBest(candidate);
                accepted = true;
            }
        }

        StartPhase("bottomRightConsolidation", best);
        cancellationToken.ThrowIfCancellationRequested();
        if (!proposalTracker.WorkBudgetReached && ReserveProposal())
        {
            var candidate = TryConsolidateBottomRightBoundary(best, settings, options, workloadProfile, cancellationToken);
            RecordProposal(candidate);
            if (candidate != null && IsAcceptedImprovement(candidate, best))
            {
                best = candidate;
                NotePostFullBest(candidate);
                accepted = true;
            }
        }

        // Closes the final phase, which StartPhase would otherwise close only when another phase
        // began.
        FinalizePhase();

        stopwatch.Stop();
        cancellationToken.ThrowIfCancellationRequested();

        // Guards against the accepted steps together ending below the input in overall ranking.
        if (!CandidateIsAtLeastAsBest(best, result))
        {
            best = result;
            accepted = false;
        }

        // Adds this run's time to the engine time already recorded on the input.
        var final = best with { EngineElapsed = result.EngineElapsed + stopwatch.Elapsed };

        return new PostImprovementOutcome(
            final, true, accepted, attempts, completedProposals, selected, stopwatch.Elapsed,
            bestObservedRemnantArea, bestObservedUnrecoverableWaste, phases)
        { Workload = proposalTracker.Workload, WorkBudgetReached = proposalTracker.WorkBudgetReached };
    }

    private static bool NearlyEmptyLastSheet(CoreNestingV2Result result)
    {
        // A single-sheet plan is never treated as nearly empty, because there is no earlier sheet
        // to take its parts.
        if (result.UsedSheetCount < 2) return false;
        var last = result.Sheets.Where(sheet => sheet.Placed.Count > 0).OrderByDescending(sheet => sheet.Index)
            .First();
        return last.Utilization < NearlyEmptyLastSheetUtilization;
    }

    /// <summary>
    /// Settles every used sheet by sliding each part, lowest first, toward the sheet origin: down
    /// when <paramref name="slideDown"/> is set, then left when <paramref name="slideLeft"/> is
    /// set, one grid step at a time while the part stays inside the sheet and clear of every other
    /// part. Returns null when no part moved.
    /// </summary>
    private static CoreNestingV2Result? Stabilize(CoreNestingV2Result result, NestingSettings settings, bool slideDown, bool slideLeft)
    {
        // A new list holds the sheets, so the input result is not changed; sheets that did not
        // move keep their original objects.
        var sheets = new List<SheetInstance>(result.Sheets);
        var moved = false;
        for (var sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
        {
            var sheet = sheets[sheetIndex];
            if (!sheet.IsUsed) continue;
            var sheetSettings = sheet.ApplyCuttingTool(settings);
            var gap = PolygonNestingEngine.SearchGap(sheetSettings);
            // The step is at least 1. A part moves in whole steps from its starting position, so a
            // part at y = 10.4 with step 1 can reach 0.4 but not 0.
            var step = Math.Max(1.0, sheetSettings.GridStep);
            var parts = sheet.Placed.ToList();
            var sheetMoved = false;
            // Each part is tested against the current positions of all others, including parts
            // already slid on this sheet.
            foreach (var slot in Enumerable.Range(0, parts.Count).OrderBy(index => parts[index].MinY).ThenBy(index => parts[index].MinX).ToArray())
            {
                var placed = parts[slot];
                var others = parts.Where((_, index) => index != slot).ToArray();
                double x = placed.MinX, y = placed.MinY;
                bool Free(double probeX, double probeY) =>
                    IsCandidatePositionInsideSheet(placed.Candidate, probeX, probeY, sheet)
                    && Collision.FirstBlocker(placed.Candidate, probeX, probeY, others, gap, sheetSettings.AllowHoleNesting) is null;
                while (slideDown && Free(x, y - step)) y -= step;
                while (slideLeft && Free(x - step, y)) x -= step;
                // Exact equality holds only when not a single step was taken in either direction.
                if (x == placed.MinX && y == placed.MinY) continue;
                parts[slot] = PlacedPart.Create(placed.Candidate, x, y);
                sheetMoved = true;
            }
            if (!sheetMoved) continue;
            // The settled sheet is rebuilt in the original part order, not in slide order.
            var settled = CreateEmptyCopy(sheet);
            foreach (var part in parts) settled.Add(part);
            sheets[sheetIndex] = settled;
            moved = true;
        }
        return moved ? result with { Sheets = sheets } : null;
    }

    /// <summary>
    /// Result and Candidate are the same object in both outcomes; CandidateWasScored tells a scored
    /// proposal from a fallback to the current best.
    /// </summary>
    internal sealed record ProposalEvaluation(
        CoreNestingV2Result Result,
        CoreNestingV2Result Candidate,
        int UsedSheetCount,
        bool CandidateWasScored);

    /// <summary>
    /// A proposal is scored only when it holds the same parts as the current best and its layout
    /// passes the final safety check. No proposal, a lost or extra part, or a collision leaves the
    /// current best in place, unscored.
    /// </summary>
    internal static ProposalEvaluation EvaluateProposal(
        CoreNestingV2Result best,
        CoreNestingV2Result? candidate,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (candidate is null || !HasSamePlacements(candidate, best)
            || !FinalLayoutSafety.Validate(candidate.Sheets, settings).IsSafe)
            return new ProposalEvaluation(best, best, best.UsedSheetCount, false);
        return new ProposalEvaluation(candidate, candidate, candidate.UsedSheetCount, true);
    }

    /// <summary>Same parts and a quality ranking at least equal to the current best.</summary>
    private static bool CandidateIsAtLeastAsBest(CoreNestingV2Result candidate, CoreNestingV2Result best) =>
        HasSamePlacements(candidate, best) && CoreNestingV2Quality.Compare(candidate, best) >= 0;

    /// <summary>Same parts, same sheet count and the same unrecoverable waste within Eps.</summary>
    private static bool EquivalentUnrecoverable(CoreNestingV2Result candidate, CoreNestingV2Result best) =>
        HasSamePlacements(candidate, best)
        && candidate.UsedSheetCount == best.UsedSheetCount
        && Math.Abs(candidate.LastUnrecoverableWasteArea - best.LastUnrecoverableWasteArea) <= Eps;

    /// <summary>
    /// Guide search over the whole used area: every used sheet is emptied and its parts are
    /// placed again in each compaction order, earlier sheets first; the first layout that needs
    /// fewer sheets is returned.
    /// </summary>
    private static CoreNestingV2Result? TryImproveFullArea(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy,
        CancellationToken cancellationToken)
    {
        // A full-area repack needs at least two used sheets to have one to free.
        var usedSheets = result.Sheets.Where(sheet => sheet.IsUsed).Select(sheet => sheet.Index).ToArray();
        return usedSheets.Length < 2
            ? null
            : TryRepackIntoFewerSheets(result, usedSheets, settings, workloadPolicy, cancellationToken, CompactBeamWidth);
    }

    /// <summary>
    /// Thresholds that decide whether a proposal is progress in Evaluate.
    /// </summary>
    private static class PostProposalGainPolicy
    {
        /// <summary>
        /// A proposal gains materially when it frees a sheet, or keeps the sheet count and grows
        /// the last recoverable remnant by more than <see cref="MaterialGainArea"/>.
        /// </summary>
        internal static bool IsMaterialGain(int sheetsBefore, int sheetsAfter, double remnantGain) =>
            sheetsAfter < sheetsBefore || (sheetsAfter == sheetsBefore && remnantGain > MaterialGainArea);

        /// <summary>
        /// Cutting unrecoverable waste by at least the threshold counts only when no sheet is
        /// added.
        /// </summary>
        internal static bool IsMaterialUnrecoverableGain(int sheetsBefore, int sheetsAfter, double wasteReduction, double threshold) =>
            sheetsAfter <= sheetsBefore && wasteReduction >= threshold;
    }

    /// <summary>
    /// Time limit that ends Evaluate's ordering loop, measured on the full-plan stopwatch.
    /// </summary>
    private static class UnrecoverableDeferralPolicy
    {
        /// <summary>
        /// Wall-clock deadline for the orderings of a budgeted (not shadow-only) run: the quality
        /// post-improvement budget for its part count; shadow-only runs have none.
        /// </summary>
        internal static TimeSpan? Deadline(CoreNestingV2ResolvedWorkloadPolicy policy) =>
            policy.ShadowOnly ? null : CoreNestingV2WorkloadPolicy.ResolveQualityPostBudget(policy.TotalPartCount);
    }
}
