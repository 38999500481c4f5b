/*
 * Polishes a finished nesting result in up to five stages: long-strip repacking, mixed-sheet
 * moves, per-sheet compaction, top-left settlement and a terminal pair repack, each switched by a
 * flag or a policy default. Each stage reads the layout left by the one before it, so their order
 * matters. Compaction and settlement work on a fixed snapshot in parallel, and compaction
 * proposals are then accepted one at a time in sheet order against the current layout. The
 * returned result carries timing, acceptance counts and extra text appended to the incoming phase
 * breakdown.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Final layout-only packing polish bounded by the incumbent sheet count.</summary>
internal static class ProductionPackingFinish
{
    /// <summary>
    /// Attaches empty finish metrics (zero time, no strip change, no sheets removed, no rows) and
    /// leaves the layout as it is.
    /// </summary>
    internal static CoreNestingV2Result Apply(CoreNestingV2Result result) =>
        result with { PackingFinish = new PackingFinishMetrics(0, false, 0, Array.Empty<SheetFinishRow>()) };

    /// <summary>
    /// Null flags fall back to policy defaults; mixed sheets default on only when long strips and
    /// every-sheet polish are both on and the mixed-sheet policy allows it.
    /// </summary>
    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result current,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken token,
        bool? useLongStrips = null,
        bool? polishEverySheet = null,
        bool? useMixedSheets = null,
        bool? useTerminalPairRepack = null)
    {
        token.ThrowIfCancellationRequested();
        // The cache statistics reported at the end are read from PairGeometryWork.Current while
        // this scope is still open.
        using var pairWork = PairGeometryWork.Create();
        bool longStrips = useLongStrips ?? PackingFinishPolicy.LongStrips;
        bool everySheet = polishEverySheet ?? PackingFinishPolicy.EverySheet;
        bool mixed = useMixedSheets ?? (longStrips && everySheet && PackingFinishPolicy.MixedSheets);
        bool terminal = useTerminalPairRepack ?? TerminalPairRepackPolicy.Enabled;
        // With every stage off, the input is returned as it is, with no finish metrics or timing
        // added.
        if (!longStrips && !everySheet && !mixed && !terminal)
        {
            return current;
        }
        // Results built from repeated set copies are not polished and only get empty finish
        // metrics.
        if (current.RepeatedSetCopies > 0)
        {
            return Apply(current);
        }
        // A work context is created only when none is active and parallel finishing is enabled.
        // Only a context created here is disposed in the finally block.
        var finishWorkContext = NestingWorkContext.Current is null && ParallelSheetFinish.Enabled
            ? new NestingWorkContext(options.ResolvedResourceDecision)
            : null;
        try
        {
        var stopwatch = Stopwatch.StartNew();
        var result = current with { UseVerifiedRemnantMetrics = true };
        bool longStripAccepted = false;
        var sheetRows = new List<SheetFinishRow>();
        if (longStrips)
        {
            // Beam search is off for this strip pass, and its sheets replace the current ones only
            // if it reports acceptance.
            var strips = LongStripPackingResearch.Apply(result.Sheets, settings, token, includeBeamSearch: false);
            if (strips.Accepted)
            {
                result = result with { Sheets = strips.Sheets };
                longStripAccepted = true;
            }
        }
        MixedSheetFinishMetrics? mixedMetrics = null;
        if (mixed)
        {
            // The mixed-sheet result is taken whole; its metrics record how many moves it
            // accepted.
            var mixedResult = MixedSheetPackingFinish.Apply(result, settings, token);
            result = mixedResult.Result;
            mixedMetrics = mixedResult.Metrics;
        }
        if (everySheet)
        {
            // Only used sheets are polished, in ascending index order, and this order also sets
            // the order in which proposals are applied below.
            var indexes = result.Sheets.Where(s => s.IsUsed).Select(s => s.Index).Order().ToArray();
            // All workers read this fixed snapshot, so proposals made in parallel never see each
            // other's changes.
            var sourceLayout = result;
            var proposals = new (SheetInstance Source, CoreNestingV2Result Compacted, string Method, double Seconds)[indexes.Length];
            // The worker count comes from the compaction parallelism option, or is 1 when
            // RALVETO_NEST_PARALLEL is 0.
            NestingWorkContext.Run(indexes.Length,
                ParallelSheetFinish.Enabled ? NestingWorkContext.WorkerLimit(options.LastSheetCompactionParallelism) : 1,
                "compaction",
                token,
                i => {
                    SheetInstance source = sourceLayout.Sheets.Single(s => s.Index == indexes[i]);
                    Stopwatch sheetStopwatch = Stopwatch.StartNew();
                    // The sheet is compacted as a one-sheet layout with no unplaced parts and
                    // cleared compaction metrics.
                    var onlySheet = sourceLayout with { Sheets = [source], Unplaced = [], SingleSheetCompaction = null, BoundaryCompaction = null };
                    int placedCount = source.Placed.Count;
                    CoreNestingV2Result compacted;
                    string method;
                    // Sheets with 2 to 64 placed parts use the single-sheet compactor; sheets with
                    // 0, 1 or 65 and more parts go to the boundary compactor.
                    if (placedCount is >= 2 and <= 64)
                    {
                        compacted = CoreNestingV2SingleSheetCompactor.Compact(onlySheet, settings, options, token, true);
                        method = "single_sheet_compaction";
                    }
                    else
                    {
                        compacted = CoreNestingV2BoundaryCompactor.Run(onlySheet, settings, options, token);
                        method = "boundary_compactor";
                    }
                    proposals[i] = (source, compacted, method, sheetStopwatch.Elapsed.TotalSeconds);
                });
            foreach (int index in indexes)
            {
                token.ThrowIfCancellationRequested();
                // Because indexes is sorted and walked in order, this finds the same position as
                // the loop step.
                var proposal = proposals[Array.FindIndex(indexes, i => i == index)];
                var source = proposal.Source;
                var compacted = proposal.Compacted;
                // Single throws unless the compacted layout has exactly one used sheet.
                var changed = compacted.Sheets.Single(s => s.IsUsed);
                // The candidate swaps only this sheet into the current result, which may already
                // hold sheets accepted earlier.
                var before = result with
                {
                    Sheets = result.Sheets.Select(s => s.Index == index ? changed : s).ToArray(),
                };
                // A proposal is kept only if it is a new object, compares better than the source,
                // holds the same parts, passes balancing against the current layout and passes
                // layout validation, checked in that order.
                bool accepted = !ReferenceEquals(source, changed)
                    && SheetRuinRepack.Compare([changed], [source]) > 0
                    && SheetRuinRepack.SameInventory([source], [changed])
                    && CoreNestingV2ConstraintPolicy.CanApplyBalancing(result, before)
                    && FinalLayoutSafety.Validate([changed], settings).IsSafe;
                if (accepted) result = before;
                // A row is recorded for every polished sheet, accepted or not; comparisons come
                // from whichever compactor ran, otherwise 0.
                sheetRows.Add(new SheetFinishRow(index, source.Placed.Count,
                    compacted.SingleSheetCompaction?.Comparisons ?? compacted.BoundaryCompaction?.ExactComparisons ?? 0,
                    accepted, proposal.Seconds, proposal.Method)
                { PlacementMemoHits = compacted.SingleSheetCompaction?.PlacementMemoHits ?? 0,
                  PlacementMemoSavedPositions = compacted.SingleSheetCompaction?.PlacementMemoSavedPositions ?? 0 });
                NestingRunProtection.CaptureActive(result.Sheets, $"after_sheet_finish:{sheetRows.Count}");
            }
        }
        int settled = 0;
        // Settlement runs only when its feature flag and final boundary compaction are both on.
        if (TopLeftSettlement.Enabled && options.UseFinalBoundaryCompaction)
        {
            var sheetsBeforeSettlement = result.Sheets.ToArray();
            var finalSheets = new SheetInstance[sheetsBeforeSettlement.Length];
            NestingWorkContext.Run(sheetsBeforeSettlement.Length,
                ParallelSheetFinish.Enabled ? NestingWorkContext.WorkerLimit(options.LastSheetCompactionParallelism) : 1,
                "compaction",
                token,
                i => {
                    SheetInstance before = sheetsBeforeSettlement[i];
                    // Alignment feeds rotation repack, which feeds aligned copy compaction when
                    // that is enabled.
                    SheetInstance afterAlignment = TopLeftSettlement.Apply(before, settings, token);
                    SheetInstance afterRotation = TopLeftRotationRepack.Apply(afterAlignment, settings, token);
                    finalSheets[i] = AlignedCopyCompaction.Enabled ? AlignedCopyCompaction.Apply(afterRotation, settings, token) : afterRotation;
                });
            // A sheet counts as settled when any step returned a different object; the new array
            // replaces the sheets only if one changed.
            settled = finalSheets.Where((sheet, i) => !ReferenceEquals(sheet, sheetsBeforeSettlement[i])).Count();
            if (settled > 0) result = result with { Sheets = finalSheets };
        }
        TerminalPairRepackMetrics? terminalMetrics = null;
        if (terminal)
        {
            (result, terminalMetrics) = CoreNestingV2PostImprover.TryTerminalPairRepackCore(result, settings, options, token, enabledOverride: true);
        }
        stopwatch.Stop();
        // A change accepted by any stage clears the incoming pre-alignment extent area and
        // placement diagnostics below; otherwise both are carried over.
        bool anyAccepted = longStripAccepted || sheetRows.Any(s => s.Accepted) || mixedMetrics?.Accepted > 0 || settled > 0 || terminalMetrics?.Accepted == true;
        // Sheets removed is the incoming used count minus the final one, e.g. 12 and 11 give 1.
        // Elapsed time is added to the total, engine and post-improvement times. Mixed, transfer
        // and terminal text is appended only when those metrics exist.
        var final = result with
        {
        PackingFinish = new PackingFinishMetrics(stopwatch.Elapsed.TotalSeconds, longStripAccepted,
            current.UsedSheetCount - result.UsedSheetCount, sheetRows.ToArray())
        {
            MixedSheets = mixedMetrics,
            PairGeometryCache = PairGeometryWork.Current!.Statistics,
            TopLeftSettledSheets = settled,
            TerminalPair = terminalMetrics,
        },
        TotalElapsed = current.TotalElapsed + stopwatch.Elapsed,
        EngineElapsed = current.EngineElapsed + stopwatch.Elapsed,
        PostImprovementElapsed = current.PostImprovementElapsed + stopwatch.Elapsed,
        BeforeTopLeftAlignmentExtentArea = anyAccepted ? null : current.BeforeTopLeftAlignmentExtentArea,
        PlacementDiagnostics = anyAccepted ? null : current.PlacementDiagnostics,
        PostImprovementPhaseBreakdown =
            current.PostImprovementPhaseBreakdown +
            FormattableString.Invariant($"; packing_finish={stopwatch.Elapsed.TotalSeconds:F6}/sheets={sheetRows.Count}/accepted={sheetRows.Count(s => s.Accepted)}/sheets_removed={current.UsedSheetCount - result.UsedSheetCount}/toplefts={settled}") +
            (mixedMetrics is null ? "" : FormattableString.Invariant(
                $"/mixed_windows={mixedMetrics.SubsetWindows}/pairs={mixedMetrics.PairProposals}/independent={mixedMetrics.IndependentProposals}/evacuations={mixedMetrics.EvacuationAttempts}/joint={mixedMetrics.JointMoves}/mixed_accepted={mixedMetrics.Accepted}")) +
            (mixedMetrics?.TransferSearch is null ? "" : FormattableString.Invariant(
                $"/transfer_searches={mixedMetrics.TransferSearch.Searches}/transfer_states={mixedMetrics.TransferSearch.States}/transfer_two={mixedMetrics.TransferSearch.TwoBlockerMoves}/transfer_saved={mixedMetrics.TransferSearch.SavedSheets}")) +
            (terminalMetrics is null ? "" : FormattableString.Invariant(
                $"/terminal_pair_seconds={terminalMetrics.Elapsed.TotalSeconds:F6}/terminal_pairs={terminalMetrics.Attempts}/terminal_complete={terminalMetrics.CompletedProposals}/terminal_accepted={terminalMetrics.Accepted}/terminal_saved={terminalMetrics.SheetsSaved}"))
        };
        return final;
        }
        finally { finishWorkContext?.Dispose(); }
    }
}
