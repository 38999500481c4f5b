/*
 * Caches pair layouts made by a caller-supplied builder, keyed by both shapes, the tray size, the
 * gap and the hole mode, for the life of one scope. Constructing an instance makes it the ambient
 * Current for the async flow. Dispose restores whichever instance was current before, so scopes
 * must be disposed in reverse order of creation.
 */
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Exact immutable pair geometry for one admitted greedy pair-evaluation batch.
///
/// Scope is intentionally narrow: it only caches the finer relative-layout search
/// for a shape pair + tray dimensions + initialized clearances.
/// </summary>
internal sealed class PairGeometryWork : IDisposable
{
    private static readonly AsyncLocal<PairGeometryWork?> Active = new();
    private readonly PairGeometryWork? previous;
    private readonly Dictionary<PairKey, PairLayout> pairs = new();
    private readonly object sync = new();
    private readonly int capacity;
    private long builds;
    private long reuses;
    private bool disposed;

    internal bool Enabled { get; }

    internal static PairGeometryWork? Current => Active.Value;

    internal static PairGeometryWork? Create()
    {
        // Create opens no nested scope; the caller gets null and keeps using the outer instance.
        if (Current is not null)
        {
            return null;
        }

        return new PairGeometryWork();
    }

    internal PairGeometryWork(bool? enabled = null, int capacity = 16384)
    {
        previous = Active.Value;
        // Unless a value is passed, caching is on, and it is off only when the environment
        // variable equals "1", ignoring case.
        Enabled = enabled
            ?? !string.Equals(
                Environment.GetEnvironmentVariable("RALVETO_DISABLE_PAIR_GEOMETRY_WORK"),
                "1",
                StringComparison.OrdinalIgnoreCase);
        // A negative capacity is clamped to zero, which stores nothing while still building and
        // counting.
        this.capacity = Math.Max(0, capacity);
        Active.Value = this;
    }

    internal PairLayout GetOrBuild(
        PairKey key,
        Func<PairLayout> build,
        CancellationToken cancellationToken)
    {
        lock (sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(disposed, this);

            // When caching is disabled, every call builds and the builds counter still grows.
            if (Enabled && pairs.TryGetValue(key, out var cached))
            {
                reuses++;
                return cached;
            }

            // The builder runs inside the lock, so builds are serialized across threads and
            // concurrent callers for one key never build it twice.
            var result = build();
            cancellationToken.ThrowIfCancellationRequested();
            builds++;

            // Once capacity entries are stored, later results are returned but not kept, and
            // earlier entries are never evicted.
            if (Enabled && pairs.Count < capacity)
            {
                pairs.Add(key, result);
            }

            return result;
        }
    }

    internal PairGeometryWorkStatistics Statistics
    {
        get
        {
            lock (sync)
            {
                return new PairGeometryWorkStatistics(builds, reuses, pairs.Count, Enabled);
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            pairs.Clear();
            disposed = true;
        }
        // This runs outside the lock and only changes the ambient value seen by the current async
        // flow.
        Active.Value = previous;
    }

    internal readonly record struct ShapeKey(
        long Version,
        Point2D[] Outline,
        Hole[] Holes,
        string Angles)
    {
        /// <summary>
        /// The angle list uses round-trip invariant formatting, so equal angles give the same text
        /// under any culture. Outline and Holes are arrays, so record equality compares them by
        /// reference, not by contents.
        /// </summary>
        internal static ShapeKey From(PartShape shape, Candidate[] candidates)
            => new ShapeKey(
                shape.GeometryVersion,
                shape.Outline,
                shape.Holes,
                string.Join(
                    ",",
                    candidates.Select(c => c.AngleDegrees.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
    }

    internal readonly record struct PairKey(
        ShapeKey A,
        ShapeKey B,
        double Width,
        double Height,
        double Gap,
        bool AllowHoles);

    internal sealed record PairLayout(
        double AngleA,
        double XA,
        double YA,
        double AngleB,
        double XB,
        double YB);
}
