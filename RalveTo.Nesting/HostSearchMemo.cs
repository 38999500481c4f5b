/*
 * Caches the result of searching one sheet host for a spot to place a candidate part, keyed by the
 * host and its version, the part's geometry and angle, and the gap, grid and search settings.
 * Lookup finds stored entries only while the memo is enabled. Store always counts a search but
 * keeps the result only when enabled. Replay just counts a reuse.
 */
using System;
using System.Collections.Generic;
using RalveTo.Core;


namespace RalveTo.Nesting;
/// <summary>
/// As a record struct, Outline and Holes compare by array reference, so two keys match only if they
/// share the same array objects.
/// </summary>
internal readonly record struct HostSearchKey(
    SheetInstance Host, long HostVersion,
    long GeometryVersion, Point2D[] Outline,
    Hole[] Holes, long AngleBits, long GapBits,
    long GridBits, bool AllowHoleNesting,
    long ConcavityBits, bool ContactPoints,
    bool Nfp, bool ExactGrid)
{
	/// <summary>
	/// Doubles are kept as raw bits so keys match exactly; for example, an angle of 0.0 and one of
	/// -0.0 give different keys.
	/// </summary>
	internal HostSearchKey(
		SheetInstance host, long hostVersion,
		Candidate candidate, double gap,
		double grid, NestingSettings settings)
		: this(host, hostVersion,
			candidate.Part.GeometryVersion,
			candidate.Part.Outline,
			candidate.Part.Holes,
			BitConverter.DoubleToInt64Bits(
				candidate.AngleDegrees),
			BitConverter.DoubleToInt64Bits(gap),
			BitConverter.DoubleToInt64Bits(grid),
			settings.AllowHoleNesting,
			BitConverter.DoubleToInt64Bits(
				settings.ConcavityThreshold),
			settings.UseContactPointSearch,
			settings.UseNfpCandidateSearch,
			settings.UseExactGridSearch)
	{
	}
}

internal readonly record struct HostSearchEntry(
    (double X, double Y)? Spot,
    long Candidates, long Grid);

public sealed class HostSearchMemo
{
    internal const string EnvironmentVariable =
        "PSLNEST_REPAIR_HOST_MEMO";
    internal const int MaximumEntries = 8192;
    private readonly bool _enabled;

    private readonly Dictionary<
        HostSearchKey, HostSearchEntry> _entries = new();

    /// <summary>
    /// Only the exact value "0" disables the memo; an unset variable leaves it enabled.
    /// </summary>
    public HostSearchMemo()
        : this(!string.Equals(
            Environment.GetEnvironmentVariable(
                EnvironmentVariable),
            "0",
            StringComparison.OrdinalIgnoreCase))
    {
    }

    internal HostSearchMemo(bool enabled)
    {
        _enabled = enabled;
    }

    internal static HostSearchMemo Disabled()
    {
        return new HostSearchMemo(false);
    }

    internal long Replays { get; private set; }
    internal long Searches { get; private set; }
    internal int Count => _entries.Count;

    internal bool Lookup(
        HostSearchKey key,
        out HostSearchEntry entry)
    {
        if (_enabled)
        {
            return _entries.TryGetValue(
                key, out entry);
        }

        entry = default;
        return false;
    }

    internal void Replay()
    {
        Replays++;
    }

    internal void Store(
        HostSearchKey key,
        (double X, double Y)? spot,
        long candidates, long grid)
    {
        Searches++;
        if (!_enabled)
        {
            return;
        }

        // When the memo already holds 8192 entries and a new key arrives, everything is cleared,
        // so afterwards it holds just that one entry; overwriting an existing key never clears.
        if (_entries.Count >=
                MaximumEntries &&
            !_entries.ContainsKey(key))
        {
            _entries.Clear();
        }

        _entries[key] = new HostSearchEntry(
            spot, candidates, grid);
    }
}
