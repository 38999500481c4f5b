using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed class SheetInstance
{
    private SheetInstance(int index, double width, double height, double originX, double originY,
                          double marginLeft, double marginRight, double marginBottom, double marginTop,
                          double thickness, int priority, string material,
                          StockProfile? stock = null, double? cuttingToolDiameter = null, double? cuttingGap = null)
    {
        Index = index;
        Width = width;
        Height = height;
        OriginX = originX;
        OriginY = originY;
        // Negative margins are clamped to zero so the usable area is never larger than the sheet.
        MarginLeft = Math.Max(0, marginLeft);
        MarginRight = Math.Max(0, marginRight);
        MarginBottom = Math.Max(0, marginBottom);
        MarginTop = Math.Max(0, marginTop);
        Thickness = thickness;
        Material = MaterialIdentity.Normalize(material);
        MaterialKey = MaterialIdentity.Key(material);
        Priority = priority;
        Stock = stock;
        if (cuttingToolDiameter is { } diameter &&
            (!double.IsFinite(diameter) || diameter < 0.0 || diameter > 100.0))
            throw new ArgumentOutOfRangeException(
                "Cutting-tool diameter is outside the supported 0.125-4 inch range");
        if (cuttingGap is { } gap && (!double.IsFinite(gap) || gap < 0.01))
            throw new ArgumentOutOfRangeException(
                "Sheet-specific cutting gap must be positive and finite");
        // A nullable comparison is false when either side is null. The size check therefore
        // applies only when both values are given; the first clause already rejects a lone value.
        if ((cuttingToolDiameter is null) != (cuttingGap is null) ||
            (cuttingGap < cuttingToolDiameter))
            throw new ArgumentException("Sheet-specific tool and gap must be supplied together, with a gap no smaller than the tool diameter");
        CuttingToolDiameter = cuttingToolDiameter;
        CuttingGap = cuttingGap;
        // The grid divides the shorter usable side into about 24 cells, never smaller than 1 unit.
        // A 2400 × 1200 usable area gives 1200 / 24 = 50 per cell. A 12 × 10 area would give 0.42,
        // so the cell is raised to 1.
        _cellSize = Math.Max(1, Math.Min(EffectiveWidth, EffectiveHeight) / 24);
    }

    private readonly double _cellSize;
    private double _usedMaxX;
    private double _usedMaxY;
    private SheetFreeSpaceAnalysis? _freeSpaceAnalysis;
    private SheetFreeSpaceAnalysis? _verifiedFreeSpaceAnalysis;
    private ExactSheetPlacementFailureIndex? _exactPlacementFailureIndex;
    private readonly Dictionary<(int, int), List<int>> _grid = new();

    public int Index { get; }

    /// <summary>Extra sheets that become eligible when this one exists.  It does
    /// not own their material or raise its score until one of them is consumed.</summary>
    internal int DeferredSheetCount { get; set; }

    /// <summary>Machine/yield precedence before finer tie-breakers.</summary>
    public int Priority { get; }
    internal double DeferredSheetStep { get; set; }
    public double Width { get; }
    public double Height { get; }

    /// <summary>X coordinate of this sheet's lower-left corner in world space.</summary>
    public double OriginX { get; }

    /// <summary>Y coordinate of this sheet's lower-left corner in world space.</summary>
    public double OriginY { get; }
    public double MarginLeft { get; }
    public double MarginRight { get; }
    public double MarginBottom { get; }
    public double MarginTop { get; }

    /// <summary>
    /// Only the left margin is reported here. It equals the others only when the sheet was created
    /// with a single margin.
    /// </summary>
    public double Margin => MarginLeft;
    public double Thickness { get; }
    public string Material { get; }
    public string MaterialKey { get; }

    public StockProfile? Stock { get; }
    /// <summary>Exact routing-tool diameter, or null to use the global default.</summary>
    public double? CuttingToolDiameter { get; }
    /// <summary>Exact physical part-to-part gap in the same unit as the layout dimensions, or null to use the global default.</summary>
    public double? CuttingGap { get; }
    public double ResolveGap(double fallback) => CuttingGap ?? fallback;
    /// <summary>Search distance for this sheet: its own cutting gap plus the
    /// engine's safety margin, or the fallback when no sheet-specific gap is set.</summary>
    internal double SearchGap(double fallback)
    {
        var gap = CuttingGap;
        return gap == null ? fallback : (gap.Value + PolygonNestingEngine.SearchSafetyMargin);
    }

    internal NestingSettings ApplyCuttingTool(
        NestingSettings settings)
    {
        var tool = CuttingToolDiameter;
        if (tool == null) return settings;
        var diameter = tool.Value;
        var gap = CuttingGap;
        return settings with
        {
            KerfWidth = diameter,
            // Without a sheet-specific gap the global tool margin is kept. Otherwise the margin is
            // whatever the gap adds beyond the tool. A 0.3 gap with a 0.25 tool gives 0.05; a gap
            // below the diameter gives 0.
            ToolMargin = ((!gap.HasValue) ? settings.ToolMargin : Math.Max(0.0, gap.Value - diameter)),
            RemnantCutToolDiameter = diameter
        };
    }

    /// <summary>
    /// An irregular outline is tested in sheet-local coordinates, using the largest of the four
    /// margins on every side.
    /// </summary>
    public bool FitsBoundary(Candidate candidate, double x, double y) =>
        SheetBoundary.Fits(Stock?.Geometry, candidate, x - OriginX, y - OriginY,
            Math.Max(Math.Max(MarginLeft, MarginRight), Math.Max(MarginBottom, MarginTop)));

    public double EffectiveWidth => Math.Max(0.0, Width - MarginLeft - MarginRight);
    public double EffectiveHeight => Math.Max(0.0, Height - MarginBottom - MarginTop);
    public double MinX => OriginX + MarginLeft;
    public double MinY => OriginY + MarginBottom;

    // Read-only view; do not mutate, clear or keep across layout changes.
    public IReadOnlyList<PlacedPart> Placed => _placed;
    /// <summary>Monotonic layout version.  It changes whenever committed parts
    /// are added or removed, so later sheet state cannot be mistaken for the
    /// state when a branch was cached.</summary>
    internal long LayoutVersion { get; private set; }
    private readonly List<PlacedPart> _placed = new();

    // Per-sheet evaluation cache.  Every mutation that changes committed
    // occupancy removes these snapshots.
    private Dictionary<PlacementEvaluationKey, object?>? _placementEvaluations;
    private const int MaximumPlacementEvaluations = 256;

    internal bool TryGetPlacementEvaluation(PlacementEvaluationKey key, out object value)
    {
        // _placed doubles as the lock object for the evaluation cache and the lazy snapshots.
        lock (_placed)
        {
            value = null;
            return _placementEvaluations?.TryGetValue(key, out value) ?? false;
        }
    }

    internal void StorePlacementEvaluation(PlacementEvaluationKey key, object value)
    {
        lock (_placed)
        {
            _placementEvaluations ??= new Dictionary<PlacementEvaluationKey, object?>();
            // When the cache is full it is emptied completely, even if the key is already stored.
            // Size stays bounded at 256 without tracking which entry is oldest.
            if (_placementEvaluations.Count >= MaximumPlacementEvaluations)
                _placementEvaluations.Clear();
            _placementEvaluations[key] = value;
        }
    }

    /// <summary>Snapshots of placed parts used as NFP sources.  Null means the
    /// placed set changed since the last snapshot.</summary>
    private PlacedPart[]? _nfpSourcesByX, _nfpSourcesByY;

    /// <summary>Bounds of every placed part's holes, in placement order.  A null
    /// value means the placed set changed since the last snapshot.</summary>
    private BBox[]? _holeBounds;

    /// <summary>Cached pair placement results, cleared whenever the committed
    /// layout changes.</summary>
    private readonly Dictionary<PairPlacementCacheKey, (double X, double Y)?> _pairPlacementCache = new();
    private const int MaximumPairPlacementCacheEntries = 64;
    private const int MinPlacedForGrid = 32;

    private sealed class NearbyCollisionScratch
    {
        public int[] Marks { get; private set; } = Array.Empty<int>();
        public int[] Indices { get; private set; } = Array.Empty<int>();
        private int _stamp;

        /// <summary>Ensure room for <paramref name="count"/> indices and return
        /// a fresh mark stamp.</summary>
        public int NextStamp(int count)
        {
            // New arrays start zeroed, so the stamp restarts at 0 and the first call returns 1,
            // which no zeroed mark can equal.
            if (Marks.Length < count)
            {
                Marks = new int[count];
                Indices = new int[count];
                _stamp = 0;
            }
            // Before the counter overflows, all marks are wiped and numbering restarts at 1. Marks
            // left from earlier queries then cannot match a live stamp.
            if (_stamp == int.MaxValue)
            {
                Array.Clear(Marks);
                _stamp = 1;
            }
            else _stamp++;
            return _stamp;
        }
    }
    /// <summary>
    /// Each thread gets its own scratch buffers, so parallel queries on one sheet do not share
    /// marks.
    /// </summary>
    [ThreadStatic] private static NearbyCollisionScratch? s_nearbyCollisionScratch;

    private void InvalidateSnapshots()
    {
        // Invalidate snapshots whenever Add/Remove changes placed geometry.
        Volatile.Write(ref _nfpSourcesByX, null);
        Volatile.Write(ref _nfpSourcesByY, null);
        Volatile.Write(ref _holeBounds, null);
        Volatile.Write(ref _holeNestedCount, -1); // invalidate on Add/Remove
    }

    private int _holeNestedCount = -1;

    /// <summary>How many committed parts sit inside another part's hole.
    /// Counted once and cached (reads are lock-free; Add/Remove invalidate).</summary>
    internal int HoleNestedPartCount
    {
        get
        {
            // The lock-free read is valid once the count is non-negative. Otherwise the count is
            // built under the lock and checked again, so concurrent readers compute it only once.
            int c = Volatile.Read(ref _holeNestedCount);
            if (c >= 0) return c;
            lock (_placed)
            {
                if (_holeNestedCount >= 0) return _holeNestedCount;
                var n = 0;
                // A part counts once if its centre lies inside any hole of a nearby part. The
                // break stops it being counted again for a second host.
                foreach (var r in _placed)
                    foreach (var h in Nearby(r.MinX, r.MinY, r.MaxX, r.MaxY, 0))
                    {
                        // A part never counts as nested in itself, and parts without holes cannot
                        // host one.
                        if (ReferenceEquals(r, h) || h.Holes.Length == 0) continue;
                        var nested = false;
                        for (int i = 0; i < h.Holes.Length; i++)
                            if (GeometryMath.PointInPolygon(r.CentreX, r.CentreY, h.Holes[i].Points))
                            {
                                nested = true;
                                break;
                            }
                        if (nested)
                        {
                            n++;
                            break;
                        }
                    }
                Volatile.Write(ref _holeNestedCount, n);
                return n;
            }
        }
    }

    internal BBox[] HoleBounds()
    {
        var bounds = Volatile.Read(ref _holeBounds);
        if (bounds is not null) return bounds;

        // This repeats the check under the lock so only one thread builds the array. Later readers
        // get the same shared instance.
        lock (_placed)
        {
            bounds = _holeBounds;
            if (bounds is not null) return bounds;

            // Deterministic order makes equal-area ties independent of the
            // source sheet's collection history and parallel chunk ownership.
            bounds = _placed.SelectMany(static part => part.Holes).Select(static hole => hole.Bounds)
                .ToArray();
            Volatile.Write(ref _holeBounds, bounds);
            return bounds;
        }
    }
    public double PlacedArea { get; private set; }
    public int FailedCandidateCount => _failedCandidates.Count;

    private (int Column, int Row) Cell(double x, double y) =>
        ((int)Math.Floor((x - MinX) / _cellSize), (int)Math.Floor((y - MinY) / _cellSize));

    /// <summary>
    /// Cached maxima are used only while parts exist, so an empty sheet reports its usable corner.
    /// </summary>
    public double UsedMaxX => _placed.Count != 0 ? _usedMaxX : MinX;
    public double UsedMaxY => _placed.Count != 0 ? _usedMaxY : MinY;
    public double UsedWidth => UsedMaxX - MinX;
    public double UsedHeight => UsedMaxY - MinY;

    public double UsedExtentRatio
    {
        get
        {
            var effectiveArea = EffectiveWidth * EffectiveHeight;
            // A sheet whose margins consume it entirely reports 0 rather than dividing by zero.
            return effectiveArea > 0 ? UsedWidth * UsedHeight / effectiveArea : 0;
        }
    }

    public (double Width, double Height) LargestRemnant =>
        (LargestRemnantRectangle.Width, LargestRemnantRectangle.Height);
    public SheetRemnantRectangle LargestRemnantRectangle => FreeSpaceAnalysis.LargestRectangle;
    public SheetRemnantRectangle LargestUsefulRemnantRectangle => FreeSpaceAnalysis.LargestUsefulRectangle;
    public SheetRemnantShape BestRemnantShape => FreeSpaceAnalysis.BestShape;
    public SheetRemnantShape BestBottomRightRemnantShape => FreeSpaceAnalysis.BestBottomRightShape;

    private SheetFreeSpaceAnalysis FreeSpaceAnalysis =>
        _freeSpaceAnalysis ??= SheetFreeSpaceAnalyzer.AnalyzeUnfiltered(this);

    public SheetFreeSpaceAnalysis VerifiedFreeSpaceAnalysis =>
        _verifiedFreeSpaceAnalysis ??= SheetFreeSpaceAnalyzer.Analyze(this);

    public RemnantCut? RemnantCut =>
        Stock?.Geometry is null
            ? RemnantCutCalculator.Calculate(OriginX, OriginY, Width, Height, _placed.Count > 0,
                                             UsedMaxX, UsedMaxY, 0, 200)
            : null;

    /// <summary>Exact failure memos are kept out of the constructor's initial
    /// state until this sheet nests its first pattern. This prevents duplicate
    /// evidence buffers in the many score-only copies a sequential run creates
    /// without changing the first placement decision.</summary>
    internal void EnableExactPlacementFailureIndex()
    {
        // The index is only created here if it is not already present, so an existing one keeps
        // its evidence.
        _exactPlacementFailureIndex ??= new(1024);
    }

    /// <summary>Forget exact failures learned for an earlier occupied layout.
    /// Score-only sheet copies share that index until this call; the next exact
    /// probe gets its own evidence index instead of inheriting a collision fact
    /// from the previous layout.</summary>
    internal void ResetExactPlacementFailureIndex()
    {
        _exactPlacementFailureIndex = new(1024);
    }

    /// <summary>Share another sheet's exact failure index with this copy.</summary>
    internal void ShareExactPlacementFailureIndex(SheetInstance source)
    {
        // After this call both sheets refer to the same index object, until either one replaces
        // it.
        _exactPlacementFailureIndex = source._exactPlacementFailureIndex;
    }

    internal bool TryGetExactPlacementFailure(ExactSheetPlacementFailureKey key, out ExactSheetPlacementFailureEvidence evidence)
    {
        // Without an index every lookup misses and records are dropped.
        if (_exactPlacementFailureIndex != null)
            return _exactPlacementFailureIndex.TryGet(key, out evidence);
        evidence = default;
        return false;
    }

    internal void RecordExactPlacementFailure(ExactSheetPlacementFailureKey key, ExactSheetPlacementFailureEvidence evidence)
    {
        _exactPlacementFailureIndex?.Record(key, evidence);
    }

    internal ExactSheetPlacementFailureLookup LookupExactPlacementFailure(ExactSheetPlacementFailureKey key, CancellationToken cancellationToken) =>
        _exactPlacementFailureIndex?.Lookup(key, cancellationToken) ?? default;

    /// <summary>Count-only telemetry for the exact failure memo.  It exposes no
    /// stored geometry.</summary>
    internal int ExactPlacementFailureCount => _exactPlacementFailureIndex?.Count ?? 0;
    internal bool ExactPlacementFailureIndexEnabled => _exactPlacementFailureIndex != null;
    public bool IsUsed => _placed.Count > 0;
    /// <summary>
    /// Irregular stock uses its outline area, so utilization is measured against the real material.
    /// </summary>
    public double Area => Stock?.Geometry?.Area ?? Width * Height;
    public double Utilization => Area > 0 ? PlacedArea / Area : 0;

    public bool Accepts(PartShape part) =>
        ThicknessIdentity.Matches(Thickness, part.Thickness) && MaterialKey == part.MaterialKey;

    /// <summary>
    /// Failed (outline, holes, angle) keys on this sheet in its current state,
    /// keyed by geometry instance.
    /// </summary>
    private readonly HashSet<(Point2D[], Hole[], double)> _failedCandidates = new();

    /// <summary>Committed placements at which another identical-outline
    /// candidate already failed the exact curved-gap/edge scan.  Reset with
    /// the sheet layout, so it memoises only deterministic exhausted work.</summary>
    private readonly HashSet<(Point2D[], Hole[], double)> _failedCompactCandidates = new();

    internal void ClearFailedCandidates()
    {
        _failedCandidates.Clear();
    }
    public bool HasFailedBefore(Point2D[] outline, Hole[] holes, double angle)
        => _failedCandidates.Contains((outline, holes, angle));

    /// <summary>
    /// Record a candidate that could not be placed on this sheet in its
    /// current state, keyed by geometry instance + angle.
    /// </summary>
    public void MarkCandidateFailed(Point2D[] outline, Hole[] holes, double angle)
        => _failedCandidates.Add((outline, holes, angle));

    /// <summary>Whether an identical outline had already completed the bounded
    /// exact arc-gap/whole-sheet-edge scan with no clash-free placement.</summary>
    public bool HasCompactSearchFailedBefore(Point2D[] outline, Hole[] holes, double angle)
        => _failedCompactCandidates.Contains((outline, holes, angle));

    public void MarkCompactSearchFailed(Point2D[] outline, Hole[] holes, double angle)
        => _failedCompactCandidates.Add((outline, holes, angle));

    /// <summary>Cached exact pair placement on this sheet.  It is cleared
    /// whenever the committed layout changes.</summary>
    internal bool TryGetPairPlacement(PairPlacementCacheKey key, out (double X, double Y)? position) =>
        _pairPlacementCache.TryGetValue(key, out position);

    internal void StorePairPlacement(PairPlacementCacheKey key, (double X, double Y)? position)
    {
        // The cache is flushed only when full and the key is new, so overwriting an existing entry
        // never loses the others.
        if (_pairPlacementCache.Count >= MaximumPairPlacementCacheEntries &&
            !_pairPlacementCache.ContainsKey(key))
            _pairPlacementCache.Clear();
        _pairPlacementCache[key] = position;
    }

    internal int CachedPairPlacementCount => _pairPlacementCache.Count;

    public static SheetInstance CreateSingle(double width, double height, double margin,
                                             double thickness, int index = 0,
                                             double originX = 0, double originY = 0,
                                             int priority = 500,
                                             string material = "", StockProfile? stock = null,
                                             double? cuttingToolDiameter = null,
                                             double? cuttingGap = null)
        => new(index, width, height, originX, originY, margin, margin, margin, margin,
               thickness, priority, material, stock, cuttingToolDiameter, cuttingGap);

    public static SheetInstance CreateSingle(double width, double height, double marginLeft,
                                             double marginRight, double marginBottom, double marginTop,
                                             double thickness, int index = 0,
                                             double originX = 0, double originY = 0,
                                             int priority = 500,
                                             string material = "", StockProfile? stock = null,
                                             double? cuttingToolDiameter = null,
                                             double? cuttingGap = null)
        => new(index, width, height, originX, originY, marginLeft, marginRight, marginBottom, marginTop,
               thickness, priority, material, stock, cuttingToolDiameter, cuttingGap);

    public void Add(PlacedPart part)
    {
        // Each change to the layout bumps the version and drops every cache that described the old
        // layout.
        LayoutVersion++;
        _placementEvaluations = null;
        InvalidateSnapshots();
        // The failure memo describes an earlier layout; once a part is added
        // that evidence no longer holds, so start a fresh index.
        if (_exactPlacementFailureIndex != null)
            _exactPlacementFailureIndex = new(1024);
        _pairPlacementCache.Clear();
        // A committed part grows the NFP for other candidates, so "this
        // candidate's compact search failed" must not survive it.
        _failedCompactCandidates.Clear();
        // Only committed parts move the used extent.  Track the running maxima
        // inline instead of enumerating the whole sheet per query.
        if (_placed.Count == 0) { _usedMaxX = part.MaxX; _usedMaxY = part.MaxY; }
        else { if (part.MaxX > _usedMaxX) _usedMaxX = part.MaxX;
               if (part.MaxY > _usedMaxY) _usedMaxY = part.MaxY; }
        // The part's index is taken before it is added, so it matches its position in _placed when
        // it is put in the grid.
        var i = _placed.Count;
        _placed.Add(part);
        PlacedArea += part.Area;
        GridAdd(i, part);
        // A committed part changes the residual geometry, so both free-space
        // analyses are recomputed on next use.
        _freeSpaceAnalysis = null;
        _verifiedFreeSpaceAnalysis = null;
    }

    /// <summary>Remove the last <paramref name="count"/> committed parts and
    /// rebuild used extent, area and grid from the remaining committed layout.</summary>
    public IReadOnlyList<PlacedPart> RemoveTrailing(int count)
    {
        if (count <= 0 || _placed.Count == 0) return Array.Empty<PlacedPart>();
        LayoutVersion++;
        _placementEvaluations = null;
        InvalidateSnapshots();
        count = Math.Min(count, _placed.Count);
        // Nothing from the removed tentative geometry may survive as collision evidence.
        if (_exactPlacementFailureIndex != null)
            _exactPlacementFailureIndex = new(1024);
        var cutIndex = _placed.Count - count;
        var removed = new PlacedPart[count];
        for (int k = 0; k < count; k++) removed[k] = _placed[cutIndex + k];
        _pairPlacementCache.Clear();
        _placed.RemoveRange(cutIndex, count);
        // Spatial-grid entries are indices into _placed; drop those of removed
        // parts so no stale neighbour references remain.
        foreach (var bucket in _grid.Values) bucket.RemoveAll(i => i >= cutIndex);

        // Removal cannot lower running maxima incrementally, so the extent and area are rebuilt
        // from the remaining parts.
        RecomputeUsedExtent();
        _failedCandidates.Clear();
        _failedCompactCandidates.Clear();
        // Rollback changes committed area and exact remainders just as a new
        // placement does.
        _freeSpaceAnalysis = null;
        _verifiedFreeSpaceAnalysis = null;
        return removed;
    }

    private void RecomputeUsedExtent()
    {
        PlacedArea = 0;
        // With nothing placed, the extent falls back to the usable corner, so the used width and
        // height are zero.
        if (_placed.Count == 0)
        {
            _usedMaxX = MinX;
            _usedMaxY = MinY;
            return;
        }
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var p in _placed)
        {
            PlacedArea += p.Area;
            if (p.MaxX > maxX) maxX = p.MaxX;
            if (p.MaxY > maxY) maxY = p.MaxY;
        }
        _usedMaxX = maxX;
        _usedMaxY = maxY;
    }

    private void GridAdd(int i, PlacedPart p)
    {
        // A part is listed in every cell its bounding box touches, so a query only has to look at
        // the cells it covers itself.
        var (c0, r0) = Cell(p.MinX, p.MinY);
        var (c1, r1) = Cell(p.MaxX, p.MaxY);
        for (int c = c0; c <= c1; c++)
            for (int r = r0; r <= r1; r++)
            {
                var key = (c, r);
                if (!_grid.TryGetValue(key, out var lst)) { lst = new List<int>(); _grid[key] = lst; }
                lst.Add(i);
            }
    }

    /// <summary>First blocker for a candidate at (x, y): the stock boundary
    /// when the candidate leaves an irregular sheet outline, otherwise the
    /// first colliding committed part.</summary>
    internal PlacedPart? FirstBlocker(
        Candidate c, double x, double y, double rot, bool snug)
    {
        if (Stock?.Geometry is { } bounds)
        {
            if (!FitsBoundary(c, x, y)) return SheetBoundary.RejectionMarker(bounds);
        }

        return FirstPlacedBlocker(c, x, y, rot, snug);
    }

    internal PlacedPart? FirstPlacedBlocker(
        Candidate c, double x, double y, double rot, bool snug)
    {
        // From here on the rot argument holds the search gap (the sheet's own gap plus the safety
        // margin, or the value passed in), not a rotation. Every later collision call receives
        // this value.
        rot = SearchGap(rot);
        // Below 32 committed parts a linear scan is cheaper than walking the grid. Above it, the
        // search rectangle is the candidate's box padded on every side by the search gap.
        if (_placed.Count < MinPlacedForGrid)
            return Collision.FirstBlocker(c, x, y, _placed, rot, snug);
        var cx0 = x - rot;
        var cy0 = y - rot;
        var cx1 = x + c.Width + rot;
        var cy1 = y + c.Height + rot;
        var (c0, r0) = Cell(cx0, cy0);
        var (c1, r1) = Cell(cx1, cy1);
        // Whole-sheet profiles touch every cell.  Avoid building a marker
        // array for a query that the scan limit already reduces to O(n).
        if (((long)(c1 - c0 + 1) * (r1 - r0 + 1)) >= _placed.Count)
            return Collision.FirstBlocker(c, x, y, _placed, rot, snug);
        // Preserve committed-index iteration order when several grid cells
        // overlap this query.
        var scratch = s_nearbyCollisionScratch ??= new NearbyCollisionScratch();
        // The stamp marks indices already collected in this query without clearing the whole array
        // each time. Because Indices is sized to the part count and each index is marked once,
        // found can never exceed the array length.
        int stamp = scratch.NextStamp(_placed.Count);
        int found = 0;
        for (int ci = c0; ci <= c1; ci++)
            for (int ri = r0; ri <= r1; ri++)
                if (_grid.TryGetValue((ci, ri), out var lst))
                    foreach (var i in lst)
                        if (scratch.Marks[i] != stamp)
                        {
                            scratch.Marks[i] = stamp;
                            scratch.Indices[found++] = i;
                        }

        // Sorting restores committed-index order, so the blocker returned is the same one the
        // linear scan would return first.
        Array.Sort(scratch.Indices, 0, found);
        for (int k = 0; k < found; k++)
        {
            var receiver = _placed[scratch.Indices[k]];
            if (Collision.Clash(c, x, y, receiver, rot, snug)) return receiver;
        }
        return null;
    }

    /// <summary>Committed parts whose grid-cell footprint overlaps the query
    /// rectangle padded by <paramref name="gap"/>: a superset of the exact
    /// neighbours, in index order.  Under 32 placed parts the full committed
    /// set is returned.</summary>
    public IReadOnlyList<PlacedPart> Nearby(double ox0, double oy0, double ox1, double oy1,
                                            double gap)
    {
        if (_placed.Count < MinPlacedForGrid) return _placed;
        var (c0, r0) = Cell(ox0 - gap, oy0 - gap);
        var (c1, r1) = Cell(ox1 + gap, oy1 + gap);
        // The cell walk iterates (c1-c0+1)*(r1-r0+1) times before its dedup
        // set.  Fall back to the complete set at the point the scan stops
        // being O(n).
        if (((long)(c1 - c0 + 1) * (r1 - r0 + 1)) >= _placed.Count) return _placed;
        HashSet<int>? set = null;
        for (int ci = c0; ci <= c1; ci++)
            for (int ri = r0; ri <= r1; ri++)
                if (_grid.TryGetValue((ci, ri), out var lst))
                {
                    set ??= new HashSet<int>();
                    foreach (var i in lst) set.Add(i);
                }
        // No populated cell overlaps the query, so there are no neighbours at all.
        if (set is null || set.Count == 0) return Array.Empty<PlacedPart>();
        // Sorting by index keeps the output in placement order, matching the order of the
        // small-sheet path.
        var sorted = new List<int>(set); sorted.Sort();
        var list = new List<PlacedPart>(sorted.Count);
        foreach (var i in sorted) list.Add(_placed[i]);
        return list;
    }

    /// <summary>Create one instance per requested sheet, highest priority first,
    /// laid out left to right.</summary>
    public static List<SheetInstance> CreateAll(IReadOnlyList<SheetDefinition> definitions,
                                                double margin, double baseX, double baseY,
                                                double sheetGap, int maxInstances,
                                                double toolMargin = 0)
        => CreateAll(definitions, margin, margin, margin, margin, baseX, baseY, sheetGap,
                     maxInstances, toolMargin);

    public static List<SheetInstance> CreateAll(IReadOnlyList<SheetDefinition> definitions,
                                                double marginLeft, double marginRight,
                                                double marginBottom, double marginTop,
                                                double baseX, double baseY,
                                                double sheetGap, int maxInstances,
                                                double toolMargin = 0)
    {
        var sheets = new List<SheetInstance>();
        double currentX = baseX;
        var index = 0;

        // Higher-priority definitions take the lowest indices and the leftmost positions. The
        // index counts across all definitions, and once it reaches maxInstances no further sheets
        // are created.
        foreach (var def in definitions.OrderByDescending(d => d.Priority))
        {
            for (int i = 0; i < def.Quantity && index < maxInstances; index++, i++)
            {
                sheets.Add(new SheetInstance(
                    index, def.Width, def.Height, currentX, baseY,
                    marginLeft, marginRight, marginBottom, marginTop,
                    def.Thickness, def.Priority, def.Material, def.Stock,
                    def.CuttingToolDiameter,
                    // A sheet-specific tool derives its gap from its diameter
                    // plus the tool margin.
                    def.CuttingToolDiameter is not { } d
                        ? null : Math.Max(0.01, d + toolMargin)));
                // Sheets sit side by side along X. Widths of 96 with a gap of 2 and baseX 0 put
                // the origins at 0, 98 and 196.
                currentX += def.Width + sheetGap;
            }
        }
        return sheets;
    }
}
