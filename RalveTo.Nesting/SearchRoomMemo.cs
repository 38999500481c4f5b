/*
 * Wraps Collision.HasRoomInside in a one-entry memo keyed on the last placed part, so back-to-back
 * queries for the same host reuse the previous answer. Flush adds the query and repeat counts to
 * BasicSearchAudit's process-wide totals.
 */
using System.Diagnostics;

namespace RalveTo.Nesting;

/// <summary>
/// This is a mutable struct, so each copy keeps its own memo and counters.
/// </summary>
internal struct SearchRoomMemo
{
	private readonly double rotationAngle;
	private readonly double binCenterX;
	private readonly double binCenterY;
	private readonly bool onlyGeometry;
	private readonly double minimumRoom;
	private readonly bool enabled;
	private PlacedPart? _last;
	private bool _result;
	private long _queries;
	private long _repeats;

	public SearchRoomMemo(
		double rotationAngle,
		double binCenterX,
		double binCenterY,
		bool onlyGeometry,
		double minimumRoom,
		bool enabled)
	{
		this.rotationAngle = rotationAngle;
		this.binCenterX = binCenterX;
		this.binCenterY = binCenterY;
		this.onlyGeometry = onlyGeometry;
		this.minimumRoom = minimumRoom;
		this.enabled = enabled;
		_last = null;
		_result = false;
		_queries = _repeats = 0;
	}

	internal bool HasRoomInside(PlacedPart placed)
	{
		_queries++;
		// The key is reference identity, so an equal but distinct PlacedPart is computed again.
		bool repeated = ReferenceEquals(_last, placed);
		if (repeated)
		{
			_repeats++;
		}
		// When disabled, every call recomputes, but repeats are still counted. For example,
		// queries A, A, B, A give 4 queries, 1 repeat and 3 computations when enabled.
		if (!enabled || !repeated)
		{
			_result = Collision.HasRoomInside(placed, rotationAngle, binCenterX, binCenterY, onlyGeometry, minimumRoom);
		}
		_last = placed;
		return _result;
	}

	/// <summary>
	/// Without that symbol defined, the compiler drops calls to Flush entirely.
	/// </summary>
	[Conditional("BASIC_SEARCH_AUDIT")]
	internal void Flush()
		=> BasicSearchAudit.Add(_queries, _repeats);
}

// A guarded basic search can reuse its source room when successive candidates
// belong to the same placed host.
public static class BasicSearchAudit
{
	private static long _searches;
	private static long _queries;
	private static long _repeats;

	internal static void Add(long queries, long repeats)
	{
		Interlocked.Increment(ref _searches);
		Interlocked.Add(ref _queries, queries);
		Interlocked.Add(ref _repeats, repeats);
	}

	public static string Summary
		=> $"{vj.avp.Ru()}{Interlocked.Read(ref _searches)}{vj.avp.RV()}{Interlocked.Read(ref _queries)}{vj.avp.Rv()}{Interlocked.Read(ref _repeats)}";
}
