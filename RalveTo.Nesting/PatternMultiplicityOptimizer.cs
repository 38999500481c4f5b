/*
 * Chooses how many sheets to cut with each pattern so that the pieces cover a per-row demand
 * without going over it and without using more than stockLimit sheets. Optimize solves a linear
 * relaxation with a dense simplex tableau, floors the continuous solution and then fills the
 * leftover demand greedily in four orders. Inputs with more than 300 patterns or 150 rows go to
 * OptimizeGreedy instead. OptimizeGreedy runs many greedy fills under one shared evaluation
 * budget: from empty, from a forced first pattern, and by taking sheets away from the best
 * candidates so far. Both paths use Validate to turn the count matrix into sparse entries, and
 * re-derive each returned plan's residual demand before returning it.
 */
using System.Runtime.CompilerServices;

namespace RalveTo.Nesting;

internal static class PatternMultiplicityOptimizer
{
    /// <summary>
    /// Hard cap on greedy evaluations, duplicates included. The final two-pattern removal phase
    /// runs until this count is reached.
    /// </summary>
    private const int MaximumCandidates = 2_048;
    /// <summary>
    /// The forced-first-pattern phase stops starting new candidates at this count.
    /// </summary>
    private const int InitialCandidates = 1_536;
    /// <summary>
    /// The single-pattern removal phase stops at this count.
    /// </summary>
    private const int SingleExchangeCandidates = 1_920;
    /// <summary>
    /// Candidates keeps at most this many, so each greedy phase seeds from at most four candidates
    /// and OptimizeGreedy returns at most four plans.
    /// </summary>
    private const int MaximumReturned = 4;

