/*
 * Compacts a finished single-sheet nesting result and keeps a rebuilt layout only when the remnant
 * refiner rates it an improvement, the multiset of parts is unchanged and layout safety validation
 * passes. Compact first checks settings, environment and sheet state. Normally it runs a beam
 * search that lifts the rightmost or lowest parts and re-places them in several orders. When the
 * deterministic environment flag is set, it instead slides each part in turn over up to three
 * passes. Both paths hand rebuilt sheets to the shared local Consider function, which updates the
 * best result and the counters reported in the returned metrics. TrialOrderCache lets a repeated
 * removal order reuse earlier beam results.
 */
using System.Diagnostics;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2SingleSheetCompactor
{
    /// <summary>
    /// The environment value "off" (any case) disables compaction, unless the caller passes an
    /// explicit enabled argument.
    /// </summary>
    internal const string EnvironmentVariable = "SOLMEVEX_SINGLE_SHEET_COMPACTION";
    /// <summary>
    /// Layouts with fewer than two or more than this many placed parts are returned unchanged.
    /// </summary>
    internal const int MaximumParts = 64;
    /// <summary>
    /// Tolerance for boundary checks, position comparisons and skipping angles equal to the current
    /// one.
    /// </summary>
    private const double Eps = 1e-7;
    /// <summary>
    /// Reread from the environment on each access; this is true unless the optimization-disable
    /// variable holds its disabled value (case-insensitive).
    /// </summary>
    internal static bool DeduplicateOrders
    {
        get { return !string.Equals(Environment.GetEnvironmentVariable(CoreNestingV2OptimizationEnvironment.DisableVariable), CoreNestingV2OptimizationEnvironment.DisabledValue, StringComparison.OrdinalIgnoreCase); }
    }

    internal static CoreNestingV2Result Compact(
        CoreNestingV2Result current,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken,
        bool? enabled = null,
        Action<CoreNestingV2Result>? observer = null,
        bool? deduplicateOrders = null,
        bool? deduplicateFinishPositions = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns the input untouched when compaction is off, the option is off, more or fewer
        // than one sheet is used, or any required part is still unplaced.
        if (!(enabled ?? !string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable), "off", StringComparison.OrdinalIgnoreCase)) || !options.UseFinalBoundaryCompaction || current.UsedSheetCount != 1 || current.UnplacedRequiredCount != 0)
        {
            return current;
        }
        var source = current.Sheets.Single(sheet => sheet.IsUsed);
        // Settings are adjusted by the sheet's cutting tool before the gap and angle lists are
        // derived from them.
        settings = source.ApplyCuttingTool(settings);
        int n = source.Placed.Count;
        if (n < 2 || n > MaximumParts)
        {
            return current;
        }
        var timer = Stopwatch.StartNew();
        // Every candidate is built from this baseline so comparisons use verified remnant metrics;
        // best starts as the same reference, which is how improvement is detected at the end.
        var baseline = current with { UseVerifiedRemnantMetrics = true };
        var best = baseline;
        int attempts = 0, positions = 0, changedOrders = 0, comparisons = 0;
        double gap = PolygonNestingEngine.SearchGap(settings);
        // Per part, the current orientation comes first, then at most seven other angles that
        // differ by more than Eps, giving up to eight candidates.
        var anglesByPart = source.Placed.Select(p => Enumerable.Concat(new[] { p.Candidate }, PolygonNestingEngine.AnglesFor(p.Candidate.Part, settings).Where(a => Math.Abs(a - p.Candidate.AngleDegrees) > Eps).Take(7).Select(a => Candidate.Create(p.Candidate.Part, a))).ToArray()).ToArray();
        bool deterministic = string.Equals(Environment.GetEnvironmentVariable(CoreNestingV2DeterministicEnvironment.EnvironmentVariable), CoreNestingV2DeterministicEnvironment.EnabledValue, StringComparison.OrdinalIgnoreCase);
        // By default the cache is used only when no observer is attached; an explicit
        // deduplicateOrders argument overrides that.
        var trialCache = (deduplicateOrders ?? (DeduplicateOrders && observer == null)) ? new TrialOrderCache() : null;
        // The finish-position memo also requires that no candidate trace is active in
        // NfpPlacementSearch.
        var placementMemo = (deduplicateFinishPositions ?? (SheetFinishPlacementMemo.Enabled && observer == null)) && NfpPlacementSearch.CandidateTrace == null ? new SheetFinishPlacementMemo() : null;
        if (!deterministic)
        {
            // There are up to 16 trials: two directions times two widths times four orders. Widths
            // are capped at the part count and deduplicated, so with 5 parts both become 5 and
            // there are 8 trials.
            foreach (bool horizontal in new[] { true, false })
            foreach (int width in new[] { 6, 10 }.Select(w => Math.Min(w, source.Placed.Count)).Distinct())
            for (int order = 0; order < 4; order++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // In horizontal mode the selected parts are the width parts with the largest
                // CentreX; in vertical mode they are the ones with the smallest CentreY.
                var indices = Enumerable.Range(0, source.Placed.Count).OrderByDescending(i => horizontal ? source.Placed[i].CentreX : -source.Placed[i].CentreY).Take(width).ToHashSet();
                // Order 0 is descending area, 1 is longest side, 3 is bounding-box area, and 2
                // (the default arm) is ascending area. Ties fall back to the index, so equal
                // orders yield identical arrays for the cache key.
                var reverse = indices.OrderByDescending(i => order switch { 0 => source.Placed[i].Area, 1 => Math.Max(source.Placed[i].Candidate.Width, source.Placed[i].Candidate.Height), 3 => source.Placed[i].Candidate.Width * source.Placed[i].Candidate.Height, _ => -source.Placed[i].Area }).ThenBy(i => i).ToArray();
                // A hit replays the complete sheets stored for an identical direction and order,
                // such as two order modes that rank the parts the same way.
                if (trialCache != null && trialCache.TryGet(horizontal, reverse, out var cached))
                {
                    foreach (var sheet in cached) { cancellationToken.ThrowIfCancellationRequested(); Consider(sheet); }
                    continue;
                }
                // The fixed sheet holds every unselected part at its original position.
                var fixedSheet = DeferredSheetStock.Clone(source);
                for (int i = 0; i < source.Placed.Count; i++) if (!indices.Contains(i)) fixedSheet.Add(source.Placed[i]);
                // Re-placed parts may not pass the original right edge; bottom is the sheet's
                // lower edge.
                double right = source.MinX + source.EffectiveWidth, bottom = source.MinY;
                // The beam starts from the fixed parts alone, and each selected part extends every
                // surviving partial sheet.
                var frontier = new List<SheetInstance> { fixedSheet };
                foreach (int selectedId in reverse)
                {
                    var next = new List<SheetInstance>();
                    foreach (var partial in frontier)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var placements = new List<PlacedPart>();
                        void Add(Candidate candidate, double x, double y)
                        {
                            positions++;
                            // A position is rejected if it leaves the sheet rectangle beyond Eps,
                            // fails the sheet boundary, or hits a placed part within the gap.
                            if (x < source.MinX - Eps || y < bottom - Eps || x + candidate.Width > right + Eps || y + candidate.Height > source.MinY + source.EffectiveHeight + Eps || !partial.FitsBoundary(candidate, x, y) || partial.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) != null) return;
                            placements.Add(PlacedPart.Create(candidate, x, y));
                        }
                        foreach (var c in anglesByPart[selectedId])
                        {
                            // Orientations larger than the usable sheet in either direction can
                            // never fit, so they are skipped.
                            if (c.Width > source.EffectiveWidth || c.Height > source.EffectiveHeight) continue;
                            cancellationToken.ThrowIfCancellationRequested();
                            attempts++;
                            // The memo key combines the partial sheet, the candidate and the
                            // part's original origin. A hit replays the accepted positions and
                            // credits the checked count without searching.
                            var key = placementMemo == null ? null : SheetFinishPlacementMemo.Key.From(partial, c, source.Placed[selectedId].MinX, source.Placed[selectedId].MinY);
                            if (key != null && placementMemo!.TryGet(key, out var positionsFromMemo))
                            {
                                positions += positionsFromMemo.CheckedPositions;
                                foreach (var position in positionsFromMemo.Positions) { cancellationToken.ThrowIfCancellationRequested(); placements.Add(PlacedPart.Create(c, position.X, position.Y)); }
                                continue;
                            }
                            int beforePositions = positions, beforePlacements = placements.Count;
                            int local = 0;
                            // The callback ends the search after 2048 evaluations, so at most 2048
                            // are added to the position count.
                            var search = NfpPlacementSearch.SearchWithMetrics(c, partial, gap, settings.AllowHoleNesting, true, cancellationToken, () => ++local <= 2048);
                            positions += Math.Min(local, 2048);
                            foreach (var alternative in search.CompactAlternatives)
                                Add(c, alternative.X, alternative.Y);
                            if (search.Position is { } found)
                                Add(c, found.X, found.Y);
                            // Probe X values are the sheet edges, the part's original X, and
                            // positions touching each placed part on either side with the gap.
                            double[] xs = new[] { source.MinX, right - c.Width, source.Placed[selectedId].MinX }.Concat(partial.Placed.SelectMany(p => new[] { p.MinX, p.MaxX + gap, p.MinX - c.Width - gap })).Distinct().ToArray();
                            // Probe Y values cover the sheet edges, the original Y, top alignment
                            // with each placed part, and stacking above or below it with the gap.
                            double[] ys = new[] { bottom, source.MinY + source.EffectiveHeight - c.Height, source.Placed[selectedId].MinY }.Concat(partial.Placed.SelectMany(p => new[] { p.MaxY - c.Height, p.MaxY + gap, p.MinY - c.Height - gap })).Distinct().ToArray();
                            foreach (double x in xs)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                foreach (double y in ys) Add(c, x, y);
                            }
                            // A coarse grid of 29 by 22 points (638 probes) covers the usable
                            // area.
                            double stepX = source.EffectiveWidth / 28.0, stepY = source.EffectiveHeight / 21.0;
                            for (int xi = 0; xi <= 28; xi++) for (int yi = 0; yi <= 21; yi++) Add(c, source.MinX + xi * stepX, source.MinY + yi * stepY);
                            // Only placements added for this candidate, and the positions checked
                            // for it, are stored, so a replay reproduces exactly this candidate's
                            // contribution.
                            if (key != null)
                                placementMemo!.Store(key, new SheetFinishPlacementMemo.Entry(placements.Skip(beforePlacements).Select(p => (p.MinX, p.MinY)).ToArray(), positions - beforePositions));
                        }
                        // Within each angle, placements are ranked by smallest MaxX then highest
                        // top (horizontal), or highest bottom then smallest MinX (vertical). Only
                        // one placement per 100-unit origin cell is kept, and at most four per
                        // angle go on.
                        foreach (var placement in placements.GroupBy(p => p.Candidate.AngleDegrees).SelectMany(group => group.OrderBy(p => horizontal ? p.MaxX : -p.MinY).ThenBy(p => horizontal ? -p.MaxY : p.MinX).DistinctBy(p => ((int)(p.MinX / 100.0), (int)(p.MinY / 100.0))).Take(4)))
                        {
                            var built = DeferredSheetStock.Clone(source);
                            foreach (var p in partial.Placed) built.Add(p);
                            built.Add(placement);
                            next.Add(built);
                        }
                    }
                    // The beam keeps six sheets: those with the least used width or the highest
                    // lowest edge, then the best sum over re-placed parts. Near-duplicates whose
                    // re-placed parts share angle and origin rounded to 10 units are dropped. An
                    // empty beam ends the trial early.
                    frontier = next.OrderBy(s => horizontal ? s.UsedMaxX : -s.Placed.Min(p => p.MinY)).ThenBy(s => s.Placed.Skip(fixedSheet.Placed.Count).Sum(p => horizontal ? p.MaxX : -p.MinY)).DistinctBy(s => string.Join(";", s.Placed.Skip(fixedSheet.Placed.Count).Select(p => $"{p.Candidate.AngleDegrees:0.###},{Math.Round(p.MinX / 10.0)},{Math.Round(p.MinY / 10.0)}"))).Take(6).ToList();
                    if (frontier.Count == 0) break;
                }
                // Only sheets holding every part count as solutions, so a trial that broke early
                // stores and considers none.
                var trialSolutions = frontier.Where(s => s.Placed.Count == source.Placed.Count).ToArray();
                trialCache?.Store(horizontal, reverse, trialSolutions);
                foreach (var sheet in trialSolutions)
                    Consider(sheet);
            }
        }
        // Counts the comparison and notifies the observer for every rebuilt sheet, including
        // rejected ones.
        void Consider(SheetInstance rebuilt)
        {
            var candidate = baseline with { Sheets = current.Sheets.Select(s => s.Index == source.Index ? rebuilt : s).ToArray() };
            comparisons++; observer?.Invoke(candidate);
            // A candidate replaces best only when it improves on both baseline and current best,
            // keeps the same parts, and passes safety validation for the rebuilt sheet alone.
            if (CoreNestingV2FinalRemnantRefiner.IsImprovement(baseline, best, candidate) && CoreNestingV2FinalRemnantRefiner.SameMultiset(source.Placed, rebuilt.Placed) && FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(rebuilt), settings).IsSafe) best = candidate;
        }

        if (deterministic)
        {
            foreach (bool horizontal in new[] { true, false })
            foreach (bool reverse in new[] { false, true })
            {
                // Lower Coordinate means further left (horizontal) or higher bottom (vertical);
                // lower Orthogonal breaks ties by higher top or smaller MinX.
                double Coordinate(PlacedPart part) => horizontal ? part.MaxX : -part.MinY;
                double Orthogonal(PlacedPart part) => horizontal ? -part.MaxY : part.MinX;
                var layout = source.Placed.ToArray();
                for (int pass = 0; pass < 3; pass++)
                {
                    bool changed = false;
                    // Parts are visited by ascending Coordinate, or descending when reverse is
                    // set, and moves from earlier visits are already in the layout.
                    foreach (int index in Enumerable.Range(0, layout.Length).OrderBy(i => (reverse ? -1 : 1) * (horizontal ? layout[i].MaxX : -layout[i].MinY)).ToArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Every other part stays fixed at its current layout position while this
                        // part moves.
                        var stationary = DeferredSheetStock.Clone(source);
                        for (int j = 0; j < layout.Length; j++) if (j != index) stationary.Add(layout[j]);
                        var selected = layout[index];
                        void Add(Candidate candidate, double x, double y)
                        {
                            var p = PlacedPart.Create(candidate, x, y);
                            // Only strict progress is accepted. For example, with selected MaxX
                            // 500, a probe at MaxX 499 is tested, but 500 with an equal or lower
                            // top is ignored. Each accepted position becomes the new bar.
                            if (Coordinate(p) > Coordinate(selected) + Eps || Math.Abs(Coordinate(p) - Coordinate(selected)) <= Eps && Orthogonal(p) >= Orthogonal(selected) - Eps) return;
                            positions++;
                            if (x < source.MinX - Eps || y < source.MinY - Eps || x + candidate.Width > source.MinX + source.EffectiveWidth + Eps || y + candidate.Height > source.MinY + source.EffectiveHeight + Eps || !stationary.FitsBoundary(candidate, x, y) || stationary.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) != null) return;
                            selected = p;
                        }
                        foreach (var candidate in anglesByPart[index])
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (candidate.Width > source.EffectiveWidth || candidate.Height > source.EffectiveHeight) continue;
                            // Fixed probes: the left edge, the top edge, and the current spot,
                            // each keeping the part's top or left where noted.
                            Add(candidate, source.MinX, layout[index].MaxY - candidate.Height);
                            Add(candidate, layout[index].MinX, source.MinY + source.EffectiveHeight - candidate.Height);
                            Add(candidate, layout[index].MinX, layout[index].MaxY - candidate.Height);
                            foreach (var neighbour in stationary.Placed)
                            {
                                // Probes that abut each neighbour to the right, to the left, above
                                // and below, separated by the gap.
                                Add(candidate, neighbour.MaxX + gap, layout[index].MaxY - candidate.Height);
                                Add(candidate, neighbour.MinX - gap - candidate.Width, layout[index].MaxY - candidate.Height);
                                Add(candidate, layout[index].MinX, neighbour.MaxY + gap);
                                Add(candidate, layout[index].MinX, neighbour.MinY - gap - candidate.Height);
                            }
                            attempts++;
                            int local = 0;
                            // The NFP search here may evaluate up to 4096 positions, twice the
                            // beam limit.
                            var search = NfpPlacementSearch.SearchWithMetrics(candidate, stationary, gap, settings.AllowHoleNesting, true, cancellationToken, () => ++local <= 4096);
                            positions += Math.Min(local, 4096);
                            foreach (var alternative in search.CompactAlternatives)
                                Add(candidate, alternative.X, alternative.Y);
                            if (search.Position is { } found)
                                Add(candidate, found.X, found.Y);
                        }
                        // A changed reference shows that at least one probe was accepted for this
                        // part.
                        if (!ReferenceEquals(selected, layout[index])) { layout[index] = selected; changed = true; changedOrders++; }
                    }
                    // The passes stop once nothing moves. Otherwise the layout after each pass is
                    // rebuilt and considered.
                    if (!changed) break;
                    var rebuilt = DeferredSheetStock.Clone(source);
                    foreach (var p in layout) rebuilt.Add(p);
                    Consider(rebuilt);
                }
            }
        }

        timer.Stop();
        bool improved = !ReferenceEquals(best, baseline);
        // The result carries compaction metrics and adds this phase's time to every elapsed total.
        // It appends a phase summary, skipping an empty previous breakdown. On improvement it
        // clears the alignment extent and placement diagnostics, which described the old layout.
        return (improved ? best : current) with
        {
            SingleSheetCompaction = new SingleSheetCompactionMetrics(timer.Elapsed, attempts, positions, changedOrders, comparisons, baseline.LastRecoverableRemnantArea, improved)
            {
                PlacementMemoHits = placementMemo?.Hits ?? 0,
                PlacementMemoSavedPositions = placementMemo?.SavedPositions ?? 0
            },
            TotalElapsed = current.TotalElapsed + timer.Elapsed,
            EngineElapsed = current.EngineElapsed + timer.Elapsed,
            PostImprovementElapsed = current.PostImprovementElapsed + timer.Elapsed,
            PostImprovementPhaseBreakdown = string.Join(";", new[] { current.PostImprovementPhaseBreakdown, FormattableString.Invariant($"SingleSheetCompaction:{timer.Elapsed.TotalSeconds:0.000}s,{comparisons}comparisons,{(improved ? "improved" : "rejected")}") }.Where(s => s.Length > 0)),
            Workload = current.Workload.Add(CoreNestingV2WorkUnit.PostImprovementProposalStarted, comparisons).Add(CoreNestingV2WorkUnit.PostImprovementProposalCompleted, comparisons),
            BeforeTopLeftAlignmentExtentArea = improved ? null : current.BeforeTopLeftAlignmentExtentArea,
            PlacementDiagnostics = improved ? null : current.PlacementDiagnostics
        };
    }

    /// <summary>
    /// Looks up trials by linear scan, matching direction and element-wise order.
    /// </summary>
    internal sealed class TrialOrderCache
    {
        private readonly List<(bool Horizontal, int[] Order, SheetInstance[] Solutions)> _trials = new();
        public bool TryGet(bool horizontal, int[] order, out IReadOnlyList<SheetInstance> solutions)
        {
            foreach (var trial in _trials)
                if (trial.Horizontal == horizontal && trial.Order.AsSpan().SequenceEqual(order))
                {
                    solutions = trial.Solutions;
                    return true;
                }
            solutions = Array.Empty<SheetInstance>();
            return false;
        }
        /// <summary>
        /// The order and solutions arrays are cloned on store, so later changes to the caller's
        /// arrays do not alter cached entries.
        /// </summary>
        public void Store(bool horizontal, int[] order, SheetInstance[] solutions) => _trials.Add((horizontal, (int[])order.Clone(), (SheetInstance[])solutions.Clone()));
    }
}
