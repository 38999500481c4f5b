/*
 * Nests a large batch of parts on a single sheet type by nesting small seed subsets, turning the
 * resulting sheets into reusable patterns, and repeating those patterns across many sheets. Nest
 * sets up the work context and NestCore runs the rounds: AllocateSeedCounts picks a seed, the
 * production pipeline nests it, CapturePattern records each sheet, and MaximumRepetitions with
 * Consume decide how often the patterns can repeat against the shared remaining counts. ReplayRuns
 * then rebuilds the repeated sheets, the leftover tail is nested into the open sheets, and
 * Renumber gives every part copy its own instance id. Whenever the input or a round cannot meet
 * these rules, the whole batch is nested by the ordinary production pipeline instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RalveTo.Core;
using RalveTo.Nesting.Text;

namespace RalveTo.Nesting;

/// <summary>
/// Entry point for pattern-based batch nesting; every failure path either throws or returns a
/// result marked as using the ordinary pipeline.
/// </summary>
public static class PatternBatchResearch
{
    /// <summary>
    /// Patterns whose placed area is below this fraction of the median pattern area count as sparse
    /// in FilterSparsePatterns.
    /// </summary>
    internal const double SparsePatternShare = 0.75;

    /// <summary>
    /// Returns the batch execution, adding a resource usage report only when this call created the
    /// work context itself.
    /// </summary>
    public static PatternBatchExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> stock,
        NestingSettings settings,
        PatternBatchOptions? options = null,
        CancellationToken token = default,
        Action<PatternBatchRound>? progress = null,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal,
        bool enableDiagnostics = false)
    {
        // Resources are resolved from the current machine and the requested performance mode; the
        // experiment flag picks between two ways of resolving them.
        NestingMachineResources machine = NestingResourcePolicy.CaptureMachineResources();
        // A new context is created only when none is current, so a nested call reuses the caller's
        // context and leaves resource reporting to it.
        NestingResourceDecision decision = NestingSchedulingExperiment.Enabled
            ? NestingResourcePolicy.ResolveLogicalResources(machine, performanceMode)
            : NestingResourcePolicy.Resolve(machine, performanceMode);
        using NestingWorkContext? context = NestingWorkContext.Current == null
            ? new NestingWorkContext(decision, true, null, null)
            : null;
        using IDisposable scope = NestingWorkContext.Phase(NestingText.BatchScope());
        // The phase scope above stays open for the whole core run, because the using declarations
        // dispose only when this method returns.
        PatternBatchExecution execution = NestCore(parts, stock, settings, options, token, progress, performanceMode, enableDiagnostics);
        // With no context of its own, the result goes back unchanged, since the outer owner
        // reports resources.
        if (context == null)
        {
            return execution;
        }

        // The report is taken after NestCore finishes and while the context is still undisposed,
        // so it covers the whole batch.
        return execution with { Result = execution.Result with { ResourceUsage = context.Report() } };
    }

    /// <summary>
    /// Runs the seed rounds, the replay and the tail, and drops to the ordinary pipeline whenever
    /// the batch rules cannot hold.
    /// </summary>
    private static PatternBatchExecution NestCore(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> stock,
        NestingSettings settings,
        PatternBatchOptions? options,
        CancellationToken token,
        Action<PatternBatchRound>? progress,
        NestingPerformanceMode performanceMode,
        bool enableDiagnostics)
    {
        Stopwatch totalTimer = Stopwatch.StartNew();
        List<CoreNestingV2PreprocessingMetrics> preprocessing = [];
        // Default options use seeds of 600 parts, at most 8 rounds, the RecycleTail mode and no
        // mixed-sheet finish.
        options ??= new PatternBatchOptions(600, 8, PatternBatchMode.RecycleTail, false);
        // Seeds need at least 2 and at most 600 parts, and the round count must lie between 1 and
        // 16; an undefined mode is rejected as well.
        if (options.SeedSize is < 2 or > 600
            || options.MaximumSeedRounds is < 1 or > 16
            || !Enum.IsDefined(options.Mode))
        {
            throw new ArgumentOutOfRangeException(NestingText.InvalidOptions());
        }

        token.ThrowIfCancellationRequested();

        // Runs the ordinary production pipeline on the original input. Its result keeps zero
        // rounds, sheets and patterns, carries the given reason, and reports the batch timer as
        // both total and engine time, so any time spent earlier is included.
        PatternBatchExecution Fallback(string reason)
        {
            NestingTimeObservation.Stage(NestingText.TimeChannel(), NestingText.FallbackStage());
            CoreNestingV2ProductionExecution fallback = CoreNestingV2ProductionPipeline.Run(
                parts, stock, settings, token, enableDiagnostics, true, performanceMode, null, false);
            preprocessing.Add(fallback.Preprocessing);
            PatternBatchExecution fallbackExecution = new(
                fallback.Result with { TotalElapsed = totalTimer.Elapsed, EngineElapsed = totalTimer.Elapsed },
                fallback.SearchOptions,
                Array.Empty<PatternBatchRound>(),
                0,
                0,
                0,
                true,
                reason)
            {
                PreprocessingPasses = preprocessing.ToArray()
            };
            return fallbackExecution;
        }

        // A non-null reason means the input breaks a batch rule and goes straight to the ordinary
        // pipeline.
        string? unsupported = UnsupportedReason(parts, stock, settings);
        if (unsupported != null)
        {
            return Fallback(unsupported);
        }

        // When all copies fit into one seed, patterns would gain nothing. For example, 500 copies
        // with a seed size of 600 go straight to the ordinary pipeline.
        if (parts.Sum(part => (long)part.Quantity) <= options.SeedSize)
        {
            return Fallback(NestingText.TooFewParts());
        }

        // The three optimized modes hand the whole job to the portfolio search and skip the round
        // loop below.
        if (options.Mode is PatternBatchMode.Optimized or PatternBatchMode.OptimizedRelaxed or PatternBatchMode.OptimizedCanonical)
        {
            return PatternPortfolioResearch.Nest(parts, stock, settings, options, token, progress, performanceMode, enableDiagnostics);
        }

        // Templates copy each row with zero tolerances, not optional, the default priority group
        // and no tolerance copy, and calculation geometry is carried over when present.
        // Outline.ToArray gives each template its own outline array.
        PartShape[] templates = parts
            .Select(part => PartShape.Create(
                part.Id,
                part.Outline.ToArray(),
                part.Holes,
                part.Quantity,
                part.Symmetry,
                part.Priority,
                part.GrainLocked,
                0,
                0,
                false,
                part.Thickness,
                NestingText.DefaultPriorityGroup(),
                part.GroupingMode,
                part.GroupWasteAllowancePercent,
                ToleranceCopyKind.None,
                part.Material,
                part.SourceGeometry))
            .Select((part, index) => parts[index].CalculationOriginal is { } original
                ? part.WithCalculationGeometry(part, original)
                : part)
            .ToArray();
        // The protection layer learns how the templates map to the original rows before any run
        // starts.
        NestingRunProtection.DeclareActiveRows(templates, parts);
        // Dictionary lookups on arrays use reference equality, so a placed part maps back to its
        // row only when it carries the same outline array instance as its template.
        Dictionary<Point2D[], int> rows = templates
            .Select((part, index) => (Outline: part.Outline, Row: index))
            .ToDictionary(row => row.Outline, row => row.Row);
        // Tracks copies still to place per row; rounds and Consume lower it, and the tail takes
        // whatever is left.
        int[] remaining = parts.Select(part => part.Quantity).ToArray();
        double[] areas = templates.Select(part => part.Area).ToArray();
        List<Run> runs = [];
        List<PatternBatchRound> rounds = [];
        int usedSheets = 0;
        int patternCount = 0;
        // Sheet budget is the smaller of the stock quantity and the settings limit, for example 50
        // in stock with a limit of 40 gives 40.
        int sheetLimit = Math.Min(stock[0].Quantity, settings.MaxSheetInstances);
        // Every run in this batch, including seeds, replay checks and the tail, uses these
        // settings with evolutionary search turned off.
        NestingSettings runSettings = settings with { UseEvolutionarySearch = false };
        CoreNestingV2SearchOptions? searchOptions = null;

        // Rounds continue only while more copies remain than one seed holds; the rest are placed
        // by the tail step.
        for (int round = 1; round <= options.MaximumSeedRounds && remaining.Sum() > options.SeedSize; round++)
        {
            token.ThrowIfCancellationRequested();
            // DenseWholeSeed passes template areas so that ties in seed allocation are spread
            // across part sizes.
            int[] seed = AllocateSeedCounts(remaining, options.SeedSize, options.Mode == PatternBatchMode.DenseWholeSeed ? areas : null);
            PartShape[] seedParts = templates
                .Select((part, index) => (Part: part, Row: index))
                .Where(item => seed[item.Row] > 0)
                .Select(item => item.Part.With(seed[item.Row], null, null, null, null, null, null, null, null, null, null, null, null))
                .ToArray();
            // Each seed run may use only the sheets not yet claimed by earlier runs; once none are
            // left the loop stops.
            int available = sheetLimit - usedSheets;
            if (available <= 0)
            {
                break;
            }

            Stopwatch roundTimer = Stopwatch.StartNew();
            // The seed is nested on a copy of the single sheet definition limited to the available
            // sheets. When run protection is active, a callback checks each intermediate result,
            // allowing fewer parts than the seed.
            CoreNestingV2ProductionExecution seedRun = CoreNestingV2ProductionPipeline.Run(
                seedParts,
                new SingleItemList<SheetDefinition>(stock[0] with { Quantity = available }),
                runSettings,
                token,
                enableDiagnostics,
                true,
                performanceMode,
                NestingRunProtection.Active
                    ? new Action<CoreNestingV2Result, CoreNestingV2SearchOptions>((result, search) =>
                        ValidateSheets(result.Sheets, rows, seed, runSettings, true, search.UseTargetedRotationRescue))
                    : null,
                options.FinishMixedSheets);
            preprocessing.Add(seedRun.Preprocessing);
            searchOptions = seedRun.SearchOptions;
            // Patterns are only valid when the seed placed completely, because every copy of a
            // pattern must hold exactly its counted parts.
            if (seedRun.Result.UnplacedRequiredCount != 0 || seedRun.Result.PlacedCount != seed.Sum())
            {
                return Fallback(NestingText.SeedIncomplete());
            }

            // Before capture, the seed sheets must hold exactly the seed counts and pass the
            // layout safety checks.
            ValidateSheets(seedRun.Result.Sheets, rows, seed, runSettings, false, searchOptions.UseTargetedRotationRescue);
            // Used sheets are captured in index order, so replay repeats patterns in the order the
            // seed produced them.
            Pattern[] patterns = seedRun.Result.Sheets
                .Where(sheet => sheet.IsUsed)
                .OrderBy(sheet => sheet.Index)
                .Select(sheet => CapturePattern(sheet, rows, parts.Count))
                .ToArray();
            if (patterns.Length == 0)
            {
                return Fallback(NestingText.NoPatterns());
            }

            // RecycleTail drops the pattern with the least placed area, and on a tie the one with
            // the higher index. Its parts stay in remaining for a later round or the tail.
            if (options.Mode == PatternBatchMode.RecycleTail && patterns.Length > 1)
            {
                int sparse = Enumerable.Range(0, patterns.Length)
                    .OrderBy(index => patterns[index].Area)
                    .ThenByDescending(index => index)
                    .First();
                patterns = patterns.Where((_, index) => index != sparse).ToArray();
            }
            else if (options.Mode == PatternBatchMode.DenseWholeSeed && round <= options.MaximumSeedRounds - 2)
            {
                // Dense filtering is skipped in the last two rounds, so late rounds keep every
                // pattern they produced.
                patterns = FilterSparsePatterns(patterns, remaining, parts.Count, available);
            }

            // Counts for one pass through all kept patterns; the repetition count is the number of
            // such passes.
            int[] counts = SumCounts(patterns, parts.Count);
            // Repetitions are capped by remaining copies per row and by how many full passes fit
            // in the available sheets. For example, 30 available sheets and 4 patterns give at
            // most 7 passes.
            int repetitions = MaximumRepetitions(remaining, counts, available / patterns.Length);
            if (repetitions <= 0)
            {
                break;
            }

            // The counts are subtracted for all repetitions at once; Consume throws if that would
            // drive any row below zero.
            Consume(remaining, counts, repetitions);
            runs.Add(new Run(patterns, repetitions));
            // Each repetition uses one sheet per pattern, and the checked sum throws on overflow
            // instead of wrapping.
            usedSheets = checked(usedSheets + patterns.Length * repetitions);
            patternCount += patterns.Length;
            roundTimer.Stop();
            PatternBatchRound batchRound = new(
                round,
                seed.Sum(),
                seedRun.Result.UsedSheetCount,
                patterns.Length,
                repetitions,
                remaining.Sum(),
                roundTimer.Elapsed.TotalSeconds)
            {
                MixedSheetFinish = seedRun.Result.PackingFinish?.MixedSheets
            };
            rounds.Add(batchRound);
            progress?.Invoke(batchRound);
            if (NestingTimeObservation.Enabled(NestingText.TimeChannel()))
            {
                NestingTimeObservation.ReportProgress(
                    NestingText.TimeChannel(),
                    NestingText.SeedRoundStage(),
                    NestingTimePlan.EstimateGeometryWork(seedParts, null),
                    roundTimer.Elapsed.TotalSeconds,
                    NestingTimePlan.EstimateIterativeWork(templates, remaining, options.SeedSize, options.MaximumSeedRounds - round).Work,
                    parts.Sum(part => (long)part.Quantity));
            }
        }

        // A missing search option means no round ran a seed, and too many remaining copies means
        // the rounds ended early; either way the batch is abandoned.
        if (searchOptions == null || remaining.Sum() > options.SeedSize)
        {
            return Fallback(NestingText.RoundsIncomplete());
        }

        Stopwatch? replayTimer = NestingTimeObservation.Enabled(NestingText.TimeChannel()) ? Stopwatch.StartNew() : null;
        // Replay builds the real sheets from the recorded runs, using the same sheet budget as the
        // rounds.
        List<SheetInstance> sheets = ReplayRuns(runs, templates, stock[0], runSettings, sheetLimit, token);
        if (replayTimer != null)
        {
            NestingTimeObservation.CopyProgress(
                NestingText.TimeChannel(),
                parts.Sum(part => (long)part.Quantity) - remaining.Sum(),
                replayTimer.Elapsed.TotalSeconds,
                NestingTimePlan.EstimateGeometryWork(templates, remaining),
                0L);
        }

        // Replayed sheets are handed to the protection layer before the tail changes them.
        NestingRunProtection.CaptureActive(sheets, NestingText.ReplayStage(), true);
        int tailCount = remaining.Sum();
        if (tailCount > 0)
        {
            // The tail holds one template per row that still has copies, with its quantity set to
            // the remaining count.
            PartShape[] tail = templates
                .Select((part, index) => (Part: part, Row: index))
                .Where(item => remaining[item.Row] > 0)
                .Select(item => item.Part.With(remaining[item.Row], null, null, null, null, null, null, null, null, null, null, null, null))
                .ToArray();
            // Only the last used sheet and the unused sheets are open to the tail, so every other
            // repeated pattern sheet stays as replayed. When no sheet is used, LastOrDefault is
            // null and only unused sheets qualify.
            SheetInstance[] used = sheets.Where(sheet => sheet.IsUsed).ToArray();
            SheetInstance[] open = sheets.Where(sheet => !sheet.IsUsed || ReferenceEquals(sheet, used.LastOrDefault())).ToArray();
            if (open.Length != 0)
            {
                Stopwatch? tailTimer = NestingTimeObservation.Enabled(NestingText.TimeChannel()) ? Stopwatch.StartNew() : null;
                CoreNestingV2Result tailResult = new CoreNestingV2Engine(true, searchOptions)
                    .Nest(tail, open, runSettings, token, false, null, false);
                tailResult = CoreNestingV2ProductionPipeline.Checkpoint(
                    tailResult, runSettings, searchOptions, CoreNestingV2CheckpointStage.EngineCompleted, token, null, null);
                if (options.FinishMixedSheets && PackingFinishPolicy.MixedSheets)
                {
                    tailResult = ProductionPackingFinish.Apply(tailResult, runSettings, searchOptions, token, false, false, true, false);
                }

                // The last used sheet is replaced by its tail version, so the result keeps all
                // other used sheets followed by the tail engine's sheets.
                sheets = used.Take(Math.Max(0, used.Length - 1)).Concat(tailResult.Sheets).ToList();
                if (tailTimer != null)
                {
                    NestingTimeObservation.ReportProgress(
                        NestingText.TimeChannel(),
                        NestingText.TailStage(),
                        NestingTimePlan.EstimateGeometryWork(tail, null),
                        tailTimer.Elapsed.TotalSeconds,
                        0d,
                        0L);
                }
            }
        }

        NestingTimeObservation.Stage(NestingText.TimeChannel(), NestingText.RenumberStage());
        int[] issued = new int[parts.Count];
        // Renumber fills issued with the number of copies placed per row; those counts drive the
        // unplaced list below.
        sheets = Renumber(sheets, templates, rows, issued, token);
        List<PartShape> unplaced = [];
        // For each row, copies from issued up to the quantity are listed as unplaced instances
        // with the next instance numbers.
        for (int row = 0; row < parts.Count; row++)
        {
            for (int copy = issued[row]; copy < parts[row].Quantity; copy++)
            {
                unplaced.Add(Instance(templates[row], copy));
            }
        }

        // The final layout may place fewer copies than ordered but never more, and it must pass
        // the layout safety checks.
        ValidateSheets(sheets, rows, parts.Select(part => part.Quantity).ToArray(), runSettings, true, searchOptions.UseTargetedRotationRescue);
        // Used sheets must stay within the budget and sheet indexes must be unique across the
        // list.
        if (sheets.Count(sheet => sheet.IsUsed) > sheetLimit
            || sheets.Select(sheet => sheet.Index).Distinct().Count() != sheets.Count)
        {
            throw new InvalidOperationException(NestingText.SheetsInvalid());
        }

        totalTimer.Stop();
        PatternBatchExecution execution = new(
            new CoreNestingV2Result(
                sheets,
                unplaced,
                totalTimer.Elapsed,
                totalTimer.Elapsed,
                0,
                0,
                0,
                new GeometryCacheProfile(default, default, default, default))
            {
                UseVerifiedRemnantMetrics = true
            },
            searchOptions,
            rounds,
            usedSheets,
            patternCount,
            tailCount,
            false,
            null)
        {
            PreprocessingPasses = preprocessing.ToArray()
        };
        return execution;
    }

    /// <summary>
    /// Returns null when batch nesting can run, otherwise the text of the first rule the input
    /// breaks.
    /// </summary>
    internal static string? UnsupportedReason(IReadOnlyList<PartShape> parts, IReadOnlyList<SheetDefinition> stock, NestingSettings settings)
    {
        // Keeping the total copy count within int range lets the later integer sums over
        // quantities run without overflow.
        if (parts.Count == 0 || parts.Sum(part => (long)part.Quantity) > int.MaxValue)
        {
            return NestingText.PartCountUnsupported();
        }

        if (parts.Any(part => part.Quantity <= 0))
        {
            return NestingText.QuantityUnsupported();
        }

        // Only a single stock entry without a Stock value, with at least one sheet and a positive
        // sheet limit, is allowed.
        if (stock.Count != 1 || stock[0].Stock is not null || stock[0].Quantity < 1 || settings.MaxSheetInstances < 1)
        {
            return NestingText.StockUnsupported();
        }

        if (parts.Any(part => part.PlusTolerance != 0
            || part.MinusTolerance != 0
            || part.IsOptional
            || part.ToleranceCopyKind != ToleranceCopyKind.None
            || part.PriorityGroup.Length != 0
            || part.GroupingMode == PartGroupingMode.RequireSameSheet))
        {
            return NestingText.PartOptionsUnsupported();
        }

        // All parts must share one priority value.
        if (parts.Select(part => part.Priority).Distinct().Count() != 1)
        {
            return NestingText.PriorityUnsupported();
        }

        // Single throws unless the stock yields exactly one candidate sheet; that sheet must
        // accept every part.
        SheetInstance sheet = DeferredSheetStock.CreateCandidates(stock, settings).Single();
        if (parts.Any(part => !sheet.Accepts(part)))
        {
            return NestingText.SheetRejectsPart();
        }

        return CoreNestingV2ProductionPipeline.CanHandle(parts, settings, out string? reason) ? null : reason;
    }

    /// <summary>
    /// Splits a budget across rows in proportion to the quantities and returns counts per row that
    /// never add up to more than the budget.
    /// </summary>
    internal static int[] AllocateSeedCounts(int[] quantities, int budget, double[]? areas = null)
    {
        if (budget < 1 || quantities.Any(quantity => quantity < 0))
        {
            throw new ArgumentOutOfRangeException(NestingText.SeedBudgetParameter());
        }

        if (areas != null && areas.Length != quantities.Length)
        {
            throw new ArgumentException(NestingText.AreaCountMismatch(), NestingText.AreasParameter());
        }

        // Totals are summed as long so that large quantities cannot overflow.
        long total = quantities.Sum(quantity => (long)quantity);
        if (total <= budget)
        {
            return quantities.ToArray();
        }

        // Seeding the fold with zero works because the divisor of 0 and q is q. Quantities 6 and 4
        // give a divisor of 2.
        int gcd = quantities.Aggregate(0, GreatestCommonDivisor);
        long units = total / gcd;
        // When whole multiples of the reduced ratio fit, the ratio is kept exactly. For example, 6
        // and 4 with budget 5 reduce to 3 and 2, giving 5 units and a multiplier of 1, so the
        // result is 3 and 2.
        if (units <= budget)
        {
            int multiplier = (int)(budget / units);
            return quantities.Select(quantity => quantity / gcd * multiplier).ToArray();
        }

        // Otherwise each row first gets the floor of its share, and leftover slots go by largest
        // remainder. For example, 7 and 3 with budget 4 give floors of 2 and 1 with remainders 8
        // and 2, so row 0 gets the last slot and the result is 3 and 1.
        int[] counts = quantities.Select(quantity => (int)((long)quantity * budget / total)).ToArray();
        int left = budget - counts.Sum();
        // Rows with equal remainders form a group, and groups with larger remainders are served
        // first.
        foreach (IGrouping<long, int> group in Enumerable.Range(0, quantities.Length)
            .GroupBy(index => (long)quantities[index] * budget % total)
            .OrderByDescending(group => group.Key))
        {
            if (left <= 0)
            {
                break;
            }

            int[] members = group.OrderBy(index => index).ToArray();
            // Without areas, or when the whole group fits, slots go to the members in row order,
            // and the group is cut off once the slots run out.
            if (members.Length <= left || areas == null)
            {
                foreach (int index in members.Take(left))
                {
                    counts[index]++;
                }

                left -= Math.Min(left, members.Length);
            }
            else
            {
                // With areas, members are ranked from largest to smallest area, and the picks are
                // spread evenly over that ranking.
                int[] ranked = members
                    .OrderByDescending(index => areas[index])
                    .ThenBy(index => index)
                    .ToArray();
                for (int step = 0; step < left; step++)
                {
                    // The pick for each step is the midpoint of its share of the ranking. With 5
                    // ranked members and 2 slots, the picks are ranked positions 1 and 3.
                    counts[ranked[(int)((2L * step + 1L) * ranked.Length / (2L * left))]]++;
                }

                left = 0;
            }
        }

        return counts;
    }

    /// <summary>
    /// Drops patterns with low placed area, but only when the dense ones alone can still be
    /// repeated at least twice.
    /// </summary>
    internal static Pattern[] FilterSparsePatterns(Pattern[] patterns, int[] remaining, int rowCount, int available)
    {
        if (patterns.Length < 2)
        {
            return patterns;
        }

        // With an even count this takes the upper middle value. Areas 10, 40, 50 and 60 give a
        // median of 50.
        double[] ordered = patterns.Select(pattern => pattern.Area).Order().ToArray();
        double median = ordered[ordered.Length / 2];
        // Keeps patterns with area at least 0.75 times the median; with a median of 50, the
        // threshold is 37.5 and only the pattern of area 10 is dropped.
        Pattern[] dense = patterns.Where(pattern => pattern.Area >= median * SparsePatternShare).ToArray();
        // When filtering removes nothing or everything, the original patterns are kept.
        if (dense.Length == patterns.Length || dense.Length == 0)
        {
            return patterns;
        }

        // The dense set has fewer patterns, so the sheet limit per pass is recomputed for it.
        if (MaximumRepetitions(remaining, SumCounts(dense, rowCount), available / dense.Length) < 2)
        {
            return patterns;
        }

        return dense;
    }

    /// <summary>
    /// Euclid's remainder loop; with a zero argument it returns the other value, for example 0 and
    /// 6 give 6.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        while (right != 0)
        {
            int previous = right;
            right = left % right;
            left = previous;
        }

        return left;
    }

    /// <summary>
    /// Returns how many times the counts fit into the remaining copies, capped by limit. For
    /// example, remaining 10 and 7 with counts 3 and 2 and limit 5 give 3.
    /// </summary>
    internal static int MaximumRepetitions(int[] remaining, int[] counts, int limit)
    {
        if (remaining.Length != counts.Length
            || remaining.Any(value => value < 0)
            || counts.Any(value => value < 0)
            || limit < 0)
        {
            throw new ArgumentException(NestingText.RepetitionArguments());
        }

        // Starting at the limit means an empty or all-zero count array would leave the limit
        // unchanged; the flag below turns that case into zero instead.
        int repetitions = limit;
        bool any = false;
        for (int row = 0; row < counts.Length; row++)
        {
            if (counts[row] > 0)
            {
                any = true;
                repetitions = Math.Min(repetitions, remaining[row] / counts[row]);
            }
        }

        // Rows with a zero count impose no cap, and all-zero counts yield 0 so an empty pattern
        // set is never repeated.
        return any ? repetitions : 0;
    }

    /// <summary>
    /// Subtracts counts times repetitions from remaining in place, after checking that this many
    /// repetitions actually fit.
    /// </summary>
    internal static void Consume(int[] remaining, int[] counts, int repetitions)
    {
        // The check reuses MaximumRepetitions with the requested value as the limit, so any row
        // that would go negative makes the result smaller and triggers the throw.
        if (repetitions < 0 || MaximumRepetitions(remaining, counts, repetitions) != repetitions)
        {
            throw new InvalidOperationException(NestingText.RepetitionUnavailable());
        }

        for (int row = 0; row < remaining.Length; row++)
        {
            // The checked product throws instead of wrapping if a count times repetitions exceeds
            // int range.
            remaining[row] -= checked(counts[row] * repetitions);
        }
    }

    /// <summary>
    /// Adds up the per-row counts of all patterns, with checked addition.
    /// </summary>
    private static int[] SumCounts(IEnumerable<Pattern> patterns, int rowCount)
    {
        int[] counts = new int[rowCount];
        foreach (Pattern pattern in patterns)
        {
            for (int row = 0; row < rowCount; row++)
            {
                counts[row] = checked(counts[row] + pattern.Counts[row]);
            }
        }

        return counts;
    }

    /// <summary>
    /// Records a sheet's placements relative to its origin, with per-row counts and the sheet's
    /// placed area.
    /// </summary>
    internal static Pattern CapturePattern(SheetInstance sheet, Dictionary<Point2D[], int> rows, int rowCount)
    {
        // The rows lookup throws KeyNotFoundException for any part whose outline array is not a
        // template's outline.
        Placement[] placements = sheet.Placed
            .Select(placed => new Placement(
                rows[placed.Candidate.Part.Outline],
                placed.Candidate.AngleDegrees,
                placed.MinX - sheet.OriginX,
                placed.MinY - sheet.OriginY))
            .ToArray();
        int[] counts = new int[rowCount];
        foreach (Placement placement in placements)
        {
            counts[placement.Row]++;
        }

        // The source origin is kept so replay can first check the pattern on a sheet at the same
        // origin it was nested on.
        return new Pattern(placements, counts, sheet.PlacedArea)
        {
            SourceOriginX = sheet.OriginX,
            SourceOriginY = sheet.OriginY
        };
    }

    /// <summary>
    /// Rebuilds every repetition of every run on new sheets, always filling the last sheet in the
    /// list. Parts get sequential instance numbers per row, and the running count continues across
    /// runs.
    /// </summary>
    internal static List<SheetInstance> ReplayRuns(
        List<Run> runs,
        PartShape[] templates,
        SheetDefinition definition,
        NestingSettings settings,
        int sheetLimit,
        CancellationToken token)
    {
        // The candidate list starts from the definition limited to the sheet budget, and more
        // sheets are appended below as needed.
        List<SheetInstance> sheets = DeferredSheetStock.CreateCandidates(
            new SingleItemList<SheetDefinition>(definition with { Quantity = sheetLimit }),
            settings);
        int[] issued = new int[templates.Length];
        // Reference comparison makes each pattern object go through the probe check only on its
        // first use, even if another pattern has equal contents.
        HashSet<Pattern> verified = new(ReferenceEqualityComparer.Instance);
        foreach (Run run in runs)
        {
            for (int repetition = 0; repetition < run.Repetitions; repetition++)
            {
                foreach (Pattern pattern in run.Patterns)
                {
                    token.ThrowIfCancellationRequested();
                    // The target is the last sheet in the list, and it must still be empty,
                    // because each pattern fills one whole sheet.
                    SheetInstance sheet = sheets[sheets.Count - 1];
                    if (sheet.IsUsed)
                    {
                        throw new InvalidOperationException(NestingText.ReplaySheetUsed());
                    }

                    // The probe places the pattern at its source origin, so an unsafe pattern is
                    // reported apart from offset effects on the target sheet.
                    if (verified.Add(pattern))
                    {
                        SheetInstance probe = SheetInstance.CreateSingle(
                            sheet.Width,
                            sheet.Height,
                            sheet.MarginLeft,
                            sheet.MarginRight,
                            sheet.MarginBottom,
                            sheet.MarginTop,
                            sheet.Thickness,
                            0,
                            pattern.SourceOriginX,
                            pattern.SourceOriginY,
                            sheet.Priority,
                            sheet.Material,
                            sheet.Stock,
                            sheet.CuttingToolDiameter,
                            sheet.CuttingGap);
                        foreach (Placement placement in pattern.Placements)
                        {
                            probe.Add(PlacedPart.Create(
                                Candidate.Create(templates[placement.Row], placement.Angle),
                                probe.OriginX + placement.X,
                                probe.OriginY + placement.Y));
                        }

                        FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(probe), settings);
                        if (!safety.IsSafe)
                        {
                            throw NestingFailureEvidence.Attach(
                                new InvalidOperationException(
                                    $"{NestingText.PatternUnsafe()}{safety.CollisionCount}{NestingText.EdgeViolations()}{safety.EdgeViolationCount}{NestingText.PatternMaterialViolations()}{safety.MaterialViolationCount}{NestingText.SentenceEnd()}"),
                                new[] { probe });
                        }
                    }

                    // Copies are placed at the target origin plus the recorded offsets, and each
                    // one takes the next instance number for its row.
                    foreach (Placement placement in pattern.Placements)
                    {
                        sheet.Add(PlacedPart.Create(
                            Candidate.Create(Instance(templates[placement.Row], issued[placement.Row]++), placement.Angle),
                            sheet.OriginX + placement.X,
                            sheet.OriginY + placement.Y));
                    }

                    // Moving to a new origin can shift floating-point coordinates so that a safe
                    // pattern turns unsafe; in that case the sheet is rebuilt by Relocate.
                    if (!FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(sheet), settings).IsSafe)
                    {
                        try
                        {
                            sheets[sheets.Count - 1] = sheet = Relocate(sheet, pattern, settings, token);
                        }
                        catch (InvalidOperationException exception)
                        {
                            throw NestingFailureEvidence.Attach(exception, sheets);
                        }
                    }

                    // When the filled sheet reports further sheets, one new sheet with the next
                    // index is appended and the count on the filled sheet is cleared.
                    if (sheet.DeferredSheetCount > 0)
                    {
                        SheetInstance next = DeferredSheetStock.CreateFromStart(sheet, sheet.Index + 1);
                        sheet.DeferredSheetCount = 0;
                        sheets.Add(next);
                    }
                }
            }
        }

        return sheets;
    }

    /// <summary>
    /// Rebuilds the sheet part by part and moves each part by at most a few floating-point steps
    /// until it fits; it throws when a part has no safe spot.
    /// </summary>
    private static SheetInstance Relocate(SheetInstance sheet, Pattern pattern, NestingSettings settings, CancellationToken token)
    {
        // Parts are added back to this clone in their original order, and each is checked only
        // against the parts already added.
        SheetInstance relocated = DeferredSheetStock.Clone(sheet);
        // The sheet's resolved gap, based on the minimum gap setting, applies to every fit and
        // clash test below.
        double gap = sheet.ResolveGap(settings.MinGap);
        foreach (PlacedPart placed in sheet.Placed)
        {
            token.ThrowIfCancellationRequested();
            PlacedPart? accepted = null;
            foreach ((double x, double y) in RelocationCandidates(
                placed.MinX,
                placed.MinY,
                pattern.SourceOriginX,
                pattern.SourceOriginY,
                sheet.OriginX,
                sheet.OriginY))
            {
                // A position is rejected if the part's box leaves the usable area, if the sheet
                // boundary rejects it, or if it does not fit among the parts placed so far.
                Candidate candidate = placed.Candidate;
                if (x < relocated.MinX
                    || y < relocated.MinY
                    || x + candidate.Width > relocated.MinX + relocated.EffectiveWidth
                    || y + candidate.Height > relocated.MinY + relocated.EffectiveHeight
                    || !relocated.FitsBoundary(candidate, x, y)
                    || !Collision.Fits(candidate, x, y, relocated.Placed, gap, settings.AllowHoleNesting))
                {
                    continue;
                }

                // A second, explicit clash check against each placed part is required before the
                // position is accepted.
                PlacedPart trial = PlacedPart.Create(candidate, x, y);
                if (!relocated.Placed.Any(other => Collision.Clash(other.Candidate, other.MinX, other.MinY, trial, gap, settings.AllowHoleNesting)))
                {
                    accepted = trial;
                    break;
                }
            }

            // A part with no accepted candidate makes the whole relocation fail, naming the sheet
            // by its 1-based number and the part id.
            if (accepted == null)
            {
                throw new InvalidOperationException(
                    $"{NestingText.RelocationFailed()}{sheet.Index + 1}{NestingText.RelocationPart()}{placed.Candidate.Part.Id}{NestingText.SentenceEnd()}");
            }

            relocated.Add(accepted);
        }

        // The relocated sheet as a whole must pass the same safety check that the original failed.
        if (!FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(relocated), settings).IsSafe)
        {
            throw new InvalidOperationException($"{NestingText.RelocationUnsafe()}{sheet.Index + 1}{NestingText.SentenceEnd()}");
        }

        return relocated;
    }

    /// <summary>
    /// Yields the original position first, then rings of offsets at 1 to 8 steps, each ring with 8
    /// neighbours, so 65 candidates in all.
    /// </summary>
    private static IEnumerable<(double X, double Y)> RelocationCandidates(
        double x,
        double y,
        double sourceX,
        double sourceY,
        double targetX,
        double targetY)
    {
        yield return (x, y);
        // The step is the largest spacing between doubles at the part, source origin and target
        // origin, so each step moves at least one representable value at the largest of these
        // magnitudes.
        double stepX = Math.Max(Ulp(x), Math.Max(Ulp(sourceX), Ulp(targetX)));
        double stepY = Math.Max(Ulp(y), Math.Max(Ulp(sourceY), Ulp(targetY)));
        // Each ring tries horizontal moves first, then vertical ones, then the four diagonals.
        for (int step = 1; step <= 8; step++)
        {
            double left = x - step * stepX;
            double right = x + step * stepX;
            double bottom = y - step * stepY;
            double top = y + step * stepY;
            yield return (right, y);
            yield return (left, y);
            yield return (x, top);
            yield return (x, bottom);
            yield return (right, top);
            yield return (right, bottom);
            yield return (left, top);
            yield return (left, bottom);
        }
    }

    /// <summary>
    /// Clones the sheets in index order and gives every placed part a sequential instance of its
    /// row, recording the number issued per row in the issued array.
    /// </summary>
    internal static List<SheetInstance> Renumber(
        List<SheetInstance> sheets,
        PartShape[] templates,
        Dictionary<Point2D[], int> rows,
        int[] issued,
        CancellationToken token)
    {
        List<SheetInstance> renumbered = new(sheets.Count);
        // Instance numbers follow sheet index order, then placement order within each sheet.
        foreach (SheetInstance sheet in sheets.OrderBy(item => item.Index))
        {
            token.ThrowIfCancellationRequested();
            SheetInstance copy = DeferredSheetStock.Clone(sheet);
            foreach (PlacedPart placed in sheet.Placed)
            {
                // The row is found by outline array reference, so every placed part must still
                // carry its template's outline array.
                int row = rows[placed.Candidate.Part.Outline];
                // Issuing more instances than a row's quantity means some part was placed twice,
                // so the run is stopped.
                if (issued[row] >= templates[row].Quantity)
                {
                    throw new InvalidOperationException(NestingText.TooManyInstances());
                }

                int instance = issued[row]++;
                string id = InstanceId(templates[row], instance);
                // A placement is reused as it is when it already has the right id and a quantity
                // of 1; otherwise a new instance is built at the same position and angle.
                copy.Add(placed.Candidate.Part.Id == id && placed.Candidate.Part.Quantity == 1
                    ? placed
                    : PlacedPart.Create(
                        Candidate.Create(Instance(templates[row], instance), placed.Candidate.AngleDegrees),
                        placed.MinX,
                        placed.MinY));
            }

            renumbered.Add(copy);
        }

        return renumbered;
    }

    /// <summary>
    /// Builds a single-quantity copy of the template that carries the instance id.
    /// </summary>
    internal static PartShape Instance(PartShape template, int instance)
    {
        string id = InstanceId(template, instance);
        return template.With(1, null, null, null, null, null, id, null, null, null, null, null, null);
    }

    /// <summary>
    /// Templates with a quantity of 1 or less keep their own id. Otherwise the number is 1-based,
    /// so instance 0 of a template with id A and quantity 3 gets A, the separator and 1.
    /// </summary>
    private static string InstanceId(PartShape template, int instance)
    {
        if (template.Quantity <= 1)
        {
            return template.Id;
        }

        return $"{template.Id}{NestingText.InstanceSeparator()}{instance + 1}";
    }

    /// <summary>
    /// Checks that every placed part maps to a known row, is accepted by its sheet and uses a
    /// permitted angle. It then checks counts per row and whole-layout safety, and every failure
    /// throws with the sheets attached.
    /// </summary>
    internal static void ValidateSheets(
        IReadOnlyList<SheetInstance> sheets,
        Dictionary<Point2D[], int> rows,
        int[] expected,
        NestingSettings settings,
        bool allowFewer,
        bool useTargetedRotationRescue)
    {
        int[] counts = new int[expected.Length];
        foreach (SheetInstance sheet in sheets)
        {
            foreach (PlacedPart placed in sheet.Placed)
            {
                // Outlines are matched by array reference, so a copy with equal points but a
                // different array is reported as unknown.
                if (!rows.TryGetValue(placed.Candidate.Part.Outline, out int row))
                {
                    throw NestingFailureEvidence.Attach(
                        new InvalidOperationException(NestingText.UnknownOutline() + placed.Candidate.Part.Id + NestingText.SentenceEnd()),
                        sheets);
                }

                if (!sheet.Accepts(placed.Candidate.Part))
                {
                    throw NestingFailureEvidence.Attach(
                        new InvalidOperationException(NestingText.SheetRejectsPlacedPart() + placed.Candidate.Part.Id + NestingText.SentenceEnd()),
                        sheets);
                }

                // An angle passes if it is compatible, if it matches a rescue angle while rescue
                // is on, or if the part has a pair partner on the sheet. The rescue match folds
                // the difference into the range from -180 to 180 degrees, so 359.9999995 against 0
                // differs by 0.0000005 and passes.
                if (!CoreNestingV2ComplementaryPairs.CompatibleAngle(placed.Candidate.Part, placed.Candidate.AngleDegrees, settings)
                    && (!useTargetedRotationRescue
                        || !CoreNestingV2TargetedRotationRescue.RescueAnglesFor(placed.Candidate.Part, settings)
                            .Any(angle => Math.Abs((angle - placed.Candidate.AngleDegrees + 540d) % 360d - 180d) <= 1e-06))
                    && !HostFillerPairs.HasPairPartner(placed, sheet, settings))
                {
                    throw NestingFailureEvidence.Attach(
                        new InvalidOperationException(FormattableString.Invariant(FormattableStringFactory.Create(
                            NestingText.UnsupportedAngle(),
                            placed.Candidate.Part.Id,
                            placed.Candidate.AngleDegrees,
                            settings.AngleStepDegrees,
                            CoreNestingV2RotationAnalyzer.ImportAlignmentOffset(placed.Candidate.Part, settings)))),
                        sheets);
                }

                counts[row]++;
            }
        }

        for (int row = 0; row < counts.Length; row++)
        {
            // With allowFewer, a row may hold fewer copies than expected but never more; without
            // it, the count must match exactly.
            if (allowFewer ? counts[row] > expected[row] : counts[row] != expected[row])
            {
                throw NestingFailureEvidence.Attach(
                    new InvalidOperationException(
                        $"{NestingText.CountMismatch()}{row}{NestingText.CountExpected()}{expected[row]}{NestingText.CountActual()}{counts[row]}{NestingText.SentenceEnd()}"),
                    sheets);
            }
        }

        // Safety is checked last, so counting and angle errors are reported before collisions.
        FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(sheets, settings);
        if (!safety.IsSafe)
        {
            throw NestingFailureEvidence.Attach(
                new InvalidOperationException(
                    $"{NestingText.LayoutUnsafe()}{safety.CollisionCount}{NestingText.EdgeViolations()}{safety.EdgeViolationCount}{NestingText.LayoutMaterialViolations()}{safety.MaterialViolationCount}{NestingText.LayoutUnsafeEnd()}"
                    + DescribeUnsafeSheet(sheets, settings)),
                sheets);
        }
    }

    /// <summary>
    /// Finds the first used sheet that fails the safety check and describes its first faulty part
    /// or first clashing pair; it only adds detail to error messages.
    /// </summary>
    private static string DescribeUnsafeSheet(IReadOnlyList<SheetInstance> sheets, NestingSettings settings)
    {
        foreach (SheetInstance sheet in sheets.Where(item => item.IsUsed))
        {
            FinalLayoutSafetyResult safety = FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(sheet), settings);
            if (safety.IsSafe)
            {
                continue;
            }

            string header = FormattableString.Invariant(FormattableStringFactory.Create(
                NestingText.UnsafeSheetHeader(),
                sheet.Index,
                sheet.OriginX,
                sheet.OriginY,
                sheet.ResolveGap(settings.MinGap)));
            // Each part is first tested by adding it alone to a fresh clone, so edge or material
            // faults are found before pairs are examined.
            foreach (PlacedPart placed in sheet.Placed)
            {
                SheetInstance single = DeferredSheetStock.Clone(sheet);
                single.Add(placed);
                safety = FinalLayoutSafety.Validate(new SingleItemList<SheetInstance>(single), settings);
                if (!safety.IsSafe)
                {
                    return header + NestingText.UnsafeSinglePart() + Describe(placed);
                }
            }

            // Pairs are tested in index order with the sheet's resolved gap, and the first clash
            // found is reported.
            for (int first = 0; first < sheet.Placed.Count; first++)
            {
                for (int second = first + 1; second < sheet.Placed.Count; second++)
                {
                    if (Collision.Clash(
                        sheet.Placed[first].Candidate,
                        sheet.Placed[first].MinX,
                        sheet.Placed[first].MinY,
                        sheet.Placed[second],
                        sheet.ResolveGap(settings.MinGap),
                        settings.AllowHoleNesting))
                    {
                        return header + NestingText.UnsafePair() + Describe(sheet.Placed[first]) + NestingText.PairSeparator() + Describe(sheet.Placed[second]);
                    }
                }
            }

            // When neither a single part nor a pair explains the failure, only the sheet header is
            // returned.
            return header;
        }

        return NestingText.NoUnsafeSheet();
    }

    /// <summary>
    /// Returns the larger of the gaps to the next and previous doubles. For 1.0 these are about
    /// 2.2e-16 and 1.1e-16, so the result is about 2.2e-16.
    /// </summary>
    internal static double Ulp(double value)
    {
        return Math.Max(Math.BitIncrement(value) - value, value - Math.BitDecrement(value));
    }

    internal static string Describe(PlacedPart placed)
    {
        return FormattableString.Invariant(FormattableStringFactory.Create(
            NestingText.PlacementDescription(),
            placed.Candidate.Part.Id,
            placed.Candidate.AngleDegrees,
            placed.MinX,
            placed.MinY,
            placed.MaxX,
            placed.MaxY));
    }

    /// <summary>
    /// Row is the template index, and X and Y are offsets of the part's minimum corner from the
    /// sheet origin.
    /// </summary>
    internal sealed record Placement(int Row, double Angle, double X, double Y);

    /// <summary>
    /// Counts holds copies per row for one sheet, and Area is the sheet's placed area, which the
    /// sparse tests compare.
    /// </summary>
    internal sealed record Pattern(Placement[] Placements, int[] Counts, double Area)
    {
        internal double SourceOriginX { get; init; }

        internal double SourceOriginY { get; init; }
    }

    /// <summary>
    /// One pass places each pattern on its own sheet, in order, and the pass is repeated
    /// Repetitions times.
    /// </summary>
    internal sealed record Run(Pattern[] Patterns, int Repetitions);
}