    /// <summary>
    /// All phases share the evaluated counter, so a phase gets only the budget the earlier phases
    /// left. A duplicate fill still uses up one evaluation.
    /// </summary>
    internal static IReadOnlyList<PatternMultiplicityPlan> OptimizeGreedy(
        int[][] counts,
        double[] areas,
        double[] rowAreas,
        int[] sourceDemand,
        int stockLimit,
        double stockArea,
        CancellationToken token = default)
    {
        // Validate throws on malformed input. entries[pattern] lists only the rows where that
        // pattern has a positive count.
        var entries = Validate(counts, areas, rowAreas, sourceDemand, stockLimit, stockArea, token);
        // This is a working template that each start copies again, so no candidate writes to the
        // caller's demand array.
        var demand = sourceDemand.ToArray();
        areas = areas.ToArray();
        rowAreas = rowAreas.ToArray();
        // The result is discarded. The call only makes Add throw OverflowException before any
        // search if the total demand area is not finite.
        RowArea(demand);
        // Sets the area one sheet is assumed to cover: the largest pattern area, capped at the
        // stock area. Remaining row area divided by it estimates how many sheets are still needed.
        double referenceArea = Math.Min(
            stockArea,
            areas.DefaultIfEmpty(stockArea).Max());
        // When every pattern area is zero, the maximum is 0 and would later be divided by, so the
        // stock area is used instead.
        if (referenceArea <= 0) referenceArea = stockArea;
        // covered[row] is the number of patterns with a positive count on that row. It is used
        // below only for rows a pattern covers, so it is at least 1 there.
        var covered = new int[sourceDemand.Length];
        foreach (var entry in entries.SelectMany(row => row))
            covered[entry.Row]++;

        // Gives how many more sheets of the pattern fit without over-covering any row and without
        // going past limit. For example, entries (row0,2),(row1,1), values [5,3] and limit 10 give
        // min(10, 5/2=2, 3/1=3) = 2. A pattern with no entries gets 0.
        int Capacity(int pattern, int[] values, int limit)
        {
            if (entries[pattern].Length == 0) return 0;
            int result = limit;
            foreach (var entry in entries[pattern])
                result = Math.Min(result, values[entry.Row] / entry.Count);
            return result;
        }
        // Applies count sheets of a pattern to the repetitions, the sheet total and the remaining
        // demand. The count is checked against Capacity first, so remaining never goes negative
        // and used never exceeds stockLimit.
        void Place(
            int pattern, int count, int[] repetitions, int[] remaining, ref int used)
        {
            if (count < 0 || count > Capacity(pattern, remaining, stockLimit - used))
                throw new InvalidOperationException("Pattern placement exceeds stock limit.");
            repetitions[pattern] = checked(repetitions[pattern] + count);
            used = checked(used + count);
            foreach (var entry in entries[pattern])
                remaining[entry.Row] = checked(remaining[entry.Row] - (entry.Count * count));
        }
        // Undoes Place for count sheets and gives their pieces back to remaining. It only checks
        // that the pattern actually has that many sheets.
        void Remove(
            int pattern, int count, int[] repetitions, int[] remaining, ref int used)
        {
            if (count < 0 || count > repetitions[pattern])
                throw new InvalidOperationException("Pattern removal exceeds its sheet count.");
            repetitions[pattern] -= count;
            used -= count;
            foreach (var entry in entries[pattern])
                remaining[entry.Row] = checked(remaining[entry.Row] + (entry.Count * count));
        }

        var indices = Enumerable.Range(0, counts.Length).ToArray();
        var balance = new double[counts.Length];
        var scarcity = new double[counts.Length];
        var contribution = new double[counts.Length];
        for (int pattern = 0; pattern < entries.Length; pattern++)
        {
            double sum = 0, peak = 0;
            foreach (var entry in entries[pattern])
            {
                // This is the share of a row's demand that one sheet supplies; Max(1, …) avoids
                // dividing by zero when demand is 0. For example, count 2 against demand 4 gives
                // 0.5.
                double value = (double)entry.Count / Math.Max(1, sourceDemand[entry.Row]);
                peak = Math.Max(peak, value);
                sum += value;
                // Divides the share among the patterns that can also supply the row, so rows that
                // few patterns cover weigh more.
                scarcity[pattern] += value / covered[entry.Row];
            }
            // Balance is sum over peak, from 1 up to the entry count. Shares 0.5 and 0.5 give
            // 1/0.5 = 2, which means the pattern draws evenly on its rows.
            balance[pattern] = peak > 0 ? sum / peak : 0;
            // This is the area the pattern could place alone against full demand and the stock
            // limit. Add throws if it is not finite.
            contribution[pattern] = Add(Capacity(
                pattern, sourceDemand, stockLimit) * areas[pattern]);
        }
        // These are four fill orders. Ties fall back to larger area and then to lower index, so
        // the results are deterministic.
        var orders = new[]
        {
            indices.OrderByDescending(value => areas[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => balance[value]).ThenByDescending(value => areas[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => contribution[value]).ThenByDescending(value => areas[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => scarcity[value]).ThenByDescending(value => areas[value]).ThenBy(value => value).ToArray()
        };
        // Labels line up with orders by index and go into each candidate's Method text.
        string[] methods = [
            "greedy-area", "greedy-balance", "greedy-contribution", "greedy-scarcity"
        ];
        var candidates = new List<Candidate>();
        // Repetition vectors joined as text. Two fills that reach the same multiplicities keep
        // only the first.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int evaluated = 0;

        // Completes a partial plan by placing, in the chosen order, as many sheets of each pattern
        // as still fit. It skips ignored and second so that a pattern just removed is not put
        // straight back. rep and rem are modified and kept by the candidate, so each caller passes
        // fresh copies.
        void AddCandidate(int[] rep, int[] rem, int used, int order, int ignored, string method, int second = -1)
        {
            token.ThrowIfCancellationRequested();
            // Past the cap, calls return without doing anything. Below it, even a fill that turns
            // out to be a duplicate counts.
            if (evaluated >= MaximumCandidates) return;
            evaluated++;
            foreach (int index in orders[order])
            {
                if (index == ignored || index == second) continue;
                Place(index, Capacity(index, rem, stockLimit - used), rep, rem, ref used);
            }
            string key = string.Join(',', rep);
            if (!seen.Add(key)) return;
            double covered = 0;
            for (int i = 0; i < rep.Length; i++) covered = Add(covered + rep[i] * areas[i]);
            double area = RowArea(rem);
            // Estimate is sheets used plus remaining area in whole reference sheets. For example,
            // used 3 with 250 area left and referenceArea 100 gives 3+⌈2.5⌉ = 6, and
            // FractionalEstimate 5.5. The 1e-10 stops a tiny rounding excess above a whole number
            // from adding a sheet.
            double remainder = Add(area / referenceArea);
            candidates.Add(new Candidate(
                rep, rem, used, covered, area,
                rem.Sum(value => (long)value),
                used + Math.Ceiling(remainder - 1e-10), used + remainder, method));
        }

        // Removal targets: up to eight patterns the candidate uses, smallest area first, with the
        // scarcer ones first on equal area.
        int[] Core(Candidate candidate) => Enumerable.Range(0, counts.Length)
            .Where(index => candidate.Repetitions[index] > 0)
            .OrderBy(index => areas[index])
            .ThenByDescending(index => scarcity[index])
            .ThenBy(index => index)
            .Take(8).ToArray();
        // Sums count times row area over all rows. Add throws as soon as the running total stops
        // being finite.
        double RowArea(int[] values)
        {
            double result = 0;
            for (int i = 0; i < values.Length; i++)
                result = Add(result + values[i] * rowAreas[i]);
            return result;
        }

        // The first phase fills from empty once per order, with nothing ignored.
        for (int order = 0; order < orders.Length; order++)
            AddCandidate(new int[counts.Length], demand.ToArray(), 0, order,
                -1, "full-" + methods[order]);
        // The second phase forces a first pattern at full capacity, one less, or half, then fills
        // the rest without it. Mode 2 is skipped when half equals capacity−1 (capacity 1 or 2),
        // because mode 1 already produced that start.
        for (int mode = 0; mode < 3 && evaluated < InitialCandidates; mode++)
        for (int pattern = 0; pattern < counts.Length && evaluated < InitialCandidates; pattern++)
        {
            int capacity = Capacity(pattern, demand, stockLimit);
            if (capacity == 0) continue;
            int main = mode switch { 0 => capacity, 1 => capacity - 1, _ => capacity / 2 };
            if (main < 0 || (mode == 2 && main == capacity - 1)) continue;
            for (int order = 0; order < orders.Length && evaluated < InitialCandidates; order++)
            {
                var rep = new int[counts.Length];
                var rem = demand.ToArray();
                int used = 0;
                Place(pattern, main, rep, rem, ref used);
                AddCandidate(rep, rem, used, order, pattern,
                    $"single-{pattern}-{main}-{methods[order]}");
            }
        }

        // The third phase seeds from the best few candidates so far and removes sheets of each of
        // their core patterns in turn.
        var bounded = Enumerable.ToArray(Candidates(candidates));
        var boundedList = Enumerable.ToArray(Enumerable.Select(bounded, Core));
        for (int choice = 0; choice < 8 && evaluated < SingleExchangeCandidates; choice++)
        for (int candidateIndex = 0; candidateIndex < bounded.Length && evaluated < SingleExchangeCandidates; candidateIndex++)
        {
            if (choice >= boundedList[candidateIndex].Length) continue;
            int move = boundedList[candidateIndex][choice];
            // Tries removing one sheet, two, or half. With 5 sheets this gives {1,2,2}, reduced to
            // {1,2}; with 1 sheet only {1} remains.
            foreach (int removeCount in Enumerable.Distinct(new[]
            {
                1,
                Math.Min(2, bounded[candidateIndex].Repetitions[move]),
                Math.Max(1, bounded[candidateIndex].Repetitions[move] / 2)
            }))
            {
                for (int order = 0;
                    order < orders.Length && evaluated < SingleExchangeCandidates;
                    order++)
                {
                    var source = bounded[candidateIndex];
                    var repetitions = source.Repetitions.ToArray();
                    var remaining = source.Remaining.ToArray();
                    int used = source.UsedSheets;
                    // After the removal, refilling while ignoring move forces the freed demand
                    // onto other patterns.
                    Remove(move, removeCount, repetitions, remaining, ref used);
                    AddCandidate(repetitions, remaining, used, order, move,
                        $"remove-{move}-{removeCount}-{methods[order]}");
                }
            }
        }

        // The fourth phase re-selects the best candidates, takes one sheet from each of two core
        // patterns, and refills without either.
        var final = Enumerable.ToArray(Candidates(candidates));
        var finalSelection = Enumerable.ToArray(Enumerable.Select(final, Core));
        for (int first = 0; first < 4 && evaluated < MaximumCandidates; first++)
        for (int second = first + 1; second < 6 && evaluated < MaximumCandidates; second++)
        for (int candidateIndex = 0; candidateIndex < final.Length && evaluated < MaximumCandidates; candidateIndex++)
        {
            // first is always below second, so once second is a valid index, first is too.
            if (second >= finalSelection[candidateIndex].Length) continue;
            int firstMove = finalSelection[candidateIndex][first];
            int secondMove = finalSelection[candidateIndex][second];
            // Only the area and balance orders are tried here, to spread the remaining budget over
            // more pairs.
            for (int order = 0; order < 2 && evaluated < MaximumCandidates; order++)
            {
                var source = final[candidateIndex];
                var repetitions = source.Repetitions.ToArray();
                var remaining = source.Remaining.ToArray();
                int used = source.UsedSheets;
                Remove(firstMove, 1, repetitions, remaining, ref used);
                Remove(secondMove, 1, repetitions, remaining, ref used);
                AddCandidate(repetitions, remaining, used, order, firstMove,
                    $"remove-{firstMove}-{secondMove}-{methods[order]}", secondMove);
            }
        }

        // Replays each selected plan against the original demand, so a bookkeeping error throws
        // instead of being returned.
        var result = new List<PatternMultiplicityPlan>();
        foreach (var candidate in Candidates(candidates))
        {
            token.ThrowIfCancellationRequested();
            var check = demand.ToArray();
            int used = 0;
            for (int index = 0; index < entries.Length; index++)
            {
                int count = candidate.Repetitions[index];
                used = checked(used + count);
                foreach (var entry in entries[index])
                {
                    long removed = (long)entry.Count * count;
                    // Multiplying in long catches both over-covering and int overflow of
                    // count×pieces.
                    if (removed > check[entry.Row]) throw new InvalidOperationException("Greedy cover overcovered a demand value.");
                    check[entry.Row] = checked(check[entry.Row] - (int)removed);
                }
            }
            // The recomputed residual and sheet total must match what the search recorded.
            if (used > stockLimit || used != candidate.UsedSheets || !check.SequenceEqual(candidate.Remaining))
                throw new InvalidOperationException("Greedy cover residual state is inconsistent.");
            var validatedPlan = new PatternMultiplicityPlan(
                candidate.Repetitions.ToArray(),
                check,
                used,
                candidate.CoveredArea,
                candidate.Method);
            result.Add(validatedPlan);
        }
        return result;
    }

    /// <summary>
    /// One nonzero cell of the count matrix: the row index and how many pieces of that row one
    /// sheet of the pattern yields.
    /// </summary>
    private readonly record struct Entry(int Row, int Count);

    /// <summary>
    /// A greedy result, with the scores that Candidates ranks by. The arrays are the ones
    /// AddCandidate filled.
    /// </summary>
    private sealed record Candidate(
        int[] Repetitions,
        int[] Remaining,
        int UsedSheets,
        double CoveredArea,
        double RemainingArea,
        long RemainingCount,
        double Estimate,
        double FractionalEstimate,
        string Method);

    /// <summary>
    /// Returns up to four validated plans. The floor of the relaxed optimum is always among them,
    /// whether or not it ranks in the top three.
    /// </summary>
    internal static IReadOnlyList<PatternMultiplicityPlan> Optimize(
        int[][] counts,
        double[] patternAreas,
        double[] rowAreas,
        int[] sourceDemand,
        int stockLimit,
        double stockArea,
        CancellationToken token = default)
    {
        var entries = Validate(
            counts, patternAreas, rowAreas, sourceDemand, stockLimit, stockArea, token);
        // The sum itself goes unused here. Its only effect is that Add throws OverflowException if
        // the total demand area overflows.
        double demandArea = 0;
        for (int row = 0; row < sourceDemand.Length; row++)
            demandArea = Add(demandArea + sourceDemand[row] * rowAreas[row]);

        // Above these sizes the dense tableau is not built, and greedy plans are returned with
        // their labels prefixed.
        if (counts.Length > 300 || sourceDemand.Length > 150)
            return OptimizeGreedy(
                counts, patternAreas, rowAreas, sourceDemand, stockLimit, stockArea, token)
                .Select(plan => plan with
                {
                    Method = "greedy-basis:" + plan.Method
                })
                .ToArray();

        // There is one constraint per demand row plus one for the sheet limit. Variables are the
        // pattern columns followed by one slack per constraint.
        int patterns = counts.Length;
        int constraints = sourceDemand.Length + 1;
        int variables = patterns + constraints;
        int stride = variables;
        // The dense row-major tableau has constraints+1 rows, where the last row is the objective,
        // and variables+1 columns, where the last column, at index stride, is the right-hand side.
        var tableau = new double[(constraints + 1) * (variables + 1)];
        void SetCell(int row, int column, double value)
            => tableau[(row * (variables + 1)) + column] = value;

        // The slacks form the starting basis. Their right-hand sides are demand and stockLimit,
        // both non-negative, so the start is feasible.
        var basis = new int[constraints];
        var inBasis = new bool[variables];
        var totals = entries.Select(row => row.Sum(entry => (long)entry.Count)).ToArray();
        // Normalizes objective coefficients to about 1 or less; at least 1 avoids division by
        // zero.
        double maximumTotal = Math.Max(1d, totals.DefaultIfEmpty(0).Max());
        for (int row = 0; row < constraints; row++)
        {
            token.ThrowIfCancellationRequested();
            basis[row] = patterns + row;
            inBasis[basis[row]] = true;
            SetCell(row, basis[row], 1);
            SetCell(row, stride,
                row < sourceDemand.Length ? sourceDemand[row] : stockLimit);
        }
        for (int pattern = 0; pattern < patterns; pattern++)
        {
            foreach (var entry in entries[pattern]) SetCell(entry.Row, pattern, entry.Count);
            SetCell(constraints - 1, pattern, 1);
            // The negated objective gives each sheet its piece count minus 1/(stockLimit+1), so
            // among covers of equal pieces fewer sheets score higher. For example, total 6,
            // stockLimit 9 and maximumTotal 6 give −(6−0.1)/6 ≈ −0.983. Patterns with no pieces
            // get 0 and never enter.
            SetCell(
                constraints,
                pattern,
                totals[pattern] == 0
                    ? 0
                    : -(totals[pattern] - (1d / (stockLimit + 1d))) / maximumTotal);
        }

        // Scales the pivot row to make the pivot 1, then clears that column from every other row,
        // including the objective. It returns false as soon as any value stops being finite.
        bool Pivot(int row, int column)
        {
            double pivot = tableau[(row * (stride + 1)) + column];
            for (int j = 0; j <= stride; j++)
            {
                double value = tableau[(row * (stride + 1)) + j] / pivot;
                if (!double.IsFinite(value)) return false;
                tableau[(row * (stride + 1)) + j] = value;
            }
            // Writing exact 1 and 0 into the pivot column stops rounding from leaving tiny
            // nonzeros in it.
            tableau[(row * (stride + 1)) + column] = 1;
            for (int other = 0; other <= constraints; other++)
            {
                if (other == row) continue;
                double factor = tableau[(other * (stride + 1)) + column];
                if (factor == 0) continue;
                for (int j = 0; j <= stride; j++)
                {
                    double value = tableau[(other * (stride + 1)) + j] -
                        factor * tableau[(row * (stride + 1)) + j];
                    if (!double.IsFinite(value)) return false;
                    tableau[(other * (stride + 1)) + j] = value;
                }
                tableau[(other * (stride + 1)) + column] = 0;
            }
            return true;
        }

        const int maximumPivots = 2_048;
        // Despite the name, this is a pivot cap: the smaller of 2048 and 64,000,000 divided by the
        // tableau's cell count. For example, 300 patterns and 150 rows give 152×452 = 68,704 cells
        // and a cap of 931.
        int maximumMatrixCells = checked((int)Math.Min(
            maximumPivots,
            64_000_000L / Math.Max(
                1,
                (long)(constraints + 1) * (variables + 1))));
        var fractions = new double[patterns];
        string fallbackReason = "continuous-optimum";
        int pivots = 0;
        // The condition never changes inside the loop. It skips the solve entirely when there is
        // no sheet to use or no demand, which leaves all fractions at 0.
        while (stockLimit > 0 && sourceDemand.Any(value => value > 0))
        {
            token.ThrowIfCancellationRequested();
            int entering = -1;
            // The entering variable is the first non-basic column with a clearly negative reduced
            // cost (lowest index first).
            for (int variable = 0; variable < variables; variable++)
                if (!inBasis[variable] &&
                    tableau[(constraints * (stride + 1)) + variable] < -1e-12)
                {
                    entering = variable;
                    break;
                }
            if (entering < 0) break;
            if (pivots >= maximumMatrixCells)
            {
                fallbackReason = "basis-limit";
                break;
            }
            int leaving = -1;
            double bestRatio = double.PositiveInfinity;
            // The ratio test picks the row that limits the entering variable first. Non-positive
            // coefficients cannot bound it and are skipped.
            for (int row = 0; row < constraints; row++)
            {
                double coefficient = tableau[(row * (stride + 1)) + entering];
                if (coefficient <= 1e-12) continue;
                // Clamping slightly negative right-hand sides caused by rounding to 0 keeps ratios
                // from going negative.
                double ratio = Math.Max(0d,
                    tableau[(row * (stride + 1)) + stride]) / coefficient;
                if (!double.IsFinite(ratio)) continue;
                double tolerance = 1e-10 * Math.Max(1d, Math.Abs(ratio));
                // Near-equal ratios go to the row whose basic variable has the smaller index,
                // which together with the entering rule follows Bland's rule against cycling.
                if (leaving < 0 || ratio < bestRatio - tolerance ||
                    (Math.Abs(ratio - bestRatio) <= tolerance &&
                     basis[row] < basis[leaving]))
                { leaving = row; bestRatio = ratio; }
            }
            // Having no leaving row, or a pivot that produced non-finite values, ends the solve.
            // The last good fractions are still used.
            if (leaving < 0 || !Pivot(leaving, entering))
            {
                fallbackReason = "basis-numerical-failure";
                break;
            }
            inBasis[basis[leaving]] = false;
            basis[leaving] = entering;
            inBasis[entering] = true;
            pivots++;
            // After each pivot, the current basic solution is read back. Patterns not in the basis
            // are 0, and negatives from rounding are clamped.
            Array.Clear(fractions);
            for (int row = 0; row < constraints; row++)
                if (basis[row] < patterns)
                    fractions[basis[row]] = Math.Max(
                        0, tableau[(row * (stride + 1)) + stride]);
        }

        // This is the fractional part of the relaxed value; 2.7 gives 0.7.
        double Fractional(int pattern)
            => fractions[pattern] - Math.Floor(fractions[pattern]);
        // Same rule as the greedy Capacity: the smallest row quotient, capped at limit, and 0 for
        // a pattern with no entries.
        int Capacity(int pattern, int[] values, int limit)
        {
            if (entries[pattern].Length == 0) return 0;
            foreach (var entry in entries[pattern])
                limit = Math.Min(limit, values[entry.Row] / entry.Count);
            return limit;
        }
        // Same bookkeeping as the greedy Place, with the same capacity check before any state
        // changes.
        void Place(
            int pattern, int count, int[] repetitions, int[] remaining, ref int used)
        {
            if (count < 0 || count > Capacity(pattern, remaining, stockLimit - used))
                throw new InvalidOperationException("Optimized pattern placement exceeds its capacity.");
            repetitions[pattern] = checked(repetitions[pattern] + count);
            used = checked(used + count);
            foreach (var entry in entries[pattern])
                remaining[entry.Row] = checked(remaining[entry.Row] - (entry.Count * count));
        }
        // Rounds each relaxed value down, then caps it by the real capacity, because rounding in
        // the tableau can leave values that do not quite fit.
        var floorRepetitions = new int[patterns];
        var floorRemaining = sourceDemand.ToArray();
        int floorUsed = 0;
        for (int pattern = 0; pattern < patterns; pattern++)
        {
            // The guard avoids casting a value at or above int.MaxValue. Capacity then brings it
            // down to what fits.
            int count = fractions[pattern] >= int.MaxValue ? int.MaxValue :
                (int)Math.Floor(fractions[pattern]);
            int capacity = Capacity(pattern, floorRemaining, stockLimit - floorUsed);
            Place(pattern, Math.Min(count, capacity),
                floorRepetitions, floorRemaining, ref floorUsed);
        }
        // Rebuilds the residual and covered area from the repetitions alone. It throws on negative
        // counts, on over-covering, or on any mismatch with the tracked state.
        PatternMultiplicityPlan ValidatePlan(
            int[] repetitions, int[] remaining, int used, string method)
        {
            token.ThrowIfCancellationRequested();
            var residual = sourceDemand.ToArray();
            int total = 0;
            double area = 0;
            for (int pattern = 0; pattern < patterns; pattern++)
            {
                if (repetitions[pattern] < 0)
                    throw new InvalidOperationException(
                        "Pattern repetition count is negative.");
                int count = repetitions[pattern];
                total = checked(total + count);
                area = Add(area + count * patternAreas[pattern]);
                foreach (var entry in entries[pattern])
                {
                    long removed = (long)entry.Count * count;
                    if (removed > residual[entry.Row])
                        throw new InvalidOperationException(
                            "Optimized plan overcovers a demand value.");
                    residual[entry.Row] = checked(
                        residual[entry.Row] - (int)removed);
                }
            }
            if (total != used || used > stockLimit || !residual.SequenceEqual(remaining))
                throw new InvalidOperationException(
                    "Optimized plan residual state is inconsistent.");
            return new PatternMultiplicityPlan(
                repetitions.ToArray(), residual, total, area, method);
        }
        // Records why the solve stopped and how many pivots it took, for example
        // "continuous-optimum:12".
        string basisResult = fallbackReason + ":" + pivots;
        var floor = ValidatePlan(
            floorRepetitions,
            floorRemaining,
            floorUsed,
            "fractional-floor:" + basisResult);

        // Keep multiple independent candidates.  A fractional floor is useful
        // only while it remains one path among valid branches.
        var plans = new List<PatternMultiplicityPlan> { floor };
        // Seeded with the floor's key, so a fill that adds nothing to the floor is not listed
        // twice.
        var planKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            string.Join(',', floorRepetitions)
        };
        var indices = Enumerable.Range(0, patterns).ToArray();
        // Four orders for topping up the floor: the largest fractional part first, the largest
        // area, the most pieces per sheet, and the largest summed share of the demand left after
        // the floor.
        var orders = new[]
        {
            indices.OrderByDescending(Fractional)
                .ThenByDescending(value => totals[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => patternAreas[value])
                .ThenByDescending(value => totals[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => totals[value])
                .ThenByDescending(value => patternAreas[value]).ThenBy(value => value).ToArray(),
            indices.OrderByDescending(value => entries[value]
                    .Sum(entry => (double)entry.Count / Math.Max(1, floorRemaining[entry.Row])))
                .ThenByDescending(value => totals[value]).ThenBy(value => value).ToArray()
        };
        string[] methods = ["floor-fraction", "floor-area", "floor-entries", "floor-mixed"];
        // Each order starts from its own copy of the floor and places every pattern as many times
        // as still fits.
        for (int order = 0; order < orders.Length; order++)
        {
            token.ThrowIfCancellationRequested();
            var repetitions = floorRepetitions.ToArray();
            var remaining = floorRemaining.ToArray();
            int used = floorUsed;
            foreach (int pattern in orders[order])
                Place(pattern,
                    Capacity(pattern, remaining, stockLimit - used),
                    repetitions,
                    remaining,
                    ref used);
            string key = string.Join(',', repetitions);
            if (!planKeys.Add(key)) continue;
            plans.Add(ValidatePlan(
                repetitions, remaining, used,
                "fractional-continuous:" + methods[order] +
                ":" + basisResult));
        }
        // Ranks plans by fewest uncovered pieces, then fewest sheets, then most covered area, with
        // the method label as the final tie-break.
        var sortedPlans = plans
            .OrderBy(plan => plan.Remaining.Sum(value => (long)value))
            .ThenBy(plan => plan.UsedSheets)
            .ThenByDescending(plan => plan.CoveredArea)
            .ThenBy(plan => plan.Method, StringComparer.Ordinal)
            .ToArray();
        // Keeps the top three. The floor is added as a fourth if it is not among them; otherwise
        // the fourth-ranked plan is added when there is one.
        var retained = sortedPlans.Take(3).ToList();
        if (!retained.Contains(floor))
            retained.Add(floor);
        else if (sortedPlans.Length > retained.Count)
            retained.Add(sortedPlans[retained.Count]);
        // The retained plans are re-sorted because an appended floor may rank above others.
        return retained
            .OrderBy(plan => plan.Remaining.Sum(value => (long)value))
            .ThenBy(plan => plan.UsedSheets)
            .ThenByDescending(plan => plan.CoveredArea)
            .ThenBy(plan => plan.Method, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Checks shapes, signs and finiteness, then builds per-pattern lists of (row, count) for the
    /// positive counts only. Any violation throws ArgumentException.
    /// </summary>
    private static Entry[][] Validate(
        int[][] counts,
        double[] patternAreas,
        double[] rowAreas,
        int[] sourceDemand,
        int stockLimit,
        double stockArea,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(patternAreas);
        ArgumentNullException.ThrowIfNull(rowAreas);
        ArgumentNullException.ThrowIfNull(sourceDemand);
        if (patternAreas.Length != counts.Length ||
            rowAreas.Length != sourceDemand.Length || stockLimit < 0 ||
            !double.IsFinite(stockArea) || stockArea <= 0 ||
            sourceDemand.Any(value => value < 0) ||
            rowAreas.Any(value => !double.IsFinite(value) || value <= 0) ||
            patternAreas.Any(value => !double.IsFinite(value) || value < 0))
            throw new ArgumentException("Pattern multiplicity data is invalid.");
        var entries = new Entry[counts.Length][];
        for (int pattern = 0; pattern < counts.Length; pattern++)
        {
            token.ThrowIfCancellationRequested();
            if (counts[pattern] == null || counts[pattern].Length != sourceDemand.Length ||
                counts[pattern].Any(value => value < 0))
                throw new ArgumentException(
                    "Pattern multiplicity uses an invalid row count.",
                    nameof(counts));
            entries[pattern] = counts[pattern]
                .Select((count, row) => new Entry(row, count))
                .Where(entry => entry.Count > 0).ToArray();
            // A pattern must have zero area exactly when it covers no row, and a positive area
            // whenever it covers some row.
            if ((entries[pattern].Length == 0) != (patternAreas[pattern] == 0))
                throw new ArgumentException(
                    "Pattern coverage metadata does not match its rows.",
                    nameof(patternAreas));
        }
        return entries;
    }

    /// <summary>
    /// Passes a finite value through and throws OverflowException otherwise. Running sums call it
    /// after each step, so an overflow stops the optimization.
    /// </summary>
    private static double Add(double value)
    {
        if (!double.IsFinite(value)) throw new OverflowException(
            "Optimization arithmetic overflowed its bounded numeric range.");
        return value;
    }

    /// <summary>
    /// Picks up to four candidates: the best by Estimate, the one with the fewest uncovered pieces,
    /// the one with the least uncovered area, then further candidates in Estimate order. Returns
    /// them in Estimate order; an empty list gives an empty result.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(List<Candidate> candidates)
    {
        var ordered = candidates
            .OrderBy(value => value.Estimate)
            .ThenBy(value => value.FractionalEstimate)
            .ThenBy(value => value.RemainingCount)
            .ThenBy(value => value.Method, StringComparer.Ordinal)
            .ToArray();
        if (ordered.Length == 0) return Array.Empty<Candidate>();
        var selected = new List<Candidate> { ordered[0] };

        static void Include(Candidate candidate, ref List<Candidate> selected)
        {
            // Contains compares by record equality, so a candidate that already won another
            // criterion is not added twice.
            if (!selected.Contains(candidate)) selected.Add(candidate);
        }

        Include(ordered.OrderBy(value => value.RemainingCount)
            .ThenBy(value => value.Estimate).First(), ref selected);
        Include(ordered.OrderBy(value => value.RemainingArea)
            .ThenBy(value => value.Estimate).First(), ref selected);
        // This fills the remaining slots in estimate order until four candidates are held.
        foreach (var candidate in ordered)
        {
            if (selected.Count == MaximumReturned) break;
            Include(candidate, ref selected);
        }
        return selected
            .OrderBy(value => value.Estimate)
            .ThenBy(value => value.FractionalEstimate)
            .ThenBy(value => value.RemainingCount)
            .ThenBy(value => value.Method, StringComparer.Ordinal);
    }
}
