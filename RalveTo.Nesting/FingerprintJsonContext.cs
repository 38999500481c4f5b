using System.Text.Json.Serialization;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The property types of <see cref="CoreNestingV2SearchOptions"/> and <see cref="NestingSettings"/>
/// that the execution configuration fingerprint serialises.
/// </summary>
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(int?))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(double?))]
[JsonSerializable(typeof(TimeSpan?))]
[JsonSerializable(typeof(PlacementStrategy))]
[JsonSerializable(typeof(CoreNestingV2WorkloadProfile))]
[JsonSerializable(typeof(CoreNestingV2LocalPlacementStrategies))]
[JsonSerializable(typeof(CoreNestingV2ResolvedWorkloadPolicy))]
[JsonSerializable(typeof(NestingResourceDecision))]
internal partial class FingerprintJsonContext : JsonSerializerContext
{
}
