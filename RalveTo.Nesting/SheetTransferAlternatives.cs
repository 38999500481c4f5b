/*
 * Tries to empty lightly filled sheets by moving all of their parts onto other used sheets of the
 * same material. A result is adopted only when it uses fewer sheets and passes the constraint and
 * safety checks. Donor sheets are visited from the lowest fill ratio up. Each donor's parts,
 * largest first, are inserted into a small beam of target layouts, ranked by the summed bounding
 * area of their used regions. When a part has no direct placement, or always in proactive mode, a
 * depth-two move shifts a small part to another target to make room. TransferSearch holds the
 * state shared across donors (best result, rotation cache, gap, counters), while a fresh
 * DonorSearch for each donor carries that donor's search and pair budgets.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class SheetTransferAlternatives
{
    /// <summary>
    /// Tolerance for area and coordinate comparisons, so that exact fits are not rejected by
    /// floating-point rounding.
    /// </summary>
    private const double Eps = 1e-7;
    /// <summary>
    /// Returns the improved result with metrics, or the original result when no donor could be
    /// emptied; budgets outside their ranges throw before any work is done.
    /// </summary>
    internal static (CoreNestingV2Result Result, SheetTransferSearchMetrics Metrics) Apply(CoreNestingV2Result original, NestingSettings settings, CancellationToken token,
        bool alternatives, bool rotation, bool proactive = false, int maximumSearches = 64, int maximumPairs = 6, int positionsPerSearch = 64)
    {
        if (maximumSearches is < 1 or > 65536) throw new ArgumentOutOfRangeException(nameof(maximumSearches));
        if (maximumPairs is < 1 or > 4096) throw new ArgumentOutOfRangeException(nameof(maximumPairs));
        if (positionsPerSearch is < 1 or > 65536) throw new ArgumentOutOfRangeException(nameof(positionsPerSearch));

        var search = new TransferSearch(original, settings, token, positionsPerSearch, alternatives);

        // With both search modes off there is nothing to try, so the original comes back unchanged
        // and with zero counters.
        if (!alternatives && !rotation) return search.Outcome();

        // The gap must be set here, before any DonorSearch runs, because Fits and the NFP searches
        // both read it.
        search.Gap = PolygonNestingEngine.SearchGap(settings);

        // Least-filled sheets come first; for example, a sheet that is 20% full is tried before
        // one that is 60% full, and equal ratios go to the higher index first.
        foreach (var id in original.Sheets.Where(sheet => sheet.IsUsed).OrderBy(sheet => sheet.PlacedArea / sheet.Area).ThenByDescending(sheet => sheet.Index).Select(sheet => sheet.Index))
        {
            token.ThrowIfCancellationRequested();
            // The donor is looked up again in the current best result, because an earlier accepted
            // transfer may have replaced or emptied it.
            var donor = search.Best.Sheets.Single(candidate => candidate.Index == id);
            // A donor holding any part with a priority group is skipped, since that part is not
            // allowed to move.
            if (!donor.IsUsed || donor.Placed.Any(placed => !CanInterchange(placed))) continue;
            var targets = search.Best.Sheets.Where(sheet => sheet.IsUsed && sheet.Index != id && sheet.MaterialKey == donor.MaterialKey).ToArray();
            // Quick area bound: if the targets' combined free area is smaller than the donor's
            // placed area, the donor cannot be emptied.
            if (targets.Sum(sheet => sheet.Area - sheet.PlacedArea) + Eps < donor.PlacedArea) continue;
            // Budgets are reset for each donor, so one hard donor cannot use up the searches for
            // later donors.
            var donorSearch = new DonorSearch(search, maximumSearches, maximumPairs);
            var incomingParts = donor.Placed.OrderByDescending(part => part.Area).ToArray();

            // Each beam state is a full copy of the target layout plus a flag that marks whether a
            // displacement move was used on the way.
            var states = new List<(SheetInstance[] Layout, bool Depth2)> { (targets, false) };
            foreach (var incoming in incomingParts)
            {
                var next = new List<(SheetInstance[] Layout, bool Depth2)>();
                foreach (var state in states)
                {
                    // Up to three children are kept with alternatives and one without; each child
                    // holds the incoming part on one target sheet.
                    var states0 = donorSearch.NextStates(state.Layout, incoming, alternatives ? 3 : 1);
                    next.AddRange(states0.Select(child => (child, state.Depth2)));
                    // Displacement runs only when rotation is enabled and pair budget remains; in
                    // proactive mode it runs even when direct children exist, but only its first
                    // state is taken.
                    if ((states0.Count == 0 | proactive) && rotation && donorSearch.RemainingPairs > 0)
                        foreach (var child in donorSearch.DisplacementStates(state.Layout, incoming).Take(proactive ? 1 : int.MaxValue))
                        {
                            next.Add((child, true));
                            if (states0.Count > 0) search.Proactive++;
                        }
                }

                if (proactive)
                {
                    // Proactive ranking keeps the best displacement state and the best direct
                    // state where they exist, then fills the beam with the next best by area;
                    // Distinct removes the entries that were already picked.
                    var ranked = next.OrderBy(child => SheetArea(child.Layout)).ToArray();
                    states = ranked.Where(child => child.Depth2).Take(1)
                        .Concat(ranked.Where(child => !child.Depth2).Take(1))
                        .Concat(ranked)
                        .Distinct()
                        .Take(alternatives ? 3 : 2)
                        .ToList();
                }
                else
                    states = next.OrderBy(child => SheetArea(child.Layout)).Take(alternatives ? 3 : 1).ToList();
                // An empty beam means the current part fits nowhere, so this donor is abandoned
                // and the loop below has no state to test.
                if (states.Count == 0) break;
            }

            // Beam states are tried in ascending area order, and the first one that passes every
            // check wins.
            foreach (var (layout, _) in states)
            {
                // The donor is appended in its cloned form, so the before and after layouts list
                // the same sheets for the inventory and ranking comparisons.
                var finalLayout = layout.Append(DeferredSheetStock.Clone(donor)).ToArray();
                var originalLayout = targets.Append(donor).ToArray();
                // The layout must hold the same parts as before and must rank strictly better than
                // the original pair under SheetRuinRepack.Compare.
                if (!SheetRuinRepack.SameInventory(originalLayout, finalLayout)
                    || SheetRuinRepack.Compare(finalLayout, originalLayout) <= 0) continue;
                // Sheets whose index is not in the map are kept from the best result as they are.
                var map = finalLayout.ToDictionary(sheet => sheet.Index);
                var best = search.Best;
                var candidate = best with { Sheets = best.Sheets.Select(sheet => map.GetValueOrDefault(sheet.Index, sheet)).ToArray() };
                // A candidate is kept only if it uses strictly fewer sheets, is an admissible
                // balancing of the best result and does not split priority groups further.
                if (candidate.UsedSheetCount >= best.UsedSheetCount || !CoreNestingV2ConstraintPolicy.CanApplyBalancing(best, candidate) || CoreNestingV2ConstraintPolicy.CountRecognizedGroups(candidate) > CoreNestingV2ConstraintPolicy.CountRecognizedGroups(best)) continue;
                // Final geometric validation runs last, as it is the most expensive check.
                if (!FinalLayoutSafety.Validate(finalLayout, settings).IsSafe) continue;
                search.Best = candidate;
                // One accepted transfer per donor; the loop then moves on to the next donor.
                break;
            }
        } // foreach donor

        return search.Outcome();
    }
    /// <summary>
    /// Only parts with an empty priority group may be moved between sheets.
    /// </summary>
    private static bool CanInterchange(PlacedPart part) => part.Candidate.Part.PriorityGroup.Length == 0;
    /// <summary>
    /// Bounding area once the part is added; for example, used extent 0..100 by 0..50 and a part
    /// ending at X 120, Y 40 gives 120 × 50 = 6000.
    /// </summary>
    private static double SheetArea(SheetInstance sheet, PlacedPart incoming) => (Math.Max(sheet.UsedMaxX, incoming.MaxX) - sheet.MinX) * (Math.Max(sheet.UsedMaxY, incoming.MaxY) - sheet.MinY);
    /// <summary>
    /// Sum of the used bounding boxes over all used sheets; a smaller value means tighter packing,
    /// and it is the beam's ranking key.
    /// </summary>
    private static double SheetArea(SheetInstance[] layout) => layout.Sum(sheet => sheet.IsUsed ? (sheet.UsedMaxX - sheet.MinX) * (sheet.UsedMaxY - sheet.MinY) : 0d);

    /// <summary>
    /// Candidate origins: the candidate placed flush into each of the four sheet corners, plus the
    /// candidate aligned to each corner of up to six of the smallest placed parts, which lets it
    /// drop into a slot a displaced part has freed.
    /// </summary>
    private static IEnumerable<(double X, double Y)> SourceCoordinates(SheetInstance layout, Candidate candidate) => new[] { (layout.MinX, layout.MinY), (layout.MinX + layout.EffectiveWidth - candidate.Width, layout.MinY), (layout.MinX, layout.MinY + layout.EffectiveHeight - candidate.Height), (layout.MinX + layout.EffectiveWidth - candidate.Width, layout.MinY + layout.EffectiveHeight - candidate.Height) }
        .Concat(layout.Placed.OrderBy(part => part.Area).Take(6).SelectMany(part => new[] { (part.MinX, part.MinY), (part.MaxX - candidate.Width, part.MinY), (part.MinX, part.MaxY - candidate.Height), (part.MaxX - candidate.Width, part.MaxY - candidate.Height) }))
        .Distinct();

    /// <summary>
    /// Cheap test of acceptance, effective bounds within Eps, and boundary fit; gaps and collisions
    /// with other parts are not checked here.
    /// </summary>
    internal static bool FitsBasic(SheetInstance sheet, Candidate candidate, double x, double y)
        => sheet.Accepts(candidate.Part) && x >= sheet.MinX - Eps && y >= sheet.MinY - Eps
        && x + candidate.Width <= sheet.MinX + sheet.EffectiveWidth + Eps && y + candidate.Height <= sheet.MinY + sheet.EffectiveHeight + Eps
        && sheet.FitsBoundary(candidate, x, y);

    /// <summary>
    /// State shared by every donor in one Apply call.
    /// </summary>
    private sealed class TransferSearch
    {
        internal readonly Dictionary<PartShape, Candidate[]> Candidates = new();
        internal readonly NestingSettings Settings;
        internal readonly CancellationToken Token;
        internal readonly int PositionsPerSearch;
        internal readonly bool Alternatives;
        internal readonly CoreNestingV2Result Original;
        internal CoreNestingV2Result Best;
        internal double Gap;
        /// <summary>
        /// Counters reported in the metrics: NFP searches, states built, displacement pairs tried,
        /// joint moves, budget stops, and proactive displacements.
        /// </summary>
        internal int Searches, States, Pairs, Joint, Stops, Proactive;

        internal TransferSearch(CoreNestingV2Result original, NestingSettings settings, CancellationToken token, int positionsPerSearch, bool alternatives)
        {
            Original = original;
            Best = original;
            Settings = settings;
            Token = token;
            PositionsPerSearch = positionsPerSearch;
            Alternatives = alternatives;
        }

        /// <summary>
        /// Rotated candidates are built once per shape and cached for all donors.
        /// </summary>
        internal Candidate[] CandidatesFor(PartShape part)
        {
            if (!Candidates.TryGetValue(part, out var values))
            {
                values = PolygonNestingEngine.AnglesFor(part, Settings).Select(angle => Candidate.Create(part, angle)).ToArray();
                Candidates.Add(part, values);
            }

            return values;
        }

        /// <summary>
        /// Sheets saved is the original used-sheet count minus the current best one.
        /// </summary>
        internal (CoreNestingV2Result Result, SheetTransferSearchMetrics Metrics) Outcome() => (Best, new SheetTransferSearchMetrics(Searches, States, Pairs, Joint, Original.UsedSheetCount - Best.UsedSheetCount, Stops)
        {
            ProactiveDisplacements = Proactive
        });

        /// <summary>
        /// Full fit: the basic bounds test plus no blocker within the gap, with hole nesting as set
        /// in the settings.
        /// </summary>
        internal bool Fits(SheetInstance s, Candidate c, double x, double y)
            => FitsBasic(s, c, x, y) && s.FirstBlocker(c, x, y, Gap, Settings.AllowHoleNesting) is null;
    }

    private sealed partial class DonorSearch
    {
        private readonly TransferSearch search;
        /// <summary>
        /// Decremented once per NFP search in Placements and shared by direct and displacement
        /// moves.
        /// </summary>
        internal int RemainingSearches;
        internal int RemainingPairs;

        internal DonorSearch(TransferSearch search, int remainingSearches, int remainingPairs)
        {
            this.search = search;
            RemainingSearches = remainingSearches;
            RemainingPairs = remainingPairs;
        }

        /// <summary>
        /// Expands one layout with the incoming part, trying at most three accepting target sheets,
        /// those with the least free area first.
        /// </summary>
        internal List<SheetInstance[]> NextStates(SheetInstance[] layout, PlacedPart incoming, int limit)
        {
            var next = new List<SheetInstance[]>();
            foreach (var (sheet, index) in layout.Select((sheet, index) => (sheet, index))
                .Where(item => item.sheet.Accepts(incoming.Candidate.Part) && item.sheet.Area - item.sheet.PlacedArea + Eps >= incoming.Area)
                .OrderBy(item => item.sheet.Area - item.sheet.PlacedArea)
                .ThenBy(item => item.sheet.Index)
                .Take(3))
            {
                foreach (var part in Placements(incoming, sheet, limit))
                {
                    var state = (SheetInstance[])layout.Clone();
                    // Several complete sheet frontiers may be open concurrently. They must not
                    // share a placement list; otherwise footprints in one state contaminate
                    // every other branch.
                    state[index] = SheetRuinRepack.Replace(sheet, _ => true);
                    state[index].Add(part);
                    next.Add(state);
                    search.States++;
                }

                // Stops trying further sheets once the search budget runs out; the states already
                // built are still returned.
                if (RemainingSearches <= 0) break;
            }

            // The limit is applied twice: per sheet inside Placements and again here across all
            // sheets.
            return next.OrderBy(state => SheetArea(state)).Take(limit).ToList();
        }

        /// <summary>
        /// Depth-two states for one target layout: an interchangeable part (smallest first) leaves
        /// its sheet for another target, and the incoming part takes a sheet corner or a corner of
        /// a small part there, the room the displaced part left included. Every displaced part
        /// tried uses one unit of the pair budget.
        /// </summary>
        internal IEnumerable<SheetInstance[]> DisplacementStates(SheetInstance[] layout, PlacedPart incoming)
        {
            // The enumeration is lazy, so a caller that takes only one state stops the pair
            // spending early.
            for (var from = 0; from < layout.Length; from++)
            {
                var sheet = layout[from];
                if (!sheet.Accepts(incoming.Candidate.Part)) continue;
                foreach (var blocker in sheet.Placed.Where(CanInterchange).OrderBy(static part => part.Area).Take(6).ToArray())
                {
                    search.Token.ThrowIfCancellationRequested();
                    if (RemainingPairs <= 0) yield break;
                    RemainingPairs--;
                    search.Pairs++;
                    // Copy of the sheet without the blocker; coordinates still come from the
                    // original sheet, so the blocker's corners are included.
                    var freed = SheetRuinRepack.Replace(sheet, part => !ReferenceEquals(part, blocker));
                    var placed = search.CandidatesFor(incoming.Candidate.Part)
                        .SelectMany(candidate => SourceCoordinates(sheet, candidate)
                            .Where(point => search.Fits(freed, candidate, point.X, point.Y))
                            .Select(point => PlacedPart.Create(candidate, point.X, point.Y)))
                        .FirstOrDefault();
                    if (placed is null) continue;
                    // The blocker goes to the first other sheet that accepts it; the break keeps
                    // at most one state per blocker, so the single Add to freed is safe.
                    for (var to = 0; to < layout.Length; to++)
                    {
                        if (to == from) continue;
                        var moved = Placements(blocker, layout[to], 1).FirstOrDefault();
                        if (moved is null) continue;
                        var state = (SheetInstance[])layout.Clone();
                        freed.Add(placed);
                        state[from] = freed;
                        state[to] = SheetRuinRepack.Replace(layout[to], _ => true);
                        state[to].Add(moved);
                        search.States++;
                        search.Joint++;
                        yield return state;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs NFP searches for up to four rotations whose bounding box fits the sheet, then
        /// orders the hits by bounding area, then lower Y, then lower X.
        /// </summary>
        internal List<PlacedPart> Placements(PlacedPart incoming, SheetInstance sheet, int limit)
        {
            var choices = new List<PlacedPart>();
            foreach (var source in search.CandidatesFor(incoming.Candidate.Part).Where(c => c.Width <= sheet.EffectiveWidth + Eps && c.Height <= sheet.EffectiveHeight + Eps).Take(4))
            {
                search.Token.ThrowIfCancellationRequested();
                // An exhausted budget records a stop and ends the search; the post-decrement
                // leaves the counter below zero afterwards.
                if (RemainingSearches-- <= 0) { search.Stops++; break; }
                search.Searches++; int positions = 0;
                // The position callback caps each search at PositionsPerSearch evaluated
                // positions.
                var result = NfpPlacementSearch.SearchWithMetrics(source, sheet, search.Gap, search.Settings.AllowHoleNesting, true, search.Token,
                    () => ++positions <= search.PositionsPerSearch, false, search.Alternatives, true);
                void Keep(double x, double y)
                {
                    if (!search.Fits(sheet, source, x, y)) return;
                    choices.Add(PlacedPart.Create(source, x, y));
                }
                if (result.Position is { } position) Keep(position.Item1, position.Item2);
                if (search.Alternatives) foreach (var alternative in result.CompactAlternatives) Keep(alternative.Item1, alternative.Item2);
                // Without alternatives the first rotation that yields a valid fit is enough.
                if (!search.Alternatives && choices.Count > 0) break;
            }

            // Duplicate angle and position pairs that come from the main result and the
            // alternatives are collapsed before the limit is applied.
            return choices
                .OrderBy(part => SheetArea(sheet, part)).ThenBy(part => part.MinY).ThenBy(part => part.MinX)
                .DistinctBy(part => (part.Candidate.AngleDegrees, part.MinX, part.MinY))
                .Take(limit)
                .ToList();
        }
    }
}
