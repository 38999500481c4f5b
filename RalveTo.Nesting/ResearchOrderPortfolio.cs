/*
 * Keeps an async-local setting for how many deterministic part orderings to produce, how many to
 * pass over, and an optional observer. When no scope is active, the setting falls back to
 * environment variables, which are read on every access. It also counts nested engine scopes so
 * callers can tell the outermost one. Generate builds orderings only for simple lists of single,
 * interchangeable-material parts. It ranks families of same-geometry parts by one of twelve scores
 * and interleaves them, dropping orderings already seen.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class ResearchOrderPortfolio
{
    private static readonly AsyncLocal<Configuration?> Current = new();
    private static readonly AsyncLocal<int> EngineDepth = new();

    internal const string EnvironmentVariable = "DRARERIX_RESEARCH_ORDER_PORTFOLIO";

    internal const string SkipEnvironmentVariable = "DRARERIX_RESEARCH_ORDER_SKIP";

    internal const int MaximumOrders = 128;

    /// <summary>
    /// An active scope wins even when its count is 0, so Use(0) hides a set environment variable.
    /// </summary>
    internal static int Count => Current.Value?.Count ?? Parse(Environment.GetEnvironmentVariable(EnvironmentVariable));

    internal static int Skip => Current.Value?.Skip ?? ParseSkip(Environment.GetEnvironmentVariable(SkipEnvironmentVariable));

    /// <summary>
    /// Depth 1 means exactly one EnterEngine scope is open in this async flow. Depth 0 means none,
    /// and 2 or more means nested.
    /// </summary>
    internal static bool IsOutermostEngine => EngineDepth.Value == 1;

    /// <summary>
    /// Accepts 1 to 128. Null, non-numeric text, 0 and 129 all yield 0.
    /// </summary>
    internal static int Parse(string? value)
    {
        return int.TryParse(value, out var parsed) &&
               parsed is > 0 and <= MaximumOrders
            ? parsed
            : 0;
    }

    /// <summary>
    /// Accepts 0 to 4096, the same bounds that Use and Generate enforce. Anything else yields 0.
    /// </summary>
    internal static int ParseSkip(string? value)
    {
        return int.TryParse(value, out var parsed) &&
               parsed is >= 0 and <= 4096
            ? parsed
            : 0;
    }

    internal static IDisposable EnterEngine()
    {
        var previous = EngineDepth.Value;
        EngineDepth.Value = previous + 1;
        // Dispose restores the captured depth rather than decrementing it.
        return new Scope(() => EngineDepth.Value = previous);
    }

    internal static IDisposable Use(
        int count,
        Action<Observation, CoreNestingV2Result>? observer = null,
        int skip = 0)
    {
        // Unlike Parse, this accepts a count of 0.
        if (count is < 0 or > MaximumOrders)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (skip is < 0 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(skip));
        }

        var previous = Current.Value;
        Current.Value = new Configuration(count, skip, observer);
        return new Scope(() => Current.Value = previous);
    }

    internal static void Observe(Observation observation, CoreNestingV2Result result)
    {
        // Does nothing without an active scope or observer.
        Current.Value?.Observer?.Invoke(observation, result);
    }

    internal static IReadOnlyList<CoreNestingV2FixedOrdering> Generate(
        IReadOnlyList<PartShape> parts,
        int limit,
        int seed,
        IReadOnlyList<CoreNestingV2FixedOrdering>? existing = null,
        int skip = 0)
    {
        if (limit <= 0 ||
            limit > MaximumOrders ||
            skip is < 0 or > 4096 ||
            parts.Count < 2)
        {
            return Array.Empty<CoreNestingV2FixedOrdering>();
        }

        var first = parts[0];
        // Every part must have quantity 1, not be optional, and have no tolerance copies or
        // tolerances and no priority group. Each must also share the first part's material and
        // thickness, otherwise no orderings are produced.
        if (parts.Any(part => part.Quantity != 1 ||
                              part.IsOptional ||
                              part.ToleranceCopyKind != ToleranceCopyKind.None ||
                              part.PlusTolerance != 0 ||
                              part.MinusTolerance != 0 ||
                              part.PriorityGroup.Length != 0 ||
                              part.MaterialKey != first.MaterialKey ||
                              part.Thickness != first.Thickness))
        {
            return Array.Empty<CoreNestingV2FixedOrdering>();
        }

        // Ids must be unique, because orderings are compared through their joined ids.
        if (parts.Select(part => part.Id).Distinct(StringComparer.Ordinal).Count() != parts.Count)
        {
            return Array.Empty<CoreNestingV2FixedOrdering>();
        }

        // The result is nested three levels deep. It holds priority levels, highest first, then
        // within each level families of parts that share geometry version and grain lock, then the
        // parts themselves. Parts in a family are sorted by id, and families are sorted by their
        // first id.
        var groups = parts
            .GroupBy(part => part.Priority)
            .OrderByDescending(group => group.Key)
            .Select(group => group
                .GroupBy(part => (part.GeometryVersion, part.GrainLocked))
                .Select(group => group
                    .OrderBy(part => part.Id, StringComparer.Ordinal)
                    .ToArray())
                .OrderBy(group => group[0].Id, StringComparer.Ordinal)
                .ToArray())
            .ToArray();
        // If no priority level has two families, reordering families cannot change the sequence.
        if (groups.All(group => group.Length < 2))
        {
            return Array.Empty<CoreNestingV2FixedOrdering>();
        }

        // Seeding with existing keys keeps Generate from returning an ordering the caller already
        // has.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (existing is not null)
        {
            foreach (var ordering in existing)
            {
                seen.Add(Key(ordering.Parts));
            }
        }

        var generated = new List<CoreNestingV2FixedOrdering>();
        var distinct = 0;
        // Attempts are capped at (limit + skip) × 16. For example, limit 4 and skip 2 allow 96
        // attempts, and duplicates still use up that budget.
        for (var attempt = 0; generated.Count < limit && attempt < (limit + skip) * 16; attempt++)
        {
            // Rank cycles through every attempt, the round size changes every 12 attempts, and
            // scoreRound changes every 48. For example, attempt 29 gives rank 5, round 4 and
            // scoreRound 0.
            var rank = attempt % 12;
            var roundIndex = (attempt / 12) % 4;
            var round = roundIndex switch
            {
                0 => 1,
                1 => 2,
                2 => 4,
                _ => int.MaxValue
            };
            var scoreRound = attempt / 48;
            var ordered = new List<PartShape>(parts.Count);
            foreach (var group in groups)
            {
                var subgroups = group
                    .OrderByDescending(subgroup => Score(subgroup, rank, seed, scoreRound))
                    .ThenBy(subgroup => subgroup[0].Id, StringComparer.Ordinal)
                    .ToArray();
                var maximum = subgroups.Max(subgroup => subgroup.Length);
                // Each pass takes up to `round` parts from every family in turn. Families
                // A(a1,a2,a3) and B(b1) with round 2 give a1,a2,b1,a3. The full round takes each
                // family whole in a single pass.
                for (var offset = 0; offset < maximum; offset += round)
                {
                    foreach (var subgroup in subgroups)
                    {
                        ordered.AddRange(subgroup.Skip(offset).Take(round));
                    }

                    if (round == int.MaxValue)
                    {
                        break;
                    }
                }
            }

            if (!seen.Add(Key(ordered)))
            {
                continue;
            }

            // The first `skip` new orderings are recorded in seen but not returned.
            if (distinct++ < skip)
            {
                continue;
            }

            generated.Add(new CoreNestingV2FixedOrdering(
                $"deterministic-ceiling-family-{attempt + 1}-rank-{rank}-round-{(round == int.MaxValue ? "full" : round.ToString(System.Globalization.CultureInfo.InvariantCulture))}",
                ordered.ToArray()));
        }

        return generated;

        // The first part stands in for its whole family. Only dimensions 8 and 9 depend on seed
        // and round, so repeated rounds of the other dimensions give duplicates that seen drops.
        static double Score(PartShape[] family, int dimension, int seed, int round)
        {
            var part = family[0];
            // The 1e-9 floors keep the ratios used in dimensions 4, 6 and 7 finite for zero-size
            // parts.
            var area = Math.Max(1e-9, part.Width * part.Height);
            var longSide = Math.Max(part.Width, part.Height);
            var shortSide = Math.Max(1e-9, Math.Min(part.Width, part.Height));
            var aspect = longSide / shortSide;
            var noise = Unit((ulong)part.GeometryVersion, (uint)seed, (uint)round);
            return dimension switch
            {
                0 => area,
                1 => part.Area,
                2 => longSide,
                3 => area *
                     (1 + 2 * (1 - part.Concavity) +
                      0.4 * part.Holes.Length + 0.15 * (aspect - 1)),
                4 => aspect,
                5 => shortSide,
                6 => 1 - part.Area / area,
                7 => part.Holes.Length * 100 + part.Area / area,
                8 => noise,
                9 => Math.Log(1 + area) * (0.5 + noise),
                10 => part.Height,
                _ => part.Width
            };
        }

        static double Unit(ulong value, uint left, uint right)
        {
            var x = value + left + right * 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            // The top 53 bits scaled by 2^-53 give a value in [0, 1) that never reaches 1.
            return (x >> 11) * (1.0 / (1UL << 53));
        }

        static string Key(IEnumerable<PartShape> order)
        {
            // The unit separator keeps ids such as "a"+"bc" and "ab"+"c" from producing the same
            // key.
            return string.Join('\u001f', order.Select(part => part.Id));
        }
    }

    internal sealed record Observation(
        string Name,
        double Seconds,
        double CumulativeSeconds,
        bool ImprovedConstruction);

    private sealed record Configuration(
        int Count,
        int Skip,
        Action<Observation, CoreNestingV2Result>? Observer);

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
