/*
 * Decides whether a nesting job should run through pattern batching, and runs it when it should.
 * `Enabled` is read from an async-local override first and otherwise from an environment variable.
 * `ShouldTry` combines that switch with job-size and research-flag checks before `Nest` is called.
 * `Nest` runs the batch search, reports rolling progress, and returns an execution whose elapsed
 * times exclude preprocessing. The profile and counter records carry per-part angle and template
 * results and cache request statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalveTo.Core;
using RalveTo.Nesting;

namespace RalveTo.Nesting;

/// <summary>The complete angle and part-pair setup exposed as one immutable value.</summary>
public sealed record PartPreNestingProfile(
    IReadOnlyList<double> AllowedAngles,
    double PreferredAngle,
    PartPairTemplate? PairTemplate,
    PartFourTemplate? FourPartTemplate,
    TimeSpan CalculationTime,
    CoreNestingV2RotationAnalysis RotationAnalysis,
    long PairAnalysisCandidatePositions,
    long FourPartAnalysisCandidatePositions,
    bool PairWorkBudgetDenied,
    bool FourPartWorkBudgetDenied)
{
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when no
    /// initializer sets alternatives.
    /// </summary>
    public IReadOnlyList<PartPairTemplate> PairAlternatives { get; init; } = Array.Empty<PartPairTemplate>();

    /// <summary>True when a pair template is present.</summary>
    public bool HasUsefulPair => PairTemplate is not null;

    /// <summary>True when a four-part template is present.</summary>
    public bool HasUsefulFourPartHint => FourPartTemplate is not null;
}

/// <summary>Cache counters.</summary>
public readonly record struct PartPreNestingCacheCounters(int Requests, int Builds, int CachedProfiles)
{
    /// <summary>
    /// Requests not answered by a build, clamped at zero so that, for example, Requests 3 and
    /// Builds 5 gives 0 rather than -2.
    /// </summary>
    public int Reuses => Math.Max(0, Requests - Builds);
}

#pragma warning disable AV1003, AV1714
/// <summary>Pattern-batch production defaults and their caller/environment override.</summary>
public static class PatternBatchProduction
{
    public const string EnvironmentVariable = "SOLMEVEX_PATTERN_BATCHING";
    public const bool DefaultEnabled = true;
    /// <summary>
    /// Holds the value set by `Override` for the current async flow only, so concurrent jobs do not
    /// see each other's overrides. Null means no override, and the environment decides.
    /// </summary>
    private static readonly AsyncLocal<bool?> Active = new();

    public static bool Enabled => Active.Value ?? ParseEnvironment(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// Accepts only exact lowercase "on" or "off". Unset or empty gives `DefaultEnabled`, and
    /// anything else, such as "ON", throws. `Enabled` re-reads the variable on every access, so the
    /// throw reaches whichever caller reads it.
    /// </summary>
    internal static bool ParseEnvironment(string? value) => value switch
    {
        null or "" => DefaultEnabled,
        "on" => true,
        "off" => false,
        _ => throw new InvalidOperationException("SOLMEVEX_PATTERN_BATCHING must be on or off.")
    };

    /// <summary>
    /// The returned scope puts back the previous value, possibly null, which falls back to the
    /// environment. Nested overrides unwind correctly when disposed innermost first.
    /// </summary>
    public static IDisposable Override(bool enabled)
    {
        var old = Active.Value;
        Active.Value = enabled;
        return new Scope(() => Active.Value = old);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            // Makes `Dispose` idempotent, so a second call cannot write the old value over an
            // override set after the first disposal.
            if (disposed) return;
            disposed = true;
            restore();
        }
    }

    /// <summary>Deliberately narrow: only multi-part ordinary/custom-sheet jobs.</summary>
    internal static bool ShouldTry(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        bool hasCustomSheet,
        CoreNestingV2LargeJobMode largeMode,
        bool lowWork = false,
        bool treatAsLanding = false) =>
        Enabled &&
        hasCustomSheet &&
        largeMode == CoreNestingV2LargeJobMode.Automatic &&
        !lowWork &&
        !treatAsLanding &&
        !PocketReservationResearch.Enabled &&
        !FuturePlacementResearch.Enabled &&
        !LocalRefinementResearch.Enabled &&
        !PairPortfolioResearch.Enabled &&
        !PairAngleResearch.Eligible(settings) &&
        parts.Any(static part => part.Quantity > 1) &&
        parts.Sum(static part => part.Quantity) > 600L &&
        PatternBatchResearch.UnsupportedReason(parts, sheets, settings) is null;

    internal static CoreNestingV2ProductionExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool runPostImprovement,
        NestingPerformanceMode performanceMode,
        IProgress<CoreNestingV2RollingProgress>? progress)
    {
        var ordinaryParts = parts.ToArray();
        var customSheets = sheets.ToArray();
        // Checked, so a quantity sum beyond int range throws instead of wrapping into a negative
        // total in progress reports.
        var total = checked(ordinaryParts.Sum(static part => part.Quantity));
        progress?.Report(new CoreNestingV2RollingProgress(
            CoreNestingV2RollingProgressStage.WindowStarted,
            1,
            1,
            0,
            total,
            0));
        // The seed size of 600 equals the quantity threshold in `ShouldTry`, with up to 8 seed
        // rounds. Each round re-reports `WindowStarted` with zero placed and the round's seed
        // sheet count.
        var batch = PatternBatchResearch.Nest(
            ordinaryParts,
            customSheets,
            settings,
            new PatternBatchOptions(600, 8, PatternBatchMode.OptimizedCanonical, PackingFinishPolicy.MixedSheets),
            cancellationToken,
            round => progress?.Report(new CoreNestingV2RollingProgress(
                CoreNestingV2RollingProgressStage.WindowStarted,
                1,
                1,
                0,
                total,
                round.SeedSheets)),
            performanceMode,
            runPostImprovement);
        progress?.Report(new CoreNestingV2RollingProgress(
            CoreNestingV2RollingProgressStage.Completed,
            1,
            1,
            batch.Result.PlacedCount,
            total,
            batch.Result.UsedSheetCount));
        var preprocessing = batch.Preprocessing;
        // Preprocessing time is removed from both total and engine time, floored at zero: 10s
        // total with 12s preprocessing reports 0. The full batch is attached through
        // `PatternBatch`.
        var production = new CoreNestingV2ProductionExecution(
            batch.Result with
            {
                TotalElapsed = TimeSpan.FromTicks(Math.Max(0, batch.Result.TotalElapsed.Ticks - preprocessing.Elapsed.Ticks)),
                EngineElapsed = TimeSpan.FromTicks(Math.Max(0, batch.Result.EngineElapsed.Ticks - preprocessing.Elapsed.Ticks))
            },
            preprocessing,
            batch.SearchOptions,
            null)
        { PatternBatch = batch };
        return production;
    }
}

public sealed partial record PatternBatchOptions(
    int SeedSize = 600,
    int MaximumSeedRounds = 8,
    PatternBatchMode Mode = PatternBatchMode.RecycleTail,
    bool FinishMixedSheets = false);
