/*
 * Builds a nesting layout in one greedy pass. It repeatedly takes the part at the front of a
 * mutable queue and commits it, trying these in order: a local complementary pair, an imported
 * pair hint, the already-used sheet tiers, one-part repair, gap fill, deferral through the
 * rollback session, and finally an empty sheet. A part that fits nowhere goes to overflow. The
 * local functions TryDefer, IsMetricBenefitingAngle and SnapshotWorkload close over the shared
 * loop state: remaining, sheets, constraints, the one-part failure cache and the counters. Every
 * commit records the part in the constraint session and clears the failure cache.
 */
using System.Diagnostics;
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    /// <summary>
    /// Runs one construction and returns the sheets, the overflow, timings, cache usage and work
    /// counters. A null fourPartImportHints falls back to _searchOptions.UseFourPartImportHints.
    /// winningSequenceName only labels the diagnostics and the result.
    /// </summary>
    private CoreNestingV2Result Execute(
        IReadOnlyList<PartShape> parts,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        IReadOnlyDictionary<string, double> preferredAngles,
        CancellationToken cancellationToken,
        string winningSequenceName = "Määrittelemätön järjestys",
        bool? fourPartImportHints = null,
        bool strictPatternBiasedCompaction = false)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // The static cache counters are read before any geometry work starts.
        // GeometryCacheUsage.During later pairs each "before" value with the counter read at the
        // end, so the result reports only usage that happened within this run.
        var geometryCacheBefore = Candidate.CacheCounters;
        var angleCacheBefore = PolygonNestingEngine.AngleCacheCounters;
        var decompositionCacheBefore = ConvexDecomposition.CacheCounters;
        var nfpCacheBefore = NoFitPolygon.CacheCounters;
        // This list is the working set of stock for the whole run. TryDefer replaces entries in it
        // in place, and the final list is returned in the result.
        var sheets = sheetSource.Create();
        // May be null, which is why every use below goes through ?. or a null check. The using
        // statement ends the sequence when the method exits.
        using var decisionSequence = CoreNestingV2DecisionDiagnostics.Begin(
            winningSequenceName,
            parts,
            sheets,
            settings,
            _searchOptions);
        // Receives each part for which both the existing-sheet search and the empty-sheet search
        // found nothing.
        var overflow = new List<PartShape>();
        var candidateChecks = 0;
        var gridCircleChecks = 0;
        var gridAreaChecks = 0;
        var nfpCandidatePositions = 0;
        var nfpRejectedCandidates = 0;
        var gridFallbacks = 0;
        var nfpElapsed = TimeSpan.Zero;
        var holeAndConcaveSearches = 0;
        var holeAndConcavePositions = 0;
        var holeAndConcaveRejected = 0;
        var holePlacements = 0;
        var concavityPlacements = 0;
        var pairHintAttempts = 0;
        var pairPlacements = 0;
        var pairHintFallbacks = 0;
        var mixedImportFailures = 0;
        var fourPartHintCandidatePositions = 0;
        var fourPartPairPlacements = 0;
        var acceptedAngles = 0;
        var acceptedPairs = 0;
        var existingSearches = 0;
        var newSearches = 0;
        var exactFailureHits = 0;
        var exactFailureReplayPositions = 0L;
        var onePartAttempts = 0;
        var onePartSuccesses = 0;
        var onePartFailureCacheHits = 0;
        long onePartFailureReplayCandidatePositions = 0;
        var onePartElapsed = TimeSpan.Zero;
        // Keyed by the part and the set of existing target sheets. Any commit changes sheet
        // contents, so a cached failure could become stale; every commit path therefore clears
        // this dictionary.
        var onePartFailureCache = new Dictionary<OnePartRepairFailureCacheKey, OnePartRepairFailureCacheEntry>();
        var onePartHostMemo = new HostSearchMemo();
        // The run cannot proceed without a policy override. Budgets and the searches below are all
        // created from this policy.
        var workloadPolicy = _searchOptions.WorkloadPolicyOverride
            ?? throw new InvalidOperationException(
                "The opening-sequence I-family diagnostic must resolve exactly one workload policy.");
        // One-part repair is capped at 2000000 candidate positions across the whole run. Once the
        // cap is hit the repair step is skipped, and the result reports a WorkBudget
        // interruption.
        var onePartBudget = workloadPolicy.CreateBudget(
            CoreNestingV2WorkUnit.OnePartRepairCandidatePosition,
            2000000);
        // Its limit is long.MaxValue, so it serves as a running count of grid positions. Its
        // Started value feeds the workload snapshot and the failure-cache entries.
        var gridCandidateCounter = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.GridCandidatePosition,
            long.MaxValue);
        var newSheetSelections = new List<CoreNestingV2NewSheetSelection>();
        // The null-forgiving uses of diagnosticStart later are reached only through diagnostics?.
        // or after a null check on diagnostics, so they run only when diagnostics was created
        // here.
        var diagnostics = _searchOptions.EnablePlacementDiagnostics ? new CoreNestingV2PlacementDiagnostics() : null;
        // Tracks which sheet each part went to, and selects existing sheet tiers and empty sheets
        // for the next part. TryDefer rebuilds it after a rollback.
        var constraints = new CoreNestingV2ConstraintSession(
            strictPatternBiasedCompaction,
            sheets);
        // Null when no construction rollback is configured. In that case every Record call is
        // skipped and TryDefer always returns false, so a new sheet is opened instead of
        // deferring. The finally block disposes it.
        var rollback = _searchOptions.ConstructionRollback?.OpenSession();
        try
        {
        // Same-sheet local passes are opt-in.
        var localPlacements = _searchOptions.PlacementStrategies;
        // With gap fill on, every sheet gets the exact failure index before the loop starts. The
        // other strategies enable it only on the sheet that receives a commit.
        if (localPlacements.HasFlag(CoreNestingV2LocalPlacementStrategies.GapFill))
        {
            foreach (var sheet in sheets)
            {
                sheet.EnableExactPlacementFailureIndex();
            }
        }
        // These per-run counters feed SnapshotWorkload. Each local strategy also has its own run
        // cap checked at its call site.
        var localPairCalls = 0;
        var localPairPlacements = 0;
        var localMixedPairs = 0;
        var lookaheadRuns = 0;
        var lookaheadSearches = 0;
        var lookaheadChanges = 0;
        var gapFillRuns = 0;
        var gapFillSearches = 0;
        var gapFillPlacements = 0;
        var gapFillIndexHits = 0;
        // Caps candidate positions for complementary-pair searches at 8192 for the whole run.
        // Searches receive a callback returning false once the budget is denied, and the entry
        // condition at the loop head stops new calls.
        var localPairBudget = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.LocalPairCandidatePosition,
            8192);
        // Lookahead has its own separate budget of 8192 positions, so exhausting it does not
        // affect pair or gap-fill searches.
        var lookaheadBudget = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.LocalLookaheadCandidatePosition,
            8192);
        // Null unless the research switch is on. When null, futureSession?.Improve yields null and
        // the ordinary single-placement path runs.
        var futureSession = FuturePlacementResearch.Enabled
            ? new FuturePlacementResearch.Session(8, 32768)
            : null;
        // Gap fill is capped at 4096 positions, in addition to the limit of eight runs checked
        // where it is invoked.
        var gapFillBudget = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.LocalGapFillCandidatePosition,
            4096);

        // The queue is a fresh list in either case, so removals never touch the caller's parts.
        // The switch chooses between the host/filler ordering and the input order.
        var remaining = (RotationExperimentSwitches.FillerFollowsHost
            ? HostFillerPairs.Order(parts, settings)
            : parts.ToList())!;
        // Holds the Index of the sheet most recently returned by a rollback, or -1 before any
        // rollback. Deferral diagnostics report it plus one, so 0 means no rollback has happened
        // yet.
        var rollbackSheetIndex = -1;
        if (decisionSequence is not null)
        {
            // The sequence keeps references to the live queue and to SnapshotWorkload, so whenever
            // it reads them it sees current values rather than a copy taken here.
            decisionSequence.Remaining = remaining;
            decisionSequence.Workload = SnapshotWorkload;
        }

        // Every path through the body either removes at least one entry from remaining or, through
        // TryDefer, removes the front part. That is what lets the loop end.
        while (remaining.Count > 0)
        {
            // A candidate NFP or pair cannot span interruption or a stock swap.
            NestingRunProtection.CaptureActive(sheets, nameof(Execute));
            DeferredSheetStock.Reify(sheets);
            // Cancellation is checked once per decision, after stock is reified, so an exception
            // never leaves a half-committed pair.
            cancellationToken.ThrowIfCancellationRequested();
            // The front part is always the one being placed. Partner indices are always greater
            // than zero, so the partner is removed before index 0 to keep its index valid.
            var part = remaining[0];
            // One complete construction decision is one transaction.
            using var decisionScope = decisionSequence?.BeginPart(part);

            // Local pairing is tried at most 12 times per run, only while its budget allows, and
            // only when there is at least one other part to pair with.
            if (localPlacements.HasFlag(CoreNestingV2LocalPlacementStrategies.ComplementaryPairs)
                && localPairCalls < 12 && !localPairBudget.WasDenied && remaining.Count > 1)
            {
                CoreNestingV2ComplementaryPairs.Placement? localPair = null;
                // Existing sheet tiers are tried first, then one tier of empty sheets appended at
                // the end. The first tier that yields a proposal wins, and only the last three
                // sheets of a tier are searched.
                foreach (var targetSheets in constraints.SelectExistingSheetTiers(part, sheets)
                             .Concat([constraints.SelectEmptySheets(part, sheets)]))
                {
                    // continue instead of break, so that empty tiers are skipped. Once the call
                    // cap or budget is hit, the remaining tiers fall through without searching.
                    if (targetSheets.Count == 0 || localPairCalls >= 12 || localPairBudget.WasDenied)
                    {
                        continue;
                    }
                    localPairCalls++;
                    var localPairSearch = CoreNestingV2ComplementaryPairs.Search(
                        part,
                        remaining,
                        targetSheets.TakeLast(3).ToArray(),
                        settings,
                        workloadPolicy,
                        cancellationToken,
                        () => !localPairBudget.WasDenied);
                    if (localPairSearch.Proposal is { } localPairCandidate)
                    {
                        localPair = localPairCandidate;
                        break;
                    }
                }
                if (localPair is not null)
                {
                    var proposal = localPair;
                    // If the pair would open an unused sheet and a rollback can defer the part
                    // instead, the pair is dropped. TryDefer has already removed the part from the
                    // queue.
                    if (!proposal.Sheet.IsUsed && TryDefer(part))
                    {
                        continue;
                    }
                    var pairPlacement = new SheetPairPlacement(
                        proposal.Sheet,
                        proposal.CandidateA,
                        proposal.CandidateB,
                        proposal.AX,
                        proposal.AY,
                        proposal.BX,
                        proposal.BY,
                        false);
                    // IsUsed is read before the Add calls below, so it reflects whether this pair
                    // opens the sheet.
                    if (!proposal.Sheet.IsUsed)
                    {
                        newSheetSelections.Add(pairPlacement.ToNewSheetSelection(
                            part.Id + GeometryText.A("李㏨㈜㈸㈷㈵㈰㈳㈱㈫㈱㈠"
                                ,"魢癌瑠瑠琐瘌砢盐睜睦罨磜睪矤盦脌施眔聺瘚穔珬匶琐盀疀眐睡睞皠耮砚聜眐眨皐瘒硶詈矒矰眐睨皘钶罜睪")
                            + remaining[proposal.PartnerIndex].Id));
                    }
                    // The selected pair is a complete placement, not a candidate score.
                    // Put it through the same validation and sheet geometry as every
                    // other placement before its members are removed from the queue.
                    proposal.Sheet.Add(PlacedPart.Create(
                        proposal.CandidateA,
                        proposal.AX,
                        proposal.AY));
                    proposal.Sheet.Add(PlacedPart.Create(
                        proposal.CandidateB,
                        proposal.BX,
                        proposal.BY));
                    // The two placements just added are the last two entries of Placed, A first
                    // and then B.
                    rollback?.Record(proposal.Sheet.Placed[^2]);
                    rollback?.Record(proposal.Sheet.Placed[^1]);
                    proposal.Sheet.EnableExactPlacementFailureIndex();
                    // Both members are recorded against the same sheet so that later tier
                    // selection takes the pair into account.
                    constraints.Record(part, proposal.Sheet);
                    constraints.Record(remaining[proposal.PartnerIndex], proposal.Sheet);
                    // Partner first, then the front entry. Example: with remaining [P, X, Q] and
                    // PartnerIndex 2, RemoveAt(2) then RemoveAt(0) leaves [X]. Removing index 0
                    // first would shift Q to index 1 and remove X instead.
                    remaining.RemoveAt(proposal.PartnerIndex);
                    remaining.RemoveAt(0);
                    // Sheet contents changed, so every cached one-part repair failure is stale.
                    onePartFailureCache.Clear();
                    localPairPlacements++;
                    if (proposal.IsMixed)
                    {
                        localMixedPairs++;
                    }
                    continue;
                }
            }

            // A partnerIndex of -1 means no partner was found. Because index 0 is the part itself,
            // a valid partner is always at 1 or above.
            var partnerIndex = -1;
            PartPairTemplate? imported = null;
            IReadOnlyList<PartPairTemplate>? alternatives = null;
            PartFourTemplate? imported4 = null;
            var usesMixedImport = false;
            if (_searchOptions.UseImportPairHints)
            {
                // Pre-nesting analysis supplies the pair template, alternative templates and a
                // four-part template for this part.
                var profile = PartPreNestingAnalyzer.Analyze(
                    part,
                    settings,
                    cancellationToken,
                    workloadPolicy);
                imported = profile.PairTemplate;
                // Alternatives are passed on only when the portfolio research switch is on and
                // there is more than one alternative to choose from.
                if (PairPortfolioResearch.Enabled
                    && profile.PairAlternatives.Count > 1)
                {
                    alternatives = profile.PairAlternatives;
                }
                decisionSequence?.RecordProfile(profile);
                if (fourPartImportHints ?? _searchOptions.UseFourPartImportHints)
                    imported4 = profile.FourPartTemplate;
                if (imported is not null)
                {
                    // A partner is sought only when an imported template exists; otherwise
                    // partnerIndex stays -1.
                    partnerIndex = FindMixedPartnerIndex(remaining, part);
                }
                // The mixed-shape fallback stops after four failures. The counter is reset to 0
                // when a mixed pair is committed, so the limit applies to failures that follow one
                // another without a success.
                if (partnerIndex < 0 && RotationExperimentSwitches.MixedShapePairHints
                    && mixedImportFailures < 4)
                {
                    (partnerIndex, imported) = FindMixedFourPartner(
                        remaining,
                        part,
                        sheets,
                        settings,
                        () => TryDefer(remaining[0]),
                        cancellationToken);
                    if (imported is null)
                    {
                        mixedImportFailures += 1;
                    }
                    else
                    {
                        // A mixed template replaces the part's own template, so the part's
                        // alternatives and four-part template no longer apply and are cleared.
                        usesMixedImport = true;
                        alternatives = null;
                        imported4 = null;
                    }
                }
            }
            if (imported is not null
                && partnerIndex >= 1)
            {
                pairHintAttempts++;
                var partner = remaining[partnerIndex];
                // Updates the shared search counters by reference. When alternatives exist, it
                // also receives up to three other queued parts, excluding the partner and any part
                // with the same Id as this one.
                var pair = FindPairPlacement(
                    part,
                    partner,
                    imported,
                    imported4,
                    sheets,
                    settings,
                    constraints,
                    ref existingSearches,
                    ref newSearches,
                    ref fourPartHintCandidatePositions,
                    cancellationToken,
                    alternatives,
                    alternatives is null
                        ? null
                        : remaining.Where((other, index) => index != partnerIndex && other.Id != part.Id).Take(3).ToArray());
                if (pair is not null)
                {
                // Same rule as for local pairs: a pair that would open a new sheet gives way to a
                // successful deferral.
                if (!pair.Sheet.IsUsed && TryDefer(part))
                {
                    continue;
                }
                if (!pair.Sheet.IsUsed)
                {
                    newSheetSelections.Add(pair.ToNewSheetSelection(
                        part.Id + GeometryText.A("李㏨㈜㈸㈷㈵㈰㈳㈱㈫㈱㈠"
                            ,"魢癌瑠瑠琐瘌砢盐睜睦罨磜睪矤盦脌施眔聺瘚穔珬匶琐盀疀眐睡睞皠耮砚聜眐眨皐瘒硶詈矒矰眐睨皘钶罜睪")
                        + partner.Id));
                }
                pair.Sheet.Add(PlacedPart.Create(
                    pair.CandidateA,
                    pair.AX,
                    pair.AY));
                pair.Sheet.Add(PlacedPart.Create(
                    pair.CandidateB,
                    pair.BX,
                    pair.BY));
                // Both placements go into the rollback session so that a later deferral can undo
                // them.
                rollback?.Record(pair.Sheet.Placed[^2]);
                rollback?.Record(pair.Sheet.Placed[^1]);
                // The exact failure index is turned on only if some local placement strategy is
                // active.
                if (localPlacements != CoreNestingV2LocalPlacementStrategies.None)
                {
                    pair.Sheet.EnableExactPlacementFailureIndex();
                }
                constraints.Record(part, pair.Sheet);
                constraints.Record(partner, pair.Sheet);
                // Each member is tested separately. acceptedAngles counts the qualifying members,
                // and acceptedPairs counts the pair once if at least one member qualifies.
                var angleA = IsMetricBenefitingAngle(part, pair.CandidateA.AngleDegrees, settings);
                var angleB = IsMetricBenefitingAngle(partner, pair.CandidateB.AngleDegrees, settings);
                acceptedAngles += (angleA ? 1 : 0) + (angleB ? 1 : 0);
                if (angleA || angleB)
                {
                    acceptedPairs++;
                }
                // Partner before the front entry, for the same index reason as the local-pair
                // commit.
                remaining.RemoveAt(partnerIndex);
                remaining.RemoveAt(0);
                onePartFailureCache.Clear();
                pairPlacements++;
                if (pair.FromFourPartHint)
                {
                    fourPartPairPlacements++;
                }
                if (usesMixedImport)
                {
                    mixedImportFailures = 0;
                }
                continue;
                }
                // No pair could be placed. The part continues alone through the single-part search
                // below.
                pairHintFallbacks++;
                if (usesMixedImport)
                {
                    mixedImportFailures += 1;
                }
            }

            // Existing sheet tiers in priority order. distinctTargets flattens them and removes
            // duplicates by sheet Index; it is used for diagnostics, for the repair cache key, and
            // to gate repair and gap fill.
            var targetSets = constraints.SelectExistingSheetTiers(part, sheets);
            var distinctTargets = targetSets.SelectMany(static sheets => sheets)
                .DistinctBy(static sheet => sheet.Index)
                .ToArray();
            var diagnosticStart = diagnostics?.CreateAttempt(part, distinctTargets);
            SheetPlacement? placement = null;
            // Tiers are searched in order and the first placement stops the search.
            // existingSearches counts every sheet handed to FindPlacement, including tiers that
            // fail.
            foreach (var targetSheets in targetSets)
            {
                existingSearches += targetSheets.Count;
                placement = FindPlacement(
                    part,
                    targetSheets,
                    settings,
                    preferredAngles,
                    ref candidateChecks,
                    ref gridCircleChecks,
                    ref gridAreaChecks,
                    ref nfpCandidatePositions,
                    ref nfpRejectedCandidates,
                    ref gridFallbacks,
                    ref nfpElapsed,
                    ref holeAndConcaveSearches,
                    ref holeAndConcavePositions,
                    ref holeAndConcaveRejected,
                    ref exactFailureHits,
                    ref exactFailureReplayPositions,
                    diagnostics,
                    diagnosticStart,
                    gridCandidateCounter,
                    cancellationToken);
                if (placement is not null)
                {
                    break;
                }
            }

            // With no spot on an existing sheet, the fallbacks run in this order: one-part repair,
            // gap fill, deferral, then an empty sheet.
            if (placement is null)
            {
                // Repair needs at least one existing target sheet and an undenied budget. Once the
                // run-wide cap is reached, this step is skipped for all later parts.
                if (_searchOptions.UseOnePartNewSheetRepair
                    && distinctTargets.Length > 0
                    && !onePartBudget.WasDenied)
                {
                    onePartAttempts++;
                    var onePartWatch = Stopwatch.StartNew();
                    var onePartKey = CreateOnePartRepairFailureCacheKey(
                        part,
                        distinctTargets);
                    CoreNestingV2OnePartRepair.Outcome? onePartRepair = null;
                    // A cached failure is reused only if its recorded cost can still be charged to
                    // the budgets. Otherwise the search runs again.
                    if (onePartFailureCache.TryGetValue(
                        onePartKey,
                        out var cachedOnePartFailure)
                        && TryConsumeCachedOnePartRepairFailureBudget(
                            cachedOnePartFailure,
                            onePartBudget,
                            gridCandidateCounter))
                    {
                        // Caching skips only an identical surrounding-sheet scan. The
                        // construction continues immediately to the ordinary new-sheet path.
                        onePartFailureCacheHits++;
                        onePartFailureReplayCandidatePositions +=
                            cachedOnePartFailure.CandidatePositions;
                    }
                    else
                    {
                        // Both counters are sampled before the search. Their differences give the
                        // cost stored with a failure entry.
                        using var onePartSearch = NestingWorkContext.Phase("One-part repair");
                        var beforeOnePart = onePartBudget.Started;
                        var beforeOnePartGrid = gridCandidateCounter.Started;
                        onePartRepair = CoreNestingV2OnePartRepair.TryAvoidNewSheet(
                            distinctTargets,
                            part,
                            settings,
                            cancellationToken,
                            onePartBudget,
                            gridCandidateCounter,
                            maximumBlockers: 18,
                            // A blocker compared with itself in place always reaches its own
                            // interior, so in a continuation no blocker moves to another sheet.
                            canRelocateBlockerToOtherSheet: sheetSource.IsContinuation
                                ? static currentPiece => false
                                : null,
                            hostSearches: onePartHostMemo);
                        // A failure is cached only when the budget was not denied, because a
                        // budget-cut search might have succeeded. When the cache is full it is
                        // emptied entirely rather than trimmed.
                        if (onePartRepair is null && !onePartBudget.WasDenied)
                        {
                            if (onePartFailureCache.Count >= MaximumOnePartRepairFailureCacheEntries)
                            {
                                onePartFailureCache.Clear();
                            }
                            onePartFailureCache[onePartKey] = new OnePartRepairFailureCacheEntry(
                                onePartBudget.Started - beforeOnePart,
                                gridCandidateCounter.Started - beforeOnePartGrid);
                        }
                    }
                    onePartWatch.Stop();
                    onePartElapsed += onePartWatch.Elapsed;
                    // A successful repair has already placed the part on a sheet, so this branch
                    // adds nothing itself. It only updates counters and diagnostics and removes
                    // the front entry.
                    if (onePartRepair is not null)
                    {
                        // A successful repair may remove sheet previously scanned.
                        // Later failures must not reuse cache keys evaluated earlier.
                        rollback?.Reset();
                        onePartSuccesses++;
                        onePartFailureCache.Clear();
                        if (IsMetricBenefitingAngle(
                            part,
                            onePartRepair.Value.Candidate.AngleDegrees,
                            settings))
                        {
                            acceptedAngles++;
                        }
                        // Sheet numbers in diagnostics are the sheet Index plus one.
                        diagnostics?.AddDecision(
                            diagnosticStart!,
                            onePartRepair.Value.Sheet.Index + 1,
                            openedNewSheet: false);
                        remaining.RemoveAt(0);
                        continue;
                    }
                }

                // Gap fill runs at most eight times per run. It may place any queued part, not
                // only the current one, so the loop restarts and the front part is tried again if
                // it was not the one placed.
                if (localPlacements.HasFlag(CoreNestingV2LocalPlacementStrategies.GapFill)
                    && gapFillRuns < 8 && !gapFillBudget.WasDenied && distinctTargets.Length > 0)
                {
                    gapFillRuns++;
                    var gapFill = CoreNestingV2GapFill.TryPlaceFirstRemaining(
                        remaining,
                        sheets,
                        constraints,
                        settings,
                        _searchOptions,
                        cancellationToken,
                        () => !gapFillBudget.WasDenied);
                    gapFillSearches += gapFill.Searches;
                    gapFillIndexHits += gapFill.IndexHits;
                    if (gapFill.Proposal is { } gapPlacement)
                    {
                        gapPlacement.Sheet.Add(PlacedPart.Create(
                            gapPlacement.Candidate,
                            gapPlacement.X,
                            gapPlacement.Y));
                        rollback?.Record(gapPlacement.Sheet.Placed[^1]);
                        gapPlacement.Sheet.EnableExactPlacementFailureIndex();
                        // Recorded via RemainingIndex, because the placed part can differ from the
                        // front part.
                        constraints.Record(remaining[gapPlacement.RemainingIndex], gapPlacement.Sheet);
                        remaining.RemoveAt(gapPlacement.RemainingIndex);
                        onePartFailureCache.Clear();
                        gapFillPlacements++;
                        continue;
                    }
                }

                // Deferral is tried before an empty sheet is opened. On success, the part has
                // already been removed from the queue by TryDefer.
                if (TryDefer(part))
                {
                    if (diagnostics is not null)
                    {
                        diagnostics.AddDecision(diagnosticStart!, rollbackSheetIndex + 1, openedNewSheet: false);
                    }
                    continue;
                }

                // Last resort for this part: the empty sheets the constraint session allows,
                // counted in newSearches.
                var newSheets = constraints.SelectEmptySheets(part, sheets).ToArray();
                if (diagnosticStart is not null)
                {
                    diagnosticStart.UnopenedSheetsTried = newSheets.Length;
                }
                newSearches += newSheets.Length;
                placement = FindPlacement(
                    part,
                    newSheets,
                    settings,
                    preferredAngles,
                    ref candidateChecks,
                    ref gridCircleChecks,
                    ref gridAreaChecks,
                    ref nfpCandidatePositions,
                    ref nfpRejectedCandidates,
                    ref gridFallbacks,
                    ref nfpElapsed,
                    ref holeAndConcaveSearches,
                    ref holeAndConcavePositions,
                    ref holeAndConcaveRejected,
                    ref exactFailureHits,
                    ref exactFailureReplayPositions,
                    diagnostics,
                    diagnosticStart,
                    gridCandidateCounter,
                    cancellationToken);
            }

            // Both the existing-sheet and empty-sheet searches failed, so the part is dropped into
            // overflow and the loop moves on.
            if (placement is null)
            {
                overflow.Add(part);
                diagnostics?.AddDecision(diagnosticStart!, null, false);
                remaining.RemoveAt(0);
                continue;
            }

            // The future session may replace the chosen spot with a first placement plus further
            // placements taken from the queue.
            var futureDecision = futureSession?.Improve(
                placement.Sheet,
                placement.Candidate,
                placement.X,
                placement.Y,
                remaining,
                settings,
                cancellationToken);
            if (futureDecision is { } futurePlacement)
            {
                var openedFutureSheet = !placement.Sheet.IsUsed;
                if (openedFutureSheet)
                {
                    // The new-sheet record takes its position from the first future placement's
                    // MinX and MinY rather than from the original X and Y.
                    newSheetSelections.Add((placement
                        with { X = futurePlacement.First.MinX, Y = futurePlacement.First.MinY })
                        .ToNewSheetSelection(part.Id));
                }
                // The first placement and every following placement are committed to the same
                // sheet, each recorded in the rollback session and the constraint session.
                foreach (var futureCommit in new[] { futurePlacement.First }.Concat(
                    futurePlacement.Following.Select(static follow => follow.Placement)))
                {
                    placement.Sheet.Add(futureCommit);
                    rollback?.Record(futureCommit);
                    constraints.Record(futureCommit.Candidate.Part, placement.Sheet);
                }
                placement.Sheet.EnableExactPlacementFailureIndex();
                onePartFailureCache.Clear();
                diagnostics?.AddDecision(
                    diagnosticStart!, placement.Sheet.Index + 1, openedNewSheet: openedFutureSheet);
                // Indices are removed in descending order so that each removal leaves the smaller
                // indices unchanged. Example: followers at 3 and 1 are removed as 3 and then 1,
                // and then index 0 is removed.
                foreach (var followIndex in futurePlacement.Following
                    .Select(static follow => follow.RemainingIndex)
                    .OrderDescending())
                {
                    remaining.RemoveAt(followIndex);
                }
                remaining.RemoveAt(0);
                continue;
            }

            // Lookahead looks at up to the next eight queued parts and can shift only the X and Y
            // of the current placement. A run counts toward the limit of eight only if it examined
            // some positions.
            if (localPlacements.HasFlag(CoreNestingV2LocalPlacementStrategies.Lookahead)
                && lookaheadRuns < 8 && !lookaheadBudget.WasDenied && remaining.Count > 1)
            {
                var currentSheet = placement.Sheet;
                var currentCandidate = placement.Candidate;
                var bottomLeftX = placement.X;
                var bottomLeftY = placement.Y;
                var lookahead = CoreNestingV2PlacementLookahead.Evaluate(
                    currentSheet,
                    currentCandidate,
                    bottomLeftX,
                    bottomLeftY,
                    remaining.Skip(1).Take(8).ToArray(),
                    settings,
                    cancellationToken,
                    () => !lookaheadBudget.WasDenied);
                if (lookahead.CandidatePositions > 0)
                {
                    lookaheadRuns++;
                }
                lookaheadSearches += lookahead.Attempts;
                if (lookahead.Improved)
                {
                    placement = placement with
                    {
                        X = lookahead.Position.X,
                        Y = lookahead.Position.Y
                    };
                    lookaheadChanges++;
                }
            }

            // Read before Add, for the same reason as in the pair paths.
            var openedNewSheet = !placement.Sheet.IsUsed;
            if (openedNewSheet)
            {
                newSheetSelections.Add(placement.ToNewSheetSelection(part.Id));
            }
            PlacementTrace?.Invoke(
                part.Id,
                placement.Sheet.Index,
                placement.Candidate.AngleDegrees,
                placement.X,
                placement.Y,
                placement.Source.ToString());
            // Evaluated before the part is added to the sheet. It counts a hole placement found by
            // any search, not only by the hole search.
            var isHolePlacement = settings.AllowHoleNesting
                && HoleAndConcavityPlacementSearch.IsInsidePlacedHole(
                    placement.Candidate,
                    placement.X,
                    placement.Y,
                    placement.Sheet,
                    settings.MinGap);
            placement.Sheet.Add(PlacedPart.Create(
                placement.Candidate,
                placement.X,
                placement.Y));
            // The just-added part is the last entry of Placed.
            rollback?.Record(placement.Sheet.Placed[^1]);
            if (localPlacements != CoreNestingV2LocalPlacementStrategies.None)
            {
                placement.Sheet.EnableExactPlacementFailureIndex();
            }
            onePartFailureCache.Clear();
            constraints.Record(part, placement.Sheet);
            if (IsMetricBenefitingAngle(part, placement.Candidate.AngleDegrees, settings))
            {
                acceptedAngles++;
            }
            // Counted when either the placement source says Hole or the geometry lies inside a
            // placed hole.
            if (placement.Source == CoreNestingV2PlacementSource.Hole || isHolePlacement)
            {
                holePlacements++;
            }
            if (placement.Source == CoreNestingV2PlacementSource.Concavity)
            {
                concavityPlacements++;
            }
            diagnostics?.AddDecision(diagnosticStart!, placement.Sheet.Index + 1, openedNewSheet: openedNewSheet);
            remaining.RemoveAt(0);

            // Asks the rollback session for a rebuilt sheet. On success it swaps that sheet into
            // the list by matching Index, drops the part from the queue, and rebuilds the
            // constraint session from scratch. It returns false when there is no session or the
            // rollback yields nothing.
            bool TryDefer(PartShape deferredPart)
            {
                // One complete exact construction is committed before it defers.
                if (rollback?.TryRollback(
                    deferredPart,
                    sheets,
                    settings,
                    _searchOptions,
                    cancellationToken) is not { } rolledBack)
                {
                    return false;
                }
                rollbackSheetIndex = rolledBack.Index;
                // The replacement keeps the Index of the sheet it replaces, so lookup is by Index
                // rather than by list position.
                sheets[sheets.FindIndex(sheet => sheet.Index == rolledBack.Index)] = rolledBack;
                remaining.Remove(deferredPart);
                // The old session's records refer to the pre-rollback sheets, so a new session is
                // built over the current list.
                constraints = new CoreNestingV2ConstraintSession(
                    strictPatternBiasedCompaction,
                    sheets);
                foreach (var committedPart in remaining)
                {
                    constraints.Record(committedPart, sheets[0]);
                }
                // The sheets changed, so cached repair failures no longer apply.
                onePartFailureCache.Clear();
                return true;
            }
        }

        totalStopwatch.Stop();
        // Stock is reified once more after the loop, so the returned sheets are materialized even
        // if the last iteration changed them.
        DeferredSheetStock.Reify(sheets);
        NestingRunProtection.CaptureActive(sheets, nameof(Execute));
        return new CoreNestingV2Result(
            sheets,
            overflow,
            totalStopwatch.Elapsed,
            totalStopwatch.Elapsed,
            candidateChecks,
            gridCircleChecks,
            gridAreaChecks,
            new GeometryCacheProfile(
                GeometryCacheUsage.During(
                    geometryCacheBefore,
                    Candidate.CacheCounters),
                GeometryCacheUsage.During(
                    angleCacheBefore,
                    PolygonNestingEngine.AngleCacheCounters),
                GeometryCacheUsage.During(
                    decompositionCacheBefore,
                    ConvexDecomposition.CacheCounters),
                GeometryCacheUsage.During(
                    nfpCacheBefore,
                    NoFitPolygon.CacheCounters)))
        {
            ExistingSheetSearches = existingSearches,
            NewSheetSearches = newSearches,
            ExactPlacementFailureIndexHits = exactFailureHits,
            ExactPlacementFailureReplayedGridPositions = exactFailureReplayPositions,
            NfpCandidatePositions = nfpCandidatePositions,
            NfpRejectedCandidates = nfpRejectedCandidates,
            GridFallbacks = gridFallbacks,
            NfpElapsed = nfpElapsed,
            HoleAndConcavitySearches = holeAndConcaveSearches,
            HoleAndConcavityCandidatePositions = holeAndConcavePositions,
            HoleAndConcavityRejectedCandidates = holeAndConcaveRejected,
            HolePlacements = holePlacements,
            ConcavityPlacements = concavityPlacements,
            PairHintAttempts = pairHintAttempts,
            PairPlacements = pairPlacements,
            PairHintFallbacks = pairHintFallbacks,
            FourPartHintCandidatePositions = fourPartHintCandidatePositions,
            FourPartPairPlacements = fourPartPairPlacements,
            AdaptiveAnglePlacements = acceptedAngles,
            AdaptivePairPlacements = acceptedPairs,
            OnePartRepairAttempts = onePartAttempts,
            OnePartRepairSuccesses = onePartSuccesses,
            OnePartRepairFailureCacheHits = onePartFailureCacheHits,
            OnePartRepairFailureCacheReplayedCandidatePositions =
                onePartFailureReplayCandidatePositions,
            OnePartRepairElapsed = onePartElapsed,
            NewSheetSelections = newSheetSelections,
            PlacementDiagnostics = diagnostics,
            WinningSequenceName = winningSequenceName,
            Workload = SnapshotWorkload(),
            InterruptionCause = onePartBudget.WasDenied
                ? CoreNestingV2InterruptionCause.WorkBudget
                : CoreNestingV2InterruptionCause.None
        };

        // Tests whether the part at this angle and a copy turned a further 90 degrees can be
        // translated so that at least two segment pairs touch. Each translation tried places the
        // start of one rotated edge onto the start of one original edge, and the test stops at the
        // first match.
        bool IsMetricBenefitingAngle(
            PartShape partShape,
            double angle,
            NestingSettings pieceSettings)
        {
            // Each angle query owns its own bounded angle cache. Keep this
            // call outside the selected candidate's validation window.
            using var search = NestingWorkContext.Phase("Angle contact check");
            // Each combination of offset and contact count compares every edge with every edge, so
            // the cost grows with the fourth power of the edge count.
            var source = Candidate.Create(partShape, angle).OutlineEdges;
            var source90 = Candidate.Create(partShape, angle + 90.0).OutlineEdges;
            for (var contactIndex = 0; contactIndex < source.Length; contactIndex++)
            {
                for (
                    var firstIndex = source90.Length - 1;
                    firstIndex >= 0;
                    firstIndex--)
                {
                    if (CountContacts(
                        source,
                        source90,
                        source[contactIndex].X1 - source90[firstIndex].X1,
                        source[contactIndex].Y1 - source90[firstIndex].Y1)
                        >= 2)
                    {
                        return true;
                    }
                }
            }
            return false;

            // Pairs of touching segments of the part and the translated rotated copy; counting
            // stops at two.
            static int CountContacts(Edge[] part, Edge[] copy, double offsetX, double offsetY)
            {
                var contacts = 0;
                foreach (var a in part)
                {
                    foreach (var b in copy)
                    {
                        if (GeometryMath.SegmentSegmentDistanceSquared(
                                a.X1, a.Y1, a.X2, a.Y2,
                                b.X1 + offsetX, b.Y1 + offsetY, b.X2 + offsetX, b.Y2 + offsetY) <= 1e-12 &&
                            ++contacts >= 2)
                        {
                            return contacts;
                        }
                    }
                }
                return contacts;
            }
        }

        // Reads the counters at the time of the call. The decision sequence can therefore call it
        // mid-run, and the final result calls it after the loop. Rollback and future-session
        // snapshots are added when those sessions exist.
        CoreNestingV2WorkloadSnapshot SnapshotWorkload()
        {
            return CoreNestingV2WorkloadSnapshot.Create(
                (CoreNestingV2WorkUnit.NestingPass, 1),
                (CoreNestingV2WorkUnit.PlacementCandidateCheck, candidateChecks),
                (CoreNestingV2WorkUnit.NfpCandidatePosition, nfpCandidatePositions),
                (CoreNestingV2WorkUnit.GridFallbackSearch, gridFallbacks),
                (CoreNestingV2WorkUnit.GridCandidatePosition, gridCandidateCounter.Started),
                (CoreNestingV2WorkUnit.HoleAndConcavityCandidatePosition, holeAndConcavePositions),
                (CoreNestingV2WorkUnit.PairHintAttempt, pairHintAttempts),
                (CoreNestingV2WorkUnit.FourPartHintCandidatePosition, fourPartHintCandidatePositions),
                (CoreNestingV2WorkUnit.OnePartRepairAttempt, onePartAttempts),
                (CoreNestingV2WorkUnit.OnePartRepairCandidatePosition, onePartBudget.Started),
                (CoreNestingV2WorkUnit.LocalPairSearch, localPairCalls),
                (CoreNestingV2WorkUnit.LocalPairPlacement, localPairPlacements),
                (CoreNestingV2WorkUnit.LocalMixedPairPlacement, localMixedPairs),
                (CoreNestingV2WorkUnit.LocalPairCandidatePosition, localPairBudget.Started),
                (CoreNestingV2WorkUnit.LocalLookaheadSearch, lookaheadSearches),
                (CoreNestingV2WorkUnit.LocalLookaheadChanged, lookaheadChanges),
                (CoreNestingV2WorkUnit.LocalLookaheadCandidatePosition, lookaheadBudget.Started),
                (CoreNestingV2WorkUnit.LocalGapFillSearch, gapFillSearches),
                (CoreNestingV2WorkUnit.LocalGapFillPlacement, gapFillPlacements),
                (CoreNestingV2WorkUnit.LocalGapFillIndexHit, gapFillIndexHits),
                (CoreNestingV2WorkUnit.LocalGapFillCandidatePosition, gapFillBudget.Started))
                .Add(rollback?.Snapshot() ?? CoreNestingV2WorkloadSnapshot.Empty)
                .Add(futureSession?.Snapshot() ?? CoreNestingV2WorkloadSnapshot.Empty);
        }
        }
        finally
        {
            // Runs even when cancellation or an exception ends the construction early.
            rollback?.Dispose();
        }
    }

}
