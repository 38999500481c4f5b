/*
 * Turns a list of part shapes and sheets into a nested layout result. The public and internal
 * entry points each build a sheet source, and the internal one also rejects unsafe or infeasible
 * results. Both go through a private driver that resolves machine resources, a deterministic
 * workload policy and an optional watchdog, then builds a fresh engine carrying those resolved
 * options. That engine may run two repair variants, one of them in parallel, and keeps the
 * strictly better. Each variant runs fixed orderings, a missing-part repair, an optional
 * evolutionary search and post-improvement, adding workload and exact-placement counters as it
 * goes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    /// <summary>
    /// Passed unchanged to every engine built inside this class, so nested engines search
    /// candidates the same way as their parent.
    /// </summary>
    private readonly bool _useNfpCandidateSearch;
    private readonly CoreNestingV2SearchOptions _searchOptions;
    /// <summary>
    /// Always at least 1; a value above 1 also creates the semaphore below with that many slots.
    /// </summary>
    private readonly int _placementCandidateParallelism;
    private readonly SemaphoreSlim? _placementCandidateLimiter;
    /// <summary>
    /// Static hook with no default handler; it stays null unless something assigns it.
    /// </summary>
    internal static Action<string, int, double, double, double, string>? PlacementTrace;
    private const int MaximumMixedPairPartnerScan = 24;
    private const int MaximumMixedPairPartners = 3;
    private const int MaximumMixedPairLookups = 8;
    private const int MaximumMixedPairMisses = 4;
    private const int MaximumOnePartRepairFailureCacheEntries = 256;
    /// <summary>
    /// Read once when the type initializes; only the exact string "1" turns it on, so "true" or
    /// "yes" leave it off.
    /// </summary>
    private static readonly bool NormalCandidateParallel =
        Environment.GetEnvironmentVariable("RALVETO_NORMAL_CANDIDATE_PARALLEL") == "1";

    internal int PlacementCandidateParallelism => _placementCandidateParallelism;

    public CoreNestingV2Engine(
        bool useNfpCandidateSearch = true,
        CoreNestingV2SearchOptions? searchOptions = null)
    {
        _useNfpCandidateSearch = useNfpCandidateSearch;
        // A null options argument falls back to the baseline options, so the fields below never
        // see null.
        _searchOptions = searchOptions ?? CoreNestingV2SearchOptions.Baseline;
        var decision = _searchOptions.ResourceDecisionOverride;
        // Parallel candidate placement needs a resource override, plus either Power mode or the
        // environment switch. Math.Max guards a bad count: Power mode with OverallParallelism 8
        // gives 8, while 0 or a negative value gives 1.
        _placementCandidateParallelism =
            decision is not null &&
            (decision.PerformanceMode == NestingPerformanceMode.Power || NormalCandidateParallel)
                ? Math.Max(1, decision.OverallParallelism)
                : 1;
        // With parallelism 1 no limiter exists, so callers of this field must allow for null.
        _placementCandidateLimiter = _placementCandidateParallelism > 1
            ? new SemaphoreSlim(_placementCandidateParallelism, _placementCandidateParallelism)
            : null;
    }

    public CoreNestingV2Result Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheetDefinitions,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        // When the parts call for an overproduction split, the base parts are nested by a
        // recursive call to this same method, which repeats the check on them, and the policy then
        // maps the result back.
        var originalPolicy = OverproductionPolicy.From(parts);
        if (originalPolicy is not null)
        {
            var result = Nest(originalPolicy.BaseParts, sheetDefinitions, settings, cancellationToken);
            return originalPolicy.Apply(result, settings, cancellationToken);
        }
        // The public path starts from fresh sheet definitions, fills optional quantities and has
        // no grouping budget. Unlike the internal overload, it does not run the final safety and
        // feasibility checks itself.
        return Nest(
            parts,
            CoreNestingV2SheetSource.Create(sheetDefinitions, settings),
            settings,
            cancellationToken,
            true,
            null);
    }

    internal CoreNestingV2Result Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetInstance> existingSheets,
        NestingSettings settings,
        CancellationToken cancellationToken = default,
        bool fillOptionalQuantities = true,
        CoreNestingV2GroupingBudget? groupingBudget = null,
        bool enforcesGroupingSheetCount = false)
    {
        // The continuation sheet source is told whether an earlier stage already applied grouping;
        // with no budget, false is assumed.
        var successor = CoreNestingV2SheetSource.CreateContinuation(
            existingSheets,
            settings,
            groupingBudget?.PreviousGroupingApplied ?? false);
        var result = Nest(parts, successor, settings, cancellationToken, fillOptionalQuantities, groupingBudget);
        // This checks the finished sheets again, separately from the placement search, so a
        // collision or edge violation turns into an exception rather than a returned layout.
        var safety = FinalLayoutSafety.Validate(result.Sheets, settings);
        if (!safety.IsSafe)
        {
            throw new InvalidOperationException(
                "The core nesting result failed the independent final layout safety check: " +
                $"{safety.CollisionCount} part collision(s) and {safety.EdgeViolationCount} edge violation(s).");
        }
        // The priority-group check runs only after the geometry passes; either failure throws, and
        // no partial result is returned.
        if (!CoreNestingV2ConstraintPolicy.HasEveryCompletePriorityGroup(result))
        {
            throw new InvalidOperationException(
                "The core nesting result failed its mandatory physical feasibility check.");
        }
        return result;
    }

    private CoreNestingV2Result Nest(
        IReadOnlyList<PartShape> parts,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool fillOptionalQuantities,
        CoreNestingV2GroupingBudget? groupingBudget)
    {
        using IDisposable? eligibilitySnapshot = ResearchOrderPortfolio.Count > 0
            ? ResearchOrderPortfolio.EnterEngine()
            : null;
        // Counts every required copy, with a quantity of zero or below counted as one; quantities
        // 3, 0 and 2 give 6.
        var totalParts = parts.Sum(part => Math.Max(1, part.Quantity));
        NestingResourceDecision decision;
        int? physicalParallelism = null;
        // An explicit resource decision is used as given; otherwise one is resolved from the
        // captured machine resources in Normal mode.
        if (_searchOptions.ResourceDecisionOverride is { } resourceOverride)
        {
            decision = resourceOverride;
        }
        else
        {
            var machineResources = NestingResourcePolicy.CaptureMachineResources();
            var physicalDecision = NestingResourcePolicy.Resolve(
                machineResources,
                NestingPerformanceMode.Normal);
            // With the scheduling experiment on, the decision comes from logical resources, but
            // the physical parallelism is still kept and passed to the work context.
            decision = NestingSchedulingExperiment.Enabled
                ? NestingResourcePolicy.ResolveLogicalResources(
                    machineResources,
                    NestingPerformanceMode.Normal)
                : physicalDecision;
            physicalParallelism = physicalDecision.OverallParallelism;
        }
        // A work context is created only when none is active on this flow, so nested calls reuse
        // the outer context and only the creator disposes it. The flag records whether the
        // decision was resolved here rather than supplied.
        var executionLane = NestingWorkContext.Current is null
            ? new NestingWorkContext(
                decision,
                _searchOptions.ResourceDecisionOverride is null,
                null,
                physicalParallelism)
            : null;
        try
        {
        using var cpuLimit = NestingWorkContext.Phase("Native thread parallelism");
        // Resolved once here from the part count, work percentages, planned passes and a
        // configuration fingerprint, so every stage below reads the same budgets.
        var workloadPolicy = _searchOptions.WorkloadPolicyOverride ?? CoreNestingV2WorkloadPolicy.ResolveDeterministicPolicy(
            _searchOptions.WorkloadProfile,
            totalParts,
            _searchOptions.SearchWorkPercent,
            _searchOptions.PostImprovementWorkPercent,
            _searchOptions.RepairWorkPercent,
            CoreNestingV2WorkloadPolicy.PlannedEvolutionaryPasses(_searchOptions),
            CoreNestingV2WorkloadPolicy.CreateExecutionConfigurationFingerprint(
                _searchOptions,
                settings,
                _useNfpCandidateSearch));
        // Carrying the resolved policy and decision into the options means the engine built below
        // skips resolving them again. Its constructor may then allow parallel candidates even
        // though this engine was built without an override. Profiling switches off parallel fixed
        // sequences.
        var policyOptions = _searchOptions with
        {
            WorkloadPolicyOverride = workloadPolicy,
            ResourceDecisionOverride = decision,
            UseParallelFixedSequences =
                _searchOptions.UseParallelFixedSequences && !settings.EnableProfiling
        };
        CancellationTokenSource? watchdog = null;
        try
        {
            var engineToken = cancellationToken;
            // A zero or negative timeout is rejected. A valid one links the watchdog to the
            // caller's token, so user cancellation still reaches every stage through the engine
            // token.
            if (policyOptions.WatchdogTimeout is { } watchdogTimeout)
            {
                if (watchdogTimeout <= TimeSpan.Zero)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(policyOptions.WatchdogTimeout));
                }
                watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                watchdog.CancelAfter(watchdogTimeout);
                engineToken = watchdog.Token;
            }
            // A fresh engine is built so its fields come from the resolved options and not from
            // this instance.
            var engine = new CoreNestingV2Engine(_useNfpCandidateSearch, policyOptions);
            var profile = settings.EnableProfiling ? new EngineProfile() : null;
            // A profile scope begins even when profiling is off and the profile is null; timings
            // are attached only in the return below.
            using var activeProfile = EngineProfiler.Begin(profile);
            var result = engine.NestWithRepairVariants(
                parts,
                sheetSource,
                settings,
                engineToken,
                groupingBudget);
            // The rescue result replaces the current one unless the current one is strictly
            // better, so a tie goes to the rescued layout.
            if (policyOptions.UseTargetedRotationRescue)
            {
                var rescued = CoreNestingV2TargetedRotationRescue.TryImprove(
                    result,
                    settings,
                    engineToken).Result;
                if (!CoreNestingV2ConstraintPolicy.IsStrictlyBetter(result, rescued))
                {
                    // Exact-placement failure state is moved onto the replacement sheets before
                    // the swap, so later stages keep the failures already recorded.
                    CoreNestingV2SheetSource.TransferExactPlacementFailureStateTo(
                        result.Sheets,
                        rescued.Sheets);
                    result = rescued;
                }
            }
            // Runs on every result; reserved sources are not promoted at this stage.
            result = CoreNestingV2UniformGrid.TryImproveWithWholeSheetUniformGrid(
                result,
                sheetSource,
                settings,
                engineToken,
                promoteReservedSources: false);
            if (groupingBudget is not null)
            {
                // Merges the grouping budget into the result before optional parts are added.
                result = CoreNestingV2ConstraintPolicy.WithAccumulatedGroupingBudget(result, groupingBudget);
            }
            if (fillOptionalQuantities)
            {
                // Optional parts are added only after the required layout is final, so they cannot
                // displace required parts chosen earlier.
                result = CoreNestingV2OptionalFill.Add(
                    result,
                    settings,
                    engineToken);
            }
            // Operation timings are attached only when profiling created a profile.
            return profile is null
                ? result
                : result with { OperationTimings = profile.Snapshot() };
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested &&
            (watchdog?.IsCancellationRequested ?? false))
        {
            // The catch is only reached with a watchdog in place, so the timeout is expected to be
            // set here.
            var timeout = policyOptions.WatchdogTimeout
                ?? throw new InvalidOperationException();
            throw new CoreNestingV2WatchdogException(timeout);
        }
        finally
        {
            // Disposed only after the engine and all its stages have returned or thrown.
            watchdog?.Dispose();
        }
        }
        finally
        {
            executionLane?.Dispose();
        }
    }

    private CoreNestingV2Result NestWithRepairVariants(
        IReadOnlyList<PartShape> parts,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken = default,
        CoreNestingV2GroupingBudget? groupingBudget = null)
    {
        var totalParts = parts.Sum(part => Math.Max(1, part.Quantity));
        // Inside the driver's engine the override is already set, so this usually returns the
        // policy resolved there.
        var workloadPolicy = _searchOptions.WorkloadPolicyOverride ?? CoreNestingV2WorkloadPolicy.ResolveDeterministicPolicy(
            _searchOptions.WorkloadProfile,
            totalParts,
            _searchOptions.SearchWorkPercent,
            _searchOptions.PostImprovementWorkPercent,
            _searchOptions.RepairWorkPercent,
            CoreNestingV2WorkloadPolicy.PlannedEvolutionaryPasses(_searchOptions),
            CoreNestingV2WorkloadPolicy.CreateExecutionConfigurationFingerprint(
                _searchOptions,
                settings,
                _useNfpCandidateSearch));
        var environment = CoreNestingV2ExecutionEnvironment.Capture(_searchOptions);
        // Preprocessing work is measured apart from the sequence runs and added to the base result
        // below; a denied pair or four-part budget marks the run as stopped by the work budget.
        var (preprocessingWork, rotationWorkDenied) = MeasurePreprocessingWork(
            parts,
            settings,
            cancellationToken,
            workloadPolicy,
            _searchOptions.UseImportPairHints);
        var repairMachine = _searchOptions.ResolvedResourceDecision;
        // Speculation needs three things: variant comparison, parallel fixed sequences and a
        // machine decision that allows parallel repair variants.
        var parallelRepairCandidates = _searchOptions.CompareNewSheetRepairVariants &&
            _searchOptions.UseParallelFixedSequences &&
            repairMachine.UseParallelRepairVariants;
        // Both variants get the branch decision when they run side by side, so together they do
        // not claim the full machine.
        var parallelVariantMachine = parallelRepairCandidates
            ? repairMachine.ForParallelVariantBranch()
            : repairMachine;
        var variantBaseOptions = _searchOptions with
        {
            ResourceDecisionOverride = parallelVariantMachine
        };
        // The alternative flips one-part new-sheet repair and turns comparison off for its own
        // run.
        var alternativeOptions = variantBaseOptions with
        {
            UseOnePartNewSheetRepair = !_searchOptions.UseOnePartNewSheetRepair,
            CompareNewSheetRepairVariants = false
        };
        // The speculation source is linked to the caller's token, so cancelling the caller also
        // stops the speculative branch.
        var speculation = parallelRepairCandidates
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : null;
        Task<CoreNestingV2Result>? speculativeVariant = null;
        CoreNestingV2Result result;
        try
        {
            if (speculation is not null)
            {
                var speculationToken = speculation.Token;
                // The alternative starts in the background before the base run, so the two can
                // overlap.
                speculativeVariant = NestingWorkContext.Run(
                    "Repair variant speculation",
                    () => new CoreNestingV2Engine(_useNfpCandidateSearch, alternativeOptions)
                        .NestSequences(parts, sheetSource, settings, speculationToken, groupingBudget));
            }
            // The base variant always runs on this thread, with the caller's token rather than the
            // speculation token.
            result = new CoreNestingV2Engine(_useNfpCandidateSearch, variantBaseOptions)
                .NestSequences(parts, sheetSource, settings, cancellationToken, groupingBudget);
        }
        catch
        {
            // If the base run fails, the branch is cancelled and awaited before its source is
            // disposed, and then the original exception is rethrown.
            speculation?.Cancel();
            WaitForSpeculation(speculativeVariant);
            speculation?.Dispose();
            throw;
        }
        // The preprocessing work and budget denial go onto the base result only; the alternative's
        // own workload is added later.
        result = result with
        {
            Workload = result.Workload.Add(preprocessingWork),
            InterruptionCause = MostSevere(
                result.InterruptionCause,
                rotationWorkDenied
                    ? CoreNestingV2InterruptionCause.WorkBudget
                    : CoreNestingV2InterruptionCause.None)
        };
        if (!_searchOptions.CompareNewSheetRepairVariants)
        {
            return result with
            {
                WorkloadPolicy = workloadPolicy,
                WorkloadEnvironment = environment
            };
        }

        // When the base run used one-part repair and it never succeeded, the alternative is not
        // compared. Any speculative run is cancelled and drained, and the base result is returned
        // marked as skipped.
        if (_searchOptions.UseOnePartNewSheetRepair && result.OnePartRepairSuccesses == 0)
        {
            speculation?.Cancel();
            WaitForSpeculation(speculativeVariant);
            speculation?.Dispose();
            return result with
            {
                NewSheetRepairVariantsCompared = true,
                NewSheetRepairUsedByWinner = false,
                NewSheetRepairVariantsSkipped = true,
                WorkloadPolicy = workloadPolicy,
                WorkloadEnvironment = environment
            };
        }
        CoreNestingV2Result alternative;
        try
        {
            // A speculative branch is awaited; otherwise the alternative now runs sequentially on
            // the caller's token.
            alternative = speculativeVariant is not null
                ? NestingWorkContext.Await(speculativeVariant)
                : new CoreNestingV2Engine(_useNfpCandidateSearch, alternativeOptions)
                    .NestSequences(parts, sheetSource, settings, cancellationToken, groupingBudget);
        }
        finally
        {
            speculation?.Dispose();
        }
        // The alternative must be strictly better to win, so a tie keeps the base result.
        var alternativeWins = CoreNestingV2ConstraintPolicy.IsStrictlyBetter(alternative, result);
        var winner = alternativeWins ? alternative : result;
        // Repair usage reports the flag of whichever variant won. Elapsed time sums when the runs
        // were sequential and takes the larger when they overlapped: 4 s and 3 s give 7 s or 4 s.
        // Work counters from both runs are summed, and checked throws on overflow.
        return winner with
        {
            NewSheetRepairVariantsCompared = true,
            NewSheetRepairUsedByWinner = alternativeWins
                ? alternativeOptions.UseOnePartNewSheetRepair
                : variantBaseOptions.UseOnePartNewSheetRepair,
            TotalElapsed = speculativeVariant is null
                ? result.TotalElapsed + alternative.TotalElapsed
                : Max(result.TotalElapsed, alternative.TotalElapsed),
            Workload = result.Workload.Add(alternative.Workload),
            ExactPlacementFailureIndexHits = checked(
                result.ExactPlacementFailureIndexHits + alternative.ExactPlacementFailureIndexHits),
            ExactPlacementFailureReplayedGridPositions = checked(
                result.ExactPlacementFailureReplayedGridPositions +
                alternative.ExactPlacementFailureReplayedGridPositions),
            WorkloadPolicy = workloadPolicy,
            WorkloadEnvironment = environment,
            InterruptionCause = MostSevere(result.InterruptionCause, alternative.InterruptionCause)
        };
    }

    private static TimeSpan Max(TimeSpan first, TimeSpan second) =>
        first > second ? first : second;

    private static void WaitForSpeculation(Task<CoreNestingV2Result>? speculativeVariant)
    {
        // Nothing to drain when no speculation was started.
        if (speculativeVariant is null) return;
        try
        {
            NestingWorkContext.Await(speculativeVariant);
        }
        catch
        {
            // The speculative result is discarded. Disposing its linked source
            // after every branch has observed cancellation avoids a shutdown race.
        }
    }

    /// <summary>
    /// Returns the more severe of the two causes, in the order watchdog failure, user cancellation,
    /// work budget, legacy time budget. WorkBudget with UserCancellation gives UserCancellation,
    /// and a pair with none of these four gives None.
    /// </summary>
    private static CoreNestingV2InterruptionCause MostSevere(
        CoreNestingV2InterruptionCause current,
        CoreNestingV2InterruptionCause candidate)
    {
        if (current == CoreNestingV2InterruptionCause.WatchdogFailure ||
            candidate == CoreNestingV2InterruptionCause.WatchdogFailure)
        {
            return CoreNestingV2InterruptionCause.WatchdogFailure;
        }
        if (current == CoreNestingV2InterruptionCause.UserCancellation ||
            candidate == CoreNestingV2InterruptionCause.UserCancellation)
        {
            return CoreNestingV2InterruptionCause.UserCancellation;
        }
        if (current == CoreNestingV2InterruptionCause.WorkBudget ||
            candidate == CoreNestingV2InterruptionCause.WorkBudget)
        {
            return CoreNestingV2InterruptionCause.WorkBudget;
        }
        return current == CoreNestingV2InterruptionCause.LegacyTimeBudget ||
            candidate == CoreNestingV2InterruptionCause.LegacyTimeBudget
                ? CoreNestingV2InterruptionCause.LegacyTimeBudget
                : CoreNestingV2InterruptionCause.None;
    }

    private static (CoreNestingV2WorkloadSnapshot Work, bool Denied) MeasurePreprocessingWork(
        IReadOnlyList<PartShape> parts,
        NestingSettings settings,
        CancellationToken cancellationToken,
        CoreNestingV2ResolvedWorkloadPolicy workPolicy,
        bool useImportHints)
    {
        long geometryPreparationUnits = 0;
        long inspectedAngles = 0;
        long pairPositions = 0;
        long fourPartPositions = 0;
        var pairExhausted = false;
        // The key holds the outline and hole arrays, and tuple equality compares arrays by
        // reference. So parts sharing the same array instances, version and grain lock count once,
        // while separate arrays with equal points count twice.
        var seenDefinitions = new HashSet<(long GeometryVersion, Point2D[] Outline, Hole[] Holes, bool GrainLocked)>();
        foreach (var part in parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var definition = (
                part.GeometryVersion,
                part.Outline,
                part.Holes,
                part.GrainLocked);
            // A definition already measured adds no work, so copies of one shape cost one
            // preparation unit.
            if (!seenDefinitions.Add(definition))
                continue;
            geometryPreparationUnits++;
            // Without import hints only rotation angles are counted. With hints, the full
            // pre-nesting analysis also counts pair and four-part candidate positions under the
            // workload policy.
            if (!useImportHints)
            {
                var analysis = CoreNestingV2RotationAnalyzer.Analyze(part, settings);
                inspectedAngles += analysis.AdditionalAngleCount;
            }
            else
            {
                var profile = PartPreNestingAnalyzer.Analyze(
                    part,
                    settings,
                    cancellationToken,
                    workPolicy);
                inspectedAngles += profile.RotationAnalysis.AdditionalAngleCount;
                pairPositions += profile.PairAnalysisCandidatePositions;
                fourPartPositions += profile.FourPartAnalysisCandidatePositions;
                // Set if any definition hit either budget, and stays set for the rest of the loop.
                pairExhausted |= profile.PairWorkBudgetDenied ||
                    profile.FourPartWorkBudgetDenied;
            }
        }
        return (
            CoreNestingV2WorkloadSnapshot.Create(
                (CoreNestingV2WorkUnit.PreprocessedGeometry, geometryPreparationUnits),
                (CoreNestingV2WorkUnit.RotationAngleCandidate, inspectedAngles),
                (CoreNestingV2WorkUnit.PairAnalysisCandidatePosition, pairPositions),
                (CoreNestingV2WorkUnit.FourPartAnalysisCandidatePosition, fourPartPositions)),
            pairExhausted);
    }

    private CoreNestingV2Result NestSequences(
        IReadOnlyList<PartShape> parts,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken = default,
        CoreNestingV2GroupingBudget? groupingBudget = null)
    {
        var timer = Stopwatch.StartNew();
        // Each quantity becomes separate part instances; the later steps work on instances, not
        // definitions.
        var expanded = PolygonNestingEngine.ExpandQuantities(parts);
        var hasOptionalParts = parts.Any(part =>
            part.IsOptional && Math.Max(1, part.Quantity) > 0);
        // Optional instances are kept out of the search and appended to the unplaced list at the
        // end.
        var optionalExpanded = hasOptionalParts
            ? expanded.Where(part => part.IsOptional).ToArray()
            : Array.Empty<PartShape>();
        var requiredParts = hasOptionalParts
            ? expanded.Where(part => !part.IsOptional).ToList()
            : expanded;
        // These orderings use required parts only; the first ordering is the reference for repair
        // and grouping checks.
        var fixedSequences = CoreNestingV2FixedOrderings.Create(requiredParts);
        var priorityGroupingApplied = sheetSource.HasInitialGrouping ||
            PriorityGroupingEngine.HasGrouping(requiredParts);
        // Priority 500 counts as neutral; any other value triggers the second, arrival-order
        // evaluation.
        var hasPriorityOrdering = requiredParts.Any(part => part.Priority != 500);
        var best = EvaluateFixedSequences(
            fixedSequences,
            sheetSource,
            settings,
            cancellationToken,
            preserveArrivalOrder: false);
        // A grouping applied in an earlier stage is carried into this result even when this run
        // has no grouping of its own.
        if (groupingBudget?.PreviousGroupingApplied == true)
            best = best with { PriorityGroupingApplied = true };

        if (hasPriorityOrdering)
        {
            var canonicalPriorityResult = best;
            var unrestrictedResult = EvaluateFixedSequences(
                fixedSequences,
                sheetSource,
                settings,
                cancellationToken,
                preserveArrivalOrder: true);
            // The constraint policy chooses between the grouped and arrival-order results, and the
            // counters of both runs are then summed onto the choice.
            best = CoreNestingV2ConstraintPolicy.Choose(
                    canonicalPriorityResult,
                    unrestrictedResult,
                    requiredParts,
                    groupingBudget) with
            {
                FixedSequenceAttempts =
                    canonicalPriorityResult.FixedSequenceAttempts +
                    unrestrictedResult.FixedSequenceAttempts,
                Workload = canonicalPriorityResult.Workload.Add(
                    unrestrictedResult.Workload),
                ExactPlacementFailureIndexHits = checked(
                    canonicalPriorityResult.ExactPlacementFailureIndexHits +
                    unrestrictedResult.ExactPlacementFailureIndexHits),
                ExactPlacementFailureReplayedGridPositions = checked(
                    canonicalPriorityResult.ExactPlacementFailureReplayedGridPositions +
                    unrestrictedResult.ExactPlacementFailureReplayedGridPositions)
            };
        }

        // Runs after the fixed-ordering choice, so the repair is compared against the best ordered
        // result.
        best = RepairMissingParts(best, requiredParts, fixedSequences, sheetSource, settings, cancellationToken, priorityGroupingApplied);
        // These three totals start from the repaired result. Evaluated individuals carry only
        // their own pass, so the totals must be built here.
        var workload = best.Workload;
        var exactFailureHits = best.ExactPlacementFailureIndexHits;
        var exactFailureReplayed = best.ExactPlacementFailureReplayedGridPositions;
        var plannedPasses = CoreNestingV2WorkloadPolicy.PlannedEvolutionaryPasses(_searchOptions);
        // The budget is created even when evolutionary search is off, because the final result
        // reads its denial flag. A missing resolved policy throws.
        var evolutionaryBudget = (_searchOptions.WorkloadPolicyOverride
            ?? throw new InvalidOperationException(
                "Core nesting V2 requires a resolved deterministic workload policy."))
                .CreateBudget(
                    CoreNestingV2WorkUnit.EvolutionarySequencePass,
                    plannedPasses);
        var evolutionaryPasses = 0;
        var evolutionaryElapsed = TimeSpan.Zero;
        if (_searchOptions.UseEvolutionarySearch &&
            _searchOptions.MutationCount > 0)
        {
            // Checked only when evolutionary search will actually run.
            ThrowIfWorkingSetExceedsSoftLimit(parts);
            var evolutionaryTimer = Stopwatch.StartNew();
            var evolutionarySettings = settings with
            {
                RandomSeed = _searchOptions.RandomSeed,
                EvolutionaryMutationCount = _searchOptions.MutationCount
            };
            // Population size is clamped to between 2 and 8, so a configured 1 becomes 2 and 20
            // becomes 8.
            var populationSize = Math.Clamp(
                _searchOptions.EvolutionaryPopulationSize,
                2,
                8);
            // Seeds from the AreaDescending ordering when present, and otherwise from the first
            // ordering.
            var sequenceOrdering = fixedSequences
                .FirstOrDefault(ordering => ordering.Name == "AreaDescending")
                ?? fixedSequences[0];
            var population = EvolutionarySequenceSearch.CreateSeededPopulation(
                sequenceOrdering.Parts,
                evolutionarySettings,
                populationSize);
            // The first individual is paired with the current best and never evaluated, which is
            // why the loop below starts at index 1.
            var survivors = new List<(EvolutionarySequenceSearch.Individual Individual, CoreNestingV2Result Result)>
            {
                (population[0], best)
            };
            // Runs generations 0 through the configured count, so 3 gives four rounds; generation
            // 0 evaluates the seeded population.
            for (var generation = 0;
                 generation <= Math.Max(0, _searchOptions.EvolutionaryGenerations);
                 generation++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (generation > 0)
                {
                    // The best survivors, up to the population size, become parents; fewer than
                    // two ends the search.
                    var parents = survivors
                        .OrderBy(result => result.Result, CoreNestingV2QualityComparer.Instance)
                        .Take(populationSize)
                        .ToArray();
                    if (parents.Length < 2) break;
                    survivors = parents.ToList();
                    population = EvolutionarySequenceSearch.CreateNextGeneration(
                        parents.Select(result => result.Individual).ToArray(),
                        evolutionarySettings,
                        generation);
                }
                for (var index = 1; index < population.Count; index++)
                {
                    // Each individual costs one pass from the budget; a denial stops this
                    // generation, and the check below stops the rest.
                    if (!evolutionaryBudget.TryStart(1)) break;
                    var individual = population[index];
                    var evaluated = Execute(
                        individual.Sequence,
                        sheetSource,
                        settings,
                        individual.PreferredAngles,
                        cancellationToken,
                        "Evolutionary",
                        null,
                        best.PriorityGroupingApplied);
                    // The pass is tagged as evolutionary before being added to the running total.
                    var pass = evaluated.Workload.ClassifyPasses(evolutionary: true);
                    workload = workload.Add(pass);
                    exactFailureHits = checked(
                        exactFailureHits + evaluated.ExactPlacementFailureIndexHits);
                    exactFailureReplayed = checked(
                        exactFailureReplayed + evaluated.ExactPlacementFailureReplayedGridPositions);
                    // The stored result keeps only its own pass, so a winning individual does not
                    // carry the whole total.
                    evaluated = evaluated with { Workload = pass };
                    evolutionaryPasses++;
                    survivors.Add((individual, evaluated));
                    if (IsBetter(evaluated, best))
                        best = evaluated;
                }
                if (evolutionaryBudget.WasDenied) break;
            }
            evolutionaryTimer.Stop();
            evolutionaryElapsed = evolutionaryTimer.Elapsed;
        }

        var winnerBeforePostImprovement = best;
        // Post-improvement works on the best layout found so far, with the same options and token.
        var postImprovementOutcome = CoreNestingV2PostImprover.Improve(
            best,
            settings,
            _searchOptions,
            cancellationToken);
        // With priority grouping, a post-improvement result worse than the input is discarded and
        // reported as not accepted.
        if (priorityGroupingApplied &&
            CoreNestingV2ConstraintPolicy.IsStrictlyBetter(best, postImprovementOutcome.Result))
        {
            postImprovementOutcome = postImprovementOutcome with
            {
                Result = best,
                Accepted = false
            };
        }
        // Failure state goes onto whichever sheets were kept, which may be the same sheets when
        // nothing changed.
        CoreNestingV2SheetSource.TransferExactPlacementFailureStateTo(
            winnerBeforePostImprovement.Sheets,
            postImprovementOutcome.Result.Sheets);
        best = postImprovementOutcome.Result;
        // Optional parts were never searched here, so they are reported as unplaced for the later
        // optional fill.
        if (optionalExpanded.Length > 0)
        {
            best = best with
            {
                Unplaced = best.Unplaced.Concat(optionalExpanded).ToArray()
            };
        }

        timer.Stop();
        // Attempts are fixed attempts plus evolutionary passes. Workload and exact-placement
        // figures come from the running totals, not from the winning result. Either budget
        // stopping adds a work-budget interruption.
        return best with
        {
            TotalElapsed = timer.Elapsed,
            SequencesTried = best.FixedSequenceAttempts + evolutionaryPasses,
            EvolutionaryAttemptsTried = evolutionaryPasses,
            EvolutionarySearchElapsed = evolutionaryElapsed,
            EvolutionarySearchTimeBudget = TimeSpan.Zero,
            EvolutionarySearchBudgetReached = evolutionaryBudget.WasDenied,
            PostImprovementAttempted = postImprovementOutcome.Attempted,
            PostImprovementAccepted = postImprovementOutcome.Accepted,
            PostImprovementAttempts = postImprovementOutcome.Attempts,
            PostImprovementCompletedProposals = postImprovementOutcome.CompletedProposals,
            PostImprovementSheetIndexes = postImprovementOutcome.SelectedSheetIndexes,
            PostImprovementElapsed = postImprovementOutcome.Elapsed,
            PostImprovementPhaseBreakdown = string.Join(
                ", ",
                postImprovementOutcome.Phases.Select(phase => phase.Name)),
            PostImprovementPhaseOperations = postImprovementOutcome.Phases
                .Where(phase => phase.Operations is not null)
                .Select(phase => (phase.Name, phase.Operations!))
                .ToArray(),
            PostImprovementBestObservedRemnantArea = postImprovementOutcome.BestObservedRemnantArea,
            PostImprovementBestObservedUnrecoverableWaste =
                postImprovementOutcome.BestObservedUnrecoverableWaste,
            BeforePostImprovementWasteArea = winnerBeforePostImprovement.WasteArea,
            BeforePostImprovementLargestRemnant = winnerBeforePostImprovement.LargestRemnant,
            BeforePostImprovementLastUsefulRemnant = winnerBeforePostImprovement.LastUsefulRemnant,
            InterruptionCause = MostSevere(
                best.InterruptionCause,
                evolutionaryBudget.WasDenied || postImprovementOutcome.WorkBudgetReached
                    ? CoreNestingV2InterruptionCause.WorkBudget
                    : CoreNestingV2InterruptionCause.None),
            Workload = workload.Add(postImprovementOutcome.Workload),
            ExactPlacementFailureIndexHits = exactFailureHits,
            ExactPlacementFailureReplayedGridPositions = exactFailureReplayed
        };
    }
    /// <summary>
    /// Searches the fixed orderings and then the research orderings. The canonical run keeps the
    /// soft same-sheet preference of priority groups; the arrival-order run places each ordering as
    /// given without it. Attempts, workload and exact-placement counters of both searches are summed
    /// by the searches themselves.
    /// </summary>
    private CoreNestingV2Result EvaluateFixedSequences(
        IReadOnlyList<CoreNestingV2FixedOrdering> sequences,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool preserveArrivalOrder)
    {
        // Grouping is tested on the first sequence's parts, so at least one sequence is needed.
        // The arrival-order run never prefers soft grouping.
        var preferSoftGrouping = !preserveArrivalOrder &&
            (sheetSource.HasInitialGrouping || PriorityGroupingEngine.HasGrouping(sequences[0].Parts));
        var result = SearchFixedOrderings(
            sequences,
            sheetSource,
            settings,
            cancellationToken,
            preferSoftGrouping);
        result = ResearchOrderCandidatesForPassProfiles(
            result,
            sequences[0].Parts,
            sequences,
            sheetSource,
            settings,
            cancellationToken,
            preferSoftGrouping);
        // Only the grouped run is marked as grouping-applied.
        return preferSoftGrouping ? result with { PriorityGroupingApplied = true } : result;
    }

    /// <summary>
    /// Runs the first ordering again with the unplaced required parts moved to its front. The repair
    /// replaces the result only when strictly better; its attempt, workload and exact-placement
    /// counters are added either way.
    /// </summary>
    private CoreNestingV2Result RepairMissingParts(
        CoreNestingV2Result best,
        IReadOnlyList<PartShape> requiredParts,
        IReadOnlyList<CoreNestingV2FixedOrdering> fixedSequences,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool priorityGroupingApplied)
    {
        // Reference comparison keeps each expanded instance separate, even if two compare equal by
        // value.
        var missing = new HashSet<PartShape>(
            best.Unplaced.Where(part => !part.IsOptional),
            ReferenceEqualityComparer.Instance);
        // Repair is skipped when nothing is missing or when nothing was placed at all.
        if (missing.Count == 0 || missing.Count == requiredParts.Count)
            return best;
        // Missing parts move to the front in their original order, and the rest follow: missing C
        // in A, B, C, D gives C, A, B, D.
        var sequence = fixedSequences[0].Parts.Where(missing.Contains)
            .Concat(fixedSequences[0].Parts.Where(part => !missing.Contains(part)))
            .ToArray();
        var repaired = Execute(
            sequence,
            sheetSource,
            settings,
            null,
            cancellationToken,
            fixedSequences[0].Name,
            null,
            priorityGroupingApplied);
        // A tie keeps the original result, but the grouping flag is kept from the original either
        // way.
        var repairedWins = CoreNestingV2ConstraintPolicy.IsStrictlyBetter(repaired, best);
        return (repairedWins ? repaired : best) with
        {
            PriorityGroupingApplied = best.PriorityGroupingApplied,
            FixedSequenceAttempts = best.FixedSequenceAttempts + 1,
            Workload = best.Workload.Add(repaired.Workload.ClassifyPasses(false)),
            ExactPlacementFailureIndexHits = checked(
                best.ExactPlacementFailureIndexHits + repaired.ExactPlacementFailureIndexHits),
            ExactPlacementFailureReplayedGridPositions = checked(
                best.ExactPlacementFailureReplayedGridPositions +
                repaired.ExactPlacementFailureReplayedGridPositions)
        };
    }

    /// <summary>
    /// Evolutionary search builds a full layout per individual; it is refused once the process
    /// working set is above the machine's high-memory-load threshold.
    /// </summary>
    private static void ThrowIfWorkingSetExceedsSoftLimit(IReadOnlyList<PartShape> parts)
    {
        // A threshold of zero disables the check.
        var softLimit = GC.GetGCMemoryInfo().HighMemoryLoadThresholdBytes;
        var workingSet = Environment.WorkingSet;
        if (softLimit > 0 && workingSet > softLimit)
        {
            throw new InvalidOperationException(
                $"Evolutionary search for {parts.Count} part definitions was refused: the working set of " +
                $"{workingSet} bytes is above the soft limit of {softLimit} bytes.");
        }
    }
}
