using System.Threading;

namespace RalveTo.Nesting;

/// <summary>Environment experiment switches for bounded construction-placement comparisons.</summary>
internal static class ConstructionPlacementExperiment
{
    /// <summary>Environment switch for building-block construction placement.</summary>
    internal const string EnvironmentVariable = "VECTONEST_CONSTRUCTION_STRATEGIES";

    /// <summary>Environment switch for final committing construction placement. Defaults to pairs.</summary>
    internal const string FinalStrategiesVariable = "VECTONEST_FINAL_STRATEGIES";

    /// <summary>Environment switch for tail contact transfer. Defaults off.</summary>
    internal const string TailTransferVariable = "VECTONEST_TAIL_TRANSFER";

    /// <summary>Environment switch for direct final-candidate ranking. Defaults off.</summary>
    internal const string CandidateRankingVariable = "VECTONEST_FINAL_CANDIDATE_RANKING";

    /// <summary>Environment switch for the final active-remnant search ladder. Defaults off.</summary>
    internal const string FinalRemnantLadderVariable = "VECTONEST_FINAL_REMNANT_LADDER";

    /// <summary>Environment switch for the parts-limited candidate portfolio.</summary>
    internal const string PortfolioVariable = "VECTONEST_CONSTRUCTION_PORTFOLIO";

    /// <summary>Environment switch for the exact-geometry branch. Defaults on.</summary>
    internal const string ExactGeometryBranchVariable = "VECTONEST_EXACT_GEOMETRY_BRANCH";

    /// <summary>Environment switch for the fixed-budget island/reseed/elite evolutionary search. Format "gens,offspring,reseedEvery". Defaults off.</summary>
    internal const string EvolutionVariable = "VECTONEST_EVOLUTION";

    /// <summary>Part limit used when the portfolio switch is unset or "on".</summary>
    internal const int DefaultPortfolioPartLimit = 60;

    /// <summary>Per-async-context override of the construction-placement strategies.</summary>
    private static readonly AsyncLocal<CoreNestingV2LocalPlacementStrategies?> StrategiesOverride = new AsyncLocal<CoreNestingV2LocalPlacementStrategies?>();

    /// <summary>Strategies available for isolating the construction-placement hypothesis.</summary>
    internal static CoreNestingV2LocalPlacementStrategies Strategies
    {
        // The environment is read on every access, so changing the variable while the process runs
        // takes effect on the next call unless an override is active.
        get
        {
            // A scoped override set by WithStrategies takes precedence over the environment,
            // including an override of None.
            CoreNestingV2LocalPlacementStrategies? scoped = StrategiesOverride.Value;
            if (scoped.HasValue) return scoped.Value;

            // Matching ignores case and surrounding whitespace, and any unrecognised or unset
            // value gives None, so construction placement is off unless "pairs" or "all" is set.
            switch (Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim().ToLowerInvariant())
            {
                case "pairs":
                    return CoreNestingV2LocalPlacementStrategies.ComplementaryPairs;
                case "all":
                    return CoreNestingV2LocalPlacementStrategies.All;
                default:
                    return CoreNestingV2LocalPlacementStrategies.None;
            }
        }
    }

    /// <summary>Run a function with construction-placement contacts overridden on the current async context.</summary>
    internal static T WithStrategies<T>(CoreNestingV2LocalPlacementStrategies strategies, Func<T> body)
    {
        // The previous override is saved and restored in finally, so nested calls unwind correctly
        // and an exception from the body cannot leave the override set for later work on the same
        // async flow.
        CoreNestingV2LocalPlacementStrategies? previous = StrategiesOverride.Value;
        // AsyncLocal values flow into tasks started inside the body, and changes made inside those
        // tasks do not flow back out to this context.
        StrategiesOverride.Value = strategies;
        try { return body(); }
        finally { StrategiesOverride.Value = previous; }
    }

    /// <summary>Final committing construction contacts; pairs by default, all when explicitly set.</summary>
    internal static CoreNestingV2LocalPlacementStrategies FinalStrategies =>
        string.Equals(Environment.GetEnvironmentVariable(FinalStrategiesVariable)?.Trim(), "all", StringComparison.OrdinalIgnoreCase)
            ? CoreNestingV2LocalPlacementStrategies.All
            : CoreNestingV2LocalPlacementStrategies.ComplementaryPairs;

    /// <summary>True unless the tail-transfer mode is off.</summary>
    internal static bool TailTransfer =>
        TailTransferMode != "off";

    /// <summary>True in the angles and deep tail-transfer modes.</summary>
    internal static bool TailTransferAngles =>
        TailTransferMode == "angles" || TailTransferMode == "deep";

    /// <summary>True only in the deep tail-transfer mode.</summary>
    internal static bool TailTransferDeep =>
        TailTransferMode == "deep";

