/*
 * Moves one part from the highest-index used sheet onto an earlier sheet. It lifts the
 * target-sheet parts nearest a focus point and re-places them, together with the incoming part,
 * inside a bounded rectangle. Repack tries several neighbourhood sizes, four item orders and two
 * sweep directions, each as a beam search in which PlaceItem offers up to four positions per item
 * from contact suggestions and an edge-aligned grid. Every finished layout goes through Complete,
 * which checks safety and conservation through Verify and updates the feasible and best results.
 * Counters captured by the local functions enforce the budgets and feed the work report built by
 * Result.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Bounded exact repacking of one sheet neighborhood.</summary>
internal static class NeighborhoodRepacking
{
    /// <summary>Attempts to repack destination and a present region touched by one slot.</summary>
    internal static NeighborhoodRepackingResult Repack(
        CoreNestingV2Result baseline,
        NestingSettings settings,
        int targetSheetIndex,
        int sourceSlot,
        Point2D focus,
        NeighborhoodRepackingLimits? limits = null,
        System.Threading.CancellationToken token = default,
        IReadOnlyList<int>? movingSlots = null)
    {
        // The defaults are 240,000 trials, 768 states, beam width 2, 12 neighbours and 320 trials
        // per placement, all inside the ranges checked next.
        limits ??= new(240_000, 768, 2, 12, 320);
        if (limits.MaximumTrials is < 0 or > 2_000_000 ||
            limits.MaximumStates is < 0 or > 4096 ||
            limits.BeamWidth is < 1 or > 8 ||
            limits.MaximumNeighbors is < 1 or > 12 ||
            limits.TrialsPerPlacement is < 1 or > 2048)
            throw new ArgumentOutOfRangeException(nameof(limits));
        if (!double.IsFinite(focus.X) || !double.IsFinite(focus.Y))
            throw new ArgumentException("Focus point must be finite.");
        token.ThrowIfCancellationRequested();
        // The local functions share these counters, and trials grows in both Try and the contact
        // searches, so every budget check sees the combined work.
        int trials = 0, states = 0, contactTrials = 0, contactSuggestions = 0, completed = 0, unsafeCount = 0;
        bool budgetReached = false;
        List<int> sizes = [];
        // feasible stays null until a complete, safe layout appears, so early rejections report a
        // null FeasibleCandidate; Accepted becomes true only when best stops being the baseline
        // reference.
        CoreNestingV2Result best = baseline, feasible = null!;
        // The source is the used sheet with the highest index; the null checks below cover both
        // lookups despite the null-forgiving operators.
        SheetInstance source = Enumerable.FirstOrDefault(baseline.Sheets.Where(i => i.IsUsed).OrderByDescending(i => i.Index))!;
        SheetInstance target = baseline.Sheets.SingleOrDefault(i => i.Index == targetSheetIndex)!;
        if (source is null ||
            target is null ||
            !target.IsUsed ||
            target.Index >= source.Index ||
            sourceSlot < 0 ||
            sourceSlot >= source.Placed.Count)
        {
            return Result("Neighbourhood repacking requires one used destination sheet, an earlier slot-ordered source sheet, and a valid source slot.");
        }
        PlacedPart incoming = source.Placed[sourceSlot];
        if (!target.Accepts(incoming.Candidate.Part))
            return Result("Neighbourhood repacking found no usable orientation for the source part.");
        if (incoming.Candidate.Part.PriorityGroup.Length != 0)
            return Result("Ordered-priority parts are preserved exactly; neighbourhood repacking will not partition them.");
        if (!FinalLayoutSafety.Validate(baseline.Sheets, settings).IsSafe)
            return Result("Baseline layout does not satisfy the final all-sheet safety gate.");
        if (movingSlots is not null &&
            (movingSlots.Count > limits.MaximumNeighbors ||
                movingSlots.Distinct().Count() != movingSlots.Count ||
                movingSlots.Any(slot => slot < 0 || slot >= target.Placed.Count)))
        {
            throw new ArgumentOutOfRangeException(nameof(movingSlots));
        }
        // Target parts, restricted to movingSlots when given, are ranked by squared distance from
        // the focus to their bounding boxes, ties by slot, and at most MaximumNeighbors are kept.
        movingSlots = movingSlots?.ToArray();
        (PlacedPart part, int original, double distance)[] closest = [.. target.Placed
            .Select((part, original) => (part, original, distance: Distance(part, focus)))
            .Where(p => movingSlots is null || movingSlots.Contains(p.original))
            .OrderBy(p => p.distance).ThenBy(p => p.original).Take(limits.MaximumNeighbors)];
        // Example: with 7 ranked neighbours and a limit of 12, {6, 8, 12} clamps to {6, 7, 7} and
        // becomes {6, 7}; explicit moving slots give a single size covering all of them.
        int[] sizes0 = [.. (movingSlots is null
            ? new[] { 6, 8, 12 }
            : new[] { closest.Length }).Select(value => Math.Min(Math.Min(value, limits.MaximumNeighbors), closest.Length)).Where(size => size > 0).Distinct()];
        double gap = PolygonNestingEngine.SearchGap(settings);
        double contactMargin = 2d * gap;
        // Built once without the incoming slot and paired with every replacement target sheet.
        SheetInstance reducedSource = CopySheet(source, slot => slot != sourceSlot);
        foreach (int size in sizes0)
        {
            token.ThrowIfCancellationRequested();
            sizes.Add(size);
            HashSet<int> selected = [.. closest.Take(size).Select(v => v.original)];
            // A size whose selection contains an ordered-priority part is skipped, but it is still
            // listed in the reported sizes.
            if (!selected.Any(slot => target.Placed[slot].Candidate.Part.PriorityGroup.Length != 0))
            {
                // The unselected parts come first in every derived state, so
                // Skip(fixedSheet.Placed.Count) later isolates exactly the moved parts.
                SheetInstance fixedSheet = CopySheet(target, slot => !selected.Contains(slot));
                // Slot -1 marks the incoming part and sorts it first in every slot tie-break.
                Item[] items = [.. selected.Order().Select(slot => new Item(slot, target.Placed[slot], false)), new(-1, incoming, true)];
                // The region joins the selected parts' bounds with an incoming-sized box centred
                // on the focus, pads it by contactMargin and clamps it to the sheet. Example:
                // bounds [100,300]×[50,200], a 40×20 incoming part, focus (310,60) and gap 2 give
                // [96,334]×[46,204] before clamping.
                Region region = new(
                    Math.Max(target.MinX, Math.Min(items.Where(i => !i.Incoming).Min(i => i.Original.MinX), focus.X - incoming.Candidate.Width / 2d) - contactMargin),
                    Math.Max(target.MinY, Math.Min(items.Where(i => !i.Incoming).Min(i => i.Original.MinY), focus.Y - incoming.Candidate.Height / 2d) - contactMargin),
                    Math.Min(target.MinX + target.EffectiveWidth, Math.Max(items.Where(i => !i.Incoming).Max(i => i.Original.MaxX), focus.X + incoming.Candidate.Width / 2d) + contactMargin),
                    Math.Min(target.MinY + target.EffectiveHeight, Math.Max(items.Where(i => !i.Incoming).Max(i => i.Original.MaxY), focus.Y + incoming.Candidate.Height / 2d) + contactMargin));
                // Example with the defaults and three sizes: 80,000 trials and 256 states per
                // size, so each of the eight order/direction passes gets 10,000 trials and 32
                // states.
                int sizeTrialBudget = limits.MaximumTrials / Math.Max(1, sizes0.Length), sizeStateBudget = limits.MaximumStates / Math.Max(1, sizes0.Length);
                for (int order = 0; order < 4; order++)
                {
                    for (int direction = 0; direction < 2; direction++)
                    {
                        // Each pass's cap is measured from the running counters, so budget a pass
                        // leaves unused is not carried forward.
                        int sortTrialBudget = Math.Min(limits.MaximumTrials, trials + sizeTrialBudget / 8);
                        int sortStateBudget = Math.Min(limits.MaximumStates, states + sizeStateBudget / 8);
                        Item[] sequence = [.. Sequence(items, order)];
                        List<State> frontier = [new(fixedSheet, 0)];
                        for (int item = 0; item < sequence.Length && frontier.Count > 0; item++)
                        {
                            var successors = new List<State>();
                            foreach (State state in frontier)
                            {
                                token.ThrowIfCancellationRequested();
                                // On a budget hit, the remaining frontier is dropped. The next
                                // round holds only successors already made, each stops at once,
                                // and the frontier empties.
                                if (states >= sortStateBudget || trials >= sortTrialBudget)
                                {
                                    budgetReached = true;
                                    break;
                                }
                                states++;
                                // stop limits this placement to TrialsPerPlacement more trials,
                                // never beyond the pass cap.
                                foreach (PlacedPart placed in PlaceItem(
                                    sequence[item],
                                    state.Sheet,
                                    region,
                                    direction,
                                    Math.Min(sortTrialBudget, trials + limits.TrialsPerPlacement)))
                                {
                                    // Each successor gets its own copy, so sibling placements
                                    // never share added parts.
                                    SheetInstance next = CopySheet(state.Sheet, _ => true);
                                    next.Add(placed);
                                    if (item + 1 == sequence.Length)
                                        Complete(next);
                                    else
                                        successors.Add(new(next, item + 1));
                                }
                            }
                            // Pruning keeps the states whose moved parts have the smallest
                            // bounding-box area. Ordinal signature ties make the order
                            // deterministic, and identical layouts are merged before BeamWidth are
                            // kept.
                            frontier = [.. successors
                                .OrderBy(s => FreeSpace(s.Sheet, fixedSheet.Placed.Count, direction))
                                .ThenBy(s => PlacementSignature(s.Sheet, fixedSheet.Placed.Count), StringComparer.Ordinal)
                                .DistinctBy(s => PlacementSignature(s.Sheet, fixedSheet.Placed.Count))
                                .Take(limits.BeamWidth)];
                        }
                    }
                }
            }
        }
        return Result(completed == 0 ? "The focused neighbourhood produced no valid complete repacking." : ReferenceEquals(best, baseline) ? "The focused neighbourhood produced no safe, total-gate-admissible improvement." : null);
        // Mode 0 places the incoming part first and then by descending area. Mode 1 sorts by
        // descending area, mode 2 by descending longest side and mode 3 by ascending area; slot
        // breaks ties.
        IEnumerable<Item> Sequence(Item[] items, int mode) => mode switch
        {
            0 => items.OrderByDescending(i => i.Incoming).ThenByDescending(i => i.Original.Area).ThenBy(i => i.Slot),
            1 => items.OrderByDescending(i => i.Original.Area).ThenBy(i => i.Slot),
            2 => items.OrderByDescending(i => Math.Max(i.Original.Candidate.Width, i.Original.Candidate.Height)).ThenBy(i => i.Slot),
            _ => items.OrderBy(i => i.Original.Area).ThenBy(i => i.Slot),
        };
        void Complete(SheetInstance replacement)
        {
            completed++;
            // Only the two changed sheets are validated; every other sheet is reused from the
            // baseline.
            if (!FinalLayoutSafety.Validate([replacement, reducedSource], settings).IsSafe)
            {
                unsafeCount++;
                return;
            }
            // The target and source are replaced in place, so sheet order and indices match the
            // baseline.
            var candidate = baseline with { Sheets = baseline.Sheets.Select(sheet => sheet == target ? replacement : sheet == source ? reducedSource : sheet).ToArray() };
            if (!Verify(baseline, candidate))
                throw new InvalidOperationException("Neighbourhood repack changed stock, quantity, geometry-version, or candidate conservation.");
            // feasible tracks the best complete safe layout by quality, while best moves only when
            // a candidate is admissible against the current best, so accepted improvements chain.
            if (feasible is null || CoreNestingV2Quality.IsBetter(candidate, feasible))
                feasible = candidate;
            if (CoreNestingV2Quality.IsAcceptablePostImprovement(candidate, best))
                best = candidate;
        }
        IEnumerable<PlacedPart> PlaceItem(Item item, SheetInstance sheet, Region region, int direction, int stop)
        {
            PartShape part = item.Original.Candidate.Part;
            double[] legal = PolygonNestingEngine.AnglesFor(part, settings);
            var positions = new List<PlacedPart>();
            var seen = new HashSet<(double angle, double x, double y)>();
            // Direction 0 sweeps from the bottom-left corner of the region and direction 1 from
            // the bottom-right.
            Point2D anchor = direction == 0 ? new(region.Left, region.Bottom) : new(region.Right, region.Bottom);
            // True when the angle differs from the first legal angle by 90° modulo 180°.
            bool IsLegal(double angle) => Vertical(angle, legal[0]);
            double Key(double angle) => direction == 0 ? angle : -angle;
            // Lower values rank first: bottom rows first, then leftmost for direction 0 or
            // rightmost for direction 1, with height weighted double.
            double Transverse(PlacedPart p) => direction == 0
                ? p.MinY * 2d + p.MinX
                : p.MinY * 2d - p.MaxX;
            double AnchorDistance(PlacedPart p) => Math.Abs(p.CentreX - anchor.X);
            bool InRegion(Candidate candidate, double x, double y) =>
                x >= region.Left - 1e-6 &&
                y >= region.Bottom - 1e-6 &&
                x + candidate.Width <= region.Right + 1e-6 &&
                y + candidate.Height <= region.Top + 1e-6;

            void Try(Candidate candidate, double x, double y)
            {
                if (trials >= stop) return;
                // A trial is counted before duplicate and fit checks, so rejected and repeated
                // positions still use budget.
                token.ThrowIfCancellationRequested(); trials++;
                if (!seen.Add((candidate.AngleDegrees, x, y)) ||
                    !InRegion(candidate, x, y) ||
                    !sheet.FitsBoundary(candidate, x, y) ||
                    sheet.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is not null)
                    return;
                positions.Add(PlacedPart.Create(candidate, x, y));
            }

            // The contact search's trials are charged to the shared counter. Its third limit is
            // half the remaining placement budget, at most 160.
            var contact = ContactPlacementSearch.Suggest(
                part,
                sheet,
                settings,
                focus,
                new(4, 16, Math.Min((stop - trials) / 2, 160), 12, 8192),
                token);
            trials += contact.Statistics.Trials;
            contactTrials += contact.Statistics.Trials;
            contactSuggestions += contact.Suggestions.Count;
            // Suggestions inside the region are kept as they are; recording them in seen stops the
            // grid from retrying the same spot.
            foreach (PlacedPart placed in contact.Suggestions)
            {
                if (InRegion(placed.Candidate, placed.MinX, placed.MinY))
                {
                    seen.Add((placed.Candidate.AngleDegrees, placed.MinX, placed.MinY));
                    positions.Add(placed);
                }
            }

            // A moved part first tries its original position, provided its angle is still legal.
            if (!item.Incoming && legal.Contains(item.Original.Candidate.AngleDegrees))
                Try(item.Original.Candidate, item.Original.MinX, item.Original.MinY);
            // At most four angles: the first legal one, its first legal perpendicular, then the
            // contact search's prepared angles.
            foreach (double angle in legal.Take(1).Concat(legal.Where(IsLegal).Take(1)).Concat(contact.Statistics.PreparedAngles).Distinct().Take(4).ToArray())
            {
                var candidate = Candidate.Create(part, angle);
                // Candidate coordinates are the region edges plus positions one gap beyond each
                // side of the 24 placed parts nearest the focus.
                var xs = new List<double> { region.Left, region.Right - candidate.Width };
                var ys = new List<double> { region.Bottom, region.Top - candidate.Height };
                foreach (PlacedPart v in sheet.Placed.OrderBy(p => Distance(p, focus)).Take(24))
                {
                    xs.Add(v.MaxX + gap); xs.Add(v.MinX - gap - candidate.Width);
                    ys.Add(v.MaxY + gap); ys.Add(v.MinY - gap - candidate.Height);
                }
                // x values run toward the anchor's far side according to Key; with 12 x and 12 y
                // values, one angle can cost up to 144 trials.
                double[] order0 = [.. xs.Where(x => x >= region.Left - 1e-6 && x + candidate.Width <= region.Right + 1e-6).Distinct().OrderBy(Key).Take(12)];
                double[] order1 = [.. ys.Where(y => y >= region.Bottom - 1e-6 && y + candidate.Height <= region.Top + 1e-6).Distinct().Order().Take(12)];
                foreach (double y in order1)
                {
                    foreach (double x in order0)
                    {
                        if (trials >= stop) break;
                        Try(candidate, x, y);
                    }
                    if (trials >= stop) break;
                }
                if (trials >= stop) break;
            }
            if (trials >= stop) budgetReached = true;
            // Only the four best-ranked positions go to the beam, which bounds the branching
            // factor.
            return [.. positions.OrderBy(Transverse).ThenBy(AnchorDistance).Take(4)];
        }
        // Accepted is true when best is no longer the baseline reference.
        NeighborhoodRepackingResult Result(string? reason) => new(best, feasible, !ReferenceEquals(best, baseline), new(trials, states, contactTrials, contactSuggestions, completed, unsafeCount, [.. sizes], budgetReached, reason));
    }
    /// <summary>
    /// Conservation check: each part, counted across placed and unplaced lists, must occur equally
    /// often in both results.
    /// </summary>
    internal static bool Verify(CoreNestingV2Result left, CoreNestingV2Result right)
    {
        var a = left.Sheets.SelectMany(s => s.Placed).Select(i => i.Candidate.Part).Concat(left.Unplaced).GroupBy(i => i).ToDictionary(g => g.Key, g => g.Count());
        var b = right.Sheets.SelectMany(s => s.Placed).Select(i => i.Candidate.Part).Concat(right.Unplaced).GroupBy(i => i).ToDictionary(g => g.Key, g => g.Count());
        return a.Count == b.Count && a.All(p => b.GetValueOrDefault(p.Key) == p.Value);
    }
    /// <summary>
    /// Clones the sheet stock and adds the placements whose index passes keep, in source order.
    /// </summary>
    private static SheetInstance CopySheet(SheetInstance source, Func<int, bool> keep)
    {
        SheetInstance copy = DeferredSheetStock.Clone(source);
        for (int i = 0; i < source.Placed.Count; i++)
            if (keep(i)) copy.Add(source.Placed[i]);
        return copy;
    }
    /// <summary>
    /// Squared distance from the focus to the part's bounding box, zero inside. Example: box
    /// [0,10]×[0,5] with focus (13,9) gives 3² + 4² = 25.
    /// </summary>
    private static double Distance(PlacedPart p, Point2D f)
    {
        double dx = Math.Max(0, Math.Max(p.MinX - f.X, f.X - p.MaxX));
        double dy = Math.Max(0, Math.Max(p.MinY - f.Y, f.Y - p.MaxY));
        return dx * dx + dy * dy;
    }
    private sealed record Item(int Slot, PlacedPart Original, bool Incoming);
    private sealed record State(SheetInstance Sheet, int Depth);
    private readonly record struct Region(double Left, double Bottom, double Right, double Top);
    /// <summary>
    /// Example: a = 270, b = 0 gives 270 mod 180 = 90, so true; a = 0 gives 0, so false.
    /// </summary>
    private static bool Vertical(double a, double b) =>
        Math.Abs((((a - b) % 180.0 + 180.0) % 180.0) - 90.0) < 1e-6;

    /// <summary>
    /// Bounding-box area of the parts from index start onward, used as the beam's compactness
    /// score.
    /// </summary>
    private static double FreeSpace(SheetInstance sheet, int start, int direction)
    {
        var parts = sheet.Placed.Skip(start).ToArray();
        return (parts.Max(p => p.MaxX) - parts.Min(p => p.MinX)) * (parts.Max(p => p.MaxY) - parts.Min(p => p.MinY));
    }

    /// <summary>
    /// Culture-invariant text of angle and corner for the moved parts, used for deduplication and
    /// deterministic tie-breaking.
    /// </summary>
    private static string PlacementSignature(SheetInstance sheet, int start) =>
        string.Join("|", sheet.Placed.Skip(start).Select(p => FormattableString.Invariant($"{p.Candidate.AngleDegrees},{p.MinX},{p.MinY}")));
}
