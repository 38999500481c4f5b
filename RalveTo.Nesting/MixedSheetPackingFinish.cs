/*
 * Tries to empty whole sheets from a finished nesting result and keeps a change only when it
 * scores better. The first pass looks for long strip parts on groups of identical plain sheets and
 * packs them with LongStripPackingResearch or greedy relocation. The second pass empties the least
 * filled sheets onto others of the same material, swapping out one neighbour when needed. The
 * third pass runs SheetTransferAlternatives. Every pass works on copies made with
 * SheetRuinRepack.Replace, and only Commit updates the shared best result and its counters.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class MixedSheetPackingFinish
{
    /// <summary>
    /// Tolerance for all bound and area checks, so that parts lying exactly on an edge or exactly
    /// filling free area still fit.
    /// </summary>
    private const double Eps = 1e-7;

    /// <summary>
    /// The returned metrics count saved sheets as input used sheets minus final used sheets, so a
    /// run that changes nothing reports zero.
    /// </summary>
    internal static (CoreNestingV2Result Result, MixedSheetFinishMetrics Metrics) Apply(
        CoreNestingV2Result input, NestingSettings settings, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The scope returned here is disposed when Apply returns or throws, including on
        // cancellation.
        using (PairGeometryWork.Create())
        {
            var watch = Stopwatch.StartNew();
            var best = input;
            int exact = 0, probes = 0, multiProbes = 0, globalRuns = 0, joint = 0, accepted = 0;
            var limitedSearches = 0;
            var gap = PolygonNestingEngine.SearchGap(settings);
            // Caches rotation candidates per part shape so that repeated Relocate calls do not
            // rebuild them.
            var candidates = new Dictionary<PartShape, Candidate[]>();
            Candidate[] Candidates(PartShape part)
            {
                if (!candidates.TryGetValue(part, out var value))
                    candidates.Add(part, value = PolygonNestingEngine.AnglesFor(part, settings)
                        .Select(a => Candidate.Create(part, a)).ToArray());
                return value;
            }
            // Marks a part as a long strip on this sheet. It must have no priority group, must not
            // be optional, and one to four of its rotations must fit the strip shape. With an
            // effective size of 1000 by 600, a 900 by 250 rotation qualifies, because 900 is at
            // least 650 and 750 and 250 is at most 300. A 700 by 250 rotation fails, because 700
            // is below three times 250.
            bool Place(PlacedPart p, SheetInstance s)
            {
                if (!AllPriority(p) || p.Candidate.Part.IsOptional) return false;
                var n = Candidates(p.Candidate.Part).Count(c => c.Width >= s.EffectiveWidth * .65 &&
                                                                c.Width <= s.EffectiveWidth &&
                                                                c.Height <= s.EffectiveHeight * .50 && c.Width >= 3 * c.Height);
                return n is >= 1 and <= 4;
            }
            bool Valid(SheetInstance s) => s.Placed.Any(p => Place(p, s));
            IEnumerable<PlacedPart> Source(SheetInstance s) => s.Placed.Where(p => Place(p, s));
            // Final check before a position is used: the material is accepted, the part lies
            // inside the margins within Eps, it fits the boundary, and nothing blocks it at the
            // search gap.
            bool Accept(SheetInstance s, Candidate c, double x, double y) =>
                s.Accepts(c.Part) && x >= s.MinX - Eps && y >= s.MinY - Eps &&
                x + c.Width <= s.MinX + s.EffectiveWidth + Eps && y + c.Height <= s.MinY + s.EffectiveHeight + Eps &&
                s.FitsBoundary(c, x, y) && s.FirstBlocker(c, x, y, gap, settings.AllowHoleNesting) == null;
            // Finds a position for the part on the sheet without adding it. Rank 0 tries rotations
            // in their listed order and other ranks try them in reverse. Each NFP search stops
            // after 192 positions, and every search that hits this budget is counted. Returns null
            // when the free area is too small or no rotation gives an accepted spot.
            PlacedPart? Relocate(PlacedPart p, SheetInstance s, int rank)
            {
                if (!s.Accepts(p.Candidate.Part) || s.Area - s.PlacedArea + Eps < p.Area) return null;
                var all = Candidates(p.Candidate.Part);
                foreach (var c in rank != 0 ? Enumerable.Reverse(all) : all)
                {
                    token.ThrowIfCancellationRequested();
                    if (c.Width > s.EffectiveWidth + Eps || c.Height > s.EffectiveHeight + Eps) continue;
                    int positions = 0;
                    var search = NfpPlacementSearch.SearchWithMetrics(c, s, gap, settings.AllowHoleNesting,
                        true, token, () => ++positions <= 192);
                    if (search.CandidateBudgetReached) limitedSearches++;
                    if (search.Position is { } q && Accept(s, c, q.Item1, q.Item2))
                        return PlacedPart.Create(c, q.Item1, q.Item2);
                }
                return null;
            }
            // Places the parts one by one on the first sheet that takes them, used sheets first
            // and then by index. It gives up as soon as one part fits nowhere. Parts added before
            // that stay on the working sheets, so callers discard those copies when it fails.
            bool Preparation(SheetInstance[] sheets, IEnumerable<PlacedPart> batch, int rank)
            {
                foreach (var p in batch)
                {
                    bool ok = false;
                    foreach (var s in sheets.OrderByDescending(s => s.IsUsed).ThenBy(s => s.Index))
                    {
                        var placed = Relocate(p, s, rank);
                        if (placed != null) { s.Add(placed); ok = true; break; }
                    }
                    if (!ok) return false;
                }
                return true;
            }
            // Tries the tightest sheets first, ordered by free area. If no sheet takes the part
            // directly, it tries up to four donor sheets and up to six of their parts without a
            // priority group. It removes one neighbour, places the incoming part in the gap, and
            // then re-places the neighbour on any sheet, including the reduced donor itself.
            bool Joint(SheetInstance[] sheets, PlacedPart incoming, int preparationRank)
            {
                var ordered = sheets.Select((s, i) => (s, i))
                    .Where(v => v.s.Accepts(incoming.Candidate.Part) && v.s.Area + Eps >= incoming.Area)
                    .OrderBy(v => v.s.Area - v.s.PlacedArea).ThenBy(v => v.s.Index).ToArray();
                foreach (var item in ordered)
                {
                    var s = item.s;
                    var placed = Relocate(incoming, s, preparationRank);
                    if (placed != null) { s.Add(placed); return true; }
                }
                foreach (var item in (preparationRank != 0 ? Enumerable.Reverse(ordered) : ordered).Take(4))
                {
                    var donor = item.s; var donorIndex = item.i;
                    foreach (var neighbour in (preparationRank == 0
                        ? donor.Placed.Where(AllPriority).OrderBy(p => p.Area)
                        : donor.Placed.Where(AllPriority).OrderByDescending(p => p.Area)).Take(6))
                    {
                        token.ThrowIfCancellationRequested();
                        var reduced = SheetRuinRepack.Replace(donor, p => !ReferenceEquals(p, neighbour));
                        var moved = Relocate(incoming, reduced, preparationRank);
                        if (moved == null) continue;
                        reduced.Add(moved);
                        var candidateSheets = sheets.Select((x, i) => i == donorIndex ? reduced : x).ToArray();
                        foreach (var (target, targetIndex) in candidateSheets.Select((x, i) => (x, i)))
                        {
                            var other = Relocate(neighbour, target, preparationRank);
                            if (other == null) continue;
                            var final = SheetRuinRepack.Replace(target, p => true);
                            final.Add(other);
                            // When the target is the donor, the second write replaces the reduced
                            // sheet with its copy that also holds the neighbour.
                            sheets[donorIndex] = reduced;
                            sheets[targetIndex] = final;
                            joint++;
                            return true;
                        }
                    }
                }
                return false;
            }
            // Accepts the working sheets only when they hold the same parts as the current best
            // and score strictly better, so ties are rejected. The balancing policy must also
            // pass, the used sheet area must not grow, and the layout must pass the safety check.
            bool Commit(SheetInstance[] sheets)
            {
                token.ThrowIfCancellationRequested();
                var map = sheets.ToDictionary(s => s.Index);
                var before = best.Sheets.Where(s => map.ContainsKey(s.Index)).ToArray();
                if (!SheetRuinRepack.SameInventory(before, sheets) || SheetRuinRepack.Compare(sheets, before) <= 0) return false;
                var candidate = best with { Sheets = best.Sheets.Select(s => map.GetValueOrDefault(s.Index, s)).ToArray() };
                if (!CoreNestingV2ConstraintPolicy.CanApplyBalancing(best, candidate) ||
                    candidate.UsedSheetArea > best.UsedSheetArea ||
                    !FinalLayoutSafety.Validate(sheets, settings).IsSafe) return false;
                best = candidate; accepted++; return true;
            }
            // Only used sheets without stock are grouped, by identical size, material, thickness,
            // priority and margins, so parts can move freely within a group.
            foreach (var group in input.Sheets.Where(s => s.IsUsed && s.Stock is null)
                .GroupBy(s => (s.Width, s.Height, s.MaterialKey, s.Thickness, s.Priority, s.MarginLeft, s.MarginRight, marginVertical: (s.MarginTop, s.MarginBottom))))
            {
                var ids = group.Where(Valid).Select(s => s.Index).Order().ToArray();
                // Windows of six sheets advance by five, so consecutive windows share one sheet.
                // For example, ten ids give windows 0 to 5 and 5 to 9.
                for (int start = 0; start < ids.Length; start += 5)
                {
                    token.ThrowIfCancellationRequested();
                    var chosenIds = ids.Skip(start).Take(6).ToHashSet();
                    var source = best.Sheets.Where(s => chosenIds.Contains(s.Index)).ToArray();
                    var placements = source.SelectMany(Source).ToArray();
                    foreach (var batch in placements.Chunk(48))
                    {
                        if (batch.Length < 2) continue;
                        // Sheets are read again from best for every batch, because an earlier
                        // commit may have replaced them. The following check skips batches whose
                        // parts have since moved.
                        source = best.Sheets.Where(s => chosenIds.Contains(s.Index)).ToArray();
                        var selected = batch.ToHashSet();
                        if (selected.All(p => source.Any(s => s.Placed.Contains(p))))
                        {
                            exact++;
                            // The probe sees only the selected strip parts. Its placements are
                            // copied at their exact coordinates after the 24 smallest other parts
                            // without a priority group are lifted out, and those parts are then
                            // refilled largest first.
                            var probe = LongStripPackingResearch.Apply(source.Select(s => SheetRuinRepack.Replace(s, selected.Contains)).ToArray(), settings, token, false);
                            if (probe.Accepted)
                            {
                                probes++;
                                var working = source.Select(s => SheetRuinRepack.Replace(s, p => !selected.Contains(p))).ToArray();
                                var fillers = working.SelectMany(s => s.Placed.Where(AllPriority)).OrderBy(p => p.Area).Take(24).ToHashSet();
                                working = working.Select(s => SheetRuinRepack.Replace(s, p => !fillers.Contains(p))).ToArray();
                                var ok = true;
                                foreach (var moved in probe.Sheets)
                                {
                                    var target = working.Single(s => s.Index == moved.Index);
                                    foreach (var p in moved.Placed)
                                    {
                                        if (!Accept(target, p.Candidate, p.MinX, p.MinY)) { ok = false; break; }
                                        target.Add(p);
                                    }
                                    if (!ok) break;
                                }
                                if (ok && Preparation(working, fillers.OrderByDescending(p => p.Area), 0)) Commit(working);
                            }
                            // Independent of the probe, the batch is also removed and re-placed
                            // greedily, largest first with rank 0 and smallest first with rank 1.
                            foreach (var rank in new[] { 0, 1 })
                            {
                                multiProbes++;
                                var working = source.Select(s => SheetRuinRepack.Replace(s, p => !selected.Contains(p))).ToArray();
                                var ordered = rank == 0 ? batch.OrderByDescending(p => p.Area) : batch.OrderBy(p => p.Area);
                                if (Preparation(working, ordered, rank)) Commit(working);
                            }
                        }
                    }
                }
            }
            bool JointPackingCompleted;
            // Repeats while a pass empties a sheet. After a commit the inner loop continues with
            // the updated best, so donors are looked up again and checked for use.
            do
            {
                JointPackingCompleted = false;
                foreach (var incomingId in best.Sheets.Where(s => s.IsUsed)
                    .OrderBy(s => s.PlacedArea / s.Area).ThenByDescending(s => s.Index).Select(s => s.Index).ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    var donor = best.Sheets.Single(s => s.Index == incomingId);
                    if (!donor.IsUsed) continue;
                    // Donors holding any part with a priority group are skipped, because Joint
                    // moves only parts without one.
                    if (donor.Placed.Any(p => !AllPriority(p))) continue;
                    var targets = best.Sheets.Where(s => s.IsUsed && s.Index != incomingId && s.MaterialKey == donor.MaterialKey).ToArray();
                    // Quick area test: the free area of all same material targets must cover the
                    // donor's placed area.
                    if (targets.Sum(s => s.Area - s.PlacedArea) + Eps < donor.PlacedArea) continue;
                    globalRuns++;
                    foreach (var rank in new[] { 0, 1 })
                    {
                        var working = targets.Select(s => SheetRuinRepack.Replace(s, p => true)).ToArray();
                        var ok = true;
                        foreach (var p in rank == 0 ? donor.Placed.OrderByDescending(p => p.Area) : donor.Placed.OrderBy(p => p.Area))
                        {
                            token.ThrowIfCancellationRequested();
                            if (!Joint(working, p, rank)) { ok = false; break; }
                        }
                        // A clone of the donor is passed with the targets, so the donor's index is
                        // also replaced in the committed result.
                        if (ok && Commit(working.Append(DeferredSheetStock.Clone(donor)).ToArray())) { JointPackingCompleted = true; break; }
                    }
                }
            } while (JointPackingCompleted);
            var transfer = SheetTransferAlternatives.Apply(best, settings, token,
                PackingFinishPolicy.TransferAlternatives, PackingFinishPolicy.TwoBlockerTransfer, false);
            best = transfer.Result;
            // Sheets saved by the transfer step count as accepted changes.
            accepted += transfer.Metrics.SavedSheets;
            return (best, new MixedSheetFinishMetrics(exact, probes, multiProbes, globalRuns, joint, accepted,
                input.UsedSheetCount - best.UsedSheetCount, watch.Elapsed.TotalSeconds, limitedSearches)
            { TransferSearch = transfer.Metrics });
        }
    }

    /// <summary>
    /// True only when the part has an empty priority group. Every move pass uses this test to
    /// decide which parts it may touch.
    /// </summary>
    internal static bool AllPriority(PlacedPart part) => part.Candidate.Part.PriorityGroup.Length == 0;
}
