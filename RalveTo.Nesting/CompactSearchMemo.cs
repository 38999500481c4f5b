/*
 * Remembers the outcome of compact placement attempts for one whole board state plus the part
 * being placed, so a search can skip work on a board it has already tried. Creating a memo makes
 * it the ambient memo in an AsyncLocal, and Dispose restores whichever memo was current before.
 * Because of that, memos stack, and Start declines to create a second one inside an active scope.
 * TryGet counts hits and misses with atomic increments. Add stores entries in a concurrent
 * dictionary that is emptied all at once when it reaches its cap.
 */
using RalveTo.Core;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace RalveTo.Nesting;

/// <summary>
/// Request-local no-good memory for failed compact recursion cells.
/// Keys cover the full board, so an entry matches only when the current
/// partial board equals the failed board byte-for-byte.
/// </summary>
internal sealed class CompactSearchMemo : IDisposable
{
    /// <summary>
    /// If this variable is set to "off" in any letter case, Start creates disabled memos; any other
    /// value, or no value, leaves them enabled.
    /// </summary>
    internal const string EnvironmentVariable = "PSLNEST_COMPACT_SEARCH_MEMO";
    /// <summary>
    /// Entry cap. Once reached, the next Add clears every stored entry instead of evicting single
    /// ones.
    /// </summary>
    internal const int MaximumEntries = 16384;
    /// <summary>
    /// Ambient memo that flows with the async execution context, so awaited continuations of the
    /// same call chain see the same current instance.
    /// </summary>
    private static readonly AsyncLocal<CompactSearchMemo?> Active = new();
    /// <summary>
    /// The memo that was current when this one was constructed; Dispose puts it back.
    /// </summary>
    private readonly CompactSearchMemo? _previous;
    private readonly bool _enabled;
    private readonly ConcurrentDictionary<Key, Entry> _entries = new();
    private long _hits;
    private long _misses;

    /// <summary>
    /// Registers itself as current as soon as it is built. Nested memos must be disposed in reverse
    /// order of creation, or Dispose will reinstate the wrong predecessor.
    /// </summary>
    internal CompactSearchMemo(bool enabled = true)
    {
        _enabled = enabled;
        _previous = Active.Value;
        Active.Value = this;
    }

    /// <summary>
    /// Reads the environment on every access, so a change to the variable affects memos started
    /// later.
    /// </summary>
    internal static bool Enabled =>
        !string.Equals(
            Environment.GetEnvironmentVariable(EnvironmentVariable),
            "off",
            StringComparison.OrdinalIgnoreCase);

    internal static CompactSearchMemo? Current => Active.Value;

    /// <summary>
    /// Returns null while a memo is active. The inner caller then gets nothing to dispose, and the
    /// outer memo stays current.
    /// </summary>
    internal static CompactSearchMemo? Start()
    {
        return Current is not null
            ? null
            : new CompactSearchMemo(Enabled);
    }

    internal bool IsEnabled => _enabled;
    internal long Hits => Interlocked.Read(ref _hits);
    internal long Misses => Interlocked.Read(ref _misses);

    /// <summary>
    /// Looks up a stored attempt for the key and counts the hit or miss; a disabled memo always
    /// misses.
    /// </summary>
    internal bool TryGet(Key key, out Entry entry)
    {
        // A disabled memo never consults the dictionary, so every lookup on it counts as a miss.
        if (_enabled && _entries.TryGetValue(key, out entry))
        {
            Interlocked.Increment(ref _hits);
            return true;
        }

        Interlocked.Increment(ref _misses);
        entry = default;
        return false;
    }

    internal void Add(Key key, Entry entry)
    {
        if (!_enabled)
            return;

        // Dropping everything at the cap bounds memory. For example, with 16384 entries stored,
        // the next Add empties the dictionary and then holds only the new key.
        if (_entries.Count >= MaximumEntries)
            _entries.Clear();
        // TryAdd keeps the first entry stored for a key; a later Add with an equal key leaves the
        // stored entry unchanged.
        _entries.TryAdd(key, entry);
    }

    public void Dispose()
    {
        // Empties the entries, then reinstates the memo that was current at construction.
        _entries.Clear();
        Active.Value = _previous;
    }

    /// <summary>
    /// Stored outcome of an attempt: whether a placement was found, together with an angle and X
    /// and Y coordinates.
    /// </summary>
    internal readonly record struct Entry(
        bool Found,
        double Angle,
        double X,
        double Y);

