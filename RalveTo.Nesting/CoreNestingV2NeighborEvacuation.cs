/*
 * Tries to empty the last used sheet by moving each of its parts, largest first, into earlier
 * sheets, and keeps the new layout only if it uses fewer sheets and passes every quality and
 * safety check. Improve builds a chain of local functions: Candidates yields legal placements for
 * one part on one sheet, and Exchanges either places the moving part directly or relocates one
 * small neighbour to make room. Changed receiver sheets are collected by index in a replacements
 * map, so later parts see earlier moves. A shared Work counter caps searches and positions across
 * the whole pass, and the counts are written into the result's metrics whether or not the layout
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2NeighborEvacuation
{
    internal const int MaximumTailParts = 12;
    internal const int MaximumReceivers = 6;
    internal const int MaximumNeighbours = 8;
    internal const int MaximumSearches = 256;
    internal const int MaximumPositions = 32768;
    internal const int PositionsPerSearch = 128;
    private const double Eps = 1e-7;

    internal static CoreNestingV2Result Improve(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken token,
        bool? enabled = null,
        bool? guidedOverride = null)
    {
        token.ThrowIfCancellationRequested();
        // When enabled is null, !enabled is also null, so the global switch decides; enabled =
        // false returns at once, and enabled = true carries on even if the switch is off.
        if (!enabled ?? !RotationExperimentSwitches.NeighborRotationEvacuation)
        {
            return result;
        }

        var used = result.Sheets.Where(sheet => sheet.IsUsed).OrderBy(sheet => sheet.Index).ToArray();
        // Needs at least one other sheet to receive parts, and the tail may hold no more than
        // MaximumTailParts, which keeps the work per call bounded.
        if (used.Length < 2 || used[^1].Placed.Count > MaximumTailParts)
        {
            return result;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        var work = new Work(token);
        SheetInstance tail = used[^1];
        double gap = PolygonNestingEngine.SearchGap(settings);
        bool guided = guidedOverride ?? RotationExperimentSwitches.PocketGeometryAngleOrder;
        // Candidates are cached per (part, angle) across all searches; angle sets are cached per
        // part, but the pocket ordering is redone on each call because it depends on the sheet and
        // the anchor.
        Dictionary<(PartShape Part, double Angle), Candidate> candidates = new();
        Dictionary<PartShape, IReadOnlyList<double>> angleSets = new();
        var replacements = new Dictionary<int, SheetInstance>();
        Candidate CandidateFor(PartShape part, double angle)
        {
            var key = (part, angle);
            if (!candidates.TryGetValue(key, out var candidate))
            {
                candidates.Add(key, candidate = Candidate.Create(part, angle));
            }

            return candidate;
        }
        IReadOnlyList<double> Angles(PartShape part, SheetInstance? sheet, Point2D? anchor)
        {
            if (!angleSets.TryGetValue(part, out IReadOnlyList<double>? angles))
            {
                angleSets.Add(part, angles = CoreNestingV2RotationAnalyzer.Analyze(part, settings).AllowedAngles);
            }

            if (!guided)
            {
                return angles;
            }

            work.AngleOrders++;
            return PocketAngleOrdering.Ordered(part, angles, sheet, anchor, token);
        }
        // Lazy iterator: callers use FirstOrDefault, so the search and position budget is spent
        // only up to the first fit that is returned.
        IEnumerable<PlacedPart> Candidates(PartShape part, SheetInstance sheet, PlacedPart? anchor = null)
        {
            SheetInstance bin = sheet;
            if (!bin.Accepts(part))
            {
                yield break;
            }

            foreach (double angle in Angles(part, bin, anchor is null ? null : new Point2D(anchor.CentreX, anchor.CentreY)))
            {
                token.ThrowIfCancellationRequested();
                Candidate candidate = CandidateFor(part, angle);
                // Skips an angle whose bounding box cannot fit the sheet before any search budget
                // is spent on it.
                if (candidate.Width > bin.EffectiveWidth + Eps || candidate.Height > bin.EffectiveHeight + Eps)
                {
                    continue;
                }

                if (!work.Search())
                {
                    yield break;
                }

                // searchPositions caps one angle's search at PositionsPerSearch, and emitted stops
                // the same point from being yielded twice for this angle.
                int searchPositions = 0;
                HashSet<(double X, double Y)> emitted = new();
                bool Fits(double x, double y) =>
                    bin.FitsBoundary(candidate, x, y)
                    && x >= bin.MinX - Eps && y >= bin.MinY - Eps
                    && x + candidate.Width <= bin.MinX + bin.EffectiveWidth + Eps
                    && y + candidate.Height <= bin.MinY + bin.EffectiveHeight + Eps
                    && bin.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is null;
                // Fails when this angle has used 128 positions or the global cap is hit; the
                // trailing ++searchPositions > 0 only increments the counter and is always true.
                bool Use() => searchPositions < PositionsPerSearch && work.Position() && ++searchPositions > 0;
                // With an anchor (the neighbour's old place), three spots are tried first: centred
                // on it, top-left aligned and bottom-left aligned. Distinct drops repeats, such as
                // a candidate exactly as tall as the anchor, where the last two coincide.
                if (anchor is not null)
                {
                    foreach ((double X, double Y) in new[]
                    {
                        (anchor.CentreX - candidate.Width / 2, anchor.CentreY - candidate.Height / 2),
                        (anchor.MinX, anchor.MaxY - candidate.Height),
                        (anchor.MinX, anchor.MinY),
                    }.Distinct())
                    {
                        if (!Use())
                        {
                            yield break;
                        }

                        if (emitted.Add((X, Y)) && Fits(X, Y))
                        {
                            yield return PlacedPart.Create(candidate, X, Y);
                        }
                    }
                }

                // Anchor positions may have used the last of the global budget, so the NFP search
                // is skipped.
                if (work.Positions >= MaximumPositions)
                {
                    yield break;
                }

                // Use is passed to the NFP search, and a search that reports its candidate budget
                // reached is counted in LimitedSearches.
                NfpCandidateSearchResult bounded = NfpPlacementSearch.SearchWithMetrics(
                    candidate,
                    bin,
                    gap,
                    settings.AllowHoleNesting,
                    options.UseDeepnestBoundingBoxScoring,
                    token,
                    Use,
                    false,
                    true,
                    true);
                if (bounded.CandidateBudgetReached)
                {
                    work.LimitedSearches++;
                }

                IEnumerable<(double X, double Y)> roots = bounded.Position is null
                    ? Array.Empty<(double X, double Y)>()
                    : bounded.CompactAlternatives.Append(bounded.Position.Value).Distinct();
                // Of the best position and its compact alternatives, only two are tried: highest Y
                // first, then lowest X. Each is checked again with Fits and skipped if the anchor
                // pass already yielded it.
                foreach ((double X, double Y) in roots.OrderByDescending(v => v.Y).ThenBy(v => v.X).Take(2))
                {
                    if (!emitted.Add((X, Y)) || !Fits(X, Y))
                    {
                        continue;
                    }

                    yield return PlacedPart.Create(candidate, X, Y);
                }
            }
        }
        // Builds a copy by re-adding every placed part except removed, matched by reference, so
        // the caller's sheet is never changed; with no removed part it is a plain copy.
        static SheetInstance WithoutPart(SheetInstance sheet, PlacedPart? removed = null)
        {
            SheetInstance copy = DeferredSheetStock.Clone(sheet);
            foreach (PlacedPart part in sheet.Placed)
            {
                if (!ReferenceEquals(part, removed))
                {
                    copy.Add(part);
                }
            }

            return copy;
        }
        IEnumerable<SheetInstance> Exchanges(SheetInstance receiver, PlacedPart removed)
        {
            // Direct placement into the receiver as it stands; when it succeeds, neighbour moves
            // are not tried.
            PlacedPart? direct = Candidates(removed.Candidate.Part, receiver).FirstOrDefault();
            if (direct is not null)
            {
                SheetInstance changed = WithoutPart(receiver);
                changed.Add(direct);
                yield return changed;
                yield break;
            }

            // Only the MaximumNeighbours smallest parts are tried as neighbours to move, with ties
            // broken by their original order.
            foreach (PlacedPart neighbour in receiver.Placed
                .Select((part, index) => (Part: part, Index: index))
                .OrderBy(v => v.Part.Area).ThenBy(v => v.Index)
                .Take(MaximumNeighbours)
                .Select(v => v.Part))
            {
                if (work.Exhausted)
                {
                    yield break;
                }

                token.ThrowIfCancellationRequested();
                work.NeighbourTrials++;
                SheetInstance moved = WithoutPart(receiver, neighbour);
                foreach (PlacedPart placement in Candidates(neighbour.Candidate.Part, moved, neighbour))
                {
                    // A placement identical to the neighbour's current angle and corner frees no
                    // space, so it is skipped.
                    if (placement.Candidate.AngleDegrees == neighbour.Candidate.AngleDegrees
                        && placement.MinX == neighbour.MinX && placement.MinY == neighbour.MinY)
                    {
                        continue;
                    }

                    SheetInstance both = WithoutPart(moved);
                    both.Add(placement);
                    // The neighbour's old place is the anchor, so the removed part is tried first
                    // where space was just freed.
                    PlacedPart? second = Candidates(removed.Candidate.Part, both, neighbour).FirstOrDefault();
                    if (second is null)
                    {
                        continue;
                    }

                    both.Add(second);
                    // A joint move is accepted only if the whole two-part change passes layout
                    // safety on this sheet.
                    if (FinalLayoutSafety.Validate(new[] { both }, settings).IsSafe)
                    {
                        work.JointMoves++;
                        yield return both;
                        yield break;
                    }
                }

                // Reverse order: the removed part goes in first near the neighbour's old place,
                // and then the neighbour has to fit somewhere else.
                foreach (PlacedPart removedPlacement in Candidates(removed.Candidate.Part, moved, neighbour))
                {
                    SheetInstance both = WithoutPart(moved);
                    both.Add(removedPlacement);
                    PlacedPart? neighbourPlacement = Candidates(neighbour.Candidate.Part, both, neighbour).FirstOrDefault();
                    if (neighbourPlacement is null)
                    {
                        continue;
                    }

                    both.Add(neighbourPlacement);
                    if (FinalLayoutSafety.Validate(new[] { both }, settings).IsSafe)
                    {
                        work.JointMoves++;
                        yield return both;
                        yield break;
                    }
                }
            }
        }
        // Gives the latest changed version of a sheet, so a receiver used twice keeps the parts
        // moved onto it earlier.
        SheetInstance Replacement(SheetInstance sheet) =>
            replacements.GetValueOrDefault(sheet.Index, sheet);
        bool complete = true;
        // Larger parts are moved first while receivers still have the most free area.
        foreach (PlacedPart moving in tail.Placed
            .Select((part, index) => (Part: part, Index: index))
            .OrderByDescending(v => v.Part.Area).ThenBy(v => v.Index)
            .Select(v => v.Part))
        {
            bool placed = false;
            // used.Take(used.Length - 1) leaves out the tail. Receivers are ranked by the free
            // area of their original version, but the area check below uses the replacement.
            foreach (SheetInstance receiverOriginal in used.Take(used.Length - 1)
                .Where(sheet => sheet.Accepts(moving.Candidate.Part))
                .OrderByDescending(sheet => sheet.Area - sheet.PlacedArea).ThenBy(sheet => sheet.Index)
                .Take(MaximumReceivers))
            {
                token.ThrowIfCancellationRequested();
                SheetInstance receiver = Replacement(receiverOriginal);
                // Cheap area filter: with 100 free and a part of area 100.5, 100 + Eps < 100.5, so
                // this receiver is skipped without any search.
                if (receiver.Area - receiver.PlacedArea + Eps < moving.Area)
                {
                    continue;
                }

                if (Exchanges(receiver, moving).FirstOrDefault() is SheetInstance changed)
                {
                    replacements[receiverOriginal.Index] = changed;
                    placed = true;
                    break;
                }
            }

            // One part that fits nowhere abandons the evacuation; the collected replacements are
            // then never applied.
            if (!placed)
            {
                complete = false;
                break;
            }
        }

        CoreNestingV2Result accepted = result;
        if (complete)
        {
            // The tail becomes a clone without its parts re-added, so the used sheet count can
            // drop.
            replacements[tail.Index] = DeferredSheetStock.Clone(tail);
            var changedSheets = result.Sheets.Select(Replacement).ToArray();
            var changed = result with { Sheets = changedSheets };
            if (changed.UsedSheetCount < result.UsedSheetCount
                && CoreNestingV2Quality.IsBetter(changed, result)
                && CoreNestingV2ConstraintPolicy.CanApplyBalancing(result, changed)
                && CoreNestingV2ConstraintPolicy.CountRecognizedGroups(changed)
                    <= CoreNestingV2ConstraintPolicy.CountRecognizedGroups(result))
            {
                // Checks that the moves neither lost nor duplicated any part across all sheets.
                PlacedPart[]? originals = result.Sheets.SelectMany(sheet => sheet.Placed).ToArray();
                PlacedPart[]? changedParts = changedSheets.SelectMany(sheet => sheet.Placed).ToArray();
                if (CoreNestingV2FinalRemnantRefiner.SameMultiset(originals, changedParts))
                {
                    // Only the sheets that changed (receivers and tail) are checked again here.
                    FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(replacements.Values.ToArray(), settings);
                    if (safety.IsSafe)
                    {
                        // Top-left alignment runs with verified remnant metrics and final remnant
                        // refinement off, and its output must still beat the original result to be
                        // kept.
                        CoreNestingV2Result topLeft = CoreNestingV2TopLeftFinalizer.Align(
                            changed with { UseVerifiedRemnantMetrics = false },
                            settings,
                            options with { UseFinalRemnantRefinement = false },
                            token);
                        if (CoreNestingV2Quality.IsBetter(topLeft, result))
                        {
                            accepted = topLeft;
                        }
                    }
                }
            }
        }

        stopwatch.Stop();
        // The result counts as changed only when the aligned layout was accepted, since accepted
        // is otherwise the input object.
        bool changedResult = !ReferenceEquals(accepted, result);
        // Elapsed time is added to the total, engine and post-improvement timings. Alignment time
        // and counts are added only when the change was accepted, and placement diagnostics are
        // cleared then because they describe the old layout. The phase text gets an entry such as
        // "NeighborEvacuation 0.123s(changed 1 searches 40)", with empty parts dropped from the
        // join.
        return accepted with
        {
            NeighborEvacuation = new CoreNestingV2NeighborEvacuationMetrics(
                stopwatch.Elapsed,
                work.Searches,
                work.Positions,
                work.AngleOrders,
                work.NeighbourTrials,
                work.JointMoves,
                changedResult,
                work.Exhausted,
                work.LimitedSearches,
                result.UsedSheetCount),
            Workload = accepted.Workload
                .Add(CoreNestingV2WorkUnit.NeighborEvacuationSearch, work.Searches)
                .Add(CoreNestingV2WorkUnit.NeighborEvacuationPosition, work.Positions)
                .Add(CoreNestingV2WorkUnit.NeighborEvacuationAccepted, changedResult ? 1 : 0),
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = result.PostImprovementElapsed + stopwatch.Elapsed,
            TopLeftFinalizationElapsed = changedResult
                ? result.TopLeftFinalizationElapsed + accepted.TopLeftFinalizationElapsed
                : result.TopLeftFinalizationElapsed,
            TopLeftAlignmentCount = changedResult
                ? result.TopLeftAlignmentCount + accepted.TopLeftAlignmentCount
                : result.TopLeftAlignmentCount,
            PlacementDiagnostics = changedResult ? null : result.PlacementDiagnostics,
            PostImprovementPhaseBreakdown = string.Join("; ", new[]
                {
                    accepted.PostImprovementPhaseBreakdown,
                    FormattableString.Invariant($"NeighborEvacuation {stopwatch.Elapsed.TotalSeconds:0.000}s(changed {(changedResult ? 1 : 0)} searches {work.Searches})"),
                }.Where(v => v.Length > 0)),
        };
    }

    /// <summary>
    /// Budget shared by all local functions in one Improve call; every check also honours
    /// cancellation.
    /// </summary>
    private sealed class Work(CancellationToken token)
    {
        internal int Searches;
        internal int Positions;
        internal int AngleOrders;
        internal int NeighbourTrials;
        internal int JointMoves;
        internal int LimitedSearches;
        /// <summary>
        /// Either limit exhausts the budget: with 256 searches used, new searches stop even if
        /// positions remain.
        /// </summary>
        internal bool Exhausted => Searches >= MaximumSearches || Positions >= MaximumPositions;

        /// <summary>
        /// Counts one angle search per call and refuses once either limit is reached.
        /// </summary>
        internal bool Search()
        {
            token.ThrowIfCancellationRequested();
            if (Exhausted)
            {
                return false;
            }

            Searches++;
            return true;
        }

        /// <summary>
        /// Checks only the position cap, so positions inside a search already started keep counting
        /// after the search limit is hit.
        /// </summary>
        internal bool Position()
        {
            token.ThrowIfCancellationRequested();
            if (Positions >= MaximumPositions)
            {
                return false;
            }

            Positions++;
            return true;
        }
    }
}
