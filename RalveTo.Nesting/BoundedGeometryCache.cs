/*
 * Caches values in a concurrent dictionary so that hits need no lock, while insertions and
 * second-chance eviction run under one lock over a queue of entries. Capacity comes lazily from a
 * factory and may be raised by the hardware experiment's adjustment. Once it has been raised and
 * large memory is no longer reported, the next lookup trims the cache back to the base capacity.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>Concurrent bounded cache with deterministic second-chance eviction.</summary>
internal sealed class BoundedGeometryCache<TKey,
    TValue> where TKey : notnull
{
    private sealed class Entry
    {
        internal readonly TKey Key;
        internal readonly TValue Value;
        internal int Recent;
        public Entry(TKey key, TValue value) { Key = key; Value = value; Recent = 1; }
    }

    private readonly ConcurrentDictionary<TKey, Entry> _entries;
    private readonly Queue<Entry> _clock;
    private readonly object _synchronization;
    /// <summary>
    /// Evaluated on first use, so a factory result of zero or less throws then rather than in the
    /// constructor.
    /// </summary>
    private readonly Lazy<int> _capacity;
    private int _peak;
    private int _extendedCapacity;
    private long _evictions;

    public BoundedGeometryCache(Func<int> capacity)
    {
        _entries = new(); _clock = new(); _synchronization = new();
        _capacity = new(() =>
            capacity() is var value && value > 0 ? value
                : throw new ArgumentOutOfRangeException(nameof(capacity)));
    }

    public int Count => _entries.Count;
    public BoundedCacheStatistics Statistics
    { get { lock (_synchronization) { int capacity = DeveloperHardwareExperiment.AdjustCacheCapacity(_capacity.Value);
              while (_clock.Count > capacity) Evict();
              return new BoundedCacheStatistics(
                  _entries.Count, capacity, _peak, _evictions); } } }
    public bool TryGet(TKey key, [NotNullWhen(true)] out TValue? value)
    {
        if (Volatile.Read(ref _extendedCapacity) != 0 &&
            !DeveloperHardwareExperiment.Current.LargeMemory)
            lock (_synchronization)
            {
                while (_clock.Count > _capacity.Value) Evict();
                Volatile.Write(ref _extendedCapacity, 0);
            }
        if (_entries.TryGetValue(key, out Entry? entry))
        {
            Volatile.Write(ref entry.Recent, 1);
            value = entry.Value;
            return true;
        }
        value = default!;
        return false;
    }
    public TValue GetOrAdd(TKey key, TValue value)
    {
        if (TryGet(key, out TValue? existing)) return existing;
        lock (_synchronization)
        {
            // The second lookup under the lock stops two racing inserts of one key from both being
            // queued.
            if (TryGet(key, out existing)) return existing;
            int capacity = DeveloperHardwareExperiment.AdjustCacheCapacity(_capacity.Value);
            Volatile.Write(ref _extendedCapacity, capacity > _capacity.Value ? 1 : 0);
            while (_clock.Count >= capacity) Evict();
            Entry entry = new(key, value);
            _entries[key] = entry;
            _clock.Enqueue(entry);
            _peak = Math.Max(_peak, _clock.Count);
            return value;
        }
    }
    /// <summary>
    /// create runs outside the lock, so concurrent misses on one key may each call it. Only the
    /// first insert is kept, and the later calls return that stored value.
    /// </summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> create)
    {
        return TryGet(key, out TValue? existing) ? existing : GetOrAdd(key, create(key));
    }

    private void Evict()
    {
        int scannedEntries = _clock.Count;
        Entry entry;
        while (true)
        {
            entry = _clock.Dequeue();
            // Interlocked.Exchange clears the flag atomically, so a hit that sets it at the same
            // time is either seen now or survives to the next pass. scannedEntries bounds the scan
            // to one pass.
            if (scannedEntries-- <= 0 ||
                Interlocked.Exchange(ref entry.Recent, 0) == 0) break;
            _clock.Enqueue(entry);
        }
        _entries.TryRemove(entry.Key, out _);
        _evictions++;
    }
    public void Clear()
    { lock (_synchronization) { _entries.Clear(); _clock.Clear(); _peak = 0; _evictions = 0; } }
}
