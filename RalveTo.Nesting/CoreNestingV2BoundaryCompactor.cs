/*
 * Runs a bounded post-pass over a finished nesting result that moves parts on one sheet, by
 * default the highest-indexed used sheet, to tighten the layout and enlarge its free space. Over
 * two passes, each of up to eight parts nearest the right edge is taken out, probed at positions
 * from an NFP search plus sheet-edge and neighbour-edge points, and tried at a few well-separated
 * picks. A pick is kept only if the refiner accepts it and the rebuilt sheet passes final layout
 * safety. Groups of two to four parts bordering the remnant rectangles are then slid away from
 * them as rigid blocks. Every accepted move swaps that sheet into a new result record, and
 * counters shared through local closures enforce the work budgets.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Optional post-pass. Single-part moves and compact two- to four-part rigid blocks use exact NFP
/// placement checks before committing; accepted results pass through final safety.
/// </summary>
internal static class CoreNestingV2BoundaryCompactor
{
    /// <summary>
    /// Sheets with more placed parts than this are left untouched unless the part limit is ignored.
    /// </summary>
    internal const int MaximumParts = 128;
    internal const int MaximumSearches = 24;
    /// <summary>
    /// Run-wide position budget checked by the cluster phase; it counts positions already spent by
    /// the single-part phase.
    /// </summary>
    internal const int MaximumCandidatePositions = 9216;
    /// <summary>
    /// Run-wide comparison budget checked by the cluster phase, so single-part comparisons reduce
    /// what clusters can use.
    /// </summary>
    internal const int MaximumExactComparisons = 96;
    /// <summary>
    /// Budgets for the single-part phase. They are checked before each part starts, so one part
    /// with several candidate angles can push the search count past its limit.
    /// </summary>
    private const int SingleSearches = 16;
    private const int SingleCandidatePositions = 8192;
    private const int SingleExactComparisons = 64;
    /// <summary>
    /// Per candidate search cap on positions, shared by the NFP search callback and the edge
    /// probes.
    /// </summary>
    private const int PositionsPerSearch = 512;
    private const double Eps = 1e-6;
    /// <summary>
    /// Total rotated candidates allowed across the whole run, not per part.
    /// </summary>
    private const int MaximumRotatedTrials = 8;
    private const int MaximumAnglesPerPart = 3;

    /// <summary>
    /// Compacts the last used sheet, then optionally the worst earlier sheet. If the pass that was
    /// kept made moves, a second pass on the last sheet can follow, and its counters are folded
    /// into the first metrics.
    /// </summary>
    public static CoreNestingV2Result Run(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        // ReferenceEquals with the input is true only when a pass returned early, because a pass
        // that runs always builds a new record.
        var compacted = Run(result, settings, options, cancellationToken, null, false);
        compacted = CompactWorstSheet(compacted, settings, options, cancellationToken);
        // The follow-up runs only when it is enabled, a pass actually ran, and the kept metrics
        // report at least one accepted move.
        if (!options.UseFinalBoundaryFollowup || ReferenceEquals(compacted, result) ||
            compacted.BoundaryCompaction is not { AcceptedMoves: > 0 } first) return compacted;
        var followup = Run(compacted, settings, options, cancellationToken, null, false);
        var second = followup.BoundaryCompaction!;
        // The baseline fields come from the first metrics, so they still describe the layout
        // before any compaction, while the work counters are summed.
        return followup with
        {
            BoundaryCompaction = first with
            {
                Elapsed = first.Elapsed + second.Elapsed,
                Searches = first.Searches + second.Searches,
                CandidatePositions = first.CandidatePositions + second.CandidatePositions,
                ExactComparisons = first.ExactComparisons + second.ExactComparisons,
                AcceptedMoves = first.AcceptedMoves + second.AcceptedMoves,
                BudgetReached = first.BudgetReached || second.BudgetReached,
                ClusterSearches = first.ClusterSearches + second.ClusterSearches,
                ClusterMoves = first.ClusterMoves + second.ClusterMoves,
                CompletedPasses = 2
            }
        };
    }

    /// <summary>
    /// Same single pass on the last used sheet but without the part cap, and without the
    /// worst-sheet or follow-up passes.
    /// </summary>
    internal static CoreNestingV2Result RunIgnoringPartLimit(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken) =>
        Run(result, settings, options, cancellationToken, null, true);

    /// <summary>
    /// Targets the earlier sheet with the smallest best free-space shape and keeps its compaction
    /// only if that shape area grows.
    /// </summary>
    private static CoreNestingV2Result CompactWorstSheet(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        if (!RotationExperimentSwitches.BoundaryCompactionWorstSheet || !options.UseFinalBoundaryCompaction) return result;
        var used = result.Sheets.Where(sheet => sheet.IsUsed).ToArray();
        // The highest-indexed sheet is excluded below, so at least two used sheets are needed to
        // leave a candidate.
        if (used.Length < 2) return result;
        int lastIndex = used.Max(sheet => sheet.Index);
        var worst = used
            .Where(sheet => sheet.Index != lastIndex && sheet.Placed.Count <= MaximumParts && sheet.Placed.Count > 0)
            .OrderBy(sheet => sheet.VerifiedFreeSpaceAnalysis.BestShape.Area)
            .FirstOrDefault();
        if (worst is null) return result;
        double before = worst.VerifiedFreeSpaceAnalysis.BestShape.Area;
        var compacted = Run(result, settings, options, cancellationToken, worst, false);
        if (ReferenceEquals(compacted, result)) return result;
        // Written as a negated comparison so a NaN area also counts as no gain; a growth of Eps or
        // less is discarded.
        if (!(compacted.Sheets.Single(sheet => sheet.Index == worst.Index).VerifiedFreeSpaceAnalysis.BestShape.Area > before + Eps)) return result;
        return compacted;
    }

    /// <summary>
    /// One compaction pass over a single sheet: single-part relocation first, then rigid cluster
    /// shifts, then metrics.
    /// </summary>
    private static CoreNestingV2Result Run(
        CoreNestingV2Result result,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken,
        SheetInstance? target = null,
        bool ignorePartLimit = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!options.UseFinalBoundaryCompaction) return result;
        // Without a target, the pass works on the used sheet with the highest index.
        var last = target ?? result.Sheets.Where(sheet => sheet.IsUsed).MaxBy(sheet => sheet.Index);
        if (last is null || (!ignorePartLimit && last.Placed.Count > MaximumParts) || last.EffectiveWidth <= 0 || last.EffectiveHeight <= 0) return result;
        // Gap and safety checks below use settings adjusted for this sheet's cutting tool.
        settings = last.ApplyCuttingTool(settings);

        var stopwatch = Stopwatch.StartNew();
        var current = result;
        int searches = 0;
        int positions = 0;
        int comparisons = 0;
        int moves = 0;
        int clusterSearches = 0;
        int clusterMoves = 0;
        int rotatedTrials = 0;
        bool budgetReached = false;
        double gap = PolygonNestingEngine.SearchGap(settings);
        // Pass 0 ranks parts by how far right and how low they sit, and pass 1 by how far right
        // and how high. Example: on a 100×50 sheet at the origin, a part with MaxX 90 and MinY 5
        // scores 0.9 + 45/50 = 1.8 in pass 0.
        for (int pass = 0; pass < 2; pass++)
        {
            // The ranking reads the sheet as it stands at the start of the pass. Rebuild with a
            // replacement keeps every part at its index, so these indexes stay valid after
            // adoptions.
            var parts = last.Placed
                .Select((placed, index) => (Placed: placed, Index: index))
                .OrderByDescending(t => (t.Placed.MaxX - last.MinX) / last.EffectiveWidth +
                    (pass == 0 ? last.MinY + last.EffectiveHeight - t.Placed.MinY : t.Placed.MaxY - last.MinY) / last.EffectiveHeight)
                .ThenBy(t => t.Index)
                .Take(8)
                .Select(t => t.Index)
                .ToArray();
            foreach (int partIndex in parts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (searches >= SingleSearches || positions >= SingleCandidatePositions || comparisons >= SingleExactComparisons)
                {
                    budgetReached = true;
                    break;
                }
                PlacedPart original = last.Placed[partIndex];
                // The sheet without this part is the obstacle set for every probe of this part.
                var reduced = Rebuild(last, partIndex, null);
                // best starts as the current result and is raised by each accepted pick, so later
                // picks of the same part must beat earlier ones.
                var best = current;
                SheetInstance? adopted = null;
                var candidates = CandidatesFor(original, settings, options, Math.Max(0, MaximumRotatedTrials - rotatedTrials));
                foreach (var candidate in candidates)
                {
                    // Only rotated candidates consume the run-wide rotated-trial budget.
                    if (!ReferenceEquals(candidate, original.Candidate)) rotatedTrials++;
                    searches++;
                    int localPositions = 0;
                    var safePositions = new List<(double X, double Y)>();
                    var seen = new HashSet<(double X, double Y)>();
                    // Seeding the original origin keeps the unchanged placement from being
                    // retried. When rotating in place, a rotated candidate may still test that
                    // origin.
                    if (ReferenceEquals(candidate, original.Candidate) || !RotationExperimentSwitches.BoundaryCompactionRotateInPlace)
                        seen.Add((original.MinX, original.MinY));
                    // Budget gate passed to the NFP search and used by TryAdd. It returns false
                    // and flags the budget once either the per-search or the run-wide position
                    // limit is hit.
                    bool LocalCandidatePosition()
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (localPositions >= PositionsPerSearch || positions >= SingleCandidatePositions) { budgetReached = true; return false; }
                        localPositions++;
                        positions++;
                        return true;
                    }
                    var search = NfpPlacementSearch.SearchWithMetrics(
                        candidate,
                        reduced,
                        gap,
                        settings.AllowHoleNesting,
                        true,
                        cancellationToken,
                        LocalCandidatePosition,
                        false,
                        true,
                        true,
                        null,
                        null,
                        null,
                        null);
                    // The search's own position and its compact alternatives are added without a
                    // FirstBlocker check, unlike the probes below.
                    IEnumerable<(double X, double Y)> exactSafe = search.Position is { } found
                        ? new[] { found }
                        : Array.Empty<(double X, double Y)>();
                    foreach (var position in search.CompactAlternatives.Concat(exactSafe))
                    {
                        if (seen.Add(position)) safePositions.Add(position);
                    }
                    // Largest origin that keeps the candidate inside the effective area. Example:
                    // MinX 0, width 100, candidate width 30 gives maxX 70.
                    double maxX = last.MinX + last.EffectiveWidth - candidate.Width;
                    double maxY = last.MinY + last.EffectiveHeight - candidate.Height;
                    // Rejects non-finite or out-of-range origins and duplicates before spending
                    // budget, then keeps only origins with no blocker on the reduced sheet.
                    void TryAdd(double candidateX, double candidateY)
                    {
                        if (!double.IsFinite(candidateX) || !double.IsFinite(candidateY) ||
                            candidateX < last.MinX - Eps || candidateY < last.MinY - Eps ||
                            candidateX > maxX + Eps || candidateY > maxY + Eps ||
                            !seen.Add((candidateX, candidateY))) return;
                        if (!LocalCandidatePosition()) return;
                        if (reduced.FirstBlocker(
                                candidate,
                                candidateX,
                                candidateY,
                                gap,
                                settings.AllowHoleNesting) is null) safePositions.Add((candidateX, candidateY));
                    }
                    if (!ReferenceEquals(candidate, original.Candidate) && RotationExperimentSwitches.BoundaryCompactionRotateInPlace)
                        TryAdd(original.MinX, original.MinY);
                    // Probes sliding the part straight to each sheet edge along one axis, then the
                    // four corners.
                    TryAdd(last.MinX, original.MinY);
                    TryAdd(maxX, original.MinY);
                    TryAdd(original.MinX, last.MinY);
                    TryAdd(original.MinX, maxY);
                    TryAdd(last.MinX, maxY);
                    TryAdd(last.MinX, last.MinY);
                    TryAdd(maxX, maxY);
                    TryAdd(maxX, last.MinY);
                    // Uses the 48 neighbours closest by Manhattan centre distance. Each gets four
                    // probes that abut it on either side at gap plus Eps, keeping the other
                    // coordinate. Example: neighbour MaxX 40 and gap 2 give x = 42 + Eps.
                    foreach (var other in reduced.Placed
                                 .OrderBy(p => Math.Abs(p.CentreX - original.CentreX) + Math.Abs(p.CentreY - original.CentreY))
                                 .Take(48))
                    {
                        TryAdd(other.MaxX + gap + Eps, original.MinY);
                        TryAdd(other.MinX - candidate.Width - gap - Eps, original.MinY);
                        TryAdd(original.MinX, other.MaxY + gap + Eps);
                        TryAdd(original.MinX, other.MinY - candidate.Height - gap - Eps);
                    }
                    // Area of the box from the sheet's minimum corner to the furthest used extent
                    // with the candidate placed; smaller means tighter packing.
                    double UsedArea((double X, double Y) p) =>
                        (Math.Max(reduced.UsedMaxX, p.X + candidate.Width) - last.MinX) *
                        (Math.Max(reduced.UsedMaxY, p.Y + candidate.Height) - last.MinY);
                    var freeSpaceRanking = new PlacementFreeSpaceRanking(reduced);
                    // Four orderings: most free space, leftmost then highest, smallest used area,
                    // and highest then leftmost.
                    var rankings = new[]
                    {
                        safePositions
                            .OrderByDescending(p => freeSpaceRanking.Get(p.X, p.Y, candidate.Width, candidate.Height))
                            .ThenBy(p => UsedArea(p))
                            .ThenBy(p => p.X)
                            .ThenByDescending(p => p.Y)
                            .ToArray(),
                        safePositions
                            .OrderBy(p => p.X)
                            .ThenByDescending(p => p.Y)
                            .ToArray(),
                        safePositions
                            .OrderBy(p => UsedArea(p))
                            .ThenBy(p => p.X)
                            .ThenBy(p => p.Y)
                            .ToArray(),
                        safePositions
                            .OrderByDescending(p => p.Y)
                            .ThenBy(p => p.X)
                            .ToArray()
                    };
                    // Takes at most one position from each ranking: the first that lies at least
                    // separation away from every earlier pick. A ranking whose positions are all
                    // too close adds nothing, so there are up to four picks.
                    var chosen = new List<(double X, double Y)>();
                    // Ten percent of the shorter side, never below 1. Example: a 30×8 candidate
                    // gives 0.8, raised to 1.
                    double separation = Math.Max(1, Math.Min(candidate.Width, candidate.Height) * 0.10);
                    foreach (var ranking in rankings)
                    {
                        foreach (var p in ranking)
                        {
                            if (chosen.All(existing =>
                                    Math.Abs(existing.X - p.X) + Math.Abs(existing.Y - p.Y) >= separation))
                            {
                                chosen.Add(p);
                                break;
                            }
                        }
                    }
                    foreach (var p in chosen)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (comparisons >= SingleExactComparisons) { budgetReached = true; break; }
                        comparisons++;
                        var rebuilt = Rebuild(last, partIndex, PlacedPart.Create(candidate, p.X, p.Y));
                        var order = current with { Sheets = current.Sheets.Select(sheet => sheet.Index == last.Index ? rebuilt : sheet).ToArray() };
                        // Acceptance compares against both the untouched input and the best result
                        // so far for this part.
                        if (!CoreNestingV2LocalPlacementRefiner.Acceptable(result, best, order)) continue;
                        // Rotated candidates must strictly improve on best, while the original
                        // orientation only needs to be acceptable.
                        if (!ReferenceEquals(candidate, original.Candidate) && !IsStrictlyBetter(best, order)) continue;
                        // Safety is checked on the rebuilt sheet alone. Passing raises the bar for
                        // the remaining picks of this part.
                        if (FinalLayoutSafety.Validate(new[] { rebuilt }, settings).IsSafe)
                        {
                            best = order;
                            adopted = rebuilt;
                        }
                    }
                }
                // The adopted sheet becomes the base for every later part and for the cluster
                // phase.
                if (adopted is not null)
                {
                    current = best;
                    last = adopted;
                    moves++;
                }
            }
        }
        // Without a target, the result's last remnant shape is used; with a target, the sheet's
        // own verified best shape.
        SheetRemnantShape remnantShape = target is null
            ? current.LastRemnantShape
            : last.VerifiedFreeSpaceAnalysis.BestShape;
        var clusters = new List<(int[] Indexes, int Dx, int Dy)>();
        // An L-shaped remnant contributes both rectangles. Otherwise its first rectangle is used
        // if useful, or else the sheet's largest remnant rectangle.
        var rectangles = remnantShape.Kind == SheetRemnantShapeKind.LShape
            ? new[] { remnantShape.First, remnantShape.Second }
            : new[] { remnantShape.IsUseful ? remnantShape.First : last.LargestRemnantRectangle };
        foreach (var rectangle in rectangles)
        {
            if (rectangle.Width <= Eps || rectangle.Height <= Eps) continue;
            // Collects the parts a predicate selects and keeps the group only if it has two to
            // four members and is not already listed with the same direction.
            void Add(int dx, int dy, Func<PlacedPart, bool> touches)
            {
                var indexes = last.Placed.Select((placed, index) => (Placed: placed, Index: index))
                    .Where(t => touches(t.Placed)).Select(t => t.Index).ToArray();
                if (indexes.Length is < 2 or > 4 || clusters.Any(c => c.Dx == dx && c.Dy == dy &&
                        c.Indexes.SequenceEqual(indexes))) return;
                clusters.Add((indexes, dx, dy));
            }
            // Parts whose right edge lies on the rectangle's left side and overlap its vertical
            // span move left, widening the rectangle. The next three lines mirror this for the
            // other sides.
            Add(-1, 0, p => Math.Abs(p.MaxX - rectangle.X) <= Eps && p.MaxY > rectangle.Y + Eps && p.MinY < rectangle.Y + rectangle.Height - Eps);
            Add(1, 0, p => Math.Abs(p.MinX - rectangle.X - rectangle.Width) <= Eps && p.MaxY > rectangle.Y + Eps && p.MinY < rectangle.Y + rectangle.Height - Eps);
            Add(0, -1, p => Math.Abs(p.MaxY - rectangle.Y) <= Eps && p.MaxX > rectangle.X + Eps && p.MinX < rectangle.X + rectangle.Width - Eps);
            Add(0, 1, p => Math.Abs(p.MinY - rectangle.Y - rectangle.Height) <= Eps && p.MaxX > rectangle.X + Eps && p.MinX < rectangle.X + rectangle.Width - Eps);
        }

        // At most eight clusters are tried.
        foreach (var cluster in clusters.Take(8))
        {
            cancellationToken.ThrowIfCancellationRequested();
            searches++;
            clusterSearches++;
            var group = cluster.Indexes.Select(i => last.Placed[i]).ToArray();
            // The group is removed without being re-added, so members are checked only against the
            // parts outside the group.
            var reduced = Rebuild(last, cluster.Indexes, 0, 0, true);
            // Smallest room any member has to the sheet edge in the move direction. Example:
            // moving left with members at MinX 12 and 20 on a sheet starting at 0 gives limit 12.
            double limit = group.Min(p => cluster.Dx > 0 ? last.MinX + last.EffectiveWidth - p.MaxX :
                cluster.Dx < 0 ? p.MinX - last.MinX : cluster.Dy > 0 ? last.MinY + last.EffectiveHeight - p.MaxY : p.MinY - last.MinY);
            var distances = new SortedSet<double>();
            // Keeps only positive distances up to the limit, capped at the limit. The sorted set
            // drops duplicates.
            void Add(double value) { if (double.IsFinite(value) && value > Eps && value <= limit + Eps) distances.Add(Math.Min(limit, value)); }
            Add(limit);
            foreach (var p in group)
            foreach (var o in reduced.Placed)
            {
                // For each obstacle overlapping a member's band widened by gap, adds the distance
                // that stops the member gap plus Eps short of it. Example: moving left, member
                // MinX 50, obstacle MaxX 30, gap 2 gives 18 - Eps.
                if (cluster.Dx != 0 && p.MaxY + gap > o.MinY && p.MinY - gap < o.MaxY)
                    Add(cluster.Dx < 0 ? p.MinX - o.MaxX - gap - Eps : o.MinX - p.MaxX - gap - Eps);
                if (cluster.Dy != 0 && p.MaxX + gap > o.MinX && p.MinX - gap < o.MaxX)
                    Add(cluster.Dy < 0 ? p.MinY - o.MaxY - gap - Eps : o.MinY - p.MaxY - gap - Eps);
            }
            // Largest distances are tried first. With more than 32, only the 16 largest and the 16
            // smallest are kept.
            var ordered = distances.Count <= 32 ? distances.Reverse().ToArray() :
                distances.Reverse().Take(16).Concat(distances.Take(16)).ToArray();
            int clusterExacts = 0;
            foreach (double distance in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each cluster gets at most four exact attempts within the run-wide comparison
                // budget.
                if (clusterExacts >= 4 || comparisons >= MaximumExactComparisons) { budgetReached = true; break; }
                double dx = distance * cluster.Dx, dy = distance * cluster.Dy;
                bool safeMove = true;
                // Each member is checked only against parts outside the group; a rigid shift keeps
                // members' relative positions unchanged.
                foreach (var p in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (positions >= MaximumCandidatePositions) { budgetReached = true; safeMove = false; break; }
                    positions++;
                    if (reduced.FirstBlocker(p.Candidate, p.MinX + dx, p.MinY + dy, gap,
                        settings.AllowHoleNesting) is not null) { safeMove = false; break; }
                }
                if (!safeMove) continue;
                clusterExacts++;
                comparisons++;
                var rebuilt = Rebuild(last, cluster.Indexes, dx, dy);
                var order = current with
                {
                    Sheets = current.Sheets.Select(sheet => sheet.Index == last.Index ? rebuilt : sheet).ToArray()
                };
                // Acceptance compares against the current result. The first distance that also
                // passes safety is committed, and the cluster stops there.
                if (!CoreNestingV2LocalPlacementRefiner.Acceptable(result, current, order)) continue;
                if (!FinalLayoutSafety.Validate(new[] { rebuilt }, settings).IsSafe) continue;
                current = order;
                // Later clusters index into this rebuilt sheet. Shifting keeps part order, so
                // their indexes still name the same parts.
                last = rebuilt;
                moves++;
                clusterMoves++;
                break;
            }
        }
        stopwatch.Stop();
        // Cluster searches and moves are already included in these totals.
        var workDone = CoreNestingV2WorkloadSnapshot.Empty
            .Add(CoreNestingV2WorkUnit.BoundaryCompactionSearch, searches)
            .Add(CoreNestingV2WorkUnit.BoundaryCompactionCandidatePosition, positions)
            .Add(CoreNestingV2WorkUnit.BoundaryCompactionComparison, comparisons)
            .Add(CoreNestingV2WorkUnit.BoundaryCompactionMove, moves);
        // The baseline fields come from the input result, so they describe the layout before this
        // pass.
        return current with
        {
            BoundaryCompaction = new CoreNestingV2BoundaryCompactionMetrics(
                stopwatch.Elapsed,
                searches,
                positions,
                comparisons,
                moves,
                result.LastRecoverableRemnantArea,
                result.UsedSheetCount,
                result.WasteArea,
                budgetReached)
            {
                ClusterSearches = clusterSearches,
                ClusterMoves = clusterMoves
            },
            Workload = result.Workload.Add(workDone),
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = result.PostImprovementElapsed + stopwatch.Elapsed,
            PostImprovementPhaseBreakdown = string.Join(";", new[]
            {
                result.PostImprovementPhaseBreakdown,
                FormattableString.Invariant($"BoundaryCompaction:{stopwatch.Elapsed.TotalSeconds:0.###}s:{moves}")
            }.Where(s => s.Length > 0)),
            PlacementDiagnostics = moves > 0 ? null : result.PlacementDiagnostics
        };
    }

    /// <summary>
    /// Returns the placed candidate first, which Run tells apart by reference. Next come up to
    /// min(3, remaining budget) new angles from the engine list and, if enabled, rescue angles. No
    /// angles are added when the switch is off, the budget is spent, or the part is grain locked.
    /// </summary>
    private static Candidate[] CandidatesFor(
        PlacedPart placed,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        int remainingRotatedTrials)
    {
        var candidates = new List<Candidate> { placed.Candidate };
        if (!RotationExperimentSwitches.BoundaryCompactionRotation || remainingRotatedTrials <= 0 || placed.Candidate.Part.GrainLocked)
            return candidates.ToArray();
        int maximumAngles = Math.Min(MaximumAnglesPerPart, remainingRotatedTrials);
        var seenAngles = new HashSet<long> { AngleKey(placed.Candidate.AngleDegrees) };
        IEnumerable<double> angles = PolygonNestingEngine.AnglesFor(placed.Candidate.Part, settings);
        if (options.UseTargetedRotationRescue)
            angles = angles.Concat(CoreNestingV2TargetedRotationRescue.RescueAnglesFor(placed.Candidate.Part, settings));
        foreach (double angle in angles)
        {
            // Count minus one is the number of rotated candidates already added.
            if (candidates.Count - 1 >= maximumAngles) break;
            if (seenAngles.Add(AngleKey(angle))) candidates.Add(Candidate.Create(placed.Candidate.Part, angle));
        }
        return candidates.ToArray();
    }

    /// <summary>
    /// Normalises to [0, 360) and rounds to thousandths of a degree. Example: -90 becomes 270,
    /// giving key 270000.
    /// </summary>
    private static long AngleKey(double angle) =>
        (long)Math.Round((angle % 360 + 360) % 360 * 1000);

    /// <summary>
    /// True if the candidate uses fewer sheets, wastes less area, or leaves a larger recoverable
    /// remnant, each beyond Eps where it applies.
    /// </summary>
    private static bool IsStrictlyBetter(CoreNestingV2Result baseline, CoreNestingV2Result candidate) =>
        candidate.UsedSheetCount < baseline.UsedSheetCount ||
        candidate.WasteArea < baseline.WasteArea - Eps ||
        candidate.LastRecoverableRemnantArea > baseline.LastRecoverableRemnantArea + Eps;

    /// <summary>
    /// Builds a fresh sheet with the same dimensions and settings, copying parts in order. The part
    /// at removeIndex is replaced in place, or dropped when replacement is null, which shifts later
    /// indexes down by one.
    /// </summary>
    private static SheetInstance Rebuild(SheetInstance sheet, int removeIndex, PlacedPart? replacement)
    {
        var rebuilt = SheetInstance.CreateSingle(sheet.Width, sheet.Height,
            sheet.MarginLeft, sheet.MarginRight, sheet.MarginBottom, sheet.MarginTop,
            sheet.Thickness, sheet.Index, sheet.OriginX, sheet.OriginY, sheet.Priority,
            sheet.Material, sheet.Stock, sheet.CuttingToolDiameter, sheet.CuttingGap);
        for (int i = 0; i < sheet.Placed.Count; i++)
        {
            if (i != removeIndex) rebuilt.Add(sheet.Placed[i]);
            else if (replacement is not null) rebuilt.Add(replacement);
        }
        return rebuilt;
    }

    /// <summary>
    /// Copies parts in order, shifting those listed by the delta, or dropping them when removeOnly
    /// is set. Shifted parts keep their indexes.
    /// </summary>
    private static SheetInstance Rebuild(SheetInstance sheet, int[] removeIndexes, double deltaX, double deltaY, bool removeOnly = false)
    {
        var rebuilt = SheetInstance.CreateSingle(sheet.Width, sheet.Height,
            sheet.MarginLeft, sheet.MarginRight, sheet.MarginBottom, sheet.MarginTop,
            sheet.Thickness, sheet.Index, sheet.OriginX, sheet.OriginY, sheet.Priority,
            sheet.Material, sheet.Stock, sheet.CuttingToolDiameter, sheet.CuttingGap);
        for (int i = 0; i < sheet.Placed.Count; i++)
        {
            var placed = sheet.Placed[i];
            if (!removeIndexes.Contains(i)) rebuilt.Add(placed);
            else if (!removeOnly) rebuilt.Add(PlacedPart.Create(placed.Candidate, placed.MinX + deltaX, placed.MinY + deltaY));
        }
        return rebuilt;
    }
}
