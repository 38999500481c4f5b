/*
 * Reuses the result of a pair placement search (the offset at which candidate b fits against
 * candidate a) for the same two shapes, angles, gap and hole-nesting flag. Best serves from the
 * cache only when a is the single placed part sitting at the origin; any other call goes straight
 * to PartPairing.FindTightestPlacement. On a hit it charges the stored candidate-position count to
 * the work budget and returns the stored offset. On a miss it runs the search, measures how much
 * budget the search used, and stores the result unless the budget was denied.
 * PairCacheMemoryExperiment.Enabled picks between two static stores, and all counters are shared
 * and updated with Interlocked.
 */
namespace RalveTo.Nesting;

using RalveTo.Core;

internal static class PairAngleResultCache
{
    /// <summary>Counts complete pair searches requested by current geometry/work claims.</summary>
    private static long _requests;
    /// <summary>Counts requested searches satisfied by a cached prior result.</summary>
    private static long _hits;
    /// <summary>Counts requested searches that ran the full pair search.</summary>
    private static long _builds;
    /// <summary>Counts candidate positions charged to work budgets by cache hits.</summary>
    private static long _replayed;

    private static readonly BoundedGeometryCache<Key, Result> Cache =
        new(() => NestingResourcePolicy.CacheLimits.PreNestingProfiles);

    private static readonly Lazy<AdaptiveReuseCache<Key, Result>> Adaptive = new(Create);

    /// <summary>
    /// The byte limit is available memory divided by 256, clamped to 4–128 MiB; for example, 16 GiB
    /// available gives 64 MiB. The predicate returns true only when pressure is not high and
    /// headroom exceeds both the reserve (the larger of 2 GiB and one fifth of available memory)
    /// and that byte limit.
    /// </summary>
    private static AdaptiveReuseCache<Key, Result> Create()
    {
        NestingResourceDecision resources = NestingResourcePolicy.Capture(NestingPerformanceMode.Normal);
        int entries = NestingResourcePolicy.CacheLimits.PreNestingProfiles;
        long bytes = Math.Clamp(
            resources.TotalAvailableMemoryBytes / 256L,
            4L * 1024 * 1024,
            128L * 1024 * 1024);
        AdaptiveReuseCache<Key, Result> cache = new(
            entries,
            entries * 4,
            bytes,
            Measure,
            () =>
            {
                NestingResourceDecision current = NestingResourcePolicy.Capture(
                    NestingPerformanceMode.Normal);
                long reserve = Math.Max(
                    2L * 1024 * 1024 * 1024,
                    current.TotalAvailableMemoryBytes / 5L);
                return !current.HighMemoryPressure
                    && current.MemoryHeadroomBytes > reserve + bytes;
            },
            16);
        cache.SetMemoryPressure(resources.HighMemoryPressure);
        return cache;
    }

    /// <summary>
    /// The entry size is estimated from the key's arrays only: 512 plus, for each side, 64 + 16 per
    /// outline point + 8 per hole + each hole's own cost. A 100-point outline with no holes costs
    /// 1664 per side, so a pair of them costs 3840.
    /// </summary>
    private static long Measure(Key key) =>
        512L + Size(key.OutlineA, key.HolesA) + Size(key.OutlineB, key.HolesB);

    /// <summary>
    /// Checks IsValueCreated so that reading this report never builds the adaptive cache.
    /// </summary>
    internal static AdaptiveCacheMemoryReport? Memory =>
        PairCacheMemoryExperiment.Enabled && Adaptive.IsValueCreated
            ? Adaptive.Value.Memory
            : null;

    /// <summary>
    /// Does nothing before the adaptive cache exists; Create sets the initial pressure itself from
    /// freshly captured resources.
    /// </summary>
    internal static void SetMemoryActivation(bool elevated)
    {
        if (Adaptive.IsValueCreated)
            Adaptive.Value.SetMemoryPressure(elevated);
    }

    internal static (long Requests, long Hits, long Builds, long Replayed) Counters =>
        (Interlocked.Read(ref _requests), Interlocked.Read(ref _hits),
            Interlocked.Read(ref _builds), Interlocked.Read(ref _replayed));

    /// <summary>
    /// Reading this while the experiment is enabled builds the adaptive cache if it does not exist
    /// yet.
    /// </summary>
    internal static BoundedCacheStatistics Retention =>
        PairCacheMemoryExperiment.Enabled
        ? Adaptive.Value.Retention
        : Cache.Statistics;

    /// <summary>
    /// Resets both stores and all four counters; the adaptive store is cleared only if it was
    /// already built.
    /// </summary>
    internal static void Clear()
    {
        Cache.Clear();
        if (Adaptive.IsValueCreated)
            Adaptive.Value.Clear();
        Interlocked.Exchange(ref _requests, 0);
        Interlocked.Exchange(ref _hits, 0);
        Interlocked.Exchange(ref _builds, 0);
        Interlocked.Exchange(ref _replayed, 0);
    }

