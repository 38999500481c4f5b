/*
 * Computes and caches a per-part pre-nesting profile: the allowed rotation angles, a preferred
 * rotation with the smallest bounding box, the best two-part pairing and, when a pair is found, a
 * four-part arrangement built from it. Analyze forms a cache key from the part geometry, the
 * settings that change the result and the resolved work limits, then returns a cached profile or
 * runs Build. TryGetCachedProfile looks up the same key without building. Prime and
 * PrimeAfterImportAsync warm the cache with a calculation twin of the part, and import priming
 * runs one call at a time. Shared request and build counters feed CacheCounters and are zeroed by
 * ResetCache.
 */
using RalveTo.Core;
using System.Diagnostics;

namespace RalveTo.Nesting;

public static class PartPreNestingAnalyzer
{
    /// <summary>
    /// The capacity is supplied through a delegate that reads
    /// NestingResourcePolicy.CacheLimits.PreNestingProfiles rather than a fixed number.
    /// </summary>
    private static readonly BoundedGeometryCache<CacheKey, PartPreNestingProfile> Cache = new(
        () => NestingResourcePolicy.CacheLimits.PreNestingProfiles);

    /// <summary>
    /// A single slot, so PrimeAfterImportAsync callers queue and only one import priming run
    /// proceeds at a time.
    /// </summary>
    private static readonly SemaphoreSlim ImportQueue = new(1, 1);

    /// <summary>
    /// Incremented on every Analyze call, hits included, while _builds counts only cache misses
    /// that reach Build.
    /// </summary>
    private static int _requests;
    private static int _builds;

    internal static BoundedCacheStatistics CacheRetention => Cache.Statistics;

    public static PartPreNestingProfile Analyze(PartShape part, NestingSettings settings, CancellationToken cancellationToken = default,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Interlocked.Increment(ref _requests);
        // The limits go into the key, so profiles built under different work budgets are never
        // shared.
        var workLimits = WorkLimits(workloadPolicy);
        long pairLimit = workLimits.PairCandidateLimit;
        long fourLimit = workLimits.FourPartCandidateLimit;
        // Outline and Holes are arrays, which record-struct equality compares by reference, so a
        // hit needs the same array instances and GeometryVersion. Gap already includes the search
        // safety margin.
        var key = new CacheKey(
            part.GeometryVersion,
            part.Outline,
            part.Holes,
            settings.MinGap + PolygonNestingEngine.SearchSafetyMargin,
            settings.AngleStepDegrees,
            part.GrainLocked,
            settings.UseSymmetryReduction,
            settings.AllowHoleNesting,
            settings.AdaptiveAngleRefinement,
            settings.MinAngleStepDegrees,
            pairLimit,
            fourLimit,
            settings.UseImportAlignment,
            part.AuthorizedExtraRotationDegrees,
            PairAngleResearch.Eligible(settings),
            PairPortfolioResearch.Enabled);
        // On a hit no Build runs and _builds stays unchanged.
        if (Cache.TryGet(key, out var cached)) return cached;

        var profile = Build(part, settings, pairLimit, fourLimit, cancellationToken);
        // Concurrent misses on one key can each run Build; the caller receives whatever GetOrAdd
        // returns, not necessarily its own profile.
        return Cache.GetOrAdd(key, profile);
    }

    public static bool TryGetCachedProfile(PartShape part, NestingSettings settings, out PartPreNestingProfile? profile,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        var workLimits = WorkLimits(workloadPolicy);
        long pairLimit = workLimits.PairCandidateLimit;
        long fourLimit = workLimits.FourPartCandidateLimit;
        // This key must be built exactly as in Analyze, field for field, or lookups here will miss
        // profiles Analyze stored.
        var key = new CacheKey(
            part.GeometryVersion,
            part.Outline,
            part.Holes,
            settings.MinGap + PolygonNestingEngine.SearchSafetyMargin,
            settings.AngleStepDegrees,
            part.GrainLocked,
            settings.UseSymmetryReduction,
            settings.AllowHoleNesting,
            settings.AdaptiveAngleRefinement,
            settings.MinAngleStepDegrees,
            pairLimit,
            fourLimit,
            settings.UseImportAlignment,
            part.AuthorizedExtraRotationDegrees,
            PairAngleResearch.Eligible(settings),
            PairPortfolioResearch.Enabled);
        return Cache.TryGet(key, out profile);
    }

    public static async Task PrimeAfterImportAsync(PartShape part, NestingSettings settings, CancellationToken cancellationToken = default,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        await ImportQueue.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Task.Run moves the CPU-bound analysis off the caller; the token can also stop it
            // before it starts.
            await Task.Run(() => Prime(part, settings, cancellationToken, workloadPolicy), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a cancelled or failed run does not block later imports.
            ImportQueue.Release();
        }
    }

    public static void Prime(PartShape part, NestingSettings settings, CancellationToken cancellationToken = default,
        CoreNestingV2ResolvedWorkloadPolicy? workloadPolicy = null)
    {
        // Analysis runs on the simplified twin, so the cached entry is keyed by the twin's
        // geometry, not the original part's.
        var calculationPart = CalculationTwins.Create(part, ConservativeContourSimplifier.ConfiguredToleranceMm);
        Analyze(calculationPart, settings, cancellationToken, workloadPolicy);
    }

