/*
 * Moves individual parts from the last used sheet onto earlier used sheets, keeping a move only
 * when the new result scores as an improvement and the two changed sheets pass final layout safety
 * validation. Refine ranks up to eight tail parts and, for each part, pairs candidate orientations
 * with up to eight host sheets. Candidate positions come from boundary anchors, hole centres,
 * cached exact-placement failures or an NFP search. The best four positions per pair are turned
 * into whole-result trials. Search, position and comparison counters are shared across every part,
 * so an early part can use up the budget for later ones. Each accepted move becomes the starting
 * state for the next part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>
/// Deterministically reverses nearly an entire tail sheet onto earlier sheets, retaining
/// the transfer only when exact layout safety proves it as an authoritative improvement.
/// </summary>
internal static class CoreNestingV2TailTransferRefiner
{
    /// <summary>
    /// A tail sheet holding more placed parts than this is left untouched.
    /// </summary>
    internal const int MaximumParts = 128;
    /// <summary>
    /// Only this many tail parts are tried, in ranked order.
    /// </summary>
    internal const int MaximumTailParts = 8;
    internal const int MaximumHosts = 8;
    /// <summary>
    /// Search cap in default mode; when angles are explored, PositionsPerSearch (512) is used as
    /// the search cap instead.
    /// </summary>
    internal const int MaximumSearches = 64;
    internal const int PositionsPerSearch = 512;
    /// <summary>
    /// Total candidate-position cap in default mode; angle exploration raises it to 131,072, or to
    /// 1,048,576 with the full remnant budget.
    /// </summary>
    internal const int MaximumCandidatePositions = 32_768;
    /// <summary>
    /// Exact trial comparisons are capped at this value in both modes.
    /// </summary>
    internal const int MaximumExactComparisons = 128;

    /// <summary>
    /// Tolerance for size-fit checks and area comparisons, so floating-point noise does not reject
    /// an exact fit.
    /// </summary>
    private const double Eps = 1e-6;

    /// <summary>
    /// Returns the input result unchanged when the feature is off or fewer than two sheets are
    /// used. Otherwise it returns the best accepted layout with tail-transfer metrics, workload and
    /// timings appended.
    /// </summary>
    public static CoreNestingV2Result Refine(
        CoreNestingV2Result result,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken token,
        bool exploreAngles = false,
        bool fullRemnantTailBudget = false,
        bool probeRecoverableRemnantEntry = false)
    {
        token.ThrowIfCancellationRequested();
        if (!options.UseFinalTailTransfer) return result;
        SheetInstance[] used = result.Sheets.Where(static c => c.IsUsed).OrderBy(static c => c.Index).ToArray();
        if (used.Length < 2) return result;

        var tail = used[^1];
        // Skips tails with too many parts or a degenerate effective area, because the ranking
        // below divides by the effective width and height.
        if (tail.Placed.Count > MaximumParts || tail.EffectiveWidth <= 0 || tail.EffectiveHeight <= 0)
            return result;
        var stopwatch = Stopwatch.StartNew();
        // Angle exploration is an opt-in low-priority pass over an already compact
        // tail, so a larger bounded search cannot displace pocket refill priority.
        int maximumSearches = exploreAngles ? PositionsPerSearch : MaximumSearches;
        // With exploreAngles and fullRemnantTailBudget, for example, the totals are 512 searches,
        // 1,048,576 positions and 2048 positions per search.
        int positionLimit = exploreAngles ? (fullRemnantTailBudget ? 1_048_576 : 131_072) : MaximumCandidatePositions;
        int perSearchLimit = exploreAngles ? (fullRemnantTailBudget ? 2048 : 256) : PositionsPerSearch;
        int searches = 0;
        int positions = 0;
        int comparisons = 0;
        int moves = 0;
        bool budgetReached = false;
        double gap = PolygonNestingEngine.SearchGap(settings);
        // Holds the latest accepted layout; every later part reads its source and hosts from it.
        CoreNestingV2Result current = result;
        CoreNestingV2WorkloadSnapshot workload;

        // Try later/smaller tail parts first.  Every moved part is removed from a used
        // tail host, so a success directly decreases sheet count or repairs sheet order.
        var tailHost = tail;
        // Parts in a priority group are never moved. The score adds the normalised distance of the
        // right edge from the left side to the normalised distance of the bottom edge from the
        // top. On a 100×50 sheet at the origin, a part with MaxX 80 and MinY 10 scores 0.8 + 0.8 =
        // 1.6 and is tried before lower scores; ties fall back to ordinal part id.
        foreach (var moving in tail.Placed.Where(c => c.Candidate.Part.PriorityGroup.Length == 0).OrderByDescending(p =>
                     (p.MaxX - tailHost.MinX) / tailHost.EffectiveWidth + (tailHost.MinY + tailHost.EffectiveHeight - p.MinY) / tailHost.EffectiveHeight)
                     .ThenBy(static c => c.Candidate.Part.Id, StringComparer.Ordinal).Take(MaximumTailParts).ToArray())
        {
            token.ThrowIfCancellationRequested();
            if (searches >= maximumSearches ||
                positions >= positionLimit ||
                comparisons >= MaximumExactComparisons)
            {
                budgetReached = true;
                break;
            }

            // The tail is re-read from current because an earlier accepted move replaced the sheet
            // instances.
            var source = current.Sheets.Single(c => c.Index == tail.Index);
            if (!source.Placed.Any(c => c == moving)) continue;
            // The reduced tail is built once per part and shared by every trial for that part.
            var reduced = Remove(source, moving);
            var originalCandidate = moving.Candidate;
            // Hosts are earlier used sheets that accept the part. In default mode the unrotated
            // candidate must also fit the effective area. Hosts with the most unoccupied area come
            // first, with sheet index as the tie-break.
            var hosts = current.Sheets.Where(b => b.IsUsed && b.Index < source.Index && b.Accepts(originalCandidate.Part) &&
                                                 (exploreAngles || (originalCandidate.Width <= b.EffectiveWidth + Eps && originalCandidate.Height <= b.EffectiveHeight + Eps)))
                .OrderByDescending(static b => b.EffectiveWidth * b.EffectiveHeight - b.PlacedArea)
                .ThenBy(static b => b.Index).Take(MaximumHosts).ToArray();
            // Trials are always built from baseline but compared against best, so a later trial
            // must beat the previous winner, not just the starting layout.
            var baseline = current;
            var best = current;
            // The original orientation comes first. Other allowed angles are added only when they
            // differ from it by more than 1e-7 degrees.
            Candidate[] candidates = exploreAngles
                ? new[] { originalCandidate }.Concat(CoreNestingV2RotationAnalyzer.Analyze(originalCandidate.Part, settings).AllowedAngles
                        .Where(a => Math.Abs(a - originalCandidate.AngleDegrees) > 1e-7)
                        .Select(a => Candidate.Create(originalCandidate.Part, a)))
                    .ToArray()
                : new[] { originalCandidate };

            // Each orientation is paired only with hosts whose effective area can contain its
            // rotated bounding box.
            foreach (var (host, candidate) in candidates.SelectMany(c => hosts
                         .Where(b => c.Width <= b.EffectiveWidth + Eps && c.Height <= b.EffectiveHeight + Eps)
                         .Select(b => (Host: b, Candidate: c))))
            {
                token.ThrowIfCancellationRequested();
                if (searches >= maximumSearches ||
                    positions >= positionLimit ||
                    comparisons >= MaximumExactComparisons)
                {
                    budgetReached = true;
                    break;
                }
                var positionsForSearch = new List<(double X, double Y)>();
                int localPositions = 0;

                // Stable outline-boundary coordinates before the usual exact NFP search.
                if (probeRecoverableRemnantEntry)
                {
                    // Eps is added to the clearance so anchors beside a placed part land just
                    // beyond the required gap, not exactly on it.
                    double outwardGap = host.SearchGap(gap) + Eps;
                    double right = host.MinX + host.EffectiveWidth;
                    double top = host.MinY + host.EffectiveHeight;
                    // X anchors are the left edge, the right-flush position and, for each placed
                    // part, its left edge, just right of it and just left of it. They are clipped
                    // to the sheet and sorted ascending.
                    double[] xAnchors = [host.MinX, right - candidate.Width];
                    xAnchors = xAnchors.Concat(host.Placed.SelectMany(b => new[]
                        {
                            b.MinX,
                            b.MaxX + outwardGap,
                            b.MinX - candidate.Width - outwardGap
                        }))
                        .Where(x => x >= host.MinX && x + candidate.Width <= right + Eps)
                        .Distinct()
                        .OrderBy(static x => x)
                        .ToArray();
                    // Y anchors mirror the X anchors, but align with part tops and are sorted
                    // descending, so higher rows are probed first.
                    double[] yAnchors = [host.MinY, top - candidate.Height];
                    yAnchors = yAnchors.Concat(host.Placed.SelectMany(b => new[]
                        {
                            b.MaxY - candidate.Height,
                            b.MaxY + outwardGap,
                            b.MinY - candidate.Height - outwardGap
                        }))
                        .Where(y => y >= host.MinY && y + candidate.Height <= top + Eps)
                        .Distinct()
                        .OrderByDescending(static y => y)
                        .ToArray();

                    foreach (double y in yAnchors)
                    {
                        if (positions >= positionLimit || localPositions >= perSearchLimit)
                            break;
                        foreach (double x in xAnchors)
                        {
                            token.ThrowIfCancellationRequested();
                            if (positions >= positionLimit)
                            {
                                budgetReached = true;
                                break;
                            }
                            if (localPositions >= perSearchLimit)
                                break;

                            localPositions++;
                            positions++;
                            // Each probed anchor uses budget even when the boundary or blocker
                            // check rejects it.
                            if (!host.FitsBoundary(candidate, x, y) ||
                                host.FirstBlocker(
                                    candidate,
                                    x,
                                    y,
                                    host.SearchGap(gap),
                                    settings.AllowHoleNesting) is not null)
                                continue;
                            positionsForSearch.Add((x, y));
                        }
                    }
                }

                // World-space pocket anchors are useful for mechanical parts whose
                // boundary breadth constrains the translation search.
                if (exploreAngles && settings.AllowHoleNesting)
                    foreach (var b in host.HoleBounds().Where(c => c.Width >= candidate.Width + 2 * gap && c.Height >= candidate.Height + 2 * gap).Take(16))
                    {
                        token.ThrowIfCancellationRequested();
                        if (positions >= positionLimit)
                        {
                            budgetReached = true;
                            break;
                        }
                        positions++;
                        double x = (b.MinX + b.MaxX - candidate.Width) / 2, y = (b.MinY + b.MaxY - candidate.Height) / 2;
                        if (host.FitsBoundary(candidate, x, y) &&
                            host.FirstBlocker(candidate, x, y, gap, true) is null)
                            positionsForSearch.Add((x, y));
                    }

                // The immutable exact boundary may prove absence instantly; that proven
                // failure still consumes one search.
                var failureKey = ExactSheetPlacementFailureKey.Create(
                    candidate,
                    settings,
                    options,
                    true,
                    gap);
                // A cached single-search NFP failure for the same key stands in for a new search.
                // Its recorded position count is charged, clipped to the remaining budget. For
                // example, with 168 positions left and 300 recorded, 168 are added and the budget
                // is marked as reached.
                if (host.TryGetExactPlacementFailure(
                        failureKey,
                        out var failureEvidence) &&
                    failureEvidence.NfpNoPosition &&
                    failureEvidence.NfpSearches == 1 &&
                    failureEvidence.NfpCandidatePositions > 0)
                {
                    searches++;
                    int remaining = Math.Min(
                        perSearchLimit,
                        positionLimit - positions);
                    // Replay the producer's exact clipped candidate account,
                    // including partial-entry work that ended with no offset.
                    positions += Math.Min(
                        remaining,
                        failureEvidence.NfpCandidatePositions);
                    if (failureEvidence.NfpCandidatePositions > remaining)
                        budgetReached = true;
                    // Anchor or hole positions found earlier can still be ranked even when exact
                    // search is known to fail.
                    if (positionsForSearch.Count == 0)
                        continue;
                }
                else
                {
                    searches++;
                    // Resetting the counter gives the NFP callback a full per-search allowance,
                    // whatever the anchor probing consumed.
                    localPositions = 0;
                    var searched = NfpPlacementSearch.SearchWithMetrics(
                        candidate,
                        host,
                        gap,
                        settings.AllowHoleNesting,
                        options.UseDeepnestBoundingBoxScoring,
                        token,
                        () =>
                        {
                            token.ThrowIfCancellationRequested();
                            // Returning false stops the NFP search once either limit is reached.
                            if (localPositions >= perSearchLimit ||
                                positions >= positionLimit)
                            {
                                budgetReached = true;
                                return false;
                            }
                            localPositions++;
                            positions++;
                            return true;
                        });
                    // The chosen NFP position is added together with its compact alternatives;
                    // nothing is added when the search finds no position.
                    if (searched.Position is { } nfpPosition)
                        positionsForSearch.AddRange(
                            searched.CompactAlternatives.Append(nfpPosition));
                }
                if (positionsForSearch.Count == 0)
                    continue;
                // Positions are deduplicated, ordered by free-space ranking with X then Y as
                // tie-breaks, and cut to four exact trials.
                var ranking = new PlacementFreeSpaceRanking(host);
                foreach (var q in positionsForSearch
                             .Distinct()
                             .OrderByDescending(p => ranking.Get(
                                 p.X,
                                 p.Y,
                                 candidate.Width,
                                 candidate.Height))
                             .ThenBy(static p => p.X)
                             .ThenBy(static p => p.Y)
                             .Take(4)
                             .ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    if (comparisons >= MaximumExactComparisons)
                    {
                        budgetReached = true;
                        break;
                    }
                    comparisons++;
                    // Passing null keeps every placed part, giving a new host sheet that can take
                    // the candidate without altering the one in baseline.
                    var filled = Remove(host, null);
                    filled.Add(PlacedPart.Create(candidate, q.X, q.Y));
                    // The trial replaces only the reduced tail and the filled host; every other
                    // sheet is carried over from baseline.
                    var trial = baseline with { Sheets = baseline.Sheets.Select(c =>
                        c.Index == source.Index ? reduced : c.Index == host.Index ? filled : c).ToArray() };
                    // Angle exploration uses the stricter Better test, while default mode uses the
                    // local refiner's acceptance test. Safety validation runs only when the score
                    // test passes and checks only the two changed sheets.
                    if ((exploreAngles ? Better(result, best, trial) : CoreNestingV2LocalPlacementRefiner.Acceptable(result, best, trial)) &&
                        FinalLayoutSafety.Validate(new[] { reduced, filled }, settings).IsSafe)
                        best = trial;
                }
            }

            // best changes reference only when some trial was accepted, so this counts at most one
            // move per tail part.
            if (!ReferenceEquals(best, current))
            {
                current = best;
                moves++;
            }
        }
        stopwatch.Stop();
        workload = CoreNestingV2WorkloadSnapshot.Empty
            .Add(CoreNestingV2WorkUnit.TailTransferSearch, searches)
            .Add(CoreNestingV2WorkUnit.TailTransferCandidatePosition, positions)
            .Add(CoreNestingV2WorkUnit.TailTransferComparison, comparisons)
            .Add(CoreNestingV2WorkUnit.TailTransferMove, moves);
        // The metrics record the input result's remnant area, sheet count and waste, giving a
        // before picture beside the move count.
        return current with
        {
            TailTransfer = new CoreNestingV2TailTransferMetrics(
                stopwatch.Elapsed,
                searches,
                positions,
                comparisons,
                moves,
                result.LastRecoverableRemnantArea,
                result.UsedSheetCount,
                result.WasteArea,
                budgetReached),
            Workload = result.Workload.Add(workload),
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = result.PostImprovementElapsed + stopwatch.Elapsed,
            PostImprovementPhaseBreakdown = string.Join(
                Environment.NewLine,
                new[]
                {
                    result.PostImprovementPhaseBreakdown,
                    FormattableString.Invariant($"Tail transfer: {stopwatch.Elapsed.TotalSeconds:0.###}s, moves {moves}") +
                        (exploreAngles ? ", exact-entry=on" : string.Empty)
                }.Where(static b => b.Length > 0)),
            PlacementDiagnostics = moves > 0
                ? null
                : result.PlacementDiagnostics
        };
    }

    /// <summary>
    /// A trial must use no more sheets, sheet area or waste than current. It must rank better on
    /// the quality scale and stay acceptable against the original. It must also either save a sheet
    /// or keep both the last and the largest recoverable remnant from shrinking beyond Eps.
    /// </summary>
    internal static bool Better(CoreNestingV2Result original, CoreNestingV2Result current, CoreNestingV2Result trial) =>
        trial.UsedSheetCount <= current.UsedSheetCount &&
        trial.UsedSheetArea <= current.UsedSheetArea + Eps &&
        trial.WasteArea <= current.WasteArea + Eps &&
        CoreNestingV2Quality.IsBetter(trial, current) &&
        CoreNestingV2Quality.IsAcceptablePostImprovement(trial, original) &&
        (trial.UsedSheetCount < current.UsedSheetCount ||
         (trial.LastRecoverableRemnantArea + Eps >= current.LastRecoverableRemnantArea &&
          trial.LargestRecoverableRemnantArea + Eps >= current.LargestRecoverableRemnantArea));

    /// <summary>
    /// Rebuilds the sheet with identical geometry, margins, material, stock and tooling, then
    /// re-adds every placed part except the removed one, in the original order.
    /// </summary>
    private static SheetInstance Remove(SheetInstance a, PlacedPart removed)
    {
        var result = SheetInstance.CreateSingle(a.Width, a.Height, a.MarginLeft, a.MarginRight, a.MarginBottom, a.MarginTop,
            a.Thickness, a.Index, a.OriginX, a.OriginY, a.Priority, a.Material, a.Stock, a.CuttingToolDiameter, a.CuttingGap);
        foreach (var c in a.Placed.Where(c => c != removed)) result.Add(c);
        return result;
    }

}