    internal static (double X, double Y)? Best(
        Candidate a,
        Candidate b,
        IReadOnlyList<PlacedPart> placed,
        double gap,
        bool holeNesting,
        CoreNestingV2WorkBudget? budget,
        CancellationToken cancellation,
        Action? checkedPosition = null,
        Action<long>? replayPositions = null,
        bool directPlacement = true)
    {
        // Because && binds tighter than ||, the cached path needs all of the following: direct
        // placement, no checkedPosition callback unless replayPositions is also supplied, and
        // exactly one placed part that is a at (0,0).
        if (!directPlacement
            || checkedPosition is not null
                && replayPositions is null
            || placed.Count != 1
                || !ReferenceEquals(placed[0].Candidate, a)
                || placed[0].MinX != 0
                || placed[0].MinY != 0)
        {
            return PartPairing.FindTightestPlacement(
                a, b, placed, gap, holeNesting, budget, cancellation, checkedPosition);
        }

        cancellation.ThrowIfCancellationRequested();
        // A null budget becomes an effectively unlimited ledger, so the Started/Maximum arithmetic
        // below works the same way in every case.
        if (budget is null)
            budget = new CoreNestingV2WorkBudget(
                CoreNestingV2WorkUnit.PairAnalysisCandidatePosition, long.MaxValue);

        // An already-denied budget skips the cache and the request counter.
        if (budget.WasDenied)
            return PartPairing.FindTightestPlacement(
                a, b, placed, gap, holeNesting, budget, cancellation, checkedPosition);

        Key key = Key.For(a, b, gap, holeNesting);
        Interlocked.Increment(ref _requests);
        bool cacheable = PairCacheMemoryExperiment.Enabled
            ? Adaptive.Value.TryGet(key, out Result cached)
            : Cache.TryGet(key, out cached);
        // A hit also requires the stored cost to fit the remaining budget. For example, with
        // Maximum 1000, Started 900 and 150 stored positions, the search runs again instead.
        if (cacheable && cached.Positions <= budget.Maximum - budget.Started)
        {
            // Reserve exactly the candidates the original exhaustive search
            // inspected before exposing its result; replayed work is real
            // work for caller accounting and later checkpoint decisions.
            if (cached.Positions > 0L && !budget.TryStart(cached.Positions))
                throw new InvalidOperationException(
                    "Cached pair work exceeded the checked work budget.");
            replayPositions?.Invoke(cached.Positions);
            cancellation.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _hits);
            Interlocked.Add(ref _replayed, cached.Positions);
            return cached.Offset;
        }

        // Measure from the checked ledger itself. The remaining-budget bound
        // above prevents a replayed immutable result from charging more than
        // the original search, while keeping the global work guard's identity
        // intact for exactness tests and caller checkpoint rejection.
        long startedBefore = budget.Started;
        // A build is counted even if its result is not stored because the budget was denied.
        Interlocked.Increment(ref _builds);
        (double X, double Y)? offset = PartPairing.FindTightestPlacement(
            a, b, placed, gap, holeNesting, budget, cancellation, checkedPosition);
        cancellation.ThrowIfCancellationRequested();
        if (!budget.WasDenied)
        {
            // The stored cost is the growth of Started across the search; a denied search is
            // partial, so it is never cached.
            Result result = new(offset, budget.Started - startedBefore);
            if (PairCacheMemoryExperiment.Enabled)
                Adaptive.Value.GetOrAdd(key, result);
            else
                Cache.GetOrAdd(key, result);
        }
        return offset;
    }

    /// <summary>
    /// Doubles are keyed by their raw bit patterns, so equality is exact (0.0 and -0.0 differ).
    /// Arrays compare by reference under record equality, so identical geometry in new array
    /// instances does not match.
    /// </summary>
    internal readonly record struct Key(
        long VersionA, Point2D[] OutlineA, Hole[] HolesA, long AngleA,
        long VersionB, Point2D[] OutlineB, Hole[] HolesB, long AngleB,
        long Gap, bool HoleNesting)
    {
        internal static Key For(Candidate a, Candidate b, double gap, bool holeNesting) => new(
            a.Part.GeometryVersion, a.Part.Outline, a.Part.Holes, BitConverter.DoubleToInt64Bits(a.AngleDegrees),
            b.Part.GeometryVersion, b.Part.Outline, b.Part.Holes, BitConverter.DoubleToInt64Bits(b.AngleDegrees),
            BitConverter.DoubleToInt64Bits(gap), holeNesting);
    }

    internal readonly record struct Result(
        (double X, double Y)? Offset, long Positions);

    private static long Size(Point2D[] outline, Hole[] holes) =>
        64L + 16L * outline.Length + 8L * holes.Length + holes.Sum(hole =>
            160L + 16L * hole.Points.Length + 64L * hole.Edges.Length);
}

/// <summary>
/// Enabled is true unless a Begin scope on the current async flow overrides it. Disposing the
/// returned scope restores the previous value, including null.
/// </summary>
public static class PairCacheMemoryExperiment
{
    private static readonly AsyncLocal<bool?> Override = new();
    internal static bool Enabled => Override.Value ?? true;

    public static IDisposable Begin(bool enabled)
    {
        bool? previous = Override.Value;
        Override.Value = enabled;
        return new Scope(() => Override.Value = previous);
    }

    private sealed class Scope : IDisposable
    {
        private Action? restore;
        public Scope(Action restore) => this.restore = restore;
        public void Dispose() => restore?.Invoke();
    }
}
