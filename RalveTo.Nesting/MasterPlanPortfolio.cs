/*
 * Defines two immutable records that hold the results of a pattern portfolio run. Each candidate
 * outcome carries its positional counts, timing and optional area and comparison fields, and the
 * metrics record groups those candidates with the run's counters and input arrays.
 */
using System;
using System.Collections.Generic;

namespace RalveTo.Nesting
{
    public sealed record PatternPortfolioCandidate(string Method, int RepeatedSheets, int TailParts, int UsedSheets,
        int Missing, double LastRemnantArea, double LargestRemnantArea, double Seconds)
    {
        public double UsedSheetArea { get; init; }
        public double RawWasteArea { get; init; }
        public double CanonicalPlacedArea { get; init; }
        public double CanonicalWasteArea { get; init; }
        public double WeightedRemnantArea { get; init; }
        public int RawComparisonAgainstBest { get; init; }
        public int ComparisonAgainstBest { get; init; }
        public bool PrimaryQualityGuardAccepted { get; init; }
    }

    public sealed record PatternPortfolioMetrics(
        int SeedCalls,
        int LibraryPatterns,
        int AllocationPlans,
        int CompletedCandidates,
        string Winner,
        IReadOnlyList<PatternPortfolioCandidate> Candidates)
    {
        /// <summary>
        /// This property has no initializer, so it stays null unless it is set at construction.
        /// </summary>
        public SparsePatternRefinementMetrics SparseRefinement { get; init; }
        /// <summary>
        /// The array properties default to empty arrays, so readers get an empty array rather than
        /// null when they are not set.
        /// </summary>
        public int[][] PatternCounts { get; init; } = Array.Empty<int[]>();
        public double[] PatternAreas { get; init; } = Array.Empty<double>();
        public double[] PartAreas { get; init; } = Array.Empty<double>();
        public int[] Demand { get; init; } = Array.Empty<int>();
        public int StockLimit { get; init; }
        public double SheetArea { get; init; }
        /// <summary>
        /// This property defaults to "SameRecipeSheet" when no strategy is given.
        /// </summary>
        public string AllocationStrategy { get; init; } = "SameRecipeSheet";
        public int[] SelectedRepetitions { get; init; } = Array.Empty<int>();
        public bool CanonicalAreaComparison { get; init; }
    }
}
