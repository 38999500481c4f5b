/*
 * Builds a validated, fingerprinted workload policy and then applies it. Create orders the limits
 * by unit name, rejects bad input, and hashes every setting into a SHA-256 hex fingerprint, so
 * equal settings give equal fingerprints. LimitFor looks up one ceiling, and CreateBudget turns
 * that ceiling into a budget for one stream; the ceiling is unbounded when the policy is
 * shadow-only. Evaluate compares a snapshot's counts against the configured ceilings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalveTo.Nesting;

/// <summary>Immutable profile snapshot resolved by the host before execution.</summary>
public sealed record CoreNestingV2ResolvedWorkloadPolicy(string Id, int Version, CoreNestingV2WorkloadProfile Profile, int TotalPartCount, bool ShadowOnly, bool CalibrationOnly, IReadOnlyList<CoreNestingV2WorkLimit> Limits, string ConfigurationFingerprint, string Fingerprint)
{
	/// <summary>Deterministically constructs and validates a resolved profile.</summary>
	/// <remarks>
	/// Production policies are shadow-only by default. Budgeted runs must pass
	/// <c>shadowOnly: false</c>; calibration and host projection are selectors,
	/// not automatically a budgeted run.
	/// </remarks>
	public static CoreNestingV2ResolvedWorkloadPolicy Create(string id, int version, CoreNestingV2WorkloadProfile profile, int totalPartCount, IEnumerable<CoreNestingV2WorkLimit>? limits = null, bool calibrationOnly = true, string configurationFingerprint = "", bool shadowOnly = true)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version));
		if (totalPartCount < 0) throw new ArgumentOutOfRangeException(nameof(totalPartCount));
		// Sorting by the unit's name with ordinal comparison makes both the stored Limits and the
		// fingerprint independent of the order the caller supplied them in; a null sequence
		// becomes an empty policy.
		CoreNestingV2WorkLimit[] ordered = (limits ?? []).OrderBy(static limit => limit.Unit.ToString(), StringComparer.Ordinal).ToArray();
		if (ordered.Any(static limit => limit.Maximum < 0)) throw new ArgumentOutOfRangeException(nameof(limits));
		// Two limits for the same unit are rejected here, which keeps LimitFor's first match and
		// Evaluate's ToDictionary unambiguous.
		if (ordered.Select(static limit => limit.Unit).Distinct().Count() != ordered.Length) throw new ArgumentException("Duplicate workload unit.", nameof(limits));
		// Fields are joined by newlines with invariant culture, and the id is trimmed, so " a" and
		// "a" hash alike; the configuration fingerprint is hashed as given, and an empty limit
		// list contributes an empty last field.
		string material = string.Join("\n", id.Trim(), version.ToString(CultureInfo.InvariantCulture), profile.ToString(), totalPartCount.ToString(CultureInfo.InvariantCulture), "shadow=" + shadowOnly.ToString(CultureInfo.InvariantCulture), "calibration=" + calibrationOnly.ToString(CultureInfo.InvariantCulture), "config=" + configurationFingerprint, string.Join(";", ordered.Select(static limit => $"{limit.Unit}:{limit.Maximum.ToString(CultureInfo.InvariantCulture)}")));
		string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
		return new CoreNestingV2ResolvedWorkloadPolicy(id.Trim(), version, profile, totalPartCount, shadowOnly, calibrationOnly, Array.AsReadOnly(ordered), configurationFingerprint, fingerprint);
	}

	/// <summary>Returns a unit ceiling without creating a shared budget object.</summary>
	public long LimitFor(CoreNestingV2WorkUnit unit, long fallback = long.MaxValue)
	{
		// A unit without a configured limit yields the fallback, which is unbounded by default.
		return Limits.FirstOrDefault(limit => limit.Unit == unit)?.Maximum ?? fallback;
	}

	/// <summary>Creates this profile's state for one execution stream.</summary>
	public CoreNestingV2WorkBudget CreateBudget(CoreNestingV2WorkUnit unit, long fallback = long.MaxValue)
	{
		// Shadow-only policies never enforce, so their budget gets long.MaxValue even when a limit
		// exists for the unit.
		return new CoreNestingV2WorkBudget(unit, ShadowOnly ? long.MaxValue : LimitFor(unit, fallback));
	}

	/// <summary>Evaluates accumulated usage against this profile's deterministic ceilings.</summary>
	public IReadOnlyList<CoreNestingV2WorkUsage> Evaluate(CoreNestingV2WorkloadSnapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		Dictionary<CoreNestingV2WorkUnit, long> limits = Limits.ToDictionary(static limit => limit.Unit, static limit => limit.Maximum);
		// Every enum value gets a row, in ordinal name order, whether or not it has a limit or a
		// count.
		return Enum.GetValues<CoreNestingV2WorkUnit>()
			.OrderBy(static unit => unit.ToString(), StringComparer.Ordinal)
			.Select(unit =>
			{
				long count = snapshot.Count(unit);
				long? limit = limits.TryGetValue(unit, out long maximum) ? maximum : null;
				// The exhausted flag is set once the count reaches the limit: a limit of 10 with a
				// count of 10 is true, and a limit of 0 is true even at count 0. Units without a
				// limit are never flagged.
				return new CoreNestingV2WorkUsage(unit, count, limit, limit.HasValue && count >= limit.Value);
			})
			.ToArray();
	}
}
