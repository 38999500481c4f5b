/*
 * Generates reordered and re-angled variants of a part sequence for an evolutionary search.
 * CreateOrigin turns the incoming order, plus each shape's first angle option, into a starting
 * individual. CreateIndividual derives a variant from it by a deterministic, seed-driven edit that
 * moves shapes only within runs of consecutive compatible shapes and steps one shape's angle per
 * run. CreateMutations and CreateSeededPopulation branch their variants off that origin.
 * CreateNextGeneration keeps the first scored individual and branches the rest from early entries,
 * passing the generation number so that each generation draws different edits.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class EvolutionarySequenceSearch
{
    public static IReadOnlyList<Mutation> CreateMutations(
        IReadOnlyList<PartShape> orderedShapes,
        NestingSettings settings)
    {
        // At most seven mutations are produced, and a zero or negative setting yields none.
        int count = Math.Clamp(settings.EvolutionaryMutationCount, min: 0, max: 7);
        // With fewer than two shapes there is nothing to reorder, so an empty list is returned.
        if (orderedShapes.Count < 2 || count == 0)
        {
            return [];
        }

        Individual origin = CreateOrigin(orderedShapes, settings);
        // Indices 0..count-1 with region offset 0 cycle the operation through move, reverse and
        // angle-only, so the variants differ in kind as well as in seed.
        return Enumerable.Range(start: 0, count)
            .Select(index => CreateIndividual(origin, settings, index, regionOffset: 0))
            .Select(individual => new Mutation(individual.Sequence, individual.PreferredAngles, individual.Name))
            .ToArray();
    }

    public static IReadOnlyList<Individual> CreateSeededPopulation(
        IReadOnlyList<PartShape> orderedShapes,
        NestingSettings settings,
        int populationSize)
    {
        // The population holds two to eight individuals, and slot 0 is the unmodified origin.
        int count = Math.Clamp(populationSize, min: 2, max: 8);
        Individual origin = CreateOrigin(orderedShapes, settings);
        Individual[] population = new Individual[count];
        population[0] = origin;
        for (int index = 1; index < count; index++)
        {
            // Slot i uses index i-1, so slot 1 matches the first variant that CreateMutations
            // would produce with the same settings.
            population[index] = CreateIndividual(origin, settings, index - 1, regionOffset: 0);
        }

        return population;
    }

    public static IReadOnlyList<Individual> CreateNextGeneration(
        IReadOnlyList<Individual> scoredPopulation,
        NestingSettings settings,
        int generation)
    {
        if (scoredPopulation.Count == 0)
        {
            return [];
        }

        Individual[] population = new Individual[scoredPopulation.Count];
        // Entry 0 of the scored input carries over unchanged, and the output has the same size as
        // the input.
        population[0] = scoredPopulation[0];
        for (int index = 1; index < population.Length; index++)
        {
            // Odd slots mutate entry 0, and even slots mutate entry index/2, capped at the last
            // entry. For six individuals, slots 1..5 take parents 0, 1, 0, 2, 0.
            int parentIndex = index % 2 == 1 ? 0 : Math.Min(index / 2, scoredPopulation.Count - 1);
            // The generation is passed as the region offset, which shifts both the random state
            // and the operation, and appears in the name as r{generation+1}.
            population[index] = CreateIndividual(
                scoredPopulation[parentIndex],
                settings,
                index - 1,
                generation);
        }

        return population;
    }

    private static Individual CreateOrigin(
        IReadOnlyList<PartShape> orderedShapes,
        NestingSettings settings)
    {
        // ToDictionary throws if two shapes share an Id, and every later angle lookup depends on
        // each sequence shape having an entry here.
        return new Individual(
            orderedShapes.ToArray(),
            orderedShapes.ToDictionary(
                shape => shape.Id,
                shape => PolygonNestingEngine.AnglesFor(shape, settings)[0],
                StringComparer.Ordinal),
            "Current seed");
    }

    private static Individual CreateIndividual(
        Individual parent,
        NestingSettings settings,
        int index,
        int regionOffset)
    {
        PartShape[] sequence = parent.Sequence.ToArray();
        var angles = new Dictionary<string, double>(parent.PreferredAngles, StringComparer.Ordinal);
        // The state mixes the seed, region offset and index with fixed multipliers. Unchecked
        // ulong arithmetic wraps silently, and a negative seed is reinterpreted as unsigned.
        ulong state = (uint)settings.RandomSeed + ((uint)regionOffset * 104729UL) + ((uint)index * 7919UL);
        // Operation 0 moves a shape earlier, 1 reverses a span, and 2 leaves the order alone.
        // Operations 0 and 2 also step one angle per run.
        int operation = (index + regionOffset) % 3;

        int start = 0;
        // Each pass handles one maximal run of consecutive shapes that are compatible with the
        // run's first shape, so edits never carry a shape across a run boundary.
        while (start < sequence.Length)
        {
            int end = start + 1;
            while (end < sequence.Length && CompatibleWithinGroup(sequence[start], sequence[end]))
            {
                end++;
            }

            int length = end - start;
            if (length > 1)
            {
                // Both positions come from the same state, with the second offset by 1 + length/2.
                // For length 2 the two always coincide, which the next step resolves.
                int first = start + (int)(state % (ulong)length);
                int second = start + (int)((state + 1UL + (ulong)(length / 2)) % (ulong)length);
                if (second == first)
                {
                    // Example: start 0, length 2 and state 5 give first 1 and second 1, so second
                    // becomes 0.
                    second = start + ((first - start + 1) % length);
                }

                int lower = Math.Min(first, second);
                int upper = Math.Max(first, second);
                if (operation == 0)
                {
                    PartShape shape = sequence[upper];
                    // Shifts lower..upper-1 one slot to the right and puts the former upper shape
                    // at lower. For example, A B C D with lower 0 and upper 2 becomes C A B D.
                    Array.Copy(sequence, lower, sequence, lower + 1, upper - lower);
                    sequence[lower] = shape;
                }
                else if (operation == 1)
                {
                    Array.Reverse(sequence, lower, upper - lower + 1);
                }
            }

            if (operation != 1)
            {
                // The position is read from the already edited run; for a single-shape run it is
                // that shape.
                PartShape changed = sequence[start + (int)(state % (ulong)length)];
                double[] options = PolygonNestingEngine.AnglesFor(changed, settings);
                // If the stored angle is not among the options under exact double comparison,
                // IndexOf returns -1 and the second option is chosen, wrapping to the first when
                // there is only one.
                int current = Array.IndexOf(options, angles[changed.Id]);
                angles[changed.Id] = options[(Math.Max(val1: 0, current) + 1) % options.Length];
            }

            start = end;
            // Advancing the state per run gives each run a different pick.
            state += 15_485_863UL;
        }

        return new Individual(
            sequence,
            angles,
            $"r{regionOffset + 1} g{index + 1}");
    }

    private static bool CompatibleWithinGroup(PartShape first, PartShape second)
    {
        // All fields must match exactly, except PriorityGroup, which ignores case.
        return first.Priority == second.Priority &&
               first.IsOptional == second.IsOptional &&
               first.ToleranceCopyKind == second.ToleranceCopyKind &&
               first.GrainLocked == second.GrainLocked &&
               first.Thickness == second.Thickness &&
               first.MaterialKey == second.MaterialKey &&
               first.GroupingMode == second.GroupingMode &&
               first.GroupWasteAllowancePercent == second.GroupWasteAllowancePercent &&
               string.Equals(first.PriorityGroup, second.PriorityGroup, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record Individual(
        IReadOnlyList<PartShape> Sequence,
        IReadOnlyDictionary<string, double> PreferredAngles,
        string Name);

    internal sealed record Mutation(
        IReadOnlyList<PartShape> Sequence,
        IReadOnlyDictionary<string, double> PreferredAngles,
        string Name);
}