    /// <summary>
    /// Snapshot of one part already on the sheet. Doubles are kept as raw bit patterns so that
    /// comparison is exact and bitwise.
    /// </summary>
    private readonly record struct PlacedEntry(
        long GeometryVersion,
        Point2D[] Outline,
        Hole[] Holes,
        long AngleBits,
        long XBits,
        long YBits,
        long ThicknessBits,
        string MaterialKey);

    /// <summary>
    /// Equality means the same sheet dimensions, margins, stock, placed parts, part geometry,
    /// allowed angles, settings and workload policy. Geometry arrays, stock and policy compare by
    /// reference, not by content.
    /// </summary>
    internal sealed class Key : IEquatable<Key>
    {
        private readonly double _width;
        private readonly double _height;

        private readonly double _originX;
        private readonly double _originY;
        private readonly double _marginLeft;
        private readonly double _marginRight;
        private readonly double _marginBottom;
        private readonly double _marginTop;
        private readonly long _sheetThicknessBits;
        private readonly string _sheetMaterialKey;
        private readonly StockProfile _stock;
        private readonly double? _cuttingToolDiameter;
        private readonly double? _cuttingGap;

        /// <summary>
        /// Kept in the sheet's placement order, and Equals compares position by position, so the
        /// same parts in a different order give a different key.
        /// </summary>
        private readonly PlacedEntry[] _placed;

        private readonly long _geometryVersion;
        private readonly Point2D[] _outline;
        private readonly Hole[] _holes;
        private readonly bool _grainLocked;
        private readonly long _thicknessBits;
        private readonly string _materialKey;
        /// <summary>
        /// Bit patterns of the angles the rotation analyzer allows for this part under these
        /// settings, compared as an ordered sequence.
        /// </summary>
        private readonly long[] _angleBits;
        private readonly NestingSettings _settings;
        private readonly object? _workloadPolicy;
        private readonly int _hash;

        private Key(
            SheetInstance sheet,
            PartShape part,
            NestingSettings settings,
            object? workloadPolicy)
        {
            _width = sheet.Width;
            _height = sheet.Height;
            _originX = sheet.OriginX;
            _originY = sheet.OriginY;
            _marginLeft = sheet.MarginLeft;
            _marginRight = sheet.MarginRight;
            _marginBottom = sheet.MarginBottom;
            _marginTop = sheet.MarginTop;
            // Comparing bit patterns treats 0.0 and -0.0 as different and makes a NaN equal to an
            // identical NaN.
            _sheetThicknessBits = BitConverter.DoubleToInt64Bits(sheet.Thickness);
            _sheetMaterialKey = sheet.MaterialKey;
            _stock = sheet.Stock;
            _cuttingToolDiameter = sheet.CuttingToolDiameter;
            _cuttingGap = sheet.CuttingGap;
            _placed = new PlacedEntry[sheet.Placed.Count];
            for (int i = 0; i < _placed.Length; i++)
            {
                PlacedPart placed = sheet.Placed[i];
                PartShape p = placed.Candidate.Part;
                _placed[i] = new PlacedEntry(
                    p.GeometryVersion,
                    p.Outline,
                    p.Holes,
                    BitConverter.DoubleToInt64Bits(
                        placed.Candidate.AngleDegrees),
                    BitConverter.DoubleToInt64Bits(placed.MinX),
                    BitConverter.DoubleToInt64Bits(placed.MinY),
                    BitConverter.DoubleToInt64Bits(p.Thickness),
                    p.MaterialKey);
            }

            _geometryVersion = part.GeometryVersion;
            _outline = part.Outline;
            _holes = part.Holes;
            _grainLocked = part.GrainLocked;
            _thicknessBits = BitConverter.DoubleToInt64Bits(part.Thickness);
            _materialKey = part.MaterialKey;
            // Runs the rotation analysis on every key construction, so building a key costs that
            // analysis each time.
            _angleBits = CoreNestingV2RotationAnalyzer
                .Analyze(part, settings)
                .AllowedAngles
                .Select(BitConverter.DoubleToInt64Bits)
                .ToArray();
            _settings = settings;
            _workloadPolicy = workloadPolicy;

