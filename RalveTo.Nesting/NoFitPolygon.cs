using System.Linq;
using System.Runtime.CompilerServices;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Computes the no-fit polygon of two free-form parts - the set of positions
/// of the orbiting part's reference point at which it overlaps the fixed part.
/// </summary>
public static class NoFitPolygon
{
    private const int MaxPieces = 4096;
    private static int _requests;
    private static int _builds;

    private sealed class PreparedParts
    {
        internal readonly Lazy<NfpPiece.PreparedPolygon[]> Original;
        internal readonly Lazy<NfpPiece.PreparedPolygon[]> Negated;
        public PreparedParts(List<Point2D[]> parts)
        {
            Original = new Lazy<NfpPiece.PreparedPolygon[]>(
                () => Prepare(parts, negate: false, includeLeanData: false),
                LazyThreadSafetyMode.ExecutionAndPublication);
            Negated = new Lazy<NfpPiece.PreparedPolygon[]>(
                () => Prepare(parts, negate: true, includeLeanData: false),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }

    private static readonly ConditionalWeakTable<List<Point2D[]>, PreparedParts>
        PreparedCache = new();

    internal static NfpPiece.PreparedPolygon[] Prepare(
        List<Point2D[]> convexParts,
        bool negate,
        bool includeLeanData)
    {
        // This path prepares again on every call and does not use the cache.
        if (!includeLeanData)
        {
            return convexParts.Select(part => NfpPiece.Prepare(part, negate))
                .ToArray();
        }

        // The table holds the list weakly, so prepared data lives only while the caller's
        // decomposition list is reachable; identical contents in a different list are prepared
        // again.
        var parts = PreparedCache.GetValue(convexParts, list => new PreparedParts(list));
        return (negate ? parts.Negated : parts.Original).Value;
    }

    private static readonly BoundedGeometryCache<
        (long FixedVersion, double FixedAngle, Point2D[] FixedOutline,
         long OrbitingVersion, double OrbitingAngle, Point2D[] OrbitingOutline),
        Lazy<NfpSet?>> Cache = new(() => NestingResourcePolicy.CacheLimits.NoFitPolygons);

    /// <summary>Whole NFP preparations retained by this worker/cycle.</summary>
    public static BoundedCacheStatistics CacheRetention => Cache.Statistics;

    /// <summary>
    /// Number of @(fixed part, orbiting part) NFPs currently retained.
    /// Reading a count does not force a pending lazy build.
    /// </summary>
    public static int CachedPairs => Cache.Count;

    public static GeometryCacheCounters CacheCounters =>
        new(Volatile.Read(ref _requests), Volatile.Read(ref _builds));

    public static void ResetCache()
    {
        Cache.Clear();
        // Prepared entries are cleared with the NFP cache so that one reset drops all retained
        // geometry.
        PreparedCache.Clear();
        Interlocked.Exchange(ref _requests, 0);
        Interlocked.Exchange(ref _builds, 0);
    }

    /// <summary>
    /// The NFP of <paramref name="orbitingPart"/> around
    /// <paramref name="fixedPart"/> for two orientations, cached by geometry
    /// identity and orientation: every attempt at the same angle pair, on
    /// every sheet, reads it back for free.
    /// </summary>
    /// <remarks>Returns <see langword="null"/> for candidates with holes
    /// and for everything <see cref="Build(Point2D[], Point2D[])"/>
    /// refuses.</remarks>
    public static NfpSet? For(Candidate fixedPart, Candidate orbitingPart)
    {
        using var profileScope = EngineProfiler.Measure(EngineOperation.NfpCalculation);
        // The construction is defined on outlines, so parts carrying holes
        // are refused rather than half-understood.
        if (fixedPart.Holes.Length != 0 || orbitingPart.Holes.Length != 0) return null;
        Interlocked.Increment(ref _requests);
        // Both the geometry version and the outline reference are part of the key, so an edited
        // part or a replaced outline array never reads back a stale NFP.
        var key = (fixedPart.Part.GeometryVersion, fixedPart.AngleDegrees, fixedPart.Part.Outline,
                   orbitingPart.Part.GeometryVersion, orbitingPart.AngleDegrees, orbitingPart.Part.Outline);
        // A hit returns the shared Lazy; reading Value may block until another thread's build
        // finishes.
        if (Cache.TryGet(key, out var existing)) return existing.Value;

        // Construction can sum up to 4096 piece pairs, so the build is
        // wrapped lazily and shared through the cache entry.
        var built = new Lazy<NfpSet?>(() =>
        {
            Interlocked.Increment(ref _builds);
            return Build(fixedPart.Outline, orbitingPart.Outline);
        }, LazyThreadSafetyMode.ExecutionAndPublication);
        // If another thread added first, its Lazy wins and this one is never run, so _builds
        // counts real builds only.
        return Cache.GetOrAdd(key, built).Value;
    }

    /// <summary>
    /// Whether collision data is deferred; setting
    /// RALVETO_NFP_EAGER_COLLISION to 1 turns deferral off.
    /// </summary>
    internal static bool DeferCollisionData { get; } =
        !string.Equals(Environment.GetEnvironmentVariable("RALVETO_NFP_EAGER_COLLISION"),
            "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refuses parts whose convex piece pairs exceed the 4096-piece ceiling.
    /// </summary>
    public static NfpSet? Build(Point2D[] outlineA, Point2D[] outlineB)
        => Build(outlineA, outlineB, UsePreparedSums);

    /// <summary>
    /// The construction itself, with the traversal strategy explicit so an
    /// experiment can be measured against the current default on one input:
    /// with prepared sums every convex part is prepared once per pair rather
    /// than once per connection.
    /// Only @outlineB@'s convex parts are negated along both axes.
    /// </summary>
    internal static NfpSet? Build(Point2D[] outlineA, Point2D[] outlineB,
                                  bool usePreparedSums, bool? leanPreparedData = null)
    {
        var partsA = ConvexDecomposition.Decompose(outlineA);
        if (partsA is null) return null;
        var partsB = ConvexDecomposition.Decompose(outlineB);
        if (partsB is null) return null;
        // Checked in long so that the product of two large counts cannot overflow before the
        // comparison; for example 64 by 65 is 4160 pairs and is refused.
        if ((long)partsA.Count * partsB.Count > MaxPieces) return null;

        var pieces = new List<NfpPiece>(partsA.Count * partsB.Count);
        if (usePreparedSums)
        {
            bool lean = leanPreparedData ?? UseLeanData;
            var preparedA = Prepare(partsA, negate: false, lean);
            var preparedB = Prepare(partsB, negate: true, lean);
            foreach (var p in preparedA)
                foreach (var q in preparedB)
                {
                    var prepared = NfpPiece.Build(p, q);
                    // One pair that fails makes the whole set null rather than leaving a partial
                    // NFP.
                    if (prepared is null) return null;
                    pieces.Add(prepared);
                }
            // Empty decompositions give zero pairs, which is treated as a refusal.
            if (pieces.Count <= 0) return null;

            return new NfpSet(pieces, null, null);
        }

        foreach (var p in partsA)
            foreach (var q in partsB)
            {
                // A null here means the sum was not simple.
                var prepared = NfpPiece.Build(p, q);
                if (prepared is null) return null;
                pieces.Add(prepared);
            }
        if (pieces.Count <= 0) return null;
        return new NfpSet(pieces, null, null);
    }

    // Setting RALVETO_NFP_NO_PREPARED_SUMS to 1 sums the raw convex parts.
    internal static bool UsePreparedSums { get; } =
        !string.Equals(Environment.GetEnvironmentVariable("RALVETO_NFP_NO_PREPARED_SUMS"),
            "1", StringComparison.OrdinalIgnoreCase);

    // Setting RALVETO_NFP_FULL_PREPARED to 1 prepares parts without the
    // shared per-decomposition cache.
    internal static bool UseLeanData { get; } =
        !string.Equals(Environment.GetEnvironmentVariable("RALVETO_NFP_FULL_PREPARED"),
            "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the other switches this is off by default and accepts only the value "true".
    /// </summary>
    internal static bool UseUniqueVertices { get; } =
        string.Equals(Environment.GetEnvironmentVariable("RALVETO_NFP_UNIQUE_VERTICES"),
            "true", StringComparison.OrdinalIgnoreCase);

    internal static bool ReuseUniqueVertexScratch { get; } =
        !string.Equals(Environment.GetEnvironmentVariable("RALVETO_NFP_NO_VERTEX_SCRATCH_REUSE"),
            "1", StringComparison.OrdinalIgnoreCase);
}
