/*
 * Tries to pack several copies of a small, repeated sheet pattern onto fewer sheets. Refine first
 * merges patterns with identical placements into single-pattern runs and sums their repetitions.
 * It then renests up to three candidates at a scaled part count through the production pipeline,
 * with one sheet fewer than the scale. Each success replaces the grouped repetitions with the new
 * sheets, and the result is flattened into single-pattern runs ordered by area.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed record SparsePatternRefinementMetrics(
    int Attempts,
    int ImprovedPatterns,
    int SampleParts,
    int PlannedSheetsSaved);

internal static class SparsePatternRefinement
{
    internal sealed record Result(
        List<PatternBatchResearch.Run> Runs,
        SparsePatternRefinementMetrics Metrics,
        CoreNestingV2PreprocessingMetrics[] Preprocessing);

    internal static Result Refine(
        IReadOnlyList<PatternBatchResearch.Run> runs,
        IReadOnlyList<PartShape> parts,
        SheetDefinition stock,
        NestingSettings settings,
        CancellationToken ct,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal,
        bool excludeAlreadyCorrectRotationsFromRescue = true)
    {
        ct.ThrowIfCancellationRequested();
        List<PatternBatchResearch.Run> additions = new();
        foreach (PatternBatchResearch.Run run in runs)
        {
            foreach (PatternBatchResearch.Pattern pattern in run.Patterns)
            {
                // Placements are compared element by element, so equal layouts from different runs
                // collapse into one run; a repetition sum that overflows throws.
                int index = additions.FindIndex(r => MemoryExtensions.SequenceEqual<PatternBatchResearch.Placement>(r.Patterns[0].Placements, pattern.Placements));
                if (index < 0)
                    additions.Add(new PatternBatchResearch.Run(new[] { pattern }, run.Repetitions));
                else
                    additions[index] = additions[index] with { Repetitions = checked(additions[index].Repetitions + run.Repetitions) };
            }
        }
        // Maps each part's outline array to its index so placed shapes can be traced back to part
        // rows; arrays key by reference, and a shared outline reference makes ToDictionary throw.
        Dictionary<Point2D[], int> rows = parts.Select((p, i) => (p.Outline, i)).ToDictionary(x => x.Outline, x => x.i);
        int attempts = 0, improved = 0, sampleParts = 0, sheetsSaved = 0;
        List<CoreNestingV2PreprocessingMetrics> preprocessing = new();
        // Only runs repeated at least twice and covering under 60% of the sheet qualify, smallest
        // first; ToArray snapshots them because the loop adds to and removes from additions.
        foreach (PatternBatchResearch.Run run in additions
            .Where(r => r.Repetitions >= 2 && r.Patterns[0].Area < stock.Width * stock.Height * 0.6)
            .OrderBy(r => r.Patterns[0].Area)
            .ThenByDescending(r => r.Repetitions)
            .ToArray())
        {
            ct.ThrowIfCancellationRequested();
            if (attempts >= 3)
                break;
            PatternBatchResearch.Pattern pattern = run.Patterns[0];
            int maxFactor = Math.Min(4, run.Repetitions);
            // Picks k from 2 to min(4, repetitions) whose part total stays within 128 and the
            // remaining 192-part budget, maximising the expected fraction of sheets saved. At 25%
            // sheet area: k=2 scores 0.5, k=3 scores 2/3, k=4 scores 0.5, so 3 wins. No valid k
            // yields 0.
            int factor = Enumerable.Range(2, maxFactor - 1)
                .Where(k => k * pattern.Placements.Length <= Math.Min(128, 192 - sampleParts))
                .OrderByDescending(k => (k - Math.Ceiling(k * pattern.Area / (stock.Width * stock.Height * 0.9))) / k)
                .ThenBy(k => k)
                .FirstOrDefault();
            if (factor == 0)
                continue;
            int[] counts = pattern.Counts.Select(c => checked(c * factor)).ToArray();
            PartShape[] sample = parts.Select((p, i) => (Part: p, i)).Where(x => counts[x.i] > 0).Select(x => x.Part.With(counts[x.i])).ToArray();
            attempts++;
            sampleParts += counts.Sum();
            // Offering factor - 1 sheets means a full placement already saves at least one sheet.
            CoreNestingV2ProductionExecution execution = CoreNestingV2ProductionPipeline.Run(
                sample,
                new[] { stock with { Quantity = factor - 1 } },
                settings,
                ct,
                false,
                true,
                performanceMode,
                null);
            preprocessing.Add(execution.Preprocessing);
            CoreNestingV2Result candidate = execution.Result;
            if (candidate.Unplaced.Count != 0 || candidate.PlacedCount != counts.Sum() || candidate.UsedSheetCount >= factor)
                continue;
            PatternBatchResearch.ValidateSheets(candidate.Sheets, rows, counts, settings, false, execution.SearchOptions.UseTargetedRotationRescue);
            PatternBatchResearch.Pattern[] replacement = candidate.Sheets
                .Where(s => s.IsUsed)
                .OrderBy(s => s.Index)
                .Select(s => PatternBatchResearch.CapturePattern(s, rows, parts.Count))
                .ToArray();
            // Rechecks that the captured patterns hold exactly the requested counts before the run
            // is replaced.
            if (!Enumerable.Range(0, parts.Count).Select(i => replacement.Sum(p => p.Counts[i])).SequenceEqual(counts))
                continue;
            // For 7 repetitions at factor 3, two groups use the new patterns and one repetition
            // keeps the old one; a two-sheet replacement saves (3 - 2) × 2 = 2 sheets.
            int groups = run.Repetitions / factor, remainder = run.Repetitions % factor;
            additions.Remove(run);
            additions.Add(new PatternBatchResearch.Run(replacement, groups));
            if (remainder > 0)
                additions.Add(new PatternBatchResearch.Run(new[] { pattern }, remainder));
            improved++;
            sheetsSaved += (factor - replacement.Length) * groups;
        }
        // Without an accepted candidate the input runs are returned unchanged, but attempt and
        // sample counts still report the work done.
        if (improved == 0)
            return new Result(runs.ToList(), new SparsePatternRefinementMetrics(attempts, 0, sampleParts, 0), preprocessing.ToArray());
        // Replacement runs can hold several patterns, so each pattern becomes its own run carrying
        // the run's repetitions.
        List<PatternBatchResearch.Run> refined = additions.SelectMany(r => r.Patterns.Select(p => new PatternBatchResearch.Run(new[] { p }, r.Repetitions))).OrderByDescending(r => r.Patterns[0].Area).ToList();
        return new Result(refined, new SparsePatternRefinementMetrics(attempts, improved, sampleParts, sheetsSaved), preprocessing.ToArray());
    }
}
