using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

/// <summary>
/// Strip inventory search. Four-part strip patterns are built on copies of a
/// board by settling each group's next part at several horizontal offsets; a
/// memoised recursion then looks for a multiset of patterns whose per-group
/// counts add up exactly to the demand.
/// </summary>
internal static class LongStripInventorySearch
{
    /// <summary>
    /// Returns one sheet per strip, covering every part in the groups exactly
    /// once, or null when the groups do not qualify (more than 8 groups, a
    /// group of more than 3 parts, or a total that is not a multiple of 4) or
    /// no exact cover exists. Per-group counts are packed two bits per group.
    /// </summary>
    internal static IReadOnlyList<SheetInstance>? Assemble(
        SheetInstance board, PartShape[][] groups,
        IReadOnlyDictionary<PartShape, Candidate[]> roster,
        Func<Candidate, SheetInstance, double, PlacedPart?> settle,
        CancellationToken token)
    {
        // Two bits per group over eight groups fits in 16 bits, and a group size of at most 3 fits
        // in its two-bit field.
        if (groups.Length > 8 || groups.Any(g => g.Length > 3) ||
            groups.Sum(g => g.Length) % 4 != 0)
        {
            return null;
        }

        var classCounts = 0;
        for (var g = 0; g < groups.Length; g++)
        {
            // Example: group sizes 3, 1 and 0 pack to 3 | 1<<2 = 7.
            classCounts |= groups[g].Length << (2 * g);
        }

        var frontier = new List<(int Counts, SheetInstance Strip)>
        {
            (0, DeferredSheetStock.Clone(board))
        };
        for (var depth = 0; depth < 4; depth++)
        {
            var next = new Dictionary<int, List<SheetInstance>>();
            foreach (var pattern in frontier)
            {
                for (var g = 0; g < groups.Length; g++)
                {
                    var used = (pattern.Counts >> (2 * g)) & 3;
                    if (used >= groups[g].Length) continue;
                    // A group's parts are placed in index order, so the used count picks which
                    // shape goes next.
                    var cands = roster[groups[g][used]];
                    foreach (var cand in cands)
                    {
                        // Each bias sets the offset as a fraction of the free width: 0 is the left
                        // edge, 1 the right.
                        foreach (var bias in new[] { 0.0, 1.0, 0.5, 0.25, 0.75 })
                        {
                            token.ThrowIfCancellationRequested();
                            var pp = settle(cand, pattern.Strip,
                                board.MinX + (board.EffectiveWidth - cand.Width) * bias);
                            if (pp is null) continue;
                            // Adding is safe because the used count is below the group size (at
                            // most 3), so the two-bit field never carries into the next group.
                            var counts = pattern.Counts + (1 << (2 * g));
                            // Each extension works on its own copy, so sibling branches never
                            // share a strip.
                            var strip = SheetRuinRepack.Replace(
                                pattern.Strip, _ => true);
                            strip.Add(pp);
                            if (!next.TryGetValue(counts, out var list))
                            {
                                next[counts] = list = new List<SheetInstance>();
                            }
                            list.Add(strip);
                        }
                    }
                }
            }

            // Per count vector, keep the strips with the lowest used height and
            // distinct content: 64 after the second level, 24 otherwise.
            frontier = next.SelectMany(entry => entry.Value
                    .OrderBy(strip => strip.UsedMaxY)
                    .DistinctBy(ContentKey)
                    .Take(depth == 1 ? 64 : 24)
                    .Select(strip => (Counts: entry.Key, Strip: strip)))
                .ToList();
        }

        // Only the first surviving strip per count vector is used, and it is also the one with the
        // lowest used height.
        var pool = frontier.GroupBy(p => p.Counts)
            .ToDictionary(group => group.Key, group => group.First().Strip);
        var impossible = new HashSet<int>();

        List<SheetInstance>? Pack(int counts)
        {
            token.ThrowIfCancellationRequested();
            if (counts == 0)
            {
                return new List<SheetInstance>();
            }

            if (impossible.Contains(counts))
            {
                return null;
            }

            // The lowest group still in demand must be covered by the chosen pattern.
            var lowest = 0;
            // Counts is nonzero here, so the loop ends within the packed fields.
            while (((counts >> (2 * lowest)) & 3) == 0)
            {
                lowest++;
            }

            foreach (var (patternCounts, pat) in pool)
            {
                // Requiring the lowest open group fixes the order in which patterns are chosen, so
                // the same multiset is not searched in different orders.
                if (((patternCounts >> (2 * lowest)) & 3) == 0)
                {
                    continue;
                }

                var fits = true;
                for (var g = 0; g < groups.Length; g++)
                {
                    if (((patternCounts >> (2 * g)) & 3) > ((counts >> (2 * g)) & 3))
                    {
                        fits = false;
                        break;
                    }
                }

                if (!fits)
                {
                    continue;
                }

                // Every field of patternCounts is at most the matching field of counts, so the
                // subtraction borrows from no neighbouring field.
                var rest = Pack(counts - patternCounts);
                if (rest is not null)
                {
                    return [pat, .. rest];
                }
            }

            // Failed count vectors are memoised; there are at most 4^8 of them.
            impossible.Add(counts);
            return null;
        }

        var assembly = Pack(classCounts);
        if (assembly is null)
        {
            return null;
        }

        var indices = new int[groups.Length];
        var result = new List<SheetInstance>();
        foreach (var strip in assembly)
        {
            var sheet = DeferredSheetStock.Clone(board);
            foreach (var pp in strip.Placed)
            {
                var g = Array.FindIndex(groups, group => group.Any(
                    s => ReferenceEquals(s, pp.Candidate.Part)));
                var parts = groups[g];
                // Residue goes up for each placement, so across all strips each group instance is
                // used exactly once.
                var residue = indices[g]++;
                // Same placement, issued to the group's next part instance.
                sheet.Add(PlacedPart.Create(
                    Candidate.Create(parts[residue], pp.Candidate.AngleDegrees),
                    pp.MinX, pp.MinY));
            }

            result.Add(sheet);
        }

        return result;
    }

    private static string ContentKey(SheetInstance strip) =>
        string.Join(';', strip.Placed.Select(p =>
            $"{p.Candidate.Part.Id}@{p.Candidate.AngleDegrees:0.0####}" +
            $"@{p.MinX:0.###}@{p.MinY:0.###}"));
}