    public static PartPreNestingCacheCounters CacheCounters =>
        new(Volatile.Read(in _requests), Volatile.Read(in _builds), Cache.Count);

    public static void ResetCache()
    {
        Cache.Clear();
        Interlocked.Exchange(ref _requests, 0);
        Interlocked.Exchange(ref _builds, 0);
    }

    private static PartPreNestingProfile Build(PartShape part, NestingSettings settings, long pairCandidateLimit, long fourPartCandidateLimit,
        CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _builds);
        var watch = Stopwatch.StartNew();
        long pairCandidatePositions = 0;
        long fourPartCandidatePositions = 0;
        cancellationToken.ThrowIfCancellationRequested();
        var rotationAnalysis = CoreNestingV2RotationAnalyzer.Analyze(part, settings);
        var angles = rotationAnalysis.AllowedAngles.ToArray();
        // With no allowed angles the part is analysed at 0 degrees only.
        if (angles.Length == 0) angles = [0.0];

        double rotation = angles[0];
        double bestArea = double.PositiveInfinity;
        double bestLength = double.PositiveInfinity;
        // One rotation table is shared by the rotation scan and both pairing searches, and is
        // disposed when Build returns.
        using var rotationsByBits = new RotationCandidateTable(part);
        foreach (double angle in angles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var test = rotationsByBits.Get(angle);
            double area = test.Width * test.Height;
            double length = Math.Max(test.Width, test.Height);
            // Picks the smallest bounding-box area, then the shorter longest side, then the
            // smaller angle, each within 1e-7. Example: 0 degrees gives 100x50 and 90 degrees
            // gives 50x100; area 5000 and length 100 tie, and 90 is not below 0, so 0 stays.
            if (area < bestArea - 1e-7
                || (Math.Abs(area - bestArea) <= 1e-7 && length < bestLength - 1e-7)
                || (Math.Abs(area - bestArea) <= 1e-7 && Math.Abs(length - bestLength) <= 1e-7 && angle < rotation))
            {
                bestArea = area;
                bestLength = length;
                rotation = angle;
            }
        }

        var pairBudget = new CoreNestingV2WorkBudget(CoreNestingV2WorkUnit.PairAnalysisCandidatePosition, pairCandidateLimit);
        Action collectPairPosition = () => pairCandidatePositions++;
        // Bulk reservations use checked arithmetic, so a count overflowing long throws
        // OverflowException instead of wrapping.
        Action<long> reserveSearchPositions = positions => pairCandidatePositions = checked(pairCandidatePositions + positions);
        var portfolio = PairPortfolioResearch.Enabled
            ? new PairPortfolioResearch.Collector() : null;
        var pair = PartPairing.FindBestPairing(part, settings, pairBudget, angles,
            cancellationToken, collectPairPosition, rotationsByBits, reserveSearchPositions,
            true, null, portfolio);
        var fourBudget = new CoreNestingV2WorkBudget(CoreNestingV2WorkUnit.FourPartAnalysisCandidatePosition, fourPartCandidateLimit);

        // The four-part search starts from the found pair, so without one it is skipped and left
        // null.
        var fourPart = pair is null ? null : PartPairing.FindBestFourthAnglePairing(part, settings, pair, fourBudget,
            cancellationToken, () => fourPartCandidatePositions++, rotationsByBits);
        watch.Stop();
        // WasDenied on each budget records whether that search hit its limit.
        return new PartPreNestingProfile(angles, rotation, pair, fourPart, watch.Elapsed, rotationAnalysis,
            pairCandidatePositions, fourPartCandidatePositions, pairBudget.WasDenied, fourBudget.WasDenied)
        { PairAlternatives = portfolio?.ExpandedPool(pair) ?? [] };
    }

    private static (long PairCandidateLimit, long FourPartCandidateLimit) WorkLimits(CoreNestingV2ResolvedWorkloadPolicy? policy)
    {
        if (policy is null || policy.ShadowOnly)
            return (4_000_000L, 100_000L);
        // Otherwise the policy's LimitFor is asked per unit, with the same fixed numbers passed as
        // its second argument.
        return (policy.LimitFor(CoreNestingV2WorkUnit.PairAnalysisCandidatePosition, 4_000_000L),
            policy.LimitFor(CoreNestingV2WorkUnit.FourPartAnalysisCandidatePosition, 100_000L));
    }

    private readonly record struct CacheKey(
        long GeometryVersion,
        Point2D[] Outline,
        Hole[] Holes,
        double Gap,
        double AngleStep,
        bool GrainLocked,
        bool UseSymmetryReduction,
        bool AllowHoleNesting,
        bool AdaptiveAngleRefinement,
        double MinimumAngleStep,
        long PairCandidateLimit,
        long FourPartCandidateLimit,
        bool ImportAlignment,
        double? AuthorizedExtraRotation,
        bool ProtectedBasePairs,
        bool PairPortfolio);
}
