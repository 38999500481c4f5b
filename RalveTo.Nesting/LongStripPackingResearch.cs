/*
 * Tries alternative layouts for a nest made only of long, thin strip parts, and keeps the best one
 * without changing the input sheets. Apply first checks that the nest qualifies: part counts,
 * identical stock on every used sheet, and a small set of wide, flat orientations per part. It
 * then runs several strategies: greedy two-part rows, an exhaustive matching of leftover odd
 * parts, an optional beam search with a subset cover, an inventory search, and a per-sheet beam
 * fill. Every result goes through the local Accept, which replaces best only on a strict
 * Improvement; PairRow, Place and CompactPairRows share the rises cache, gap, stock and the
 * sheetTrials counter the report returns.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Evaluates a long-strip master-pattern repack without mutating production nests.
/// </summary>
public static class LongStripPackingResearch
{
    /// <summary>
    /// Memo for Cover: ResidualLayouts holds the lowest beam sheet found for each bitmask of
    /// residual parts, and Covers holds the shortest known list of such sheets that together hold
    /// exactly a given mask.
    /// </summary>
    private struct CoverTable
    {
        public Dictionary<int, List<SheetInstance>> Covers;
        public Dictionary<int, SheetInstance> ResidualLayouts;
    }

    /// <summary>Evaluates a repack and returns the best valid result, not necessarily an improvement.</summary>
    public static LongStripPackingReport Apply(
        IReadOnlyList<SheetInstance> original, NestingSettings settings,
        CancellationToken token = default, bool includeBeamSearch = false)
    {
        token.ThrowIfCancellationRequested();
        // Disposed when Apply returns, which includes every early Report.
        using var pairWork = PairGeometryWork.Create();
        var started = Stopwatch.StartNew();
        // Counts collision probes and blocker checks made by Place; the count goes into the
        // report.
        int sheetTrials = 0;
        bool eligible = false;
        var attempts = new List<string>();
        // Starts as the input list itself, so a reference comparison with original later tells
        // whether any strategy was accepted.
        IReadOnlyList<SheetInstance> best = original;
        var sheets = original.Where(static j => j.IsUsed).OrderBy(static j => j.Index).ToArray();
        var placed = sheets.SelectMany(static j => j.Placed).ToArray();
        if (sheets.Length == 0 || placed.Length is < 2 or > 600) return Report("unsupported");
        // Take(17) stops counting once 17 distinct geometry versions are seen; with more than 64
        // parts, 17 or more versions rejects the run.
        if (placed.Length > 64 && placed.Select(static j => j.Candidate.Part.GeometryVersion).Distinct().Take(17).Count() > 16)
            return Report("too many distinct parts");
        // From here on, settings are the stock's cutting-tool adjusted settings, and every later
        // gap and validation uses them.
        var stock = sheets[0]; settings = stock.ApplyCuttingTool(settings);
        // Every used sheet must match the first one in size, material, tool and margins and have
        // no Stock, and no part may be optional or grouped, so sheets and rows are
        // interchangeable.
        if (sheets.Any(j => j.Stock != null || j.Width != stock.Width || j.Height != stock.Height || j.MaterialKey != stock.MaterialKey
            || j.Thickness != stock.Thickness || j.Priority != stock.Priority || j.CuttingToolDiameter != stock.CuttingToolDiameter
            || j.CuttingGap != stock.CuttingGap || j.MarginLeft != stock.MarginLeft || j.MarginRight != stock.MarginRight
            || j.MarginTop != stock.MarginTop || j.MarginBottom != stock.MarginBottom) || placed.Any(j => j.Candidate.Part.PriorityGroup.Length > 0 || j.Candidate.Part.IsOptional))
            return Report("unsupported inventory or placement");
        var candidates = new Dictionary<PartShape, Candidate[]>();
        foreach (var item in placed)
        {
            token.ThrowIfCancellationRequested();
            if (candidates.ContainsKey(item.Candidate.Part)) continue;
            // Keeps only wide, flat orientations. Example: with effective width 1000 and height
            // 600, a candidate needs width 650 to 1000, height at most 300, and width at least
            // three times its height.
            var values = PolygonNestingEngine.AnglesFor(item.Candidate.Part, settings).Select(a => Candidate.Create(item.Candidate.Part, a))
                .Where(c => c.Width >= stock.EffectiveWidth * 0.65 && c.Width <= stock.EffectiveWidth && c.Height <= stock.EffectiveHeight * 0.5 && c.Width >= 3 * c.Height).ToArray();
            // A shape with no such orientation, or more than four, ends the run, which bounds the
            // work in PairRow and the beam searches.
            if (values.Length == 0 || values.Length > 4) return Report("candidate limit or non-dominant aspect");
            candidates.Add(item.Candidate.Part, values);
        }
        // Reports made after this point mark the nest as eligible.
        eligible = true;
        var shapeKeys = candidates.ToDictionary(static j => j.Key, static j => PairGeometryWork.ShapeKey.From(j.Key, j.Value));
        // The original layout must pass final validation itself before any repack is compared
        // against it.
        var failure = FinalLayoutSafety.Validate(original, settings);
        if (!failure.IsSafe) return Report("original not final:");
        double gap = PolygonNestingEngine.SearchGap(settings);
        // Maps moving outline, stationary outline and x offset to the lowest y, relative to the
        // stationary part's MinY, at which the moving part clears it. Array members of the tuple
        // compare by reference.
        var rises = new Dictionary<(Point2D[] Primary, Point2D[] Secondary, double Offset), double>();

        // Pair parts greedily and place the rows first-fit, tallest first.
        var layouts = new List<PlacedPart[]>();
        var pending = placed.Select(static j => j.Candidate.Part).ToList();
        while (pending.Count > 0)
        {
            var first = pending[0];
            pending.RemoveAt(0);
            // Prefers a partner with the same geometry and the same orientation list, otherwise
            // takes the next pending part.
            var paired = pending.FirstOrDefault(p => SameGeometryState(p, first)) ?? pending.FirstOrDefault();
            if (paired != null) pending.Remove(paired);
            // A lone last part becomes a one-part row using its last candidate orientation at the
            // stock origin.
            PlacedPart[]? row = paired == null ? [PlacedPart.Create(candidates[first][^1], stock.MinX, stock.MinY)] : PairRow(first, paired);
            // One unpairable pair discards the whole greedy attempt.
            if (row == null) { layouts.Clear(); break; }
            layouts.Add(row);
        }
        if (layouts.Count > 0)
        {
            // One target sheet is cloned from each used original; rows stack from MinY on unused
            // sheets and above the current top on used ones.
            var target = sheets.Select(DeferredSheetStock.Clone).ToArray();
            bool accepted = true;
            foreach (var layout in layouts.OrderByDescending(RowHeight))
            {
                bool ok = false;
                foreach (var sheet in target)
                {
                    // Rows are built at the stock origin, so dx and dy move them onto this sheet:
                    // dy puts the row a gap above the current top, or at the bottom of an unused
                    // sheet.
                    double dy = (sheet.IsUsed ? sheet.UsedMaxY + gap : sheet.MinY) - stock.MinY, dx = sheet.MinX - stock.MinX;
                    // Skips a sheet when the row would rise above its effective height, with a
                    // 1e-7 tolerance.
                    if (layout.Max(static p => p.MaxY) + dy > sheet.MinY + sheet.EffectiveHeight + 1e-7) continue;
                    foreach (var item in layout) sheet.Add(PlacedPart.Create(item.Candidate, item.MinX + dx, item.MinY + dy));
                    ok = true; break;
                }
                // A single row that fits no sheet rejects the whole attempt.
                if (!ok) { accepted = false; break; }
            }
            attempts.Add("layouts=" + string.Join(',', target.Select(static j => j.Placed.Count)) + " complete=" + accepted);
            if (accepted) Accept(target);
        }

        const double epsilon = 1e-7;
        // Groups parts that are identical in geometry, material, grain and rotation rules, so
        // pairs within a group can share one pair layout.
        var groups = placed.Select(static j => j.Candidate.Part).GroupBy(static j => (j.GeometryVersion, j.Outline, j.Holes, j.Priority, j.MaterialKey, j.Thickness, j.GrainLocked, j.AuthorizedExtraRotationDegrees)).Select(static g => g.ToArray()).ToArray();
        // Takes the last member of each odd-sized group. Example: groups of 5, 3 and 2 give two
        // residual parts.
        var residual = groups.Where(static g => g.Length % 2 != 0).Select(static g => g[^1]).ToArray();
        // Needs an even count from 2 to 12 so the residuals can be perfectly matched; 12 parts
        // give 11·9·7·5·3·1 = 10395 matchings at most.
        if (residual.Length is >= 2 and <= 12 && residual.Length % 2 == 0)
        {
            // Fixed rows pair group members two by two; an odd group's last member is left out by
            // the i + 1 bound and handled as a residual.
            var fixedRows = new List<PlacedPart[]>();
            bool exactInventory = true;
            foreach (var group in groups)
            {
                if (group.Length < 2) continue;
                // The first pair's angles and offsets are reused for every later pair in the
                // group.
                var pattern = PairRow(group[0], group[1]);
                // Any group that cannot be paired disables this whole branch.
                if (pattern == null) { exactInventory = false; break; }
                for (int i = 0; i + 1 < group.Length; i += 2)
                    fixedRows.Add([PlacedPart.Create(Candidate.Create(group[i], pattern[0].Candidate.AngleDegrees), pattern[0].MinX, pattern[0].MinY),
                        PlacedPart.Create(Candidate.Create(group[i + 1], pattern[1].Candidate.AngleDegrees), pattern[1].MinX, pattern[1].MinY)]);
            }
            if (exactInventory)
            {
                // Precomputes the row for each residual pair; a null entry marks a pairing that
                // cannot be used.
                var pairs = new Dictionary<(int, int), PlacedPart[]?>();
                for (int i = 0; i < residual.Length; i++)
                    for (int j = i + 1; j < residual.Length; j++)
                        pairs[(i, j)] = PairRow(residual[i], residual[j]);
                var chosen = new List<PlacedPart[]>(); int matchings = 0;
                double bestHeight = double.PositiveInfinity; List<PlacedPart[]>? bestRows = null; int bestSheetCount = int.MaxValue;
                // Enumerates perfect matchings recursively: the lowest set bit of mask is paired
                // with each higher set bit, and chosen works as the stack of rows picked so far.
                void Match(int mask)
                {
                    token.ThrowIfCancellationRequested();
                    // A zero mask means every residual is matched, so the matching is scored.
                    if (mask == 0)
                    {
                        matchings++;
                        var rows = fixedRows.Concat(chosen).ToList();
                        var heights = rows.Select(RowHeight).OrderDescending().ToArray();
                        var levels = new List<double>();
                        // First-fit decreasing over heights, where each level stands for a sheet.
                        // Example: effective height 1000, gap 10, heights 600, 400, 300: 600 opens
                        // level 0; 600+10+400 = 1010 opens level 1; 300 joins level 0 at 910,
                        // giving two sheets.
                        foreach (double height in heights)
                        {
                            int level = levels.FindIndex(used => used + gap + height <= stock.EffectiveHeight + epsilon);
                            if (level < 0) levels.Add(height); else levels[level] += gap + height;
                        }
                        double total = heights.Sum();
                        // Fewer estimated sheets wins; on a tie, the lower summed row height wins.
                        if (levels.Count < bestSheetCount || (levels.Count == bestSheetCount && total < bestHeight)) { bestRows = rows; bestSheetCount = levels.Count; bestHeight = total; }
                        return;
                    }
                    // Finds the lowest set bit, which is always paired first so each matching is
                    // produced once.
                    int index = 0; while ((mask & (1 << index)) == 0) index++;
                    int remaining = mask & ~(1 << index);
                    for (int j = index + 1; j < residual.Length; j++)
                    {
                        if ((remaining & (1 << j)) == 0) continue;
                        var row = pairs[(index, j)];
                        if (row == null) continue;
                        chosen.Add(row); Match(remaining & ~(1 << j)); chosen.RemoveAt(chosen.Count - 1);
                    }
                }
                // Starts with one bit set per residual part.
                Match((1 << residual.Length) - 1);
                if (bestRows != null)
                {
                    // The real placement in CompactPairRows can differ from the level estimate;
                    // Accept still validates it.
                    var rowTarget = CompactPairRows(bestRows);
                    attempts.Add("matchings=" + matchings + " rows=" + string.Join(',', rowTarget.Select(static j => j.Placed.Count)));
                    Accept(rowTarget);
                }
                // Beam search over subsets of the odd residual parts; the full set is then covered
                // with the fewest sheet layouts and appended after the fixed pair rows.
                if (includeBeamSearch)
                {
                    var table = new CoverTable { ResidualLayouts = new Dictionary<int, SheetInstance>() };
                    // The beam starts from a single state with no residual parts placed, on a
                    // clone of the first sheet.
                    var frontier = new List<(int Mask, SheetInstance Sheet)> { (0, DeferredSheetStock.Clone(stock)) };
                    // At most four rounds, so each beam sheet holds up to four residual parts.
                    for (int round = 0; round < 4; round++)
                    {
                        var next = new List<(int Mask, SheetInstance Sheet)>();
                        foreach (var state in frontier)
                            for (int i = 0; i < residual.Length; i++)
                            {
                                if ((state.Mask & (1 << i)) != 0) continue;
                                var options = candidates[residual[i]];
                                for (int candidateIndex = 0; candidateIndex < options.Length; candidateIndex++)
                                {
                                    var candidate = options[candidateIndex];
                                    // The three positions are left-aligned, right-aligned and
                                    // centred across the effective width.
                                    foreach (double position in new[] { 0.0, 1.0, .5 })
                                    {
                                        token.ThrowIfCancellationRequested();
                                        var item = Place(candidate, state.Sheet, stock.MinX + (stock.EffectiveWidth - candidate.Width) * position);
                                        if (item != null)
                                        {
                                            // The part goes on the sheet returned by Replace,
                                            // while state.Sheet stays in use for the other
                                            // expansions in this loop.
                                            var sheet = SheetRuinRepack.Replace(state.Sheet, static _ => true);
                                            sheet.Add(item);
                                            next.Add((state.Mask | (1 << i), sheet));
                                        }
                                    }
                                }
                            }
                        // For each mask, removes duplicate placements by part id, angle and
                        // position, and keeps the 32 lowest sheets by UsedMaxY.
                        frontier = next.GroupBy(static j => j.Mask).SelectMany(static g => g.OrderBy(static j => j.Sheet.UsedMaxY)
                            .DistinctBy(static j => string.Join(';', j.Sheet.Placed.Select(static p => $"{p.Candidate.Part.Id}|{p.Candidate.AngleDegrees:0.####}|{p.MinX:0.####}|{p.MinY:0.####}"))).Take(32)).ToList();
                        // Keeps the lowest sheet seen for each mask across all rounds.
                        foreach (var state in frontier)
                            if (!table.ResidualLayouts.TryGetValue(state.Mask, out var previous) || state.Sheet.UsedMaxY < previous.UsedMaxY)
                                table.ResidualLayouts[state.Mask] = state.Sheet;
                    }
                    // The empty mask is covered by an empty list; this is the base case of Cover.
                    table.Covers = new Dictionary<int, List<SheetInstance>> { [0] = [] };
                    var combined = Cover((1 << residual.Length) - 1, ref table);
                    if (combined != null)
                    {
                        // Fixed pair rows are placed first, then each cover sheet is copied onto
                        // the next unused target sheet, shifted by the difference between the two
                        // origins.
                        var rowTarget = CompactPairRows(fixedRows);
                        int rowIndex = 0;
                        foreach (var layout in combined)
                        {
                            while (rowIndex < rowTarget.Length && rowTarget[rowIndex].IsUsed) rowIndex++;
                            // If no unused sheet is left, the remaining cover layouts are not
                            // placed.
                            if (rowIndex == rowTarget.Length) break;
                            var target = rowTarget[rowIndex++];
                            foreach (var item in layout.Placed) target.Add(PlacedPart.Create(item.Candidate, item.MinX + target.MinX - stock.MinX, item.MinY + target.MinY - stock.MinY));
                        }
                        attempts.Add("beam=" + table.ResidualLayouts.Count + " rows=" + string.Join(',', rowTarget.Select(static j => j.Placed.Count)));
                        Accept(rowTarget);
                    }
                }
            }
        }
        // The inventory search places the tail of each group; the rest is paired into rows.
        const int harmonisationBeamLimit = 8;
        // Runs only with beam search, at least one residual part and at most eight groups.
        if (includeBeamSearch && residual.Length > 0 && groups.Length <= harmonisationBeamLimit)
        {
            // Keeps the last two parts of an even group and the last three of an odd one, or the
            // whole group if it is smaller. Example: 7 gives 3, 6 gives 2, 1 gives 1.
            var harmonisationGroups = groups.Select(static j => j.TakeLast(Math.Min(j.Length, j.Length % 2 == 0 ? 2 : 3)).ToArray()).ToArray();
            var used = LongStripInventorySearch.Assemble(stock, harmonisationGroups, candidates, Place, token);
            if (used != null)
            {
                var harmonisation = new List<PlacedPart[]>();
                // The leading part of each group left out of the search always has even length, so
                // offset + 1 stays in range.
                for (int group = 0; group < groups.Length; group++)
                    for (int offset = 0; offset < groups[group].Length - harmonisationGroups[group].Length; offset += 2)
                    {
                        var row = PairRow(groups[group][offset], groups[group][offset + 1]);
                        // Pairs that cannot form a row are left out of the rows.
                        if (row != null) harmonisation.Add(row);
                    }
                harmonisation.AddRange(used.Select(static j => j.Placed.ToArray()));
                var target = CompactPairRows(harmonisation);
                attempts.Add("harmonize=" + string.Join(',', target.Select(static j => j.Placed.Count)));
                Accept(target);
            }
        }

        // Area lower bound on the number of sheets.
        int unavoidableSheets = (int)Math.Ceiling(placed.Sum(static j => j.Area) / stock.Area - 1e-12);
        // An accepted result that already reaches the bound cannot be beaten on sheet count, so
        // the search stops.
        if (best.Count(static j => j.IsUsed) <= unavoidableSheets && !ReferenceEquals(best, original))
            return Report("dominant");
        // The per-sheet beam fill runs only with beam search and at most 64 parts.
        if (!includeBeamSearch || placed.Length > 64)
            return Report(ReferenceEquals(best, original) ? "unchanged" : "improved");
        // Ordering 0 ranks states by used height; ordering 1 ranks them by used height per unit of
        // placed area.
        for (int ordering = 0; ordering < 2; ordering++)
        {
            var proposals = new List<SheetInstance>(); var remaining = placed.Select(static j => j.Candidate.Part).ToList();
            // Fills sheets in index order, each by a beam of width 64 over up to eight added
            // parts.
            foreach (var sheet in sheets)
            {
                if (remaining.Count == 0) break;
                var frontier = new List<(SheetInstance Sheet, List<PartShape> Remaining)> { (DeferredSheetStock.Clone(sheet), remaining) };
                // The leader is the best state at the deepest level that produced children; if
                // nothing fits, it stays the empty start.
                var leader = frontier[0];
                for (int depth = 0; depth < 8 && frontier.Count > 0; depth++)
                {
                    token.ThrowIfCancellationRequested();
                    var next = new List<(SheetInstance Sheet, List<PartShape> Remaining)>();
                    foreach (var state in frontier)
                    {
                        var target = state.Sheet;
                        // Expands each distinct shape once per state, since identical remaining
                        // parts would give the same children.
                        foreach (var shape in state.Remaining.DistinctBy(static j => (j.GeometryVersion, j.GrainLocked, j.MaterialKey, j.Thickness)))
                            foreach (var item in candidates[shape])
                                foreach (double position in new[] { 0.0, 1.0, .5 })
                                {
                                    double x = target.MinX + (target.EffectiveWidth - item.Width) * position;
                                    var add = Place(item, target, x);
                                    if (add == null) continue;
                                    var after = SheetRuinRepack.Replace(target, static _ => true); after.Add(add);
                                    // Removes one instance of the placed shape from a copy of the
                                    // remaining list.
                                    var left = new List<PartShape>(state.Remaining); left.Remove(shape);
                                    next.Add((after, left));
                                }
                    }
                    // Removes duplicate states by a signature sorted by MinY, then keeps the 64
                    // best.
                    next = [.. next.OrderBy(j => ordering == 0 ? j.Sheet.UsedMaxY - j.Sheet.MinY : (j.Sheet.UsedMaxY - j.Sheet.MinY) / j.Sheet.Placed.Sum(static k => k.Area))
                        .DistinctBy(static j => string.Join(';', j.Sheet.Placed.OrderBy(static k => k.MinY).Select(static k => $"{k.Candidate.Part.GeometryVersion}|{k.Candidate.AngleDegrees:0.####}|{k.MinX:0.###}|{k.MinY:0.###}"))).Take(64)];
                    if (next.Count > 0) leader = next[0];
                    frontier = next;
                }
                // The leader's leftover parts carry over to the next sheet.
                proposals.Add(leader.Sheet); remaining = leader.Remaining;
            }
            attempts.Add($"harmonize{ordering} rows=" + string.Join(',', proposals.Select(static j => j.Placed.Count)) + " unused=" + remaining.Count
                + " first=" + string.Join(';', proposals.Take(1).SelectMany(static j => j.Placed).Select(static p => $"{p.Candidate.Part.Id}|{p.MinX:0.##},{p.MinY:0.##}@{p.Candidate.AngleDegrees:0.##}")));
            // Only complete assignments are accepted; sheets without a proposal are cloned from
            // the original.
            if (remaining.Count == 0) Accept(original.Select(sheet => proposals.FirstOrDefault(j => j.Index == sheet.Index) ?? DeferredSheetStock.Clone(sheet)).ToArray());
        }
        if (ReferenceEquals(best, original)) return Report("dominant");
        return Report("dominant");

        // Rebuilds a full sheet list in original order, rejects changed inventory or unsafe
        // layouts, and replaces best only on a strict improvement, so ties keep the earlier
        // result.
        void Accept(IReadOnlyList<SheetInstance> candidate)
        {
            // Candidate sheets are matched to original sheets by Index.
            var clone = original.Select(sheet => candidate.FirstOrDefault(j => j.Index == sheet.Index) ?? DeferredSheetStock.Clone(sheet)).ToArray();
            if (!SheetRuinRepack.SameInventory(original, clone)) return;
            if (!FinalLayoutSafety.Validate(clone, settings).IsSafe) return;
            if (Improvement(clone, best) > 0) best = clone;
        }

        // True when both shapes share geometry version, outline and holes and have the same
        // orientation angles in the same order.
        bool SameGeometryState(PartShape candidate, PartShape reference) =>
            candidate.GeometryVersion == reference.GeometryVersion && candidate.Outline == reference.Outline
            && candidate.Holes == reference.Holes
            && candidates[candidate].Select(static j => j.AngleDegrees).SequenceEqual(candidates[reference].Select(static j => j.AngleDegrees));

        // Rows are built at the stock origin, so height is measured from stock.MinY.
        double RowHeight(PlacedPart[] row) => row.Max(static p => p.MaxY) - stock.MinY;
        LongStripPackingReport Report(string reason) => new(best, eligible, !ReferenceEquals(best, original), sheetTrials, started.Elapsed, reason, attempts.ToArray());

        // Finds the lowest two-part arrangement of a and b, cached by shape keys, effective stock
        // size, gap and the hole-nesting setting.
        PlacedPart[]? PairRow(PartShape a, PartShape b)
        {
            var key = new PairGeometryWork.PairKey(shapeKeys[a], shapeKeys[b], stock.EffectiveWidth, stock.EffectiveHeight, gap, settings.AllowHoleNesting);
            var layout = PairGeometryWork.Current.GetOrBuild(key, () =>
            {
                PlacedPart[]? winner = null; double cost = double.PositiveInfinity;
                // Puts each orientation of a at the bottom, against the left or right edge, then
                // drops each orientation of b at either edge and scores the combined height.
                foreach (var candidate in candidates[a]) foreach (double position in new[] { 0.0, 1.0 })
                {
                    var sheet = SheetInstance.CreateSingle(stock.EffectiveWidth, stock.EffectiveHeight, 0, stock.Thickness, 0, 0, 0, 500);
                    sheet.Add(PlacedPart.Create(candidate, sheet.MinX + (sheet.EffectiveWidth - candidate.Width) * position, sheet.MinY));
                    foreach (var candidateB in candidates[b])
                        foreach (double positionB in new[] { 0.0, 1.0 })
                        {
                            var add = Place(candidateB, sheet, sheet.MinX + (sheet.EffectiveWidth - candidateB.Width) * positionB);
                            if (add == null) continue;
                            // A later arrangement must beat the current cost by more than epsilon,
                            // so the first best arrangement is kept on ties.
                            double c = Math.Max(sheet.UsedMaxY, add.MaxY) - sheet.MinY; if (c >= cost - epsilon) continue;
                            cost = c; winner = [sheet.Placed[0], add];
                        }
                }
                return winner == null ? null : new PairGeometryWork.PairLayout(winner[0].Candidate.AngleDegrees, winner[0].MinX, winner[0].MinY, winner[1].Candidate.AngleDegrees, winner[1].MinX, winner[1].MinY);
            }, token);
            // Adds stock.MinX and stock.MinY to the stored coordinates and rebuilds candidates for
            // these two particular parts.
            return layout == null ? null : [PlacedPart.Create(Candidate.Create(a, layout.AngleA), stock.MinX + layout.XA, stock.MinY + layout.YA), PlacedPart.Create(Candidate.Create(b, layout.AngleB), stock.MinX + layout.XB, stock.MinY + layout.YB)];
        }

        // Places rows tallest first on the first sheet that fits, and tries to slide each row down
        // into free space before stacking it on top.
        SheetInstance[] CompactPairRows(IEnumerable<PlacedPart[]> rows)
        {
            var target = sheets.Select(DeferredSheetStock.Clone).ToArray();
            foreach (var row in rows.OrderByDescending(RowHeight))
                for (int i = 0; i < target.Length; i++)
                {
                    var sheet = target[i];
                    double dy = (sheet.IsUsed ? sheet.UsedMaxY + gap : sheet.MinY) - stock.MinY, dx = sheet.MinX - stock.MinX;
                    if (sheet.IsUsed)
                    {
                        // Drops each part of the row at its shifted x, takes the largest drop so
                        // the row moves as one unit, then checks the whole row at that offset.
                        double compactDy = 0; bool rebuilt = true;
                        foreach (var item in row)
                        {
                            var add = Place(item.Candidate, sheet, item.MinX + dx);
                            if (add == null) { rebuilt = false; break; }
                            compactDy = Math.Max(compactDy, add.MinY - item.MinY);
                        }
                        if (rebuilt && row.All(item => sheet.FitsBoundary(item.Candidate, item.MinX + dx, item.MinY + compactDy)
                            && sheet.FirstBlocker(item.Candidate, item.MinX + dx, item.MinY + compactDy, gap, settings.AllowHoleNesting) == null))
                            dy = Math.Min(dy, compactDy);
                    }
                    // Skips the sheet when the row would pass its effective height.
                    if (row.Max(static p => p.MaxY) + dy > sheet.MinY + sheet.EffectiveHeight + 1e-7) continue;
                    foreach (var item in row) sheet.Add(PlacedPart.Create(item.Candidate, item.MinX + dx, item.MinY + dy));
                    break;
                }
            return target;
        }

        // Drops a candidate at x as low as it can go: for each placed part that overlaps in x
        // within the gap, it finds the contact height, then checks the boundary and blockers.
        PlacedPart? Place(Candidate candidate, SheetInstance sheet, double x)
        {
            double maxY = sheet.MinY + sheet.EffectiveHeight - candidate.Height, y = sheet.MinY;
            foreach (var other in sheet.Placed)
            {
                // Parts separated horizontally by more than the gap cannot touch, so they are
                // skipped.
                if (x + candidate.Width + gap < other.MinX || x - gap > other.MaxX) continue;
                double offset = x - other.MinX;
                var pair = (candidate.Outline, other.Candidate.Outline, offset);
                if (rises.TryGetValue(pair, out double cached)) { y = Math.Max(y, other.MinY + cached); continue; }
                // The stationary copy sits at the origin, so the rise found is relative to
                // other.MinY.
                var stationary = PlacedPart.Create(other.Candidate, 0, 0);
                // The search runs from high, fully above and clear, down to low, fully below.
                double high = other.Candidate.Height + gap, low = -candidate.Height - gap, highTrue = high; bool blocked = false;
                const int coarseSamples = 16;
                for (int sample = 1; sample <= coarseSamples; sample++)
                {
                    token.ThrowIfCancellationRequested();
                    // Sixteen coarse steps go downward; the first clash brackets contact between
                    // that probe and the last clear one.
                    double probe = high - (high - low) * sample / coarseSamples;
                    sheetTrials++;
                    if (Collision.Clash(candidate, offset, probe, stationary, gap, settings.AllowHoleNesting)) { low = probe; high = highTrue; blocked = true; break; }
                    highTrue = probe;
                }
                // With no clash at any coarse probe, low stays at the fully-below offset and is
                // cached as the rise.
                if (!blocked) rises[pair] = low;
                else
                {
                    // 24 bisection steps shrink the bracket by a factor of 2^24 while high stays
                    // on the clear side.
                    for (int iteration = 0; iteration < 24; iteration++)
                    {
                        double probe = (low + high) / 2;
                        sheetTrials++;
                        if (Collision.Clash(candidate, offset, probe, stationary, gap, settings.AllowHoleNesting)) low = probe; else high = probe;
                    }
                    rises[pair] = high;
                    y = Math.Max(y, other.MinY + high);
                }
            }
            // Rejects a position above the highest allowed y or outside the sheet boundary.
            if (y > maxY + 1e-7 || !sheet.FitsBoundary(candidate, x, y)) return null;
            sheetTrials++;
            // A final check against every placed part, since rises only cover parts that overlap
            // in x.
            if (sheet.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is not null) return null;
            return PlacedPart.Create(candidate, x, y);
        }
    }

    /// <summary>
    /// Returns the shortest list of ResidualLayouts sheets whose masks split mask exactly, or null
    /// if none exists. Every subset must contain the lowest set bit, so each split is tried once.
    /// </summary>
    private static List<SheetInstance>? Cover(int mask, ref CoverTable table)
    {
        if (table.Covers.TryGetValue(mask, out var result)) return result;
        List<SheetInstance>? best = null;
        // Isolates the lowest set bit; for example 0b1100 gives 0b0100.
        int first = mask & -mask;
        foreach (var pair in table.ResidualLayouts)
        {
            int sub = pair.Key;
            // The subset must contain that bit and lie entirely within mask.
            if ((sub & first) == 0 || (sub & mask) != sub) continue;
            var rest = Cover(mask ^ sub, ref table);
            if (rest != null && (best == null || rest.Count + 1 < best.Count)) best = [pair.Value, .. rest];
        }
        // Only successes are memoised; a failed mask is searched again each time it is reached.
        if (best != null) table.Covers[mask] = best; return best;
    }

    /// <summary>Positive when <paramref name="a"/> uses fewer sheets, less sheet area or leaves more free space than <paramref name="b"/>.</summary>
    internal static int Improvement(IReadOnlyList<SheetInstance> a, IReadOnlyList<SheetInstance> b)
    {
        // Only used sheets count toward the comparison.
        var ua = a.Where(static j => j.IsUsed).ToArray(); var ub = b.Where(static j => j.IsUsed).ToArray();
        // Fewer used sheets in a gives a positive result.
        int c = ub.Length.CompareTo(ua.Length); if (c != 0) return c;
        double area = ub.Sum(static j => j.Area) - ua.Sum(static j => j.Area);
        // Area differences within 1e-6 count as equal.
        if (Math.Abs(area) > 1e-6) return area > 0 ? 1 : -1;
        // On equal count and area, the larger summed best free-shape area wins, then the larger
        // single one; DefaultIfEmpty gives 0 when there are no sheets.
        var hs = ua.Select(static j => SheetFreeSpaceAnalyzer.AnalyzeStraightOrLCut(j).BestShape.Area).ToArray(); var ht = ub.Select(static j => SheetFreeSpaceAnalyzer.AnalyzeStraightOrLCut(j).BestShape.Area).ToArray();
        double sum = hs.Sum() - ht.Sum(); if (Math.Abs(sum) > 1e-6) return sum > 0 ? 1 : -1;
        return hs.DefaultIfEmpty().Max().CompareTo(ht.DefaultIfEmpty().Max());
    }
}
