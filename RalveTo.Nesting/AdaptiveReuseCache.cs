/*
 * Caches values up to both an entry count and a byte budget, evicting with a second-chance clock
 * and keeping evicted keys as ghosts whose weights still count toward the byte total. A lookup
 * that misses but finds a ghost counts as reuse, and enough reuse while the cache is full doubles
 * capacity when the growth callback agrees. SetMemoryPressure cuts both limits to a quarter and
 * drops all ghosts until pressure is lifted. Every member that reads or changes state takes the
 * same lock, but GetOrAdd computes the weight before locking.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalveTo.Nesting;
/// <summary>Bounded value cache with adaptive capacity and mandatory memory accounting.</summary>
internal sealed class AdaptiveReuseCache<TKey, TValue> where TKey : notnull
{
    private sealed class Entry
    {
        internal readonly TKey Key;
        internal readonly TValue Value;
        internal readonly long Bytes;
        internal bool Recent;
        public Entry(TKey key, TValue value, long bytes)
        { Key = key; Value = value; Bytes = bytes; Recent = true; }
    }
    /// <summary>
    /// Records an evicted key. Its byte weight stays in _bytes until the ghost is discarded or
    /// reused, so ghosts compete with live entries for the byte budget.
    /// </summary>
    private sealed record Ghost(TKey Key, long Bytes);
    private readonly Dictionary<TKey, Entry> _entries = new();
    private readonly Queue<Entry> _clock = new();
    /// <summary>
    /// _ghosts and _ghostOrder are changed together everywhere, so they hold the same ghosts. The
    /// list keeps insertion order, so DiscardGhost drops the oldest first.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<Ghost>> _ghosts = new();
    private readonly LinkedList<Ghost> _ghostOrder = new();
    private readonly object _gate = new();
    private readonly int _initial;
    private readonly int _maximum;
    private readonly int _reuseThreshold;
    private readonly long _maximumBytes;
    private readonly Func<TKey, long> _weight;
    private readonly Func<bool> _allowGrowth;
    private int _capacity;
    /// <summary>
    /// _pendingReuse counts ghost hits since the last growth check. It is reset when that check
    /// passes and when pressure is applied.
    /// </summary>
    private int _peakEntries; private int _pendingReuse; private int _growths; private int _shrinks;
    private long _bytes; private long _byteLimit; private long _peakBytes;
    private long _evictions; private long _reuse; private long _oversized;
    private bool _pressure;
    internal AdaptiveReuseCache(int initialCapacity, int maximumCapacity,
        long maximumBytes, Func<TKey, long> weight, Func<bool> allowGrowth,
        int growthReuseThreshold = 16)
    {
        if (initialCapacity < 1 || maximumCapacity < initialCapacity ||
            maximumBytes < 1 || growthReuseThreshold < 1)
            throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        _initial = _capacity = initialCapacity; _maximum = maximumCapacity;
        _maximumBytes = _byteLimit = maximumBytes; _weight = weight; _allowGrowth = allowGrowth;
        _reuseThreshold = growthReuseThreshold;
    }
    internal BoundedCacheStatistics Retention { get { lock (_gate)
        return new BoundedCacheStatistics(_entries.Count, _capacity, _peakEntries, _evictions); } }
    internal AdaptiveCacheMemoryReport Memory { get { lock (_gate) return new AdaptiveCacheMemoryReport(
        _entries.Count, _capacity, _initial, _maximum, _ghosts.Count, _bytes, _byteLimit,
        _peakBytes, _evictions, _reuse, _growths, _shrinks, _oversized, _pressure); } }
    internal bool TryGet(TKey key, [NotNullWhen(true)] out TValue? value)
    { lock (_gate) { if (_entries.TryGetValue(key, out Entry? entry)) { entry.Recent = true; value = entry.Value; return true; }
        if (_ghosts.Remove(key, out LinkedListNode<Ghost>? ghostNode)) { _ghostOrder.Remove(ghostNode); _bytes -= ghostNode.Value.Bytes;
            _reuse++; _pendingReuse++;
            // Growth needs a full cache, room under _maximum and no pressure. For example, with
            // initial 64, maximum 256 and threshold 16, sixteen ghost hits while full give 128,
            // and sixteen more give 256. The counter resets even when _allowGrowth refuses.
            if (_pendingReuse >= _reuseThreshold && _entries.Count >= _capacity &&
                _capacity < _maximum && !_pressure)
            { _pendingReuse = 0;
                if (_allowGrowth()) { _capacity = (int)Math.Min(_maximum, (long)_capacity * 2); _growths++; }
            } } value = default!; return false; } }
    internal TValue GetOrAdd(TKey key, TValue value)
    { long weight = Math.Max(1, _weight(key));
      lock (_gate) {
        if (_entries.TryGetValue(key, out Entry? existing)) { existing.Recent = true; return existing.Value; }
        // A value heavier than the current byte limit is returned without being cached and is only
        // counted.
        if (weight > _byteLimit)
        { _oversized++;
            return value; }
        // Dropping the key's own ghost first stops its weight from being counted twice once the
        // live entry is added.
        if (_ghosts.Remove(key, out LinkedListNode<Ghost>? ghostNode))
        { _ghostOrder.Remove(ghostNode); _bytes -= ghostNode.Value.Bytes; }
        while (_entries.Count >= _capacity) Evict(!_pressure);
        // Eviction by count above swaps an entry's bytes for a ghost of the same weight, which
        // leaves _bytes unchanged. This loop then frees bytes from ghosts before live entries.
        // Because weight is at most _byteLimit, the loop ends at the latest when _bytes reaches
        // zero.
        while (_bytes > _byteLimit - weight)
        {
            if (_ghostOrder.Count != 0) DiscardGhost(); else Evict(false);
        }
        Entry created = new(key, value, weight); _entries.Add(key, created); _clock.Enqueue(created);
        _bytes += weight; _peakEntries = Math.Max(_peakEntries, _entries.Count);
        _peakBytes = Math.Max(_peakBytes, _bytes);
        return value;
      } }
    private void Evict(bool remember)
    {
        // Second-chance scan: a Recent entry has its flag cleared and goes to the back, and the
        // first non-recent entry is evicted. scans bounds the loop to one pass, after which the
        // next dequeued entry is taken regardless of its flag.
        int scans = _clock.Count;
        Entry evicted;
        while (true)
        { evicted = _clock.Dequeue(); if (scans-- <= 0 || !evicted.Recent) break;
          evicted.Recent = false; _clock.Enqueue(evicted); }
        _entries.Remove(evicted.Key); _bytes -= evicted.Bytes; _evictions++;
        if (!remember) return;
        while (_ghosts.Count >= _initial) DiscardGhost();
        _ghosts.Add(evicted.Key, _ghostOrder.AddLast(
            new Ghost(evicted.Key, evicted.Bytes))); _bytes += evicted.Bytes;
    }
    private void DiscardGhost()
    {
        LinkedListNode<Ghost> oldest = _ghostOrder.First!;
        _ghostOrder.RemoveFirst(); _ghosts.Remove(oldest.Value.Key); _bytes -= oldest.Value.Bytes;
    }
    internal void SetMemoryPressure(bool pressure)
    { lock (_gate) {
        if (pressure)
        {
            // _shrinks counts only the change into pressure. Capacity becomes at most a quarter of
            // the initial one (initial 10 gives 2), and the byte limit becomes a quarter of the
            // maximum.
            if (!_pressure) _shrinks++;
            _capacity = Math.Min(_capacity, Math.Max(1, _initial / 4));
            _byteLimit = Math.Max(1, _maximumBytes / 4);
            while (_ghostOrder.Count > 0) DiscardGhost();
            while (_entries.Count > _capacity || _bytes > _byteLimit) Evict(false);
            _pendingReuse = 0;
        }
        else if (_pressure) { _capacity = _initial; _byteLimit = _maximumBytes; }
        // When pressure was on and is lifted, the branch above restores the initial capacity,
        // which discards any earlier growth, and restores the full byte limit.
        _pressure = pressure;
    } }
    internal void Clear() { lock (_gate) { _entries.Clear(); _clock.Clear();
        _ghosts.Clear(); _ghostOrder.Clear();
        // Keeps the current pressure state and byte limit. Counters and peaks restart from zero.
        _capacity = _pressure ? Math.Max(1, _initial / 4) : _initial;
        _bytes = _peakBytes = _evictions = _reuse = _oversized = 0;
        _peakEntries = _pendingReuse = _growths = _shrinks = 0; } }
}