            // The hash mixes only a subset of fields: size, origin, the placed parts' version,
            // angle and position, and the part's version, outline identity, grain lock and
            // thickness. Margins, materials, stock, settings and policy are checked only in
            // Equals.
            HashCode h = new();
            h.Add(_width);
            h.Add(_height);
            h.Add(_originX);
            h.Add(_originY);
            h.Add(_placed.Length);
            foreach (PlacedEntry placed in _placed)
            {
                h.Add(placed.GeometryVersion);
                h.Add(placed.AngleBits);
                h.Add(placed.XBits);
                h.Add(placed.YBits);
            }
            h.Add(_geometryVersion);
            // Identity hash of the outline array, matching the reference comparison in Equals. A
            // separate array with the same points therefore yields a different key.
            h.Add(RuntimeHelpers.GetHashCode(_outline));
            h.Add(_grainLocked);
            h.Add(_thicknessBits);
            _hash = h.ToHashCode();
        }

        internal static Key Create(
            SheetInstance sheet,
            PartShape part,
            NestingSettings settings,
            object? workloadPolicy)
        {
            return new Key(sheet, part, settings, workloadPolicy);
        }

        public bool Equals(Key? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Keys with different cached hashes cannot be equal, which rejects most mismatches
            // before any field comparison.
            if (_hash != other._hash)
                return false;
            // Sheet doubles are compared by bits, the material key ordinally, stock by reference
            // and the nullable cutting values by value.
            if (BitConverter.DoubleToInt64Bits(_width) !=
                    BitConverter.DoubleToInt64Bits(other._width) ||
                BitConverter.DoubleToInt64Bits(_height) !=
                    BitConverter.DoubleToInt64Bits(other._height) ||
                BitConverter.DoubleToInt64Bits(_originX) !=
                    BitConverter.DoubleToInt64Bits(other._originX) ||
                BitConverter.DoubleToInt64Bits(_originY) !=
                    BitConverter.DoubleToInt64Bits(other._originY) ||
                BitConverter.DoubleToInt64Bits(_marginLeft) !=
                    BitConverter.DoubleToInt64Bits(other._marginLeft) ||
                BitConverter.DoubleToInt64Bits(_marginRight) !=
                    BitConverter.DoubleToInt64Bits(other._marginRight) ||
                BitConverter.DoubleToInt64Bits(_marginBottom) !=
                    BitConverter.DoubleToInt64Bits(other._marginBottom) ||
                BitConverter.DoubleToInt64Bits(_marginTop) !=
                    BitConverter.DoubleToInt64Bits(other._marginTop) ||
                _sheetThicknessBits != other._sheetThicknessBits ||
                !string.Equals(
                    _sheetMaterialKey,
                    other._sheetMaterialKey,
                    StringComparison.Ordinal) ||
                !ReferenceEquals(_stock, other._stock) ||
                !Nullable.Equals(_cuttingToolDiameter, other._cuttingToolDiameter) ||
                !Nullable.Equals(_cuttingGap, other._cuttingGap))
            {
                return false;
            }

            // Settings use object.Equals, so they match only as far as that type's equality
            // allows; the workload policy must be the same instance.
            if (_geometryVersion != other._geometryVersion ||
                !ReferenceEquals(_outline, other._outline) ||
                !ReferenceEquals(_holes, other._holes) ||
                _grainLocked != other._grainLocked ||
                _thicknessBits != other._thicknessBits ||
                !string.Equals(
                    _materialKey,
                    other._materialKey,
                    StringComparison.Ordinal) ||
                !_angleBits.AsSpan().SequenceEqual(other._angleBits) ||
                !object.Equals(_settings, other._settings) ||
                !ReferenceEquals(_workloadPolicy, other._workloadPolicy))
            {
                return false;
            }

            // Placed counts are equal whenever the hashes agree only by design of the hash input,
            // yet this check still guards the indexed loop below.
            if (_placed.Length != other._placed.Length)
                return false;
            for (int i = 0; i < _placed.Length; i++)
            {
                PlacedEntry left = _placed[i];
                PlacedEntry right = other._placed[i];
                // Each placed part must match its counterpart at the same index in geometry
                // identity, angle, position, thickness and material.
                if (left.GeometryVersion != right.GeometryVersion ||
                    !ReferenceEquals(left.Outline, right.Outline) ||
                    !ReferenceEquals(left.Holes, right.Holes) ||
                    left.AngleBits != right.AngleBits ||
                    left.XBits != right.XBits ||
                    left.YBits != right.YBits ||
                    left.ThicknessBits != right.ThicknessBits ||
                    !string.Equals(
                        left.MaterialKey,
                        right.MaterialKey,
                        StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object? obj)
        {
            // Anything that is not a Key becomes null and compares unequal.
            return Equals(obj as Key);
        }

        /// <summary>
        /// Returns the value computed once in the constructor, which is valid because every field
        /// is readonly.
        /// </summary>
        public override int GetHashCode() => _hash;
    }
}
