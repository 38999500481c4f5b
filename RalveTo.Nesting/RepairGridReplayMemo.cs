/*
 * Caches, per exact grid point, the first part on the source sheet that blocks one candidate, so a
 * search on a copy of that sheet with one part removed can reuse those answers. Callers first
 * confirm the target sheet with CanReplayRemoval, then ask TryGetReplayBlocker per point. A false
 * result means the caller must run its own query. An optional shared capacity limits points across
 * several memos, and the counters are read by the audit.
 */
using System;
using System.Collections.Generic;

namespace RalveTo.Nesting;

/// <summary>
/// Bounds cached exact query results for repair grid replay. At capacity this stores no state and
/// issues no additional exact query; every unstored point remains uncached and its caller keeps
/// the original sequential target scan.
/// </summary>
internal sealed class RepairGridReplayMemo
{
    internal const int MaximumEntries = 65536;

    private readonly SheetInstance _source;
    private readonly long _sourceVersion;
    private readonly Candidate _candidate;
    private readonly double _gap;
    private readonly bool _allowHoles;
    private readonly int _maximumEntries;
    private readonly RepairGridReplayCapacity? _scopeCapacity;
    /// <summary>
    /// Keys are the raw bit patterns of x and y. A null value caches that nothing blocks there.
    /// </summary>
    private readonly Dictionary<(long X, long Y), PlacedPart?> _firstBlockers = new();

    internal RepairGridReplayMemo(SheetInstance source, Candidate candidate, double gap, bool allowHoles,
        int maximumEntries = MaximumEntries, RepairGridReplayCapacity? scopeCapacity = null)
    {
        _source = source;
        // Captured once, so any later change to the source layout makes every lookup fail.
        _sourceVersion = source.LayoutVersion;
        _candidate = candidate;
        _gap = source.SearchGap(gap);
        _allowHoles = allowHoles;
        // A negative limit becomes zero, so no point is ever cached.
        _maximumEntries = Math.Max(0, maximumEntries);
        _scopeCapacity = scopeCapacity;
    }

    internal int Count => _firstBlockers.Count;

    internal long CacheHits { get; private set; }

    internal long ReusedQueries { get; private set; }

    internal long SourceQueries { get; private set; }

    internal long RemovedBlockerQueries { get; private set; }

    internal long CappedMisses { get; private set; }

    internal bool CanReplayRemoval(Candidate candidate, SheetInstance target, double gap,
        bool allowHoles, int removedIndex)
    {
        // Every sheet input must match bit for bit, and the target must hold exactly one part
        // fewer.
        if (_source.LayoutVersion != _sourceVersion || !ReferenceEquals(candidate, _candidate) ||
            !SameKey(gap, _gap) || allowHoles != _allowHoles ||
            removedIndex < 0 || removedIndex >= _source.Placed.Count || target.Placed.Count != _source.Placed.Count - 1 ||
            !SameKey(target.Width, _source.Width) || !SameKey(target.Height, _source.Height) ||
            !SameKey(target.OriginX, _source.OriginX) || !SameKey(target.OriginY, _source.OriginY) ||
            !SameKey(target.MarginLeft, _source.MarginLeft) || !SameKey(target.MarginRight, _source.MarginRight) ||
            !SameKey(target.MarginBottom, _source.MarginBottom) || !SameKey(target.MarginTop, _source.MarginTop) ||
            !ReferenceEquals(target.Stock, _source.Stock)) return false;

        // Removing the part at index 1 from A, B, C must leave exactly A, C, as the same instances
        // in that order.
        for (int sourceIndex = 0, targetIndex = 0; sourceIndex < _source.Placed.Count; sourceIndex++)
            if (sourceIndex != removedIndex && !ReferenceEquals(_source.Placed[sourceIndex], target.Placed[targetIndex++]))
                return false;
        return true;
    }

    internal bool TryGetReplayBlocker(double x, double y, int removedIndex, out PlacedPart? blocker)
    {
        blocker = null;
        if (_source.LayoutVersion != _sourceVersion) return false;

        var key = new ValueTuple<long, long>(BitConverter.DoubleToInt64Bits(x), BitConverter.DoubleToInt64Bits(y));
        bool cached = _firstBlockers.TryGetValue(key, out PlacedPart? original);
        if (cached) CacheHits++;
        else
        {
            // When full, the source is not queried.
            if (_firstBlockers.Count >= _maximumEntries || (_scopeCapacity is { HasRoom: false }))
            {
                CappedMisses++;
                return false;
            }
            SourceQueries++;
            original = _source.FirstBlocker(_candidate, x, y, _gap, _allowHoles);
            _firstBlockers.Add(key, original);
            _scopeCapacity?.TryReserve();
        }

        // The removed part may hide a later blocker, so its cached answer cannot stand for the
        // target.
        if (ReferenceEquals(original, _source.Placed[removedIndex]))
        {
            RemovedBlockerQueries++;
            return false;
        }
        blocker = original;
        if (cached) ReusedQueries++;
        return true;
    }

    private static bool SameKey(double a, double b) =>
        BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
}
