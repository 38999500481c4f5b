/*
 * Builds a timing job for one nesting run from parts, sheets, settings and performance mode. It
 * picks a route label, derives a log-scaled feature vector and a heuristic reference time in
 * seconds, and hashes the machine, the setup and the job identity to JSON-serialized SHA-256 hex
 * strings. The identity hash includes the setup fingerprint, so any setting change also changes
 * identity. A plan from NestingTimePlan is attached at creation.
 */
using RalveTo.Core;

using System.Security.Cryptography;
using System.Text.Json;

namespace RalveTo.Nesting;

public sealed record NestingTimeJob(
    string Machine,
    string Build,
    string Settings,
    string Identity,
    string Route,
    double[] Features,
    double ReferenceSeconds)
{
    public NestingTimePlan Plan { get; init; }

    public static NestingTimeJob Create(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        NestingPerformanceMode mode)
    {
        // Summed as long so large quantities cannot overflow int.
        var quantity = parts.Sum(static e => (long)e.Quantity);
        // Counts distinct geometry versions, not part records.
        var identity = parts.Select(static e => e.GeometryVersion).Distinct().Count();
        // The route is "v1" when the V2 pipeline refuses the parts. Otherwise it is "pattern" when
        // batch production should be tried, "extreme" above 600 total pieces, and "v2" in all
        // other cases.
        var route = CoreNestingV2ProductionPipeline.CanHandle(parts, settings, out _)
            ? PatternBatchProduction.ShouldTry(parts, sheets, settings, sheets.All(static e => e.Stock is null), CoreNestingV2LargeJobMode.Automatic) ? "pattern" : quantity > 600 ? "extreme" : "v2"
            : "v1";
        // Enumerable.Average throws on an empty list, so parts and sheets must be non-empty.
        var averageCavities = parts.Average(static e => e.Outline.Length + e.Holes.Sum(static e => e.Points.Length));
        var area = parts.Sum(static e => e.Area * e.Quantity);
        var sheetArea = sheets.Average(static e => e.Width * e.Height);
        var features = new[] { Math.Log(1 + quantity), Math.Log(1 + identity), Math.Log(1 + averageCavities),
            Math.Log(1 + area / Math.Max(1d, sheetArea)), parts.Average(static e => e.Concavity), parts.Average(static e => e.GrainLocked ? 1d : 0),
            parts.Average(static e => e.Holes.Length == 0 ? 0d : 1d), Math.Log(1 + parts.Max(static e => e.Quantity)) };
        // With identity 10 and quantity 100, a non-pattern route gives 3 + 0.0086·10^1.8 (≈0.54) +
        // 4.5 ≈ 8.04 s. A pattern route with identity 20 and quantity 1000 gives 95 + 6 = 101 s.
        var reference = route == "pattern"
            ? 95d * Math.Pow(Math.Max(1, identity) / 20d, 1.25) + quantity * .006
            : 3 + .0086 * Math.Pow(Math.Max(1, identity), 1.8) + .045 * quantity;
        // Each factor is 1 at its reference value: 60 cavities, a 90° angle step, 8 cores. A 10°
        // step gives 3, and 16 cores gives 0.5.
        reference *= Math.Clamp(Math.Sqrt(averageCavities / 60), .5, 3);
        reference *= Math.Clamp(Math.Sqrt(90 / Math.Max(1d, settings.AngleStepDegrees)), .5, 5);
        reference *= Math.Clamp(8d / Math.Max(1, Environment.ProcessorCount), .5, 4);
        var partKeys = parts.Select(static e => new
        {
            e.Id, e.GeometryVersion, e.Quantity, e.GrainLocked, e.Priority, e.Thickness, e.Material,
            e.PlusTolerance, e.MinusTolerance, e.PriorityGroup, e.GroupingMode, e.GroupWasteAllowancePercent,
            e.AuthorizedExtraRotationDegrees
        }).ToArray();
        var environment = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .Where(static e => e.Key is string k && (k.StartsWith("RALVETO_", StringComparison.OrdinalIgnoreCase) ||
                k.StartsWith("RALVETO_", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(static e => (string)e.Key, StringComparer.Ordinal).Select(static e => new KeyValuePair<string, object?>((string)e.Key, e.Value)).ToArray();
        // Variables are sorted ordinally so their enumeration order cannot change the hash.
        var setupFingerprint = Hash(new
        {
            settings,
            mode,
            environment
        });
        // The reference time is floored at one second.
        return new NestingTimeJob(
            Hash(new
            {
                Machine = Environment.MachineName,
                Cores = Environment.ProcessorCount,
                Framework = Environment.GetEnvironmentVariable("DOTNET_gcServer"),
                MemoryClass = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes
            }),
            typeof(ProductionNestingRouter).Module.ModuleVersionId.ToString(),
            setupFingerprint,
            Hash(new { Parts = partKeys, Sheets = sheets, Settings = setupFingerprint, Route = route }),
            route,
            features,
            Math.Max(1, reference))
        { Plan = NestingTimePlan.EstimatePatternWork(parts, route, settings, mode) };
    }

    /// <summary>
    /// Hex output is uppercase, and the digest follows the serializer's property order and values.
    /// </summary>
    static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
