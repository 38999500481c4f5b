/*
 * Defines the key, the evidence and a one-shot reservation handle that work with
 * ExactSheetPlacementFailureIndex to record that a candidate could not be placed. A reservation
 * hands its key and TaskCompletionSource back to the index at most once. It passes failure
 * evidence when CompleteFailed is called, or null when it is disposed first. The key identifies a
 * placement attempt by geometry version, outline, holes, setting bit patterns and search flags.
 */
namespace RalveTo.Nesting;

internal sealed class ExactSheetPlacementFailureReservation : IDisposable {
    private ExactSheetPlacementFailureIndex? _owner;
    private readonly ExactSheetPlacementFailureKey _key;
    private readonly TaskCompletionSource<ExactSheetPlacementFailureEvidence?> _completion;

    public ExactSheetPlacementFailureReservation(ExactSheetPlacementFailureIndex owner, ExactSheetPlacementFailureKey key, TaskCompletionSource<ExactSheetPlacementFailureEvidence?> completion) {
        _owner = owner;
        _key = key;
        _completion = completion;
    }

    public void CompleteFailed(ExactSheetPlacementFailureEvidence evidence) {
        // Interlocked.Exchange clears the owner atomically, so only the first of CompleteFailed or
        // Dispose reaches the index. Any later call, such as the Dispose of a using block after a
        // failure was published, finds null and does nothing.
        var owner = Interlocked.Exchange(ref _owner, null);
        owner?.Complete(_key, _completion, evidence);
    }

    /// <summary>
    /// Disposing a reservation before publishing a failure means no storable placement failure was proven.
    /// </summary>
    public void Dispose() {
        var owner = Interlocked.Exchange(ref _owner, null);
        // Null evidence is what the owner receives when nothing was proven. If CompleteFailed
        // already ran, owner is null here and this call is a no-op.
        owner?.Complete(_key, _completion, null);
    }
}

/// <summary>
/// Complete effective geometry and request semantics are the cross-pass cache boundary.
/// </summary>
internal readonly record struct ExactSheetPlacementFailureKey(
    long GeometryVersion,
    RalveTo.Core.Point2D[] Outline,
    RalveTo.Core.Hole[] Holes,
    long AngleBits,
    long SearchGapBits,
    long MinimumGapBits,
    long GridStepBits,
    long ConcavityThresholdBits,
    bool AllowHoleNesting,
    bool UseExactGridSearch,
    bool UseNfpCandidateSearch,
    bool UseDeepnestBoundingBoxScoring,
    bool UseHoleAndConcavitySearch) {
    /// <summary>
    /// Doubles are stored as raw bit patterns, so the record's generated equality and hash compare
    /// them exactly: 0.0 and -0.0 give different keys, while a NaN setting still equals itself.
    /// Outline and Holes are arrays, whose default equality is by reference, so only keys holding
    /// the same array instances can match.
    /// </summary>
    public static ExactSheetPlacementFailureKey Create(
        Candidate part,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions search,
        bool useNfpCandidateSearch,
        double searchGap) => new(
            part.Part.GeometryVersion,
            part.Part.Outline,
            part.Part.Holes,
            BitConverter.DoubleToInt64Bits(part.AngleDegrees),
            BitConverter.DoubleToInt64Bits(searchGap),
            BitConverter.DoubleToInt64Bits(settings.MinGap),
            BitConverter.DoubleToInt64Bits(settings.GridStep),
            BitConverter.DoubleToInt64Bits(settings.ConcavityThreshold),
            settings.AllowHoleNesting,
            settings.UseExactGridSearch,
            useNfpCandidateSearch,
            search.UseDeepnestBoundingBoxScoring,
            search.UseHoleAndConcavitySearch);
}

/// <summary>
/// Counters and no-position flags from the searches that failed to place a candidate; the
/// reservation passes this value to the index through CompleteFailed.
/// </summary>
internal readonly record struct ExactSheetPlacementFailureEvidence(
    int NfpSearches,
    int NfpCandidatePositions,
    int NfpRejectedCandidates,
    int GridFallbacks,
    long GridCandidatePositions,
    int HoleSearches,
    int HoleCandidatePositions,
    int HoleRejectedCandidates,
    bool NfpNoPosition,
    bool GridNoPosition);
