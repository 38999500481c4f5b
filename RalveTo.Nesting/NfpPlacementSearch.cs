/*
 * Finds an origin for a candidate part on a sheet. It first collects candidate origins from the
 * free-area corners, the edges of placed parts, holes in placed parts, and points stepped just off
 * no-fit-polygon vertices. It then checks them in the order NfpCandidatePositions yields, drops
 * any that FirstBlocker (or a GPU hint) rejects, and keeps the best-ranked survivor. In improved
 * mode the rank is SqueezeArea, then x, then y; otherwise it is lowest y, then x. The Offer helper
 * shares its clamping bounds, its origin set and its hole-key set with the ranking loop. After
 * that loop, free-space ranking or the hole tie rule may replace the chosen origin.
 */
using RalveTo.Core;
using System.Diagnostics;

namespace RalveTo.Nesting;

/// <summary>
/// Generates local-position constraints from no-fit polygons and scores them against the
/// board's axis-aligned envelope. The NFP limits where the newcomer can overlap a placed
/// part's body; placed-part bounds and their outward offsets prevent edge contact, while
/// placed holes and offsets supply interior contacts for legal hole components.
/// This is a heuristic and is not proven globally best.
/// </summary>
public static class NfpPlacementSearch {
    /// <summary>
    /// Ranks lexicographically on Cost, First, Second; X and Y only carry the position.
    /// </summary>
    private readonly record struct RankedOrigin(double Cost, double First, double Second, double X, double Y) {
        /// <summary>
        /// Returns true only when this rank is lower by more than Eps at the first key that
        /// differs. For example, Cost 10 against 10.0000005 counts as a tie, so First decides. A
        /// full tie returns false, so the origin seen first keeps its place.
        /// </summary>
        internal bool IsBetterThan(RankedOrigin other) {
            if (Cost < other.Cost - Eps) return true;
            if (Math.Abs(Cost - other.Cost) > Eps) return false;
            if (First < other.First - Eps) return true;
            return Math.Abs(First - other.First) <= Eps && Second < other.Second - Eps;
        }
    }

