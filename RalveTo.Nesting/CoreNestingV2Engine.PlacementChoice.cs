/*
 * Chooses where one rotated part goes among the sheets already in use. For each sheet and each
 * prepared angle it tries an NFP search, then a hole-and-concavity search, then a grid search with
 * adaptive refinement. It re-checks any spot found against the sheet edges and the placed parts,
 * and keeps the best spot using a chain of tie-breaks. FindPlacement drives the loop over sheets
 * and angles, or hands the work to FindBestPlacement when placement parallelism is above one;
 * EvaluateCandidateForPlacement runs the same chain for a single prepared work item and returns
 * its counters instead of adding them to ref totals. Angles that fail are marked on the sheet and,
 * when the sheet keeps an exact failure index, stored as evidence that later lookups replay
 * without searching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting
{
    public sealed partial class CoreNestingV2Engine
    {
        /// <summary>
        /// Runs the NFP, hole-and-concavity and grid chain for one sheet-and-angle work item. It
        /// reports its search counts and outcome flags through the returned
        /// PlacementCandidateEvaluation. Unlike FindPlacement, it writes no diagnostics or decision
        /// trace, does not consult or fill the exact failure index, and does not mark candidates as
        /// failed on the sheet.
        /// </summary>
        private PlacementCandidateEvaluation EvaluateCandidateForPlacement(
            PlacementCandidateWork work,
            NestingSettings settings,
            double partArea,
            System.Threading.CancellationToken cancellationToken)
        {
            // A local budget whose maximum is long.MaxValue. It is handed to the grid search as
            // the start callback, and its Started count becomes the grid-position tally in each
            // evaluation this method returns.
            var gridCandidateCounter = new CoreNestingV2WorkBudget(CoreNestingV2WorkUnit.GridCandidatePosition, long.MaxValue);
            var sheet = work.Sheet;
            // The sheet's cutting-tool adjustments are applied to the settings, and partArea is
            // replaced by the sheet's SearchGap result, before any search runs. Every search below
            // receives these adjusted values.
            settings = sheet.ApplyCuttingTool(settings);
            partArea = sheet.SearchGap(partArea);
            var angleChoice = work.AngleChoice;
            var candidate = angleChoice.Candidate;
            var nfpSearches = 0;
            var nfpSuccesses = 0;
            var nfpCandidatePositions = 0;
            var nfpRejectedCandidates = 0;
            var gridFallbacks = 0;
            var nfpElapsed = TimeSpan.Zero;
            var holeSearches = 0;
            var holeCandidatePositions = 0;
            var holeRejectedCandidates = 0;
            var nfpNoPosition = false;
            var gridNoPosition = false;
            var finalCollisionOrEdge = false;
            (double X, double Y)? position = null;
            // Starts as Nfp and is overwritten by the stage that produces the position. It becomes
            // Hole when an NFP spot lies in a placed hole, Hole or Concavity from the filler
            // search, and Grid from the fallback.
            var placementSource = CoreNestingV2PlacementSource.Nfp;

            if (_useNfpCandidateSearch)
            {
                nfpSearches++;
                var nfpSearch = NfpPlacementSearch.SearchWithMetrics(
                    candidate,
                    sheet,
                    partArea,
                    settings.AllowHoleNesting,
                    _searchOptions.UseDeepnestBoundingBoxScoring,
                    cancellationToken,
                    null,
                    _searchOptions.UseFreeSpaceCandidateRanking);
                // The NFP position itself is kept as returned. Only its source label changes to
                // Hole, and only when hole nesting is allowed, the part qualifies as a filler, and
                // the spot lies inside a placed hole when tested with settings.MinGap.
                position = nfpSearch.Position;
                if (position.HasValue &&
                    settings.AllowHoleNesting &&
                    HoleAndConcavityPlacementSearch.IsEligibleFiller(candidate, sheet, partArea) &&
                    HoleAndConcavityPlacementSearch.IsInsidePlacedHole(candidate, position.Value.X, position.Value.Y, sheet, settings.MinGap))
                {
                    placementSource = CoreNestingV2PlacementSource.Hole;
                }
                nfpCandidatePositions += nfpSearch.CandidateCount;
                nfpRejectedCandidates += nfpSearch.CollisionRejectedCount;
                nfpElapsed += nfpSearch.Elapsed;
                // Set only when NFP actually ran. With NFP turned off, this flag stays false even
                // though no NFP position exists.
                nfpNoPosition = !position.HasValue;
                if (position.HasValue)
                {
                    nfpSuccesses++;
                }
            }

            // The hole-and-concavity search runs only while no position is known, so an NFP
            // success skips it. allowHoleNesting: true is passed because AllowHoleNesting was
            // already required by this condition.
            if (!position.HasValue &&
                _searchOptions.UseHoleAndConcavitySearch &&
                settings.AllowHoleNesting &&
                HoleAndConcavityPlacementSearch.IsEligibleFiller(candidate, sheet, partArea))
            {
                holeSearches++;
                var holeSearch = HoleAndConcavityPlacementSearch.Search(
                    candidate,
                    sheet,
                    partArea,
                    allowHoleNesting: true,
                    cancellationToken);
                holeCandidatePositions += holeSearch.CandidateCount;
                holeRejectedCandidates += holeSearch.CollisionRejectedCount;
                if (holeSearch.Position.HasValue)
                {
                    position = holeSearch.Position;
                    placementSource = holeSearch.Source == HoleAndConcavitySource.Hole
                        ? CoreNestingV2PlacementSource.Hole
                        : CoreNestingV2PlacementSource.Concavity;
                }
            }

            if (!position.HasValue)
            {
                // gridFallbacks counts grid runs that follow an NFP attempt. With NFP off, the
                // grid search is the first full search and is not counted as a fallback.
                if (_useNfpCandidateSearch)
                {
                    gridFallbacks++;
                }
                placementSource = CoreNestingV2PlacementSource.Grid;
                position = PlacementSearch.Search(
                    candidate,
                    sheet,
                    partArea,
                    settings.GridStep,
                    settings.AllowHoleNesting,
                    settings.ConcavityThreshold,
                    cancellationToken,
                    () => gridCandidateCounter.TryStart(),
                    settings.UseExactGridSearch,
                    exactJumpTarget: true);
                // Adaptive refinement is applied only to grid results. NFP and hole positions are
                // used exactly as their searches returned them.
                gridNoPosition = !position.HasValue;
                if (position.HasValue)
                {
                    position = RefineAdaptive(candidate, position.Value, sheet, partArea, settings);
                }
            }

            if (!position.HasValue)
            {
                // No stage found a spot. The evaluation carries no placement, has the final-check
                // flag false, and has the next flag true; FromCachedFailure sets that same flag
                // for a replayed failure.
                return new PlacementCandidateEvaluation(
                    null,
                    nfpSearches,
                    nfpSuccesses,
                    nfpCandidatePositions,
                    nfpRejectedCandidates,
                    gridFallbacks,
                    gridCandidateCounter.Started,
                    nfpElapsed,
                    holeSearches,
                    holeCandidatePositions,
                    holeRejectedCandidates,
                    nfpNoPosition,
                    gridNoPosition,
                    false,
                    true,
                    false);
            }

            // A found position is still rejected if the candidate's box leaves the sheet or
            // FirstBlocker reports a placed part at that spot. The evaluation then has no
            // placement and the final-collision flag set, while its search counters still show the
            // work already done.
            if (!IsWithinSheet(candidate, position.Value.X, position.Value.Y, sheet) ||
                sheet.FirstBlocker(candidate, position.Value.X, position.Value.Y, partArea, settings.AllowHoleNesting) is not null)
            {
                finalCollisionOrEdge = true;
                return new PlacementCandidateEvaluation(
                    null,
                    nfpSearches,
                    nfpSuccesses,
                    nfpCandidatePositions,
                    nfpRejectedCandidates,
                    gridFallbacks,
                    gridCandidateCounter.Started,
                    nfpElapsed,
                    holeSearches,
                    holeCandidatePositions,
                    holeRejectedCandidates,
                    nfpNoPosition,
                    gridNoPosition,
                    finalCollisionOrEdge,
                    false,
                    false);
            }

            // Success: the placement keeps the angle choice's PreferenceRank and the source label
            // of the stage that found it, and all three trailing flags are false.
            return new PlacementCandidateEvaluation(
                new SheetPlacement(sheet, candidate, position.Value.X, position.Value.Y, angleChoice.PreferenceRank, placementSource),
                nfpSearches,
                nfpSuccesses,
                nfpCandidatePositions,
                nfpRejectedCandidates,
                gridFallbacks,
                gridCandidateCounter.Started,
                nfpElapsed,
                holeSearches,
                holeCandidatePositions,
                holeRejectedCandidates,
                nfpNoPosition,
                gridNoPosition,
                false,
                false,
                false);
        }

        /// <summary>
        /// Compares two angles on a circle with a 1e-6 tolerance, so values on either side of the
        /// 0/360 wrap can match. Example: if NormalizeAngle returns 359.9999999 and 0.0000001,
        /// delta is 359.9999998, and 360 − delta is 0.0000002, which is within 1e-6, so the result
        /// is true.
        /// </summary>
        private static bool SameAngle(double left, double right)
        {
            var delta = Math.Abs(NormalizeAngle(left) - NormalizeAngle(right));
            return Math.Min(delta, 360.0 - delta) <= 1e-6;
        }

        /// <summary>
        /// Orders two sheet-pair placements by a fixed chain. Higher sheet priority wins first.
        /// Then, under the research flag, comes quality score. Then lower unrecoverable waste,
        /// higher projected useful remnant, lower additional waste, higher quality, and finally the
        /// lower sheet index. Area and quality steps treat differences of 1e-7 or less as ties.
        /// </summary>
        private static bool IsBetter(SheetPairPlacement candidate, SheetPairPlacement current)
        {
            // Sheet priority is compared exactly, without the 1e-7 tolerance, and a higher
            // priority wins before any area metric is considered.
            var priorityComparison = candidate.Sheet.Priority.CompareTo(current.Sheet.Priority);
            if (priorityComparison != 0)
            {
                return priorityComparison > 0;
            }

            // With ResearchDenseSheets enabled, quality score moves ahead of the waste metrics.
            // This applies only between two different sheets that are both already used; two
            // placements on the same sheet follow the normal order.
            if (ResearchDenseSheets.Enabled &&
                candidate.Sheet.Index != current.Sheet.Index &&
                candidate.Sheet.IsUsed &&
                current.Sheet.IsUsed)
            {
                priorityComparison = Greater(candidate.QualityScore, current.QualityScore);
                if (priorityComparison != 0)
                {
                    return priorityComparison > 0;
                }
            }

            // Lower returns a positive value when the candidate's value is smaller, so positive
            // always means the candidate is better here. Example: unrecoverable waste of 2.0
            // against 3.0 gives 3.0.CompareTo(2.0) = 1, and the candidate wins.
            priorityComparison = Lower(candidate.UnrecoverableWasteArea, current.UnrecoverableWasteArea);
            if (priorityComparison != 0)
            {
                return priorityComparison > 0;
            }

            priorityComparison = Greater(candidate.ProjectedUsefulRemnantArea, current.ProjectedUsefulRemnantArea);
            if (priorityComparison != 0)
            {
                return priorityComparison > 0;
            }

            priorityComparison = Lower(candidate.AdditionalWasteArea, current.AdditionalWasteArea);
            if (priorityComparison != 0)
            {
                return priorityComparison > 0;
            }

            priorityComparison = Greater(candidate.QualityScore, current.QualityScore);
            // Final tie-break: higher quality within 1e-7, otherwise the lower sheet index. An
            // equal index returns false, so the current pair is kept.
            return priorityComparison > 0 || (priorityComparison == 0 && candidate.Sheet.Index < current.Sheet.Index);
        }

        /// <summary>
        /// Finds the best placement of one part over the used sheets, or returns null when no sheet
        /// and angle gives a spot. Every search adds to the caller's ref counters, and the shared
        /// gridCandidateCounter limits grid positions across all sheets and angles of this call.
        /// Each sheet is screened by free area; each angle by bounds, earlier failure marks, and
        /// the exact failure index; then it is searched and checked.
        /// </summary>
        private SheetPlacement? FindPlacement(
            PartShape part,
            IReadOnlyList<SheetInstance> usedSheetSnapshot,
            NestingSettings settings,
            IReadOnlyDictionary<string, double>? preferredAngles,
            ref int sheetSearchEvaluations,
            ref int nfpSearches,
            ref int nfpSuccesses,
            ref int nfpCandidatePositions,
            ref int nfpRejectedCandidates,
            ref int gridFallbacks,
            ref TimeSpan nfpElapsed,
            ref int holeSearches,
            ref int holeCandidatePositions,
            ref int holeRejectedCandidates,
            ref int exactFailureCacheHits,
            ref long exactFailureReplayedGridCandidates,
            CoreNestingV2PlacementDiagnostics? diagnostics,
            CoreNestingV2PlacementDiagnostics.Attempt? diagnosticAttempt,
            CoreNestingV2WorkBudget gridCandidateCounter,
            System.Threading.CancellationToken cancellationToken)
        {
            // A decision trace opens only when CoreNestingV2DecisionDiagnostics.Sequence holds a
            // value. Every trace call below goes through ?., so tracing is skipped when the scope
            // is null, and using disposes the scope on each return path.
            using var currentDecision = CoreNestingV2DecisionDiagnostics.Sequence.Value?.BeginSearch(
                part,
                usedSheetSnapshot,
                preferredAngles,
                gridCandidateCounter,
                _useNfpCandidateSearch,
                _placementCandidateParallelism);
            // Parallel evaluation is used only with more than one worker and at least one sheet.
            // An empty snapshot always takes the sequential path, whose loop then does nothing and
            // returns null after tracing.
            if (_placementCandidateParallelism > 1 && usedSheetSnapshot.Count > 0)
            {
                var parallelPlacement = FindBestPlacement(
                    part,
                    usedSheetSnapshot,
                    settings,
                    preferredAngles,
                    ref sheetSearchEvaluations,
                    ref nfpSearches,
                    ref nfpSuccesses,
                    ref nfpCandidatePositions,
                    ref nfpRejectedCandidates,
                    ref gridFallbacks,
                    ref nfpElapsed,
                    ref holeSearches,
                    ref holeCandidatePositions,
                    ref holeRejectedCandidates,
                    ref exactFailureCacheHits,
                    ref exactFailureReplayedGridCandidates,
                    diagnostics,
                    diagnosticAttempt,
                    gridCandidateCounter,
                    cancellationToken,
                    currentDecision);
                currentDecision?.TracePartDecision(ToDecision(parallelPlacement), gridCandidateCounter.Started, gridCandidateCounter.DeniedRequests);
                return parallelPlacement;
            }
            // Computed once per part from the settings. Each sheet then turns it into its own
            // partArea through sheet.SearchGap.
            var allowedAreaRatio = PolygonNestingEngine.SearchGap(settings);
            SheetPlacement? best = null;
            // The preferred angle is looked up by part.Id. A missing dictionary or a missing key
            // gives null, which is passed on to the rotation preparation unchanged.
            double? preferredAngle = preferredAngles is not null && preferredAngles.TryGetValue(part.Id, out var value) ? value : null;
            // Built once per part and asked for each sheet's angle choices through Get(sheet).
            // Each choice carries the candidate, a bounds flag, and its PreferenceRank.
            var rotationPreparation = new SheetRotationPreparation(
                part, settings, _searchOptions.UseAngleOrdering, preferredAngle);

            foreach (var sheet in usedSheetSnapshot)
            {
                var partArea = sheet.SearchGap(allowedAreaRatio);
                cancellationToken.ThrowIfCancellationRequested();
                // Skips a sheet whose free area cannot hold the part, allowing 1e-7 of slack.
                // Example: a 1000 × 500 sheet has 500000 of area; with 499000 placed, 1000 is
                // free, so a part of area 1200 is rejected with InsufficientFreeArea and no angle
                // is searched.
                if (sheet.EffectiveWidth * sheet.EffectiveHeight - sheet.PlacedArea + 1e-7 < part.Area)
                {
                    currentDecision?.TracePartAngle(new DecisionAngle(
                        sheet.Index,
                        null,
                        V2PlacementRejection.InsufficientFreeArea.ToString(),
                        0,
                        0,
                        0));
                    // Diagnostics report sheets one-based (Index + 1), while the decision trace
                    // uses the zero-based Index.
                    diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.InsufficientFreeArea);
                    diagnosticAttempt?.AddRejection(V2PlacementRejection.InsufficientFreeArea);
                    continue;
                }

                foreach (var angleChoice in rotationPreparation.Get(sheet))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var candidate = angleChoice.Candidate;
                    // An angle is skipped without searching when it exceeds the sheet bounds, or
                    // when the sheet has already marked this outline, hole set and angle as
                    // failed. TooLarge is reported when both apply.
                    if (angleChoice.ExceedsSheetBounds ||
                        sheet.HasFailedBefore(candidate.Outline, candidate.Holes, candidate.AngleDegrees))
                    {
                        var prefilterRejection = angleChoice.ExceedsSheetBounds
                            ? V2PlacementRejection.TooLarge
                            : V2PlacementRejection.PreviouslyFailed;
                        diagnostics?.AddSheetRejection(sheet.Index + 1, prefilterRejection);
                        diagnosticAttempt?.AddRejection(prefilterRejection);
                        currentDecision?.TracePartAngle(new DecisionAngle(
                            sheet.Index, candidate.AngleDegrees,
                            prefilterRejection.ToString(), 0, 0, 0));
                        continue;
                    }
                    var exactFailureKey = default(ExactSheetPlacementFailureKey);
                    ExactSheetPlacementFailureReservation? failureReservation = null;
                    var exactFailureCacheEnabled = sheet.ExactPlacementFailureIndexEnabled;
                    if (exactFailureCacheEnabled)
                    {
                        // The key takes in the sheet's cutting-tool settings, the search options,
                        // the NFP flag and partArea. A stored failure is therefore reused only for
                        // the same candidate under the same search setup.
                        exactFailureKey = ExactSheetPlacementFailureKey.Create(
                            candidate,
                            sheet.ApplyCuttingTool(settings),
                            _searchOptions,
                            _useNfpCandidateSearch,
                            partArea);
                        // The lookup returns a Reservation and, when a failure is already stored,
                        // its Evidence. The reservation is kept for the rest of this angle and
                        // disposed by the using statement below.
                        var lookup = sheet.LookupExactPlacementFailure(exactFailureKey, cancellationToken);
                        failureReservation = lookup.Reservation;
                        // Evidence is replayed only if its grid-position count fits in what the
                        // budget has left. Example: with Maximum 10000 and Started 9500, evidence
                        // of 400 fits within 500 and is replayed. Evidence of 600 does not fit, so
                        // the live search runs instead and meets the real budget limit.
                        if (lookup.Evidence is { } failureEvidence &&
                            failureEvidence.GridCandidatePositions <= gridCandidateCounter.Maximum - gridCandidateCounter.Started)
                        {
                            // The replay charges the budget for the grid positions the stored
                            // search used, so a replayed failure costs the same budget as a live
                            // one. Evidence with zero grid positions charges nothing. If TryStart
                            // refuses after the fit check above, that is an invariant break and
                            // the code throws.
                            if (failureEvidence.GridCandidatePositions > 0 &&
                                !gridCandidateCounter.TryStart(failureEvidence.GridCandidatePositions))
                            {
                                throw new InvalidOperationException(
                                    "Deterministic one-part attempt budget changed during an exact failure replay.");
                            }
                            // Counters are added from the evidence as if the search had just run.
                            // nfpElapsed and nfpSuccesses stay unchanged, and the hit is counted
                            // in exactFailureCacheHits and in exactFailureReplayedGridCandidates.
                            sheetSearchEvaluations++;
                            nfpSearches += failureEvidence.NfpSearches;
                            nfpCandidatePositions += failureEvidence.NfpCandidatePositions;
                            nfpRejectedCandidates += failureEvidence.NfpRejectedCandidates;
                            gridFallbacks += failureEvidence.GridFallbacks;
                            holeSearches += failureEvidence.HoleSearches;
                            holeCandidatePositions += failureEvidence.HoleCandidatePositions;
                            holeRejectedCandidates += failureEvidence.HoleRejectedCandidates;
                            exactFailureCacheHits++;
                            exactFailureReplayedGridCandidates += failureEvidence.GridCandidatePositions;
                            if (failureEvidence.NfpRejectedCandidates > 0)
                            {
                                diagnostics?.AddSheetRejection(
                                    sheet.Index + 1,
                                    V2PlacementRejection.NfpCollisionRejected,
                                    failureEvidence.NfpRejectedCandidates);
                                diagnosticAttempt?.AddRejection(
                                    V2PlacementRejection.NfpCollisionRejected,
                                    failureEvidence.NfpRejectedCandidates);
                            }
                            if (failureEvidence.NfpNoPosition)
                            {
                                diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.NfpNoPosition);
                                diagnosticAttempt?.AddRejection(V2PlacementRejection.NfpNoPosition);
                            }
                            if (failureEvidence.GridNoPosition)
                            {
                                diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.GridNoPosition);
                                diagnosticAttempt?.AddRejection(V2PlacementRejection.GridNoPosition);
                            }
                            // Marking the candidate failed lets HasFailedBefore reject this
                            // outline and angle on later passes without another index lookup.
                            sheet.MarkCandidateFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);
                            currentDecision?.TracePartAngle(new DecisionAngle(
                                sheet.Index,
                                candidate.AngleDegrees,
                                CoreNestingV2DecisionAngleOutcome.CachedNoPosition.ToString(),
                                failureEvidence.NfpCandidatePositions,
                                failureEvidence.GridCandidatePositions,
                                failureEvidence.HoleCandidatePositions));
                            continue;
                        }
                    }
                    // The reservation, which may be null, is disposed when this angle's iteration
                    // ends: on continue, on an exception, or after a placement is compared. For a
                    // recorded failure, CompleteFailed runs before the disposal.
                    using var _ = failureReservation;
                    // Takes snapshots of every counter and of the budget's Started and
                    // DeniedRequests. The differences after the searches give this angle's own
                    // numbers for the trace and for any stored evidence.
                    var startingNfpSearches = nfpSearches;
                    var startingNfpCandidatePositions = nfpCandidatePositions;
                    var startingNfpRejectedCandidates = nfpRejectedCandidates;
                    var startingGridFallbacks = gridFallbacks;
                    var startingHoleSearches = holeSearches;
                    var startingHoleCandidatePositions = holeCandidatePositions;
                    var startingHoleRejectedCandidates = holeRejectedCandidates;
                    var startingGridCandidateCount = gridCandidateCounter.Started;
                    var startingGridBudgetDenials = gridCandidateCounter.DeniedRequests;
                    sheetSearchEvaluations++;
                    (double X, double Y)? position = null;
                    // Stays null when NFP is off. Otherwise it holds the NFP search's
                    // CandidateBudgetReached flag, which is passed to the trace.
                    bool? currentCandidateBudgetReached = null;
                    var placementSource = CoreNestingV2PlacementSource.Nfp;
                    if (_useNfpCandidateSearch)
                    {
                        nfpSearches++;
                        var nfpSearch = NfpPlacementSearch.SearchWithMetrics(
                            candidate,
                            sheet,
                            partArea,
                            settings.AllowHoleNesting,
                            _searchOptions.UseDeepnestBoundingBoxScoring,
                            cancellationToken,
                            null,
                            _searchOptions.UseFreeSpaceCandidateRanking);
                        position = nfpSearch.Position;
                        currentCandidateBudgetReached = nfpSearch.CandidateBudgetReached;
                        // Uses the same Hole relabeling as EvaluateCandidateForPlacement, but here
                        // the filler test is given allowedAreaRatio.
                        if (position.HasValue &&
                            settings.AllowHoleNesting &&
                            HoleAndConcavityPlacementSearch.IsEligibleFiller(candidate, sheet, allowedAreaRatio) &&
                            HoleAndConcavityPlacementSearch.IsInsidePlacedHole(candidate, position.Value.X, position.Value.Y, sheet, settings.MinGap))
                        {
                            placementSource = CoreNestingV2PlacementSource.Hole;
                        }
                        nfpCandidatePositions += nfpSearch.CandidateCount;
                        nfpRejectedCandidates += nfpSearch.CollisionRejectedCount;
                        nfpElapsed += nfpSearch.Elapsed;
                        // NFP collision rejections go to the diagnostics together with their
                        // count, once per search, and only when there was at least one.
                        if (nfpSearch.CollisionRejectedCount > 0)
                        {
                            diagnostics?.AddSheetRejection(
                                sheet.Index + 1,
                                V2PlacementRejection.NfpCollisionRejected,
                                nfpSearch.CollisionRejectedCount);
                            diagnosticAttempt?.AddRejection(
                                V2PlacementRejection.NfpCollisionRejected,
                                nfpSearch.CollisionRejectedCount);
                        }
                        if (!position.HasValue)
                        {
                            diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.NfpNoPosition);
                            diagnosticAttempt?.AddRejection(V2PlacementRejection.NfpNoPosition);
                        }
                        if (position.HasValue)
                        {
                            nfpSuccesses++;
                        }
                    }

                    // Filler search for holes and concavities: it runs only when NFP gave nothing,
                    // the option is on, and the part qualifies as a filler. The source it reports
                    // decides between Hole and Concavity.
                    if (!position.HasValue && _searchOptions.UseHoleAndConcavitySearch &&
                        settings.AllowHoleNesting &&
                        HoleAndConcavityPlacementSearch.IsEligibleFiller(candidate, sheet, allowedAreaRatio))
                    {
                        holeSearches++;
                        var holeSearch = HoleAndConcavityPlacementSearch.Search(
                            candidate,
                            sheet,
                            partArea,
                            allowHoleNesting: true,
                            cancellationToken);
                        holeCandidatePositions += holeSearch.CandidateCount;
                        holeRejectedCandidates += holeSearch.CollisionRejectedCount;
                        if (holeSearch.Position.HasValue)
                        {
                            position = holeSearch.Position;
                            placementSource = holeSearch.Source == HoleAndConcavitySource.Hole
                                ? CoreNestingV2PlacementSource.Hole
                                : CoreNestingV2PlacementSource.Concavity;
                        }
                    }

                    if (!position.HasValue)
                    {
                        // As in EvaluateCandidateForPlacement, a grid run counts as a fallback
                        // only when NFP ran first. The grid search draws on the shared budget
                        // through TryStart, so it can stop once the budget refuses.
                        if (_useNfpCandidateSearch)
                        {
                            gridFallbacks++;
                        }
                        placementSource = CoreNestingV2PlacementSource.Grid;
                        position = PlacementSearch.Search(
                            candidate,
                            sheet,
                            partArea,
                            settings.GridStep,
                            settings.AllowHoleNesting,
                            settings.ConcavityThreshold,
                            cancellationToken,
                            () => gridCandidateCounter.TryStart(),
                            settings.UseExactGridSearch,
                            exactJumpTarget: true);
                        if (!position.HasValue)
                        {
                            diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.GridNoPosition);
                            diagnosticAttempt?.AddRejection(V2PlacementRejection.GridNoPosition);
                        }
                        if (position.HasValue)
                        {
                            position = RefineAdaptive(candidate, position.Value, sheet, partArea, settings);
                        }
                    }
                    // With no position from any stage, the candidate is marked failed on the
                    // sheet. The trace outcome is CandidateBudgetExhausted if the grid budget
                    // denied any request during this angle, and NoPosition otherwise.
                    if (!position.HasValue)
                    {
                        sheet.MarkCandidateFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);
                        currentDecision?.TracePartAngle(new DecisionAngle(
                            sheet.Index, candidate.AngleDegrees,
                            gridCandidateCounter.DeniedRequests > startingGridBudgetDenials
                                ? CoreNestingV2DecisionAngleOutcome.CandidateBudgetExhausted.ToString()
                                : CoreNestingV2DecisionAngleOutcome.NoPosition.ToString(),
                            nfpCandidatePositions - startingNfpCandidatePositions,
                            gridCandidateCounter.Started - startingGridCandidateCount,
                            holeCandidatePositions - startingHoleCandidatePositions,
                            null, false, currentCandidateBudgetReached));
                        // A failure is stored only if the budget denied nothing during this angle.
                        // A search cut short by the budget did not finish, so replaying it later
                        // as a plain failure would skip positions that were never tried.
                        if (exactFailureCacheEnabled &&
                            gridCandidateCounter.DeniedRequests == startingGridBudgetDenials)
                        {
                            // The evidence holds this angle's counter deltas.
                            // _useNfpCandidateSearch is passed as a flag because, whenever NFP ran
                            // and execution reaches here, NFP found nothing; GridNoPosition is
                            // always true at this point.
                            var evidence = new ExactSheetPlacementFailureEvidence(
                                nfpSearches - startingNfpSearches,
                                nfpCandidatePositions - startingNfpCandidatePositions,
                                nfpRejectedCandidates - startingNfpRejectedCandidates,
                                gridFallbacks - startingGridFallbacks,
                                gridCandidateCounter.Started - startingGridCandidateCount,
                                holeSearches - startingHoleSearches,
                                holeCandidatePositions - startingHoleCandidatePositions,
                                holeRejectedCandidates - startingHoleRejectedCandidates,
                                _useNfpCandidateSearch,
                                GridNoPosition: true);
                            // When a reservation is held, it is completed with the evidence.
                            // Without one, the failure is written straight to the sheet's index
                            // under the key.
                            if (failureReservation is not null)
                            {
                                failureReservation.CompleteFailed(evidence);
                            }
                            else
                            {
                                sheet.RecordExactPlacementFailure(exactFailureKey, evidence);
                            }
                        }
                        continue;
                    }
                    // Every search result is checked again against the sheet edges and a trial
                    // place before it is accepted, whichever search produced it. FirstBlocker
                    // returning a part means the place failed.
                    if (!IsWithinSheet(candidate, position.Value.X, position.Value.Y, sheet) ||
                        sheet.FirstBlocker(candidate, position.Value.X, position.Value.Y, partArea, settings.AllowHoleNesting) is not null)
                    {
                        diagnostics?.AddSheetRejection(sheet.Index + 1, V2PlacementRejection.FinalCollisionOrEdge);
                        diagnosticAttempt?.AddRejection(V2PlacementRejection.FinalCollisionOrEdge);
                        currentDecision?.TracePartAngle(new DecisionAngle(
                            sheet.Index, candidate.AngleDegrees,
                            CoreNestingV2DecisionAngleOutcome.FinalCollisionOrEdge.ToString(),
                            nfpCandidatePositions - startingNfpCandidatePositions,
                            gridCandidateCounter.Started - startingGridCandidateCount,
                            holeCandidatePositions - startingHoleCandidatePositions,
                            null, false, currentCandidateBudgetReached));
                        continue;
                    }
                    // Every placement that passes the final check is compared. The loop never
                    // stops early, so the result is the best over all sheets and angles according
                    // to IsBetter.
                    var resultPlacement = new SheetPlacement(sheet, candidate, position.Value.X, position.Value.Y, angleChoice.PreferenceRank, placementSource);
                    // IsBetter returns true when best is null, so the first accepted placement
                    // always becomes best.
                    var isBetter = IsBetter(resultPlacement, best);
                    currentDecision?.TracePartAngle(new DecisionAngle(
                        sheet.Index, candidate.AngleDegrees,
                        CoreNestingV2DecisionAngleOutcome.Placed.ToString(),
                        nfpCandidatePositions - startingNfpCandidatePositions,
                        gridCandidateCounter.Started - startingGridCandidateCount,
                        holeCandidatePositions - startingHoleCandidatePositions,
                        ToDecision(resultPlacement), isBetter, currentCandidateBudgetReached));
                    if (isBetter)
                    {
                        best = resultPlacement;
                    }
                }
            }
            currentDecision?.TracePartDecision(ToDecision(best), gridCandidateCounter.Started, gridCandidateCounter.DeniedRequests);
            return best;
        }

        /// <summary>
        /// Copies the fields a decision trace records from a placement, including the metrics
        /// IsBetter compares. A null placement maps to null.
        /// </summary>
        private static DecisionPlacement? ToDecision(SheetPlacement? placement) =>
            placement is null
                ? null
                : new DecisionPlacement(
                    placement.Sheet.Index,
                    placement.Candidate.AngleDegrees,
                    placement.X,
                    placement.Y,
                    placement.Source.ToString(),
                    placement.Sheet.Priority,
                    placement.UnrecoverableWasteArea,
                    placement.ProjectedUsefulRemnantArea,
                    placement.AdditionalWasteArea,
                    placement.QualityScore,
                    placement.ProjectedRemnantArea,
                    placement.AnglePreferenceRank);

        /// <summary>
        /// Runs FindPlacement for one part with an optional single preferred angle and returns the
        /// chosen placement in decision form. The caller's grid budget is charged, but the search
        /// counters are locals that are discarded afterwards and no diagnostics are written.
        /// </summary>
        internal DecisionPlacement? RecordDecisionTest(
            PartShape part,
            IReadOnlyList<SheetInstance> sheets,
            NestingSettings settings,
            double? preferredAngle,
            CoreNestingV2WorkBudget gridCandidateCounter,
            System.Threading.CancellationToken cancellationToken)
        {
            var sheetSearchEvaluations = 0;
            var nfpSearches = 0;
            var nfpSuccesses = 0;
            var nfpCandidatePositions = 0;
            var nfpRejected = 0;
            var gridFallbacks = 0;
            var holeSearches = 0;
            var holeCandidatePositions = 0;
            var holeRejected = 0;
            var exactFailureCacheHits = 0;
            var exactFailureReplayedGridCandidates = 0L;
            var nfpElapsed = TimeSpan.Zero;
            var usedSheetSnapshot = sheets;
            var evaluationSettings = settings;
            // A single preferred angle is wrapped in an ordinal-keyed dictionary under part.Id,
            // which is the form FindPlacement looks it up in. No angle gives a null dictionary.
            var preferredAngles = preferredAngle.HasValue
                ? new Dictionary<string, double>(StringComparer.Ordinal) { [part.Id] = preferredAngle.Value }
                : null;
            var placement = FindPlacement(
                part,
                usedSheetSnapshot,
                evaluationSettings,
                preferredAngles,
                ref sheetSearchEvaluations,
                ref nfpSearches,
                ref nfpSuccesses,
                ref nfpCandidatePositions,
                ref nfpRejected,
                ref gridFallbacks,
                ref nfpElapsed,
                ref holeSearches,
                ref holeCandidatePositions,
                ref holeRejected,
                ref exactFailureCacheHits,
                ref exactFailureReplayedGridCandidates,
                null,
                null,
                gridCandidateCounter,
                cancellationToken);
            return ToDecision(placement);
        }

        /// <summary>
        /// Full ordering for single placements, used to keep the best one. It applies the same
        /// chain as the pair overload, then a higher projected remnant, a lower angle preference
        /// rank, a lower sheet index, and lower X then Y. A null current always loses, so the first
        /// placement seen is accepted.
        /// </summary>
        private static bool IsBetter(SheetPlacement candidate, SheetPlacement? current)
        {
            if (current is null)
            {
                return true;
            }

            var comparison = candidate.Sheet.Priority.CompareTo(current.Sheet.Priority);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            if (ResearchDenseSheets.Enabled &&
                candidate.Sheet.Index != current.Sheet.Index &&
                candidate.Sheet.IsUsed &&
                current.Sheet.IsUsed)
            {
                comparison = Greater(candidate.QualityScore, current.QualityScore);
                if (comparison != 0)
                {
                    return comparison > 0;
                }
            }

            comparison = Lower(candidate.UnrecoverableWasteArea, current.UnrecoverableWasteArea);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            comparison = Greater(candidate.ProjectedUsefulRemnantArea, current.ProjectedUsefulRemnantArea);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            comparison = Lower(candidate.AdditionalWasteArea, current.AdditionalWasteArea);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            comparison = Greater(candidate.QualityScore, current.QualityScore);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            // Raw projected remnant area, compared with the 1e-7 tolerance, breaks ties only after
            // quality has tied.
            comparison = Greater(candidate.ProjectedRemnantArea, current.ProjectedRemnantArea);
            if (comparison != 0)
            {
                return comparison > 0;
            }

            // A lower AnglePreferenceRank wins. This decides only after every area and quality
            // step has tied.
            comparison = candidate.AnglePreferenceRank.CompareTo(current.AnglePreferenceRank);
            if (comparison != 0)
            {
                return comparison < 0;
            }

            comparison = candidate.Sheet.Index.CompareTo(current.Sheet.Index);
            if (comparison != 0)
            {
                return comparison < 0;
            }

            // Last resort: lower X, then lower Y. Identical coordinates return false, so the
            // placement found first stays best.
            comparison = candidate.X.CompareTo(current.X);
            return comparison == 0 ? candidate.Y < current.Y : comparison < 0;
        }

        /// <summary>
        /// Three-way comparison with a 1e-7 dead zone, positive when left is larger. Example:
        /// 1.00000005 against 1.0 differs by 5e-8, so it returns 0, a tie.
        /// </summary>
        private static int Greater(double left, double right) =>
            Math.Abs(left - right) <= 1e-7 ? 0 : left.CompareTo(right);

        /// <summary>
        /// Same dead zone as Greater but inverted, positive when left is smaller. Example: 4.0
        /// against 4.5 returns 1.
        /// </summary>
        private static int Lower(double left, double right) =>
            Math.Abs(left - right) <= 1e-7 ? 0 : right.CompareTo(left);

        private static bool IsBetter(CoreNestingV2Result candidate, CoreNestingV2Result current) =>
            CoreNestingV2Quality.IsBetter(candidate, current);

        /// <summary>
        /// Throws NotSupportedException unless the constraint policy accepts the part list and
        /// every part is free of grain locking. Every outline point and every hole point must also
        /// pass IsNfpEligibleCoordinate on both axes; one failing coordinate on any part rejects
        /// the whole list.
        /// </summary>
        private static void ValidatePartQuantityNesting(IReadOnlyList<PartShape> parts)
        {
            if (!CoreNestingV2ConstraintPolicy.SupportsParts(parts) ||
                parts.Any(static part => part.GrainLocked ||
                    part.Outline.Any(static point => !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(point.X) ||
                                                     !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(point.Y)) ||
                    part.Holes.Any(static hole => hole.Points.Any(static point => !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(point.X) || !CoreNestingV2ConstraintPolicy.IsNfpEligibleCoordinate(point.Y)))))
            {
                throw new NotSupportedException(
                    "Part-quantity nesting currently accepts only specification-eligible rotatable parts not exceeding 5,000 mm in either axis.");
            }
        }

        /// <summary>
        /// Refines a grid position only when the sheet's cutting-tool settings enable
        /// AdaptiveRefinement; otherwise it returns the position unchanged. The refinement starts
        /// from GridStep, stops at the floor the settings give for this candidate's width and
        /// height, and uses at most MaxRefineLevels.
        /// </summary>
        private static (double X, double Y) RefineAdaptive(
            Candidate candidate,
            (double X, double Y) position,
            SheetInstance sheet,
            double partArea,
            NestingSettings settings)
        {
            settings = sheet.ApplyCuttingTool(settings);
            if (!settings.AdaptiveRefinement)
            {
                return position;
            }

            return PlacementSearch.RefineAdaptive(
                candidate,
                position.X,
                position.Y,
                sheet,
                partArea,
                settings.GridStep,
                settings.RefineFloorFor(candidate.Width, candidate.Height),
                settings.MaxRefineLevels,
                settings.AllowHoleNesting);
        }

        /// <summary>
        /// Bounding-box test with 1e-7 slack, taking x and y as the box's minimum corner. Example:
        /// with MinX 10, EffectiveWidth 1000 and a width of 200, x must lie between 10 and 810,
        /// each widened by 1e-7.
        /// </summary>
        private static bool IsWithinSheet(Candidate candidate, double x, double y, SheetInstance sheet) =>
            x >= sheet.MinX - 1e-7 &&
            y >= sheet.MinY - 1e-7 &&
            x + candidate.Width <= sheet.MinX + sheet.EffectiveWidth + 1e-7 &&
            y + candidate.Height <= sheet.MinY + sheet.EffectiveHeight + 1e-7;

        /// <summary>
        /// Turns stored evidence into an evaluation with no placement. Successes are zero, elapsed
        /// time is zero, the final-collision flag is false, and the two trailing flags are true.
        /// </summary>
        private static PlacementCandidateEvaluation FromCachedFailure(ExactSheetPlacementFailureEvidence evidence) =>
            new PlacementCandidateEvaluation(
                null,
                evidence.NfpSearches,
                0,
                evidence.NfpCandidatePositions,
                evidence.NfpRejectedCandidates,
                evidence.GridFallbacks,
                evidence.GridCandidatePositions,
                TimeSpan.Zero,
                evidence.HoleSearches,
                evidence.HoleCandidatePositions,
                evidence.HoleRejectedCandidates,
                evidence.NfpNoPosition,
                evidence.GridNoPosition,
                false,
                true,
                true);

        private readonly partial record struct OnePartRepairFailureCacheKey(
            long GeometryVersion,
            Point2D[] Outline,
            Hole[] Holes,
            bool GrainLocked,
            long ThicknessBits,
            string MaterialKey,
            int Priority,
            string PriorityGroup,
            PartGroupingMode GroupingMode,
            string UsedSheetIndexes);

    }
}
