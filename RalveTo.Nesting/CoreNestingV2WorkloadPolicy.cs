/*
 * Turns a layout's part count, a workload profile and optional percentage settings into wall-time
 * targets, an observation policy with shadow-only limits, or a deterministic policy with six
 * scaled work limits. ResolveDeterministicPolicy scales each profile-normal constant by the
 * search, repair or post-improvement percentage, and gives BestQuality larger one-part repair and
 * post-improvement limits. PlannedEvolutionaryPasses supplies the pass count that the
 * deterministic policy scales. CreateExecutionConfigurationFingerprint produces the fingerprint
 * string that both policy factories accept. That fingerprint hashes reflected option and settings
 * values, leaving out budget-related options and requiring every other settable property type to
 * be serializable through the fingerprint JSON context.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization.Metadata;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Resolved limits for v2 workload profiles and shadow observation.</summary>
public static class CoreNestingV2WorkloadPolicy
{
    /// <summary>Identifies the original-production observation budget policy.</summary>
    public const string ObservationPolicyId = "core-v2-work-observation";

    /// <summary>Versions observation budget and execution-stage rules.</summary>
    public const int ObservationPolicyVersion = 1;

    /// <summary>Identifies the versioned work-limit policy.</summary>
    public const string DeterministicPolicyId = "core-v2-deterministic-work";

    /// <summary>Versions deterministic v2 work limits and profile semantics.</summary>
    public const int DeterministicPolicyVersion = 1;

    /// <summary>Runs two-part and five-part permutation evaluation without a quality cap below this count.</summary>
    public const int ExhaustiveFixedSequencePartLimit = 64;

    /// <summary>Profile-normal pair-analysis candidate position limit per prepared geometry.</summary>
    public const long PairAnalysisCandidatePositionsPerGeometry = 4_000_000;

    /// <summary>Profile-normal four-part-analysis candidate position limit.</summary>
    public const long FourPartAnalysisCandidatePositionsPerGeometry = 100_000;

    /// <summary>Balanced candidate position limit for one visible transversal pair repair step.</summary>
    public const long BalancedOnePartRepairCandidatePositions = 5_000_000;

    /// <summary>Best Quality candidate position limit for one visible transversal pair repair step.</summary>
    public const long BestQualityOnePartRepairCandidatePositions = 300_000_000;

    /// <summary>Profile-normal candidate position limit retained by remaining one-part repair phases.</summary>
    public const long LegacyLocalRepairCandidatePositions = 500_000;

    /// <summary>Foreground Best Quality derived-search wall-time target for ordinary layouts.</summary>
    public static TimeSpan ResolveQualityTotalBudget(
        int totalPartCount)
    {
        // The part count must be positive; zero or a negative count throws
        // ArgumentOutOfRangeException, unlike the policy factories, which accept zero.
        var parts = ValidateCount(totalPartCount);
        // Tiers by part count: 10 parts get 12 s, 200 get 45 s and 700 get 90 s. From 1,000 parts
        // up, the target is a tenth of a second per part held between 100 and 200 s, so 1,500
        // parts give 150 s and 3,000 give 200 s.
        var seconds = parts switch
        {
            < ExhaustiveFixedSequencePartLimit => 12d,
            < 400 => 45d,
            < 1_000 => 90d,
            _ => Math.Clamp(parts / 10.0, 100.0, 200.0)
        };

        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Mutation/post-improvement wall-time target before final validation reserve.</summary>
    public static TimeSpan ResolveQualityPostBudget(int totalPartCount)
    {
        // Holds one second of the total back, so a 63-part layout gets 11 s and a 1,500-part
        // layout gets 149 s; invalid counts throw from the total budget.
        return ResolveQualityTotalBudget(totalPartCount)
            - TimeSpan.FromSeconds(1);
    }

    /// <summary>Creates the original-production observation budget.</summary>
    public static CoreNestingV2ResolvedWorkloadPolicy ResolveObservationPolicy(
        CoreNestingV2WorkloadProfile profile,
        int totalPartCount,
        IEnumerable<CoreNestingV2WorkLimit>? shadowLimits = null,
        string configurationFingerprint = "")
    {
        // The flag passed after the limits is true when no shadow limits are given or the sequence
        // is empty; Any() runs over the caller's sequence before Create is called.
        return CoreNestingV2ResolvedWorkloadPolicy.Create(
            ObservationPolicyId,
            ObservationPolicyVersion,
            profile,
            ValidateNonNegativeCount(totalPartCount),
            shadowLimits,
            shadowLimits is null || !shadowLimits.Any(),
            configurationFingerprint,
            shadowOnly: true);
    }

    /// <summary>Creates persisted v2 limits with independently scaled core stages.</summary>
    public static CoreNestingV2ResolvedWorkloadPolicy ResolveDeterministicPolicy(
        CoreNestingV2WorkloadProfile profile,
        int totalPartCount,
        int searchWorkPercent = 100,
        int postImprovementWorkPercent = 100,
        int repairWorkPercent = 100,
        int plannedEvolutionaryPasses = 0,
        string configurationFingerprint = "")
    {
        // Each percentage must lie in 0..10,000, so a stage can be set to zero or raised to a
        // hundred times its profile-normal limit.
        ValidatePercent(searchWorkPercent, nameof(searchWorkPercent));
        ValidatePercent(postImprovementWorkPercent, nameof(postImprovementWorkPercent));
        ValidatePercent(repairWorkPercent, nameof(repairWorkPercent));

        if (plannedEvolutionaryPasses < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(plannedEvolutionaryPasses));
        }

        // BestQuality gets 300,000,000 one-part repair positions and 128 post-improvement
        // proposals; every other profile gets 5,000,000 and 96.
        var onePartRepairPositions = profile == CoreNestingV2WorkloadProfile.BestQuality
            ? BestQualityOnePartRepairCandidatePositions
            : BalancedOnePartRepairCandidatePositions;
        var transversalPairsAtStart = profile == CoreNestingV2WorkloadProfile.BestQuality
            ? 128
            : 96;

        // Each limit is the normal value times its percentage over 100, truncated: pair analysis
        // at 150 percent is 6,000,000, 96 proposals at 33 percent become 31, and 21 planned passes
        // at 50 percent become 10. The evolutionary pass limit follows the search percentage, and
        // both repair limits follow the repair percentage.
        var limits = new[]
        {
            new CoreNestingV2WorkLimit(
                CoreNestingV2WorkUnit.PairAnalysisCandidatePosition,
                Scale(PairAnalysisCandidatePositionsPerGeometry, searchWorkPercent)),

            new(
                CoreNestingV2WorkUnit.FourPartAnalysisCandidatePosition,
                Scale(FourPartAnalysisCandidatePositionsPerGeometry, searchWorkPercent)),

            new(
                CoreNestingV2WorkUnit.EvolutionarySequencePass,
                Scale(plannedEvolutionaryPasses, searchWorkPercent)),

            new(
                CoreNestingV2WorkUnit.OnePartRepairCandidatePosition,
                Scale(onePartRepairPositions, repairWorkPercent)),

            new(
                CoreNestingV2WorkUnit.PostImprovementProposalStarted,
                Scale(transversalPairsAtStart, postImprovementWorkPercent)),

            new(
                CoreNestingV2WorkUnit.LegacyLocalRepairCandidatePosition,
                Scale(
                    LegacyLocalRepairCandidatePositions,
                    repairWorkPercent))
        };

        // A part count of zero is accepted here; only negative counts throw.
        return CoreNestingV2ResolvedWorkloadPolicy.Create(
            DeterministicPolicyId,
            DeterministicPolicyVersion,
            profile,
            ValidateNonNegativeCount(totalPartCount),
            limits,
            calibrationOnly: false,
            configurationFingerprint: configurationFingerprint,
            shadowOnly: false);
    }

    /// <summary>Counts exactly the final accepted pass and configured evolutionary passes.</summary>
    public static int PlannedEvolutionaryPasses(
        CoreNestingV2SearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Without evolutionary search, or with no mutations, no passes are planned, so the
        // evolutionary limit scales to zero.
        if (!options.UseEvolutionarySearch || options.MutationCount <= 0)
        {
            return 0;
        }

        // Population is held to 2..8 and negative generations count as zero. Population 10 with 3
        // generations gives 7 × 4 = 28, and population 1 with -5 generations gives 1 × 1 = 1.
        // Checked arithmetic throws OverflowException when the generation count is large enough to
        // overflow int.
        return checked(
            (Math.Clamp(options.EvolutionaryPopulationSize, 2, 8) - 1)
            * (Math.Max(0, options.EvolutionaryGenerations) + 1));
    }

    /// <summary>Fingerprints every setting influencing committed execution shape.</summary>
    public static string CreateExecutionConfigurationFingerprint(
        CoreNestingV2SearchOptions options,
        NestingSettings settings,
        bool useNfpCandidateSearch)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(settings);

        var text = new StringBuilder();
        // The workload profile, the three budget options, the work limits and the cancellation
        // token are excluded, so changing only these leaves the fingerprint unchanged.
        AppendProperties(text, "Options", options,
            nameof(CoreNestingV2SearchOptions.WorkloadProfile),
            "SearchBudget",
            "PostImprovementBudget",
            "RepairBudget",
            "WorkLimits",
            "CancellationToken");
        // Every settable public settings property is included, with no exclusions.
        AppendProperties(text, "Settings", settings);
        // The flags below are appended only when enabled, so a disabled flag gives the same text
        // as one never written; FuturePlacementResearch.Enabled is read from global state, not
        // from the options.
        text.Append("Nfp=")
            .Append(useNfpCandidateSearch ? "true" : "false");
        if (options.UseFinalBoundaryFollowup)
        {
            text.Append(";BoundaryFollowup=true");
        }
        if (options.UseGuardedAssemblyStrips)
        {
            text.Append(";GuardedAssemblyStrips=true");
        }
        if (FuturePlacementResearch.Enabled)
        {
            text.Append(";FuturePlacementResearch=true");
        }
        // The rollback window enters the text only when a construction rollback is configured.
        if (options.ConstructionRollback is { } rollback)
        {
            text.Append(";ConstructionRollbackWindow=")
                .Append(rollback.Window);
        }

        // SHA-256 of the UTF-8 text, written as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Writes one "Owner.Name=json;" entry per public instance property that has a setter and is
    /// not excluded. The DynamicallyAccessedMembers annotation keeps those properties available to
    /// reflection when trimming.
    /// </summary>
    private static void AppendProperties<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        StringBuilder text,
        string owner,
        T value,
        params string[] excludedProperties)
    {
        // Properties are sorted by ordinal name because reflection does not guarantee an order,
        // which keeps the text and hash stable between runs. Read-only properties are skipped;
        // init-only ones have a setter and are included.
        foreach (var property in typeof(T).GetProperties(
            BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.SetMethod is not null)
            .Where(property => !excludedProperties.Contains(property.Name, StringComparer.Ordinal))
            .OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            text.Append(owner)
                .Append('.')
                .Append(property.Name)
                .Append('=');
            var propertyValue = property.GetValue(value);
            // Serialization goes only through the source-generated context. A property whose type
            // that context does not register throws NotSupportedException, so a new property of a
            // new type on options or settings needs that type registered there.
            JsonTypeInfo? typeInfo = FingerprintJsonContext.Default.GetTypeInfo(property.PropertyType);
            if (typeInfo is null)
            {
                throw new NotSupportedException(
                    $"Fingerprint property type is not registered: {property.PropertyType}");
            }

            text.Append(JsonSerializer.Serialize(propertyValue, typeInfo))
                .Append(';');
        }
    }

    /// <summary>Whether two- and five-part evaluation is unbounded for the layout.</summary>
    public static bool ShouldUseExhaustiveFixedSequences(int totalPartCount)
    {
        // True for 1 through 63 parts and false from 64 up; non-positive counts throw.
        return ValidateCount(totalPartCount)
            < ExhaustiveFixedSequencePartLimit;
    }

    private static int ValidateCount(int totalPartCount)
    {
        if (totalPartCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalPartCount));
        }

        return totalPartCount;
    }

    private static int ValidateNonNegativeCount(int totalPartCount)
    {
        if (totalPartCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalPartCount));
        }

        return totalPartCount;
    }

    private static void ValidatePercent(int value, string name)
    {
        if (value is < 0 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }

    /// <summary>
    /// Multiplies with overflow checking before dividing, then truncates: 5,000,000 at 1 percent is
    /// 50,000, and 96 at 1 percent is 0.
    /// </summary>
    private static long Scale(long normalValue, int percent)
    {
        return checked(normalValue * percent) / 100;
    }
}
