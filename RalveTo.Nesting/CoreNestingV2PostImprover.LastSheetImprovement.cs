/*
 * Tries to enlarge the recoverable remnant of the last non-empty sheet of a nesting result after
 * the main search has finished. ImproveLastSheet runs its stages in a fixed order: recompaction
 * variants, then single-part repositioning, then a bounded sweep that re-places one part, then
 * packing, relocation and repacking toward top-left targets. Each proposal is compared with the
 * current best using IsAcceptedImprovement, and in some stages also IsTieBreakBetter. Local
 * functions share the attempt and completion counters and the best remnant area seen so far, and
 * each stage checks the work budget before every proposal. PackIntoTopLeftTarget and
 * RelocateIntoTopLeftTarget return a result with that sheet replaced, or null when no ordering
 * reaches the target's required area.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// The outcome's result is either the input itself or an accepted proposal, and isChanged is
    /// decided by reference. The sheet to improve is fixed here as the sheet with the highest Index
    /// that holds parts, and later stages address it through sheetNumber - 1.
    /// </summary>
    private static PostImprovementOutcome ImproveLastSheet(CoreNestingV2Result result, NestingSettings settings, CoreNestingV2SearchOptions options, CoreNestingV2WorkBudget budget, CancellationToken cancellationToken)
    {
        // With no used sheets nothing is attempted: the outcome repeats the input and its remnant
        // and waste figures, with zero attempts and an empty sheet list.
        if (result.UsedSheetCount == 0)
            return new PostImprovementOutcome(result, false, false, 0, 0, [], TimeSpan.Zero, result.LastRecoverableRemnantArea, result.LastUnrecoverableWasteArea, []);
        var original = result.Sheets.Where(static s => s.Placed.Count > 0).OrderByDescending(static s => s.Index).First();
        // sheetNumber is one-based, so Index 2 gives sheetNumber 3, and sheetNumber - 1 turns it
        // back into the index passed to WithSheet.
        int sheetNumber = original.Index + 1; var sw = System.Diagnostics.Stopwatch.StartNew(); var tracker = new PostProposalTracker(budget);
        // comps is the running best; start stays at the input, so every recompaction variant
        // begins from the same layout, and baselineArea is the floor that later single-part moves
        // must not fall below.
        var comps = result; double baselineArea = result.LastRecoverableRemnantArea; double bestObservedArea = baselineArea; double bestObservedWaste = result.LastUnrecoverableWasteArea; int attempts = 0, completed = 0; var start = comps;
        // The three variants are reverse only, compact only, and both.
        foreach (var (compact, reverse) in new[] { (false, true), (true, false), (true, true) })
        {
            cancellationToken.ThrowIfCancellationRequested(); if (tracker.WorkBudgetReached || !BeginProposal()) break;
            // FinishProposal records a proposal even when it is rejected, so bestObservedArea can
            // exceed the area of the returned result.
            var r = Stabilize(start, settings, compact, reverse); FinishProposal(r, true);
            // A variant replaces comps on acceptance or on a tie-break win, so a later variant
            // must beat an earlier accepted one, not the input.
            if (r is not null && (IsAcceptedImprovement(r, comps) || IsTieBreakBetter(r, comps))) comps = r;
        }
        // Holds the part Ids already chosen; choosing one Id excludes every placement that shares
        // it in later passes.
        var changed = new HashSet<string>(StringComparer.Ordinal);
        for (int pass = 0; pass < 6 && !tracker.WorkBudgetReached; pass++)
        {
            cancellationToken.ThrowIfCancellationRequested(); var src = comps.Sheets.Where(static s => s.Placed.Count > 0).OrderByDescending(static s => s.Index).First();
            double before = comps.LastRecoverableRemnantArea; var ordered = new List<(int Index, double Area, double Function)>();
            // A part's gain is the best remnant area of the sheet without it, minus the current
            // remnant. For example, a remnant of 40 that becomes 55 without the part scores 15.
            for (int i = 0; i < src.Placed.Count; i++) { cancellationToken.ThrowIfCancellationRequested(); string id = src.Placed[i].Candidate.Part.Id; if (!changed.Contains(id)) { var without = WithoutPlacement(src, i); ordered.Add((i, without.BestRemnantShape.Area - before, DistanceToNeighbor(src, i))); } }
            // Parts are ranked by gain, then DistanceToNeighbor, then width times height, all
            // descending; the nullable cast lets FirstOrDefault return null once every part has
            // been tried.
            var ordinal = ordered.OrderByDescending(static x => x.Area).ThenByDescending(static x => x.Function).ThenByDescending(x => src.Placed[x.Index].Candidate.Part.Width * src.Placed[x.Index].Candidate.Part.Height).Cast<(int Index, double Area, double Function)?>().FirstOrDefault();
            // The Id is marked before the attempt, so the part is never picked again even if its
            // move is rejected.
            if (ordinal is null) break; var target = ordinal.Value; string targetId = src.Placed[target.Index].Candidate.Part.Id; changed.Add(targetId);
            if (!BeginProposal()) break; var proposal = RepositionPart(comps, src.Index, target.Index, settings, cancellationToken, options.WorkloadPolicyOverride); FinishProposal(proposal, true);
            // A single-part repack is accepted only if the remnant stays at least the starting
            // area, within Eps, and IsAcceptedImprovement holds. Tie-breaks are not enough here, unlike the
            // recompact and top-left stages.
            if (proposal is not null && proposal.LastRecoverableRemnantArea + Eps >= baselineArea && IsAcceptedImprovement(proposal, comps)) comps = proposal;
        }
        // The sweep below always builds on continuation, so its moves do not stack and final keeps
        // only the best single re-placement.
        var continuation = comps; var final = comps; original = continuation.Sheets.Where(static s => s.Placed.Count > 0).OrderByDescending(static s => s.Index).First();
        var reduceHints = new List<(int Index, double Area, double Function)>();
        // Here the gains are measured against baselineArea, the input's remnant, and no Id is
        // skipped.
        for (int i = 0; i < original.Placed.Count; i++) { cancellationToken.ThrowIfCancellationRequested(); reduceHints.Add((i, WithoutPlacement(original, i).BestRemnantShape.Area - baselineArea, DistanceToNeighbor(original, i))); }
        // Only the twelve best parts are tried, ranked by the same three keys as above.
        foreach (var hint in reduceHints.OrderByDescending(static x => x.Area).ThenByDescending(static x => x.Function).ThenByDescending(x => original.Placed[x.Index].Candidate.Part.Width * original.Placed[x.Index].Candidate.Part.Height).Take(12))
        {
            cancellationToken.ThrowIfCancellationRequested(); if (tracker.WorkBudgetReached) break; if (!BeginProposal()) break;
            var placed = original.Placed[hint.Index]; var without = WithoutPlacement(original, hint.Index);
            // Up to four positions are requested for the removed part on the sheet without it.
            foreach (var placement in FindPlacements(placed.Candidate.Part, without, settings, cancellationToken, 4, true, true, true, MaximumCompactCandidates, null, false, options.WorkloadPolicyOverride))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var trial = CloneSheet(without); trial.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
                // Every trial is observed here, because the FinishProposal call below passes null.
                // One hint therefore counts as one attempt, however many positions it tries.
                var proposal = WithSheet(continuation, sheetNumber - 1, trial); ObserveProposal(proposal);
                if (proposal.LastRecoverableRemnantArea + Eps >= baselineArea && IsAcceptedImprovement(proposal, final)) final = proposal;
            }
            FinishProposal(null, false);
        }
        comps = final;
        cancellationToken.ThrowIfCancellationRequested();
        if (!tracker.WorkBudgetReached)
        {
            // Targets come from the improved last sheet, its current remnant area and the grid
            // step; an empty list skips all top-left work.
            var targets = TopLeftPackingTarget.Create(comps.Sheets.First(s => s.Index + 1 == sheetNumber), comps.LastRecoverableRemnantArea, settings.GridStep);
            if (targets.Count > 0)
            {
                // baseline fixes the layout that each top-left proposal starts from, while comps
                // holds the best accepted result and is the bar each proposal must pass.
                var baseline = comps;
                // Pair-aware packing runs only when import pair hints are on; every target is
                // tried, and each accepted proposal raises the bar for the next.
                if (options.UseImportPairHints)
                {
                    foreach (var target in targets)
                    {
                        cancellationToken.ThrowIfCancellationRequested(); if (tracker.WorkBudgetReached) break; if (!BeginProposal()) break;
                        var proposal = PackIntoTopLeftTarget(baseline, sheetNumber, target, settings, cancellationToken, options.WorkloadPolicyOverride); FinishProposal(proposal, true);
                        if (proposal is not null && (IsAcceptedImprovement(proposal, comps) || IsTieBreakBetter(proposal, comps))) comps = proposal;
                    }
                }
                // Relocation and repacking run only while the bottom-right recoverable area of
                // comps is below the baseline's recoverable remnant by more than Eps.
                if (comps.LastBottomRightRecoverableArea + Eps < baseline.LastRecoverableRemnantArea)
                {
                    foreach (var target in targets)
                    {
                        cancellationToken.ThrowIfCancellationRequested(); if (tracker.WorkBudgetReached) break; if (!BeginProposal()) break;
                        var proposal = RelocateIntoTopLeftTarget(baseline, sheetNumber, target, settings, cancellationToken, options.WorkloadPolicyOverride); FinishProposal(proposal, true);
                        // The first accepted relocation ends the target loop.
                        if (proposal is not null && (IsAcceptedImprovement(proposal, comps) || IsTieBreakBetter(proposal, comps))) { comps = proposal; break; }
                    }
                    if (comps.LastBottomRightRecoverableArea + Eps < baseline.LastRecoverableRemnantArea)
                    {
                        // Up to eight compaction orders for the last sheet alone are computed once
                        // and reused for every target.
                        var groups = EnumerateCompactionOrders(baseline, [sheetNumber - 1]).Take(8).ToArray();
                        foreach (var target in targets)
                        {
                            foreach (var group in groups)
                            {
                                // These breaks leave only the group loop; the target loop goes on,
                                // but once the budget is reached each later target stops at this
                                // same check.
                                cancellationToken.ThrowIfCancellationRequested(); if (tracker.WorkBudgetReached) break; if (!BeginProposal()) break;
                                var proposal = RepackSheet(baseline, sheetNumber - 1, group, settings, cancellationToken, true, true, true, target, options.WorkloadPolicyOverride); FinishProposal(proposal, true);
                                // After an accepted repack the next target is still repacked from
                                // baseline, and it must beat the new comps.
                                if (proposal is not null && (IsAcceptedImprovement(proposal, comps) || IsTieBreakBetter(proposal, comps))) { comps = proposal; break; }
                            }
                        }
                    }
                }
            }
        }
        sw.Stop(); cancellationToken.ThrowIfCancellationRequested();
        bool isChanged = !ReferenceEquals(comps, result);
        // The input's engine time is extended by this step's elapsed time, and the single phase
        // entry carries the same time, attempt count and change flag.
        return new PostImprovementOutcome(comps with { EngineElapsed = result.EngineElapsed + sw.Elapsed }, true, isChanged, attempts, completed, [sheetNumber], sw.Elapsed, bestObservedArea, bestObservedWaste, [new PostImprovementPhase(PostImprovementPhaseKind.ReducedNfpContinuationAndV3Reduce.ToString(), sw.Elapsed, attempts, isChanged)]) { Workload = tracker.Workload, WorkBudgetReached = tracker.WorkBudgetReached };

        bool BeginProposal()
        {
            // Once the budget is reached no attempt is counted, and the caller ends its stage.
            if (tracker.WorkBudgetReached) return false;
            attempts++;
            return true;
        }

        void ObserveProposal(CoreNestingV2Result proposal)
        {
            // Only a gain of more than Eps counts, and area and waste are taken from the same
            // proposal so they stay a matching pair.
            if (proposal.LastRecoverableRemnantArea <= bestObservedArea + Eps) return;
            bestObservedArea = proposal.LastRecoverableRemnantArea;
            bestObservedWaste = proposal.LastUnrecoverableWasteArea;
        }

        void FinishProposal(CoreNestingV2Result? proposal, bool observe)
        {
            // completed counts every finished proposal, including ones that returned null.
            completed++;
            if (observe && proposal is not null) ObserveProposal(proposal);
        }
    }

    /// <summary>
    /// Repacks all of the sheet's parts into the target box alone, trying four unit orders. It
    /// returns the first full packing whose bottom-right recoverable area reaches RequiredArea, or
    /// null if none does.
    /// </summary>
    private static CoreNestingV2Result? PackIntoTopLeftTarget(CoreNestingV2Result result, int sheetNumber, TopLeftPackingTarget target, NestingSettings settings, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        var old = result.Sheets.FirstOrDefault(s => s.Index + 1 == sheetNumber);
        // Returns null for a missing sheet, an infeasible target, or a sheet whose stock has
        // geometry.
        if (old is null || !target.IsFeasible || old.Stock?.Geometry is not null) return null;
        var units = BuildPackingUnits(old.Placed.Select(static x => x.Candidate.Part), settings, target, cancellationToken, workloadPolicy);
        if (units.Length == 0) return null;
        // Each order ends with an ordinal Id tie-break, so among different Ids the result does not
        // depend on input order. The first order puts paired units first.
        PackingUnit[][] orders =
        [
            units.OrderByDescending(static u => u.Second is not null).ThenByDescending(static u => u.First.Width * u.First.Height).ThenBy(static u => u.First.Id, StringComparer.Ordinal).ToArray(),
            units.OrderByDescending(static u => u.First.Width * u.First.Height).ThenByDescending(static u => u.First.Height).ThenBy(static u => u.First.Id, StringComparer.Ordinal).ToArray(),
            units.OrderByDescending(static u => u.First.Height).ThenByDescending(static u => u.First.Width).ThenBy(static u => u.First.Id, StringComparer.Ordinal).ToArray(),
            units.OrderByDescending(static u => u.First.Width).ThenByDescending(static u => u.First.Height).ThenBy(static u => u.First.Id, StringComparer.Ordinal).ToArray()
        ];
        foreach (var order in orders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh sheet the size of the target box, positioned at its MinX and MinY, is built
            // for each order, so a failed order leaves nothing behind.
            var area = SheetInstance.CreateSingle(target.MaxX - target.MinX, target.MaxY - target.MinY, 0, 0, 0, 0, old.Thickness, old.Index, target.MinX, target.MinY, old.Priority, old.Material, null, null, null);
            bool packed = true;
            foreach (var unit in order)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A unit with both a second part and a pair template is placed as a pair; if no
                // spot is found or the pair cannot be added, the whole order fails.
                if (unit.Second is not null && unit.PairTemplate is not null)
                {
                    var pair = unit.PairTemplate; var first = Candidate.Create(unit.First, pair.AngleA); var second = Candidate.Create(unit.Second, pair.AngleB);
                    var spot = PairPlacementSearch.FindSpot(first, second, pair, area, PolygonNestingEngine.SearchGap(settings), settings.GridStep, settings.AllowHoleNesting, cancellationToken);
                    if (spot.HasValue && TryAddPair(area, first, second, pair, spot.Value.Item1, spot.Value.Item2, settings)) continue;
                    packed = false; break;
                }
                // Any other unit places its first part at the first position FindPlacements
                // returns, and finding none fails the order.
                var placement = FindPlacements(unit.First, area, settings, cancellationToken, 1, true, false, false, FastPositionCandidates, null, false, workloadPolicy).FirstOrDefault();
                if (placement is null) { packed = false; break; }
                area.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
            }
            if (packed)
            {
                // Placements are copied without any shift onto an empty copy of the old sheet.
                var rebuilt = CreateEmptyCopy(old);
                foreach (var placed in area.Placed) rebuilt.Add(placed);
                var next = WithSheet(result, sheetNumber - 1, rebuilt);
                // A full packing that still leaves too small a bottom-right remnant is dropped,
                // and the next order is tried.
                if (next.LastBottomRightRecoverableArea + Eps >= target.RequiredArea) return next;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the parts lying wholly inside the target box and re-places all the others, trying
    /// three orders; returns the input itself when nothing has to move.
    /// </summary>
    private static CoreNestingV2Result? RelocateIntoTopLeftTarget(CoreNestingV2Result result, int sheetNumber, TopLeftPackingTarget target, NestingSettings settings, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        var old = result.Sheets.FirstOrDefault(s => s.Index + 1 == sheetNumber);
        if (old is null || !target.IsFeasible) return null;
        // A part stays only if all four of its bounds lie inside the box, each with Eps of slack,
        // so a part crossing any edge moves.
        var moving = old.Placed.Where(p => !(p.MinX >= target.MinX - Eps && p.MaxX <= target.MaxX + Eps && p.MinY >= target.MinY - Eps && p.MaxY <= target.MaxY + Eps)).ToArray();
        if (moving.Length == 0) return result;
        var kept = CreateEmptyCopy(old);
        foreach (var placed in old.Placed)
            if (!moving.Any(m => ReferenceEquals(m, placed))) kept.Add(placed);
        // The three orders are area descending; height then width descending; and width descending
        // with height ascending. Each breaks ties by ordinal Id.
        PlacedPart[][] orders =
        [
            moving.OrderByDescending(static p => p.Candidate.Part.Width * p.Candidate.Part.Height).ThenBy(static p => p.Candidate.Part.Id, StringComparer.Ordinal).ToArray(),
            moving.OrderByDescending(static p => p.Candidate.Part.Height).ThenByDescending(static p => p.Candidate.Part.Width).ThenBy(static p => p.Candidate.Part.Id, StringComparer.Ordinal).ToArray(),
            moving.OrderByDescending(static p => p.Candidate.Part.Width).ThenBy(static p => p.Candidate.Part.Height).ThenBy(static p => p.Candidate.Part.Id, StringComparer.Ordinal).ToArray()
        ];
        foreach (var order in orders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each order starts from a clone of the kept sheet, so parts from a failed order never
            // carry into the next.
            var trial = CloneSheet(kept);
            bool relocated = true;
            foreach (var placed in order)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each moving part takes the first position FindPlacements returns on the trial
                // sheet, with the target passed in; finding none fails the order.
                var placement = FindPlacements(placed.Candidate.Part, trial, settings, cancellationToken, 1, true, true, false, FastPositionCandidates, target, false, workloadPolicy).FirstOrDefault();
                if (placement is null) { relocated = false; break; }
                trial.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
            }
            if (relocated)
            {
                var next = WithSheet(result, sheetNumber - 1, trial);
                // As in PackIntoTopLeftTarget, success requires the bottom-right recoverable area
                // to reach RequiredArea within Eps.
                if (next.LastBottomRightRecoverableArea + Eps >= target.RequiredArea) return next;
            }
        }
        return null;
    }
}
