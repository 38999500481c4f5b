/*
 * Holds per-unit work counts as an immutable map that drops zeros, rejects negatives and throws on
 * overflow through checked addition. Instances come only from Create, Add or Empty. Each
 * constructed instance copies its input and fingerprints, with SHA-256, the same text that
 * ToStableText produces, so equal counts give equal fingerprints. Add returns a new summed
 * snapshot, reusing an operand unchanged when the other one is empty.
 */
namespace RalveTo.Nesting;

/// <summary>Immutable multiset of work categories across rounds and execution roots.</summary>
public sealed class CoreNestingV2WorkloadSnapshot
{
	private readonly IReadOnlyDictionary<CoreNestingV2WorkUnit, long> _counts;

	/// <summary>Stable fingerprint of the categorized multiset.</summary>
	public string Fingerprint { get; }
	public IReadOnlyDictionary<CoreNestingV2WorkUnit, long> Counts => _counts;

	public long Count(CoreNestingV2WorkUnit unit)
	{
		// Units never recorded read as zero, matching the way zero counts are dropped on creation.
		return _counts.TryGetValue(unit, out long count) ? count : 0;
	}

	/// <summary>Creates classified work totals.</summary>
	public static CoreNestingV2WorkloadSnapshot Create(params (CoreNestingV2WorkUnit Unit, long Count)[] counts)
	{
		Dictionary<CoreNestingV2WorkUnit, long> by = [];
		// Repeated units in the arguments are summed: (NestingPass, 2) and (NestingPass, 3) give
		// 5.
		foreach ((CoreNestingV2WorkUnit unit, long count) in counts)
		{
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(counts));
			if (count == 0) continue;
			by[unit] = checked(by.GetValueOrDefault(unit) + count);
		}
		// Creation with no entries, or with only zero counts, returns the shared Empty instance.
		return by.Count == 0 ? Empty : new CoreNestingV2WorkloadSnapshot(by);
	}

	private CoreNestingV2WorkloadSnapshot(IReadOnlyDictionary<CoreNestingV2WorkUnit, long> counts)
	{
		// Copying into a new dictionary keeps later changes to the caller's map from altering this
		// snapshot.
		_counts = new System.Collections.ObjectModel.ReadOnlyDictionary<CoreNestingV2WorkUnit, long>(new Dictionary<CoreNestingV2WorkUnit, long>(counts));
		Fingerprint = CreateFingerprint(counts);
	}

	private static string CreateFingerprint(IReadOnlyDictionary<CoreNestingV2WorkUnit, long> counts)
	{
		string material = string.Join(";", Enum.GetValues<CoreNestingV2WorkUnit>()
			.Where(unit => (int)unit < 41 || counts.GetValueOrDefault(unit) != 0)
			.OrderBy(static unit => unit.ToString(), StringComparer.Ordinal)
			.Select(unit => $"{unit}:{counts.GetValueOrDefault(unit).ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
		return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
	}

	/// <summary>Creates an immutable sum without mutating either receiver.</summary>
	public CoreNestingV2WorkloadSnapshot Add(CoreNestingV2WorkloadSnapshot other)
	{
		ArgumentNullException.ThrowIfNull(other);
		// Returning the operand itself is sound because snapshots never change after construction.
		if (_counts.Count == 0) return other;
		if (other._counts.Count == 0) return this;
		Dictionary<CoreNestingV2WorkUnit, long> combined = new(_counts);
		foreach ((CoreNestingV2WorkUnit unit, long count) in other._counts) combined[unit] = checked(combined.GetValueOrDefault(unit) + count);
		return new CoreNestingV2WorkloadSnapshot(combined);
	}

	/// <summary>Creates an immutable sum adding <paramref name="count"/> to one category.</summary>
	public CoreNestingV2WorkloadSnapshot Add(CoreNestingV2WorkUnit unit, long count)
	{
		return count == 0 ? this : Add(Create((unit, count)));
	}
	/// <summary>Attributes counted passes to the greedy or evolutionary sort-expression category.</summary>
	public CoreNestingV2WorkloadSnapshot ClassifyPasses(bool evolutionary)
	{
		long passes = Count(CoreNestingV2WorkUnit.NestingPass);
		// The NestingPass count stays in place and is also added to the chosen category: 5 passes
		// with evolutionary false add 5 to GreedySortExpression.
		return passes == 0 ? this : Add(evolutionary ? CoreNestingV2WorkUnit.EvolutionarySortExpression : CoreNestingV2WorkUnit.GreedySortExpression, passes);
	}

	/// <summary>Returns a deterministic plain-text snapshot for comparison evidence.</summary>
	public string ToStableText()
	{
		return string.Join(";", Enum.GetValues<CoreNestingV2WorkUnit>()
			.Where(unit => (int)unit < 41 || Count(unit) != 0)
			.OrderBy(static unit => unit.ToString(), StringComparer.Ordinal)
			.Select(unit => $"{unit}:{Count(unit).ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
	}
	public static CoreNestingV2WorkloadSnapshot Empty { get; } = new(new Dictionary<CoreNestingV2WorkUnit, long>());
}
