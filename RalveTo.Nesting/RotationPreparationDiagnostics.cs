/*
 * Keeps four process-wide counts of rotation preparation work: candidate requests and builds, and
 * source requests and builds. Callers add to them with Interlocked, so concurrent updates need no
 * lock, and Counters copies them into an immutable record.
 */
namespace RalveTo.Nesting;

/// <summary>Preparation counts for one diagnostic nesting process.</summary>
public static class RotationPreparationDiagnostics
{
	private static long _candidateRequests;
	private static long _candidateBuilds;
	private static long _sourceRequests;
	private static long _sourceBuilds;

	/// <summary>Copies the current observation counts.</summary>
	public static RotationPreparationCounters Counters => new(
		Interlocked.Read(ref _candidateRequests),
		Interlocked.Read(ref _candidateBuilds),
		Interlocked.Read(ref _sourceRequests),
		Interlocked.Read(ref _sourceBuilds));

	internal static void AddCandidates(long candidateRequests, long candidateBuilds)
	{
		Interlocked.Add(ref _candidateRequests, candidateRequests);
		Interlocked.Add(ref _candidateBuilds, candidateBuilds);
	}

	internal static void AddSourceRequest()
		=> Interlocked.Increment(ref _sourceRequests);

	internal static void AddSourceBuild()
		=> Interlocked.Increment(ref _sourceBuilds);
}

/// <summary>Immutable preparation counter copy.</summary>
public readonly record struct RotationPreparationCounters(
	long CandidateRequests,
	long CandidateBuilds,
	long SourceRequests,
	long SourceBuilds);
