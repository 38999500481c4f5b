/*
 * Estimates, before any layout runs, how long a nesting run will take, using only quantities,
 * distinct geometry versions and vertex counts. EstimatePatternWork picks a path by candidate
 * kind. An iterative candidate becomes area basis when three seed allocations leave little demand
 * unseeded, and otherwise uses batched iterative work. A uniform candidate is split into 600-part
 * batches, and any other kind takes one geometry-work estimate. The work is then scaled by machine
 * parallelism and angle step, and copy time is added for iterative candidates.
 */
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

/// <summary>
/// Timing prior made only from aggregate shape facts; no layout result is stored.
/// </summary>
public sealed record NestingTimePlan(
  string Kind,
  int Batches,
  double GeometryWork,
  double CopySeconds,
  double ReferenceSeconds)
{
  /// <summary>
  /// Cost per demanded part, added only when the candidate kind is iterative.
  /// </summary>
  internal const double CopySecondsPerPart = 0.001;

  internal static double EstimateGeometryWork(
      IReadOnlyList<PartShape> parts,
      IReadOnlyList<int>? quantities = null)
  {
    // When quantities is given it overrides each part's Quantity by position, so it must be at
    // least as long as parts. Parts with zero or negative demand are dropped.
    int[] providedIndices = Enumerable.Range(0, parts.Count)
        .Where(index => (quantities?[index] ?? parts[index].Quantity) > 0)
        .ToArray();
    if (providedIndices.Length == 0) return 0;
    double demand = providedIndices.Sum(index => (double)(quantities?[index] ?? parts[index].Quantity));
    // Parts sharing a GeometryVersion count as one shape.
    int shapes = providedIndices.Select(index => parts[index].GeometryVersion).Distinct().Count();
    // Average vertex count per part, with hole vertices included.
    double parallelWorkingArea = providedIndices.Average(
        index => parts[index].Outline.Length + parts[index].Holes.Sum(hole => hole.Points.Length));
    return EstimateBatchWork(shapes, demand, parallelWorkingArea);
  }

  private static double EstimateBatchWork(
      double shapeCount,
      double demand,
      double parallelWorkingArea)
  {
    // Example: 1 shape and demand 100 give 3 + 0.0086 + 4.5 = 7.5086; an average of 60 vertices
    // gives a profile scale of 1.
    double preparingMilliScale = 3 + 0.0086 * Math.Pow(Math.Max(1, shapeCount), 1.8) +
        0.045 * demand;
    // The clamp bounds the profile scale: 15 vertices or fewer give 0.5, and 540 or more give 3.
    double profileScale = Math.Clamp(Math.Sqrt(parallelWorkingArea / 60), 0.5, 3);
    return preparingMilliScale * profileScale;
  }

  internal static (double Work, int Batches) EstimateIterativeWork(
      IReadOnlyList<PartShape> parts,
      IReadOnlyList<int> quantities,
      int maxBatchSize = 600,
      int maxBatches = 8)
  {
    int[] left = quantities.ToArray();
    double[] areas = parts.Select(part => part.Area).ToArray();
    double work = 0;
    int batches = 0;
    // Takes at most maxBatches seed rounds, and only while more than one batch of demand remains.
    for (int index = 0;
       index < maxBatches && left.Sum(value => (long)value) > maxBatchSize;
       index++)
    {
      int[] seed = PatternBatchResearch.AllocateSeedCounts(left, maxBatchSize, areas);
      work += EstimateGeometryWork(parts, seed);
      batches++;
      // Counts how many whole times the seed fits into what is left. Example: left [10,6] and seed
      // [2,3] give min(5,2) = 2, so left becomes [6,0].
      int multiple = Enumerable.Range(0, left.Length)
          .Where(item => seed[item] > 0)
          .Select(item => left[item] / seed[item])
          .DefaultIfEmpty(0)
          .Min();
      // A zero multiple means no progress, so the loop stops.
      if (multiple == 0) break;
      for (int item = 0; item < left.Length; item++) left[item] -= seed[item] * multiple;
    }

    long rest = left.Sum(value => (long)value);
    // Leftover above one batch is priced as one more seed allocation, repeated. Example: 1300 left
    // with a batch size of 600 gives 3 repeats.
    if (rest > maxBatchSize)
    {
      int repeats = (int)Math.Ceiling(rest / (double)maxBatchSize);
      work += EstimateGeometryWork(parts, PatternBatchResearch.AllocateSeedCounts(
          left, maxBatchSize, areas)) * repeats;
      batches += repeats;
    }
    else if (rest > 0)
    {
      work += EstimateGeometryWork(parts, left);
      batches++;
    }
    return (work, batches);
  }

  internal static NestingTimePlan EstimatePatternWork(
      IReadOnlyList<PartShape> parts,
      string candidateKind,
      NestingSettings settings,
      NestingPerformanceMode performanceMode)
  {
    long demand = parts.Sum(p => (long)p.Quantity);
    int batches = 1;
    string kind = candidateKind;
    double copy = candidateKind == NestingStrategy.GreedyCore.NestingPatternNames.Iterative
        ? demand * CopySecondsPerPart
        : 0;
    double work;
    if (candidateKind == NestingStrategy.GreedyCore.NestingPatternNames.Iterative)
    {
      int[] areaBasisDemand = parts.Select(part => part.Quantity).ToArray();
      double[] areaBasisAreas = parts.Select(part => part.Area).ToArray();
      int[][] areaBasisRegimes =
      [
          PatternBatchResearch.AllocateSeedCounts(areaBasisDemand, 600, areaBasisAreas),
          PatternBatchResearch.AllocateSeedCounts(areaBasisDemand, 400, areaBasisAreas),
          PatternBatchResearch.AllocateSeedCounts(areaBasisDemand, 200, areaBasisAreas)
      ];
      // Adds up the demand of parts that none of the three regimes seeds at all.
      if (areaBasisDemand
          .Where((_, index) => areaBasisRegimes.All(batch => batch[index] == 0))
          .Sum(value => (long)value) <= 600)
      {
        double[] batchWork = areaBasisRegimes
            .Select(batch => EstimateGeometryWork(parts, batch))
            .ToArray();
        // The three regime works plus twice the largest, counted as five batches.
        work = batchWork.Sum() + 2 * batchWork.Max();
        batches = batchWork.Length + 2;
        kind = NestingStrategy.GreedyCore.NestingPatternNames.AreaBasis;
      }
      else
      {
        (work, batches) = EstimateIterativeWork(parts, parts.Select(p => p.Quantity).ToArray());
        kind = NestingStrategy.GreedyCore.NestingPatternNames.Iterative;
      }
    }
    else if (candidateKind == NestingStrategy.GreedyCore.NestingPatternNames.Uniform)
    {
      // Example: demand 1300 gives 3 batches. Shapes and demand are capped at 600 per batch.
      batches = (int)Math.Min(int.MaxValue, Math.Ceiling(demand / 600.0));
      double typical = parts.Average(part => part.Outline.Length +
          part.Holes.Sum(hole => hole.Points.Length));
      work = batches * EstimateBatchWork(
          Math.Min(600, parts.Select(part => part.GeometryVersion).Distinct().Count()),
          Math.Min(600, demand),
          typical);
    }
    else
    {
      work = EstimateGeometryWork(parts);
    }

    NestingMachineResources currentResources =
        NestingResourcePolicy.CaptureMachineResources();
    NestingResourceDecision resources = NestingSchedulingExperiment.Enabled
        ? NestingResourcePolicy.ResolveLogicalResources(currentResources, performanceMode)
        : NestingResourcePolicy.Resolve(currentResources, performanceMode);
    // Example: parallelism 8 and a 90° step give 1 × 1. Parallelism 2 gives 4, and a 10° step
    // gives 3.
    double sliceScale = Math.Clamp(8.0 / Math.Max(1, resources.OverallParallelism), 0.5, 4.0) *
        Math.Clamp(Math.Sqrt(90.0 / Math.Max(1, settings.AngleStepDegrees)), 0.5, 5.0);
    // The estimate never falls below 1 second.
    double expected = Math.Max(1,
        work * sliceScale + copy);
    return new NestingTimePlan(
        kind, batches, work, copy, expected);
  }
}

/// <summary>
/// CompletedSeconds is null unless a value is given.
/// </summary>
public sealed record NestingTimeStage(
  string Name,
  double StartedSeconds,
  double? CompletedSeconds = null);

public sealed record NestingTimeStageBranch(
  string Name,
  double? StartedSeconds,
  double? CompletedSeconds,
  NestingTimeStage[] Steps);

/// <summary>Kinds of pattern-batch candidates the time plan is estimated for.</summary>
internal static class NestingStrategy
{
  internal static class GreedyCore
  {
    internal static class NestingPatternNames
    {
      /// <summary>
      /// EstimatePatternWork compares these strings with ==, so a candidate kind must match them
      /// exactly.
      /// </summary>
      public const string Iterative = "iterative";
      public const string AreaBasis = "area basis";
      public const string Uniform = "uniform";
    }
  }
}