    /// <summary>
    /// Rank pruning stays off unless the caller passes useRankPruning.
    /// </summary>
    private const bool DefaultRankPruning = false;
    /// <summary>
    /// Used both as the comparison tolerance and as the extra distance added to gap steps.
    /// </summary>
    private const double Eps = 1e-6;
    /// <summary>
    /// Number of placed parts used as NFP sources in improved mode; the legacy mode uses the
    /// smaller count below.
    /// </summary>
    internal const int MaximumSourceParts = 48;
    internal const int LegacyMaximumSourceParts = 12;
    /// <summary>
    /// Read once when the type is initialised; true only when the variable equals "on", ignoring
    /// case.
    /// </summary>
    internal static bool UseEnvelopeArea { get; } = string.Equals(
        Environment.GetEnvironmentVariable("RALVETO_BOUNDING_BOX_POSITION_OPTIMIZATION"),
        "on",
        StringComparison.OrdinalIgnoreCase);
    internal static bool ResearchHoleFirst { get; } = string.Equals(
        Environment.GetEnvironmentVariable("RALVETO_EXPERIMENTAL_HOLE_FIRST_DEEPNEST"),
        "on",
        StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// When set, receives x, y, the score (NaN when rejected) and a label for every checked origin;
    /// it also disables rank pruning, so no origin goes untraced.
    /// </summary>
    internal static Action<double, double, double, string>? CandidateTrace;

    /// <summary>
    /// Defaults to legacy lowest-y ranking, unlike SearchWithMetrics, and returns only the chosen
    /// position.
    /// </summary>
    public static (double X, double Y)? Search(
        Candidate candidate, SheetInstance sheet, double gap, bool allowHoleNesting,
        bool useDeepnestBoundingBoxScoring = false,
        CancellationToken cancellationToken = default, Func<bool>? tryStartCandidatePosition = null)
        => SearchWithMetrics(candidate, sheet, gap, allowHoleNesting, useDeepnestBoundingBoxScoring,
            cancellationToken, tryStartCandidatePosition).Position;

    public static NfpCandidateSearchResult SearchWithMetrics(
        Candidate candidate, SheetInstance sheet, double gap, bool allowHoleNesting,
        bool useDeepnestBoundingBoxScoring = true,
        CancellationToken cancellationToken = default, Func<bool>? tryStartCandidatePosition = null,
        bool useFreeSpaceRanking = false, bool collectCompactAlternatives = false,
        bool retainCheckedAlternativesOnLimit = false,
        bool? useHashedPositions = null, bool? useUniqueVertices = null, bool? useRankPruning = null,
        bool? useResearchHoleFirst = null) {
        gap = sheet.SearchGap(gap);
        cancellationToken.ThrowIfCancellationRequested();
        Stopwatch timer = Stopwatch.StartNew();
        bool improved = useDeepnestBoundingBoxScoring;
        double left = sheet.MinX;
        double bottom = sheet.MinY;
        // right and top are the largest origins that keep the candidate on the effective area. For
        // example, MinX 0, width 100 and a candidate 30 wide give right = 70.
        double right = left + sheet.EffectiveWidth - candidate.Width;
        double top = bottom + sheet.EffectiveHeight - candidate.Height;
        // A candidate larger than the area by more than Eps gets no position and zero counts.
        if (right < left - Eps || top < bottom - Eps) return new NfpCandidateSearchResult(default, 0, 0, timer.Elapsed);
        // Overshoots within Eps collapse the range to a single line.
        right = Math.Max(left, right);
        top = Math.Max(bottom, top);
        // Origins are keyed by coordinates rounded to thousandths; the same keys identify hole
        // origins later.
        NfpCandidatePositions origins = new(useHashedPositions ?? NfpCandidatePositions.Enabled);
        HashSet<(long X, long Y)> holes = [];
        // A soft budget: it is tested only after touching offers and after each source part, so
        // corner, edge and hole offers can go past it.
        int limit = improved ? 384 : 128;
        // A hard cap honoured by Offer itself; it is set only during the hole-first pass.
        int? temporaryOfferLimit = null;

        // Clamps into the origin range before keying. For example, x = 12.34567 gives key 12346,
        // so near-identical points share one key and one hole flag.
        void Offer(double x, double y, bool hole = false) {
            if (temporaryOfferLimit.HasValue && origins.Count >= temporaryOfferLimit.Value) return;
            x = Math.Clamp(x, left, right);
            y = Math.Clamp(y, bottom, top);
            var key = ((long)Math.Round(x * 1000), (long)Math.Round(y * 1000));
            origins.Add((key.Item1, key.Item2, x, y));
            if (hole) holes.Add(key);
        }

        void OfferHole(Hole hole) {
            BBox box = hole.Bounds;
            // The hole's bounds must fit the candidate plus gap on both sides. For example, a hole
            // 50 wide, a candidate 40 wide and gap 6 need 52, so the hole is skipped.
            if (box.Width < candidate.Width + 2 * gap || box.Height < candidate.Height + 2 * gap) return;
            Offer(box.MinX + gap, box.MinY + gap, true);
            double cx = (box.MinX + box.MaxX) / 2;
            double cy = (box.MinY + box.MaxY) / 2;
            // A rotated hole also gets the candidate centred in its bounding box.
            if (!hole.IsAxisAligned && RotationExperimentSwitches.CentredHoleCandidate) {
                Offer(cx - candidate.Width / 2, cy - candidate.Height / 2, true);
            }
            // Holes with more than eight points also get four origins, one in each quadrant around
            // the centre, each kept gap/2 + Eps off the centre lines.
            if (hole.Points.Length > 8) {
                double margin = gap / 2 + Eps;
                Offer(cx - margin - candidate.Width, cy - margin - candidate.Height, true);
                Offer(cx + margin, cy - margin - candidate.Height, true);
                Offer(cx - margin - candidate.Width, cy + margin, true);
                Offer(cx + margin, cy + margin, true);
            }
        }

        // NFP vertices are relative to the placed part's MinX/MinY. Each vertex is stepped gap +
        // Eps outward in eight directions; diagonals are scaled by √0.5 so the Euclidean step
        // stays the same. With gap 2, a diagonal moves about 1.414 on each axis.
        void OfferTouching(Core.Point2D local, PlacedPart placed) {
            ReadOnlySpan<(int X, int Y)> directions = [(1, 0), (0, 1), (-1, 0), (0, -1), (1, 1), (-1, 1), (1, -1), (-1, -1)];
            for (var direction = 0; direction < directions.Length; direction++) {
                // Candidate generation is the earliest NFP work; stop honouring a
                // cancellation request immediately instead of finishing the whole
                // touching expansion for every remaining NFP vertex.
                cancellationToken.ThrowIfCancellationRequested();
                var delta = directions[direction];
                double step = (gap + Eps) * (delta.X != 0 && delta.Y != 0 ? Math.Sqrt(0.5) : 1);
                double x = placed.MinX + local.X + delta.X * step;
                double y = placed.MinY + local.Y + delta.Y * step;
                // Points outside the range are dropped here instead of being pushed onto the
                // boundary by Offer's clamp.
                if (x < left - Eps || x > right + Eps || y < bottom - Eps || y > top + Eps) continue;
                Offer(x, y);
                // Stops only this vertex's remaining directions; the source loop breaks once the
                // part is finished.
                if (origins.Count >= limit) break;
            }
        }

        // These are the corners of the origin range, not of the sheet.
        if (improved) {
            // Offer the four corners of the free area.
            Offer(left, bottom);
            Offer(right, bottom);
            Offer(left, top);
            Offer(right, top);
        }

        if (improved && allowHoleNesting) {
            // Optionally offer hole contacts before edge contacts, within their own budget.
            bool holeFirst = useResearchHoleFirst ?? ResearchHoleFirst;
            if (holeFirst) {
            // Hole offers get up to 128 slots of their own. Afterwards the limit grows by the
            // number added, so they don't use up the edge and NFP budget. For example, 4 corners
            // plus 30 hole offers raise the limit to 414.
            int holeFirstRoleStart = origins.Count;
            temporaryOfferLimit = holeFirstRoleStart + 128;
            foreach (PlacedPart part in sheet.Placed) {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (Hole hole in part.Holes) {
                    if (origins.Count >= temporaryOfferLimit.Value) break;
                    OfferHole(hole);
                }
                if (origins.Count >= temporaryOfferLimit.Value) break;
            }
            limit += origins.Count - holeFirstRoleStart;
            temporaryOfferLimit = null;
            }
        }

        // The parts nearest the bottom-left serve as NFP sources, up to the limit of the search mode.
        foreach (PlacedPart placed in sheet.Placed.OrderBy(p => p.MinY).ThenBy(p => p.MinX)
            .Take(improved ? MaximumSourceParts : LegacyMaximumSourceParts)) {
            cancellationToken.ThrowIfCancellationRequested();
            if (improved) {
                // Origins to the right of, above, and diagonally beyond the part, each separated
                // by gap.
                Offer(placed.MaxX + gap, placed.MinY);
                Offer(placed.MinX, placed.MaxY + gap);
                Offer(placed.MaxX + gap, placed.MaxY + gap);
                if (allowHoleNesting) {
                    foreach (Hole hole in placed.Holes) OfferHole(hole);
                }
            }
            // With no NFP, only the edge and hole offers above represent this part.
            NfpSet? nfp = NoFitPolygon.For(placed.Candidate, candidate);
            if (nfp is null) continue;
            // Uses either the deduplicated vertex set or every vertex of every piece.
            if (useUniqueVertices ?? NoFitPolygon.UseUniqueVertices) {
                ReadOnlySpan<Core.Point2D> uniqueVertices = nfp.UniqueVertexSpan;
                for (int vertex = 0; vertex < uniqueVertices.Length; vertex++) {
                    OfferTouching(uniqueVertices[vertex], placed);
                }
            } else {
                ReadOnlySpan<NfpPiece> pieces = nfp.PieceSpan;
                for (int piece = 0; piece < pieces.Length; piece++) {
                    ReadOnlySpan<Core.Point2D> vertices = pieces[piece].PointSpan;
                    for (int vertex = 0; vertex < vertices.Length; vertex++) {
                        OfferTouching(vertices[vertex], placed);
                    }
                }
            }
            if (origins.Count >= limit) break;
        }

        RankedOrigin? best = null;
        RankedOrigin? holeBest = null;
        // A 4×4 grid over the origin range that keeps the best valid origin per cell.
        var compactRanked = improved && (useFreeSpaceRanking || collectCompactAlternatives)
            ? new RankedOrigin?[16]
            : null;
        int checkedCount = 0;
        int rejectedCount = 0;
        var pruned = false;
        int rankPrunedCount = 0;
        // Hints are computed over the same ordered sequence. gpuOrdinal therefore has to advance
        // for every origin, including pruned and rejected ones, which is why it is incremented
        // before any continue.
        var gpuHints = NestingGpuPlacementHints.IsEnabled(candidate, sheet, origins.Count, gap)
            ? NestingGpuPlacementHints.Analyze(candidate, sheet,
                origins.Ordered().Select(static origin => new Core.Point2D(origin.Item3, origin.Item4)).ToArray(),
                gap, cancellationToken)
            : null;
        var gpuOrdinal = 0;
        bool rankPruning = useRankPruning ?? DefaultRankPruning;
        foreach ((long keyX, long keyY, double ox, double oy) in origins.Ordered()) {
            int blocker = gpuHints?.Blockers[gpuOrdinal] ?? -1;
            int? candidateEdge = gpuHints?.CandidateEdges?[gpuOrdinal];
            int gpuCandidateEdge = candidateEdge ?? -1;
            int? placedEdge = gpuHints?.PlacedEdges?[gpuOrdinal];
            int gpuPlacedEdge = placedEdge ?? -1;
            if (gpuHints is not null) gpuOrdinal++;
            cancellationToken.ThrowIfCancellationRequested();
            // A refusal ends the search. With retainCheckedAlternativesOnLimit it keeps what was
            // ranked so far; otherwise it returns no position.
            if (tryStartCandidatePosition is not null && !tryStartCandidatePosition()) {
                // The generated points are already in the deterministic ordered queue.
                // When the caller owns shared time budgets, stop before checking the
                // remaining already-generated positions.
                pruned = true;
                if (retainCheckedAlternativesOnLimit) break;
                return new NfpCandidateSearchResult(default, checkedCount, rejectedCount, timer.Elapsed) {
                    CandidateBudgetReached = true,
                    RankPrunedCount = rankPrunedCount
                };
            }
            checkedCount++;
            double cx = ox; double cy = oy;
            // Skips the costly blocker test for an origin that could not beat the overall best,
            // the hole best or its grid cell. The keys are built exactly as in the ranking below,
            // so the skipped origins are exactly those that could not win.
            if (rankPruning && CandidateTrace is null) {
                double cost = SqueezeArea(sheet, candidate, cx, cy, UseEnvelopeArea);
                var ranked = new RankedOrigin(
                    improved ? cost : cy,
                    improved ? cx : cy, improved ? cy : cx, cx, cy);
                bool overallRank = !best.HasValue || ranked.IsBetterThan(best.Value);
                bool holeRank = improved && holes.Contains((keyX, keyY))
                    && (!holeBest.HasValue || ranked.IsBetterThan(holeBest.Value));
                bool compactRank = false;
                if (compactRanked is not null) {
                    const int gridSize = 4;
                    int column = Math.Clamp((int)((cx - left) / Math.Max(Eps, right - left) * gridSize), 0, gridSize - 1);
                    int row = Math.Clamp((int)((cy - bottom) / Math.Max(Eps, top - bottom) * gridSize), 0, gridSize - 1);
                    RankedOrigin? cell = compactRanked[row * gridSize + column];
                    compactRank = !cell.HasValue || ranked.IsBetterThan(cell.Value);
                }
                if (!overallRank && !holeRank && !compactRank) { rankPrunedCount++; continue; }
            }
            // A GPU hint can reject quickly when it names a blocker; otherwise the full
            // FirstBlocker test decides.
            if ((blocker >= 0 && NestingGpuPlacementHints.CanReject(candidate, sheet, cx, cy, gap, allowHoleNesting, blocker, gpuCandidateEdge, gpuPlacedEdge)) ||
                sheet.FirstBlocker(candidate, cx, cy, gap, allowHoleNesting) is not null) {
                // Trace every rejection the same way.
                rejectedCount++;
                CandidateTrace?.Invoke(cx, cy, double.NaN, "invalid");
                continue;
            }
            double rankValue = improved ? SqueezeArea(sheet, candidate, cx, cy, UseEnvelopeArea) : oy;
            var rank = new RankedOrigin(
                improved ? rankValue : oy,
                improved ? cx : oy, improved ? cy : cx, cx, cy);
            // A strict improvement is required, so among tied origins the earliest in queue order
            // wins.
            bool accepted = !best.HasValue || rank.IsBetterThan(best.Value);
            CandidateTrace?.Invoke(cx, cy, improved ? rankValue : oy, accepted ? "valid-best" : "valid-rejected");
            if (accepted)
                best = rank;

            // Track the best hole position separately.
            if (improved && holes.Contains((keyX, keyY))) {
                if (!holeBest.HasValue || rank.IsBetterThan(holeBest.Value))
                    holeBest = rank;
            }
            if (compactRanked is not null) {
                const int gridSize = 4;
                // For example, a range of 0..70 with cx 35 gives 35/70 × 4 = 2, so column 2.
                // Max(Eps, …) avoids dividing by zero when the range has collapsed to a line.
                int column = Math.Clamp((int)((cx - left) / Math.Max(Eps, right - left) * gridSize), 0, gridSize - 1);
                int row = Math.Clamp((int)((cy - bottom) / Math.Max(Eps, top - bottom) * gridSize), 0, gridSize - 1);
                int slot = row * gridSize + column;
                RankedOrigin? cell = compactRanked[slot];
                if (cell.HasValue && !rank.IsBetterThan(cell.Value)) continue;
                compactRanked[slot] = rank;
            }
        }

        // Takes the winners of the occupied cells, sorted by Cost, First and Second.
        RankedOrigin[] freeSpaceReordered = compactRanked is null
            ? Array.Empty<RankedOrigin>()
            : compactRanked.Where(static candidate => candidate.HasValue).Select(static candidate => candidate!.Value)
                .OrderBy(static candidate => candidate.Cost).ThenBy(static candidate => candidate.First).ThenBy(static candidate => candidate.Second).ToArray();
        // Walks the sorted winners and takes each one whose free-space value exceeds the best so
        // far by more than Eps. The last such item becomes best. For example, values 5, 8, 8, 3
        // select the second item.
        if (useFreeSpaceRanking && freeSpaceReordered.Length > 1) {
            var placementRank = new PlacementFreeSpaceRanking(sheet);
            double estimatedRemainingCost = double.NegativeInfinity;
            foreach (RankedOrigin item in freeSpaceReordered) {
                cancellationToken.ThrowIfCancellationRequested();
                double area = placementRank.Get(item.X, item.Y, candidate.Width, candidate.Height);
                if (area <= estimatedRemainingCost + Eps) continue;
                estimatedRemainingCost = area;
                best = item;
            }
        }
        // If the best hole origin's cost is within Eps of the overall best, the hole origin
        // replaces it.
        if (improved && RotationExperimentSwitches.HoleWinsScoreTie && best.HasValue && holeBest.HasValue) {
            RankedOrigin bestRank = best.Value;
            RankedOrigin holeRank = holeBest.Value;
            if (Math.Abs(holeRank.Cost - bestRank.Cost) <= Eps) best = holeRank;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // CompactAlternatives lists the sorted cell winners, whether or not free-space ranking
        // ran.
        return new NfpCandidateSearchResult(best.HasValue ? (best.Value.X, best.Value.Y) : null, checkedCount, rejectedCount, timer.Elapsed) {
            CandidateBudgetReached = pruned,
            RankPrunedCount = rankPrunedCount,
            FreeSpaceRankedCandidates = useFreeSpaceRanking && freeSpaceReordered.Length > 1 ? freeSpaceReordered.Length : 0,
            CompactAlternatives = collectCompactAlternatives
                ? freeSpaceReordered.Select(static candidate => (candidate.X, candidate.Y)).ToArray()
                : Array.Empty<(double X, double Y)>()
        };
    }

    /// <summary>
    /// Measures the envelope from the sheet minimum to the farther of the used extent and the
    /// candidate's far edge. For example, MinX 0, UsedMaxX 100 and a candidate 20 wide at x 90 give
    /// width 110. With height 50, the result is 5500 as an area, or 2 × 110 + 50 = 270 otherwise,
    /// which weights width double.
    /// </summary>
    internal static double SqueezeArea(SheetInstance sheet, Candidate candidate, double x, double y, bool envelopeArea) {
        double width = Math.Max(sheet.UsedMaxX, x + candidate.Width) - sheet.MinX;
        double height = Math.Max(sheet.UsedMaxY, y + candidate.Height) - sheet.MinY;
        return envelopeArea ? width * height : width * 2 + height;
    }
}
