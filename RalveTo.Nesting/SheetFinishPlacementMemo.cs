/*
 * Caches the outcome of a placement search, keyed on an exact snapshot of a sheet's placed parts,
 * the candidate and an anchor point, and counts cache hits. Keys compare doubles by bit pattern
 * and geometry arrays by reference plus a version number, so only identical states match. Store
 * drops the whole cache at once when the entry limit or total position budget would be exceeded,
 * and Enabled lets an environment variable turn caching off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed class SheetFinishPlacementMemo
{
    internal const string EnvironmentVariable = "PSLNEST_SHEET_FINISH_MEMO";
    internal const int MaximumEntries = 1024;
    internal const int MaximumStoredPositions = 65_536;

    private readonly Dictionary<Key, Entry> _entries = [];
    private int _storedPositions;

    /// <summary>
    /// Only the value "0" disables the memo; an unset variable compares unequal to "0", so caching
    /// is on by default.
    /// </summary>
    internal static bool Enabled => !string.Equals(
        Environment.GetEnvironmentVariable(EnvironmentVariable),
        "0",
        StringComparison.OrdinalIgnoreCase);

    internal long Hits { get; private set; }

    internal long SavedPositions { get; private set; }

    internal int Count => _entries.Count;

    internal int StoredPositions => _storedPositions;

    internal bool TryGet(Key key, out Entry entry)
    {
        if (!_entries.TryGetValue(key, out entry))
            return false;

        Hits++;
        // Each hit adds the entry's CheckedPositions, so repeated hits on one key accumulate its
        // count again every time.
        SavedPositions += entry.CheckedPositions;
        return true;
    }

    internal void Store(Key key, Entry entry)
    {
        // An entry larger than the whole budget could never fit, even in an emptied cache, so it
        // is dropped.
        if (entry.Positions.Length > MaximumStoredPositions)
            return;
        // The first stored entry for a key is kept; without this check, Add would throw on a
        // duplicate.
        if (_entries.ContainsKey(key))
            return;
        // Comparing against the remaining budget avoids overflowing the sum: with 65,000 positions
        // stored, a 600-position entry exceeds the 536 left, so everything is cleared and the
        // cache then holds 600.
        if (_entries.Count >= MaximumEntries ||
            entry.Positions.Length > MaximumStoredPositions - _storedPositions)
        {
            _entries.Clear();
            _storedPositions = 0;
        }

        _entries.Add(key, entry);
        _storedPositions += entry.Positions.Length;
    }

    internal readonly record struct Entry(
        (double X, double Y)[] Positions,
        int CheckedPositions);

    internal sealed class Key : IEquatable<Key>
    {
        private readonly GeometryKey _candidate;
        private readonly long _anchorXBits;
        private readonly long _anchorYBits;
        private readonly PlacedKey[] _placed;
        private readonly int _hash;

        /// <summary>
        /// Placed parts are captured in sheet order, and equality compares them position by
        /// position, so the same parts in another order give a different key.
        /// </summary>
        private Key(SheetInstance sheet, Candidate candidate, double anchorX, double anchorY)
        {
            _candidate = GeometryKey.From(candidate);
            // Bit patterns make 0.0 and -0.0 distinct keys and let NaN equal itself.
            _anchorXBits = BitConverter.DoubleToInt64Bits(anchorX);
            _anchorYBits = BitConverter.DoubleToInt64Bits(anchorY);
            _placed = new PlacedKey[sheet.Placed.Count];
            var hash = new HashCode();
            AddHash(ref hash, _candidate);
            hash.Add(_anchorXBits);
            hash.Add(_anchorYBits);
            hash.Add(_placed.Length);
            for (var index = 0; index < _placed.Length; index++)
            {
                var part = sheet.Placed[index];
                var key = new PlacedKey(
                    GeometryKey.From(part.Candidate),
                    BitConverter.DoubleToInt64Bits(part.MinX),
                    BitConverter.DoubleToInt64Bits(part.MinY));
                _placed[index] = key;
                AddHash(ref hash, key.Geometry);
                hash.Add(key.XBits);
                hash.Add(key.YBits);
            }

            _hash = hash.ToHashCode();
        }

        internal static Key From(
            SheetInstance sheet,
            Candidate candidate,
            double anchorX,
            double anchorY)
        {
            return new Key(sheet, candidate, anchorX, anchorY);
        }

        private static void AddHash(ref HashCode hash, GeometryKey key)
        {
            hash.Add(key.Version);
            // Identity hashes match the record struct's equality, which compares these arrays by
            // reference rather than by contents.
            hash.Add(RuntimeHelpers.GetHashCode(key.Outline));
            hash.Add(RuntimeHelpers.GetHashCode(key.Holes));
            hash.Add(key.AngleBits);
        }

        public bool Equals(Key? other)
        {
            // The cached hash is compared first, so most mismatched keys are rejected before the
            // placed-part arrays are walked.
            return other is not null &&
                _hash == other._hash &&
                _candidate == other._candidate &&
                _anchorXBits == other._anchorXBits &&
                _anchorYBits == other._anchorYBits &&
                _placed.AsSpan().SequenceEqual(other._placed);
        }

        public override bool Equals(object? obj)
        {
            return obj is Key other && Equals(other);
        }

        public override int GetHashCode() => _hash;
    }

    private readonly record struct GeometryKey(
        long Version,
        Point2D[] Outline,
        Hole[] Holes,
        long AngleBits)
    {
        internal static GeometryKey From(Candidate candidate)
        {
            return new GeometryKey(
                candidate.Part.GeometryVersion,
                candidate.Part.Outline,
                candidate.Part.Holes,
                BitConverter.DoubleToInt64Bits(candidate.AngleDegrees));
        }
    }

    private readonly record struct PlacedKey(
        GeometryKey Geometry,
        long XBits,
        long YBits);
}