    /// <summary>Tail-transfer mode: "on", "angles" or "deep"; anything else is "off".</summary>
    private static string TailTransferMode =>
        Environment.GetEnvironmentVariable(TailTransferVariable)?.Trim().ToLowerInvariant() switch
        {
            "on" => "on",
            "angles" => "angles",
            "deep" => "deep",
            _ => "off"
        };

    /// <summary>True only when the environment explicitly sets "on".</summary>
    internal static bool CandidateRanking =>
        string.Equals(Environment.GetEnvironmentVariable(CandidateRankingVariable)?.Trim(), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>Active-remnant search ladder; defaults off.</summary>
    private static string FinalRemnantLadder =>
        Environment.GetEnvironmentVariable(FinalRemnantLadderVariable)?.Trim().ToLowerInvariant() ?? "off";

    /// <summary>True when final remnants use the fine ladder.</summary>
    internal static bool FinalRemnantFineLadder => FinalRemnantLadder is "fine" or "finepairs";

    /// <summary>True when final remnants search the complementary contact pairs.</summary>
    internal static bool FinalRemnantPairs => FinalRemnantLadder is "pairs" or "finepairs";

    /// <summary>
    /// Compares the trimmed variable to the given value ignoring case; an unset variable never
    /// matches.
    /// </summary>
    private static bool Matches(string name, string value) =>
        string.Equals(Environment.GetEnvironmentVariable(name)?.Trim(), value, StringComparison.OrdinalIgnoreCase);

    /// <summary>True unless the environment explicitly sets "off".</summary>
    internal static bool PortfolioParallel =>
        !string.Equals(Environment.GetEnvironmentVariable(PortfolioVariable)?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

    /// <summary>Portfolios evaluate instances with at most this many parts; 0 disables generation.</summary>
    internal static int PortfolioPartLimit
    {
        // Shares its variable with PortfolioParallel, so "off" both disables parallel evaluation
        // and makes this limit 0.
        get
        {
            string? value = Environment.GetEnvironmentVariable(PortfolioVariable)?.Trim().ToLowerInvariant();
            // An unset, empty or whitespace-only variable trims to empty and counts the same as
            // "on", giving the default limit of 60.
            if (string.IsNullOrEmpty(value) || value == "on") return DefaultPortfolioPartLimit;
            // A negative, zero or non-numeric value such as "off" or "-5" returns 0 and disables
            // generation, while "40" caps portfolios at 40 parts.
            return int.TryParse(value, out int limit) && limit > 0 ? limit : 0;
        }
    }

    /// <summary>True unless explicitly "off".</summary>
    internal static bool ExactGeometryBranch =>
        !Matches(ExactGeometryBranchVariable, "off");

    /// <summary>Parsed "generations,offspring,reseedEvery", or null when the search is off. Generations must be at least 2, offspring non-negative and reseedEvery positive; anything else runs nothing.</summary>
    internal static (int Generations, int OffspringPerGeneration, int ReseedEvery)? Evolution
    {
        get
        {
            // A set but unparseable value such as "10,5" or "x,4,2" yields null, so the search
            // stays off rather than running with partial settings. int.TryParse tolerates
            // surrounding whitespace, so " 10, 4, 2" parses as (10, 4, 2).
            string[]? fields = Environment.GetEnvironmentVariable(EvolutionVariable)?.Split(',');
            if (fields is null || fields.Length != 3
                || !int.TryParse(fields[0], out int generations)
                || !int.TryParse(fields[1], out int offspring)
                || !int.TryParse(fields[2], out int reseedEvery)
                || generations < 2 || offspring < 0 || reseedEvery <= 0)
            {
                return null;
            }
            // With "10,4,2" this returns 10 generations, 4 offspring per generation and a reseed
            // every 2 generations.
            return (generations, offspring, reseedEvery);
        }
    }
}

/// <summary>Operational bounds for the exact contact-placement experiment, with deterministic defaults.</summary>
public sealed record ContactPlacementLimits(
    int MaximumAngles = 4,
    int MaximumEdges = 24,
    int MaximumTrials = 2048,
    int MaximumSuggestions = 8,
    int MaximumInputEdges = 8192);

/// <summary>Observable counts from one contact-placement call.</summary>
public sealed record ContactPlacementStatistics(
    int AllowedAngles,
    double[]? PreparedAngles,
    int InputEdges,
    int ContactEdges,
    int Trials,
    int ExactChecks,
    int BoundaryRejected,
    int CollisionRejected,
    bool InputLimitReached,
    bool TrialLimitReached,
    bool SuggestionLimitReached);

/// <summary>Internal result for exact contact-placement suggestions.</summary>
internal sealed record ContactPlacementResult(
    IReadOnlyList<PlacedPart> Suggestions,
    ContactPlacementStatistics Statistics);
