namespace RalveTo.Core;

/// <summary>A plain rectangular part: an identifier and its width and height in millimetres.</summary>
public record Part(string Id, double Width, double Height);

/// <summary>
/// One-click "add part" starter geometries: real interesting shapes (an S,
/// an L bracket, a ring…) with spare quantities, so a fresh workspace has a
/// realistic full-sheet workload instead of two small squares. All dimensions
/// are in millimetres.
/// </summary>
public sealed record PartTemplate(string Name, Func<int, PartShape> Create, int DefaultQuantity = 2);

public static class PartCatalogue
{
    /// <summary>
    /// Each template builds a fresh shape per call, with k passed straight to the sample builder.
    /// All twenty entries default to 10 copies.
    /// </summary>
    public static IReadOnlyList<PartTemplate> All { get; } =
    [
        new("S shape", k => SampleParts.SShape(k, 720, 95, 30, 32), 10),
        new("S curl", k => SampleParts.SCurl(k, 175, 30), 10),
        new("Banana blade", k => SampleParts.Banana(k), 10),
        new("Slot blank", k => SampleParts.Slot(k), 10),
        new("Ring", k => SampleParts.Ring(k), 10),
        new("Disc (round flat)", k => SampleParts.Disc(250, k), 10),
        new("Plate with hole", k => SampleParts.PlateWithHole(k), 10),
        new("L bracket", k => SampleParts.LBracket(k), 10),
        new("Triangle gusset", k => SampleParts.Triangle(k), 10),
        new("Hexagon panel", k => SampleParts.Hexagon(k), 10),
        new("Long strip", k => SampleParts.Strip(k), 10),
        new("Small plate", k => SampleParts.SmallPlate(k), 10),
        new("Wall panel (large)", k => SampleParts.DiagonalStrip(k, 1200, 80, 30), 10),
        new("Parallelogram plate", k => SampleParts.Parallelogram(k, 520, 380, 25), 10),
        new("Tapered blade", k => SampleParts.TaperedBlade(k), 10),
        new("V bracket", k => SampleParts.Vee(k, 480, 55, 70), 10),
        new("Sickle profile", k => SampleParts.Sickle(k), 10),
        new("Square panel", k => SampleParts.Square(400, k), 10),
        new("Wedge panel", k => SampleParts.Wedge(420, 350, k), 10),
        new("Spacer block", k => SampleParts.Filler(240, 200, k), 10),
    ];
}

/// <summary>
/// Derives a part's BASE name by stripping the "__nNN" cycling tag the sheet
/// programme appends ("Bracket__n01" + "Bracket__n02" + "Bracket__n05" are one
/// part needing three placements; genuinely distinct designs — "Bracket-A",
/// "Bracket (left)" — keep their own tallies). Pure and side-effect free.
/// </summary>
public static class PartAccounting
{
    /// <summary>Cuts the id at the first "__n" cycling tag (the sheet
    /// programme's tag) and drops everything from there on.
    /// "Bracket__n03" -> "Bracket".</summary>
    public static string BaseName(string id)
    {
        // Null and empty ids both map to an empty base name. All such placements share one tally
        // entry.
        if (string.IsNullOrEmpty(id)) return string.Empty;
        // Only the first "__n" is cut, and the match is ordinal. "A__nB__n2" gives "A", and a
        // design whose name itself contains "__n" gets merged with others.
        int at = id.IndexOf("__n", StringComparison.Ordinal);
        return at >= 0 ? id.Substring(0, at) : id;
    }

    /// <summary>Placed-instance tally per base name: every placement (its
    /// quantity folded in, ≥ 1 each) counts toward its base. What the engine
    /// actually fitted, which is what "nested" means.</summary>
    public static Dictionary<string, int> Tally(
        IEnumerable<(string PartId, int Quantity)> placed)
    {
        // Keys are compared ordinally, so "bracket" and "Bracket" stay separate tallies.
        var nested = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (partId, quantity) in placed)
        {
            string baseName = BaseName(partId);
            // A missing key leaves total at 0, so the first placement of a base name starts its
            // own entry.
            nested.TryGetValue(baseName, out int total);
            // Each placement counts at least once, even when its quantity is 0 or negative. For
            // example, (Bracket__n01, 0) and (Bracket__n02, 3) tally Bracket = 4.
            nested[baseName] = total + Math.Max(1, quantity);
        }
        return nested;
    }

    /// <summary>How many of THIS exact part the run left unfitted
    /// (ordered − nested, ≥ 0). Match by the EXACT part so "Bracket-A" vs
    /// "Bracket-B" stay distinct rows.</summary>
    public static int NotFitted(int ordered, int nested) => Math.Max(0, ordered - nested);

    /// <summary>How many more were nested than ordered (nested − ordered, ≥ 0).</summary>
    public static int Surplus(int ordered, int nested) => Math.Max(0, nested - ordered);
}

/// <summary>
/// One nestable part: an outline polygon (mm), optional holes, how many
/// copies are wanted, and its rotation policy.
/// </summary>
public sealed class PartShape
{
    /// <summary>Default stock/blank thickness in millimetres.</summary>
    public const double DefaultThickness = 3.0;

    public string Id { get; }
    public Point2D[] Outline { get; }
    public Hole[] Holes { get; }
    public SourceGeometry? SourceGeometry { get; }

    /// <summary>Lower-left corner of the outline's bounding box.</summary>
    public Point2D BMin { get; }
    /// <summary>
    /// Width and Height come from the outline's bounding box, as it stands before any placement
    /// rotation.
    /// </summary>
    public double Width { get; }
    public double Height { get; }

    /// <summary>Physical material area after holes are subtracted.</summary>
    public double Area { get; }

    /// <summary>Outer-boundary area before any internal hole is subtracted.</summary>
    public double OutlineArea { get; }

    /// <summary>0..1 — contour area relative to its convex hull. 1.0 for
    /// convex shapes.</summary>
    public double Concavity { get; }
    public RotationalSymmetry Symmetry { get; }
    public int Quantity { get; }
    /// <summary>Placement ranking, clamped to 1..999. 500 is the neutral middle.</summary>
    public int Priority { get; }
    /// <summary>Extra copies allowed above <see cref="Quantity"/> (≥ 0).</summary>
    public int PlusTolerance { get; }
    /// <summary>Copies that may be missing below <see cref="Quantity"/> (≥ 0).</summary>
    public int MinusTolerance { get; }
    public bool IsOptional { get; }

    /// <summary>What an optional part does with the spare tolerance headroom.
    /// Non-optional parts always have None.</summary>
    public ToleranceCopyKind ToleranceCopyKind { get; }
    public bool GrainLocked { get; }
    public double Thickness { get; }

    /// <summary>Normalized material identity shown to and edited by the operator.</summary>
    public string Material { get; }

    /// <summary>Material key derived from <see cref="Material"/>.</summary>
    public string MaterialKey { get; }

    /// <summary>Free-text scheduling label (trimmed). Empty means ungrouped.</summary>
    public string PriorityGroup { get; }

    /// <summary>The requested scheduler grouping policy.</summary>
    public PartGroupingMode GroupingMode { get; }

    /// <summary>Group material-loss allowance in percent, clamped to 0..100.</summary>
    public double GroupWasteAllowancePercent { get; }

    /// <summary>Identity of the exact contour and holes, oriented in mm.</summary>
    public long GeometryVersion { get; }

    /// <summary>Operator-authorized extra rotation (0..360°), or null when none
    /// has been authorized.</summary>
    public double? AuthorizedExtraRotationDegrees { get; }

    /// <summary>
    /// Private, so every instance comes from Create, With, WithCalculationGeometry or
    /// WithAuthorizedExtraRotation. Create and With clamp priority and floor the tolerances before
    /// reaching here.
    /// </summary>
    private PartShape(
        string id, Point2D[] outline, Hole[] holes, Point2D bmin,
        double width, double height, double area, double outlineArea, double concavity,
        RotationalSymmetry symmetry, int quantity, int priority,
        bool grainLocked, int plus, int minus, bool isOptional,
        ToleranceCopyKind toleranceCopyKind, double thickness, string priorityGroup,
        PartGroupingMode groupingMode, double groupWasteAllowancePercent, long geometryVersion,
        string material, double? authorizedExtraRotationDegrees,
        SourceGeometry? sourceGeometry = null)
    {
        Id = id; Outline = outline; Holes = holes; SourceGeometry = sourceGeometry; BMin = bmin;
        Width = width; Height = height; Area = area; OutlineArea = outlineArea; Concavity = concavity;
        Symmetry = symmetry; Quantity = quantity; Priority = priority;
        GrainLocked = grainLocked; PlusTolerance = plus; MinusTolerance = minus; IsOptional = isOptional;
        // An optional part carrying `None` is treated as overproduction;
        // non-optional parts never carry a copy policy.
        ToleranceCopyKind = isOptional
            ? (toleranceCopyKind == ToleranceCopyKind.None ? ToleranceCopyKind.Overproduction : toleranceCopyKind)
            : ToleranceCopyKind.None;
        Thickness = thickness;
        // Material and MaterialKey are both derived from the raw input, not from each other.
        Material = MaterialIdentity.Normalize(material);
        MaterialKey = MaterialIdentity.Key(material);
        // priorityGroup must not be null, because Trim is called on it unguarded.
        PriorityGroup = priorityGroup.Trim();
        GroupingMode = groupingMode;
        // Clamping here applies to every construction path, so With never needs to clamp this
        // field itself.
        GroupWasteAllowancePercent = Math.Clamp(groupWasteAllowancePercent, 0, 100);
        GeometryVersion = geometryVersion;
        AuthorizedExtraRotationDegrees = authorizedExtraRotationDegrees;
    }

    /// <summary>Derive a new shape with changed scalar properties; the
    /// geometry is kept as it is.</summary>
    public PartShape With(
        int? quantity = null,
        int? priority = null,
        bool? grainLocked = null,
        int? plusTolerance = null,
        int? minusTolerance = null,
        bool? isOptional = null,
        string? id = null,
        double? thickness = null,
        string? priorityGroup = null,
        PartGroupingMode? groupingMode = null,
        double? groupWasteAllowancePercent = null,
        ToleranceCopyKind? toleranceCopyKind = null,
        string? material = null) =>
        new(id ?? Id, Outline, Holes, BMin, Width, Height, Area, OutlineArea, Concavity, Symmetry,
            quantity ?? Quantity,
            Math.Clamp(priority ?? Priority, 1, 999),
            grainLocked ?? GrainLocked,
            Math.Max(0, plusTolerance ?? PlusTolerance),
            Math.Max(0, minusTolerance ?? MinusTolerance),
            isOptional ?? IsOptional,
            WithToleranceCopy(isOptional, toleranceCopyKind),
            thickness ?? Thickness,
            priorityGroup ?? PriorityGroup,
            groupingMode ?? GroupingMode,
            groupWasteAllowancePercent ?? GroupWasteAllowancePercent,
            GeometryVersion,
            material ?? Material,
            AuthorizedExtraRotationDegrees,
            SourceGeometry) { CalculationOriginal = CalculationOriginal };
    /// <summary>Geometry used by the scheduler for calculations, kept across
    /// derived copies. Manufacturing geometry is still
    /// <see cref="Outline"/>/<see cref="Holes"/>.</summary>
    public PartShape? CalculationOriginal { get; private init; }
    /// <summary>
    /// Takes geometry-derived fields (bounds, areas, concavity, symmetry, version, source geometry)
    /// from the given shape, but every scheduling field from this one. CalculationOriginal is
    /// replaced rather than carried over.
    /// </summary>
    public PartShape WithCalculationGeometry(PartShape geometry, PartShape calculationOriginal) =>
        new(Id, geometry.Outline, geometry.Holes, geometry.BMin, geometry.Width, geometry.Height,
            geometry.Area, geometry.OutlineArea, geometry.Concavity, geometry.Symmetry, Quantity, Priority,
            GrainLocked, PlusTolerance, MinusTolerance, IsOptional, ToleranceCopyKind, Thickness, PriorityGroup,
            GroupingMode, GroupWasteAllowancePercent, geometry.GeometryVersion, Material,
            AuthorizedExtraRotationDegrees, geometry.SourceGeometry)
            { CalculationOriginal = calculationOriginal };

    /// <summary>Return a shape copy carrying an explicitly authorized extra
    /// rotation angle, normalized to 0..360°. Grain-locked parts are refused.</summary>
    public PartShape WithAuthorizedExtraRotation(double angleDegrees)
    {
        // Checked before any copy is built, so a grain-locked part never gains an authorized
        // angle.
        if (GrainLocked) throw new InvalidOperationException("A grain-locked part never uses an extended-rotation authorization.");
        // The C# remainder keeps the sign of the dividend, so negatives are shifted up. For
        // example, -90 % 360 is -90, which becomes 270, and 720 becomes 0. The result is in
        // 0..360, never 360 itself.
        double normalized = angleDegrees % 360.0;
        if (normalized < 0) normalized += 360.0;
        return new PartShape(Id, Outline, Holes, BMin, Width, Height, Area, OutlineArea, Concavity, Symmetry,
            Quantity, Priority, GrainLocked, PlusTolerance, MinusTolerance, IsOptional, ToleranceCopyKind,
            Thickness, PriorityGroup, GroupingMode, GroupWasteAllowancePercent, GeometryVersion, Material,
            normalized, SourceGeometry)
            { CalculationOriginal = CalculationOriginal };
    }

    /// <summary>
    /// Mirrors the constructor rule. When isOptional is passed it decides optionality, so setting a
    /// part non-optional drops any kind back to None, and making it optional without a kind turns
    /// None into Overproduction.
    /// </summary>
    private ToleranceCopyKind WithToleranceCopy(bool? isOptional, ToleranceCopyKind? toleranceCopyKind)
    {
        bool optional = isOptional ?? IsOptional;
        if (!optional) return ToleranceCopyKind.None;
        var kind = toleranceCopyKind ?? ToleranceCopyKind;
        return kind == ToleranceCopyKind.None ? ToleranceCopyKind.Overproduction : kind;
    }

    /// <summary>quantity + plus tolerance: the search optimises for this many.</summary>
    public int MaximumQuantity => Quantity + PlusTolerance;

    /// <summary>quantity − minus tolerance (floor; a part can't be made negative).</summary>
    public int MinimumQuantity => Math.Max(0, Quantity - MinusTolerance);

    /// <summary>
    /// Build a part from outline points and optional holes, computing its
    /// bounds, areas, concavity, symmetry and geometry version.
    /// </summary>
    public static PartShape Create(
        string id, Point2D[] outline, Hole[]? holes = null,
        int quantity = 1, RotationalSymmetry? symmetry = null,
        int priority = 500, bool grainLocked = false, int plusTolerance = 0, int minusTolerance = 0,
        bool isOptional = false, double thickness = DefaultThickness,
        string priorityGroup = "",
        PartGroupingMode groupingMode = PartGroupingMode.PreferSameSheet,
        double groupWasteAllowancePercent = 5,
        ToleranceCopyKind toleranceCopyKind = ToleranceCopyKind.None,
        string material = "",
        SourceGeometry? sourceGeometry = null)
    {
        if (outline == null || outline.Length < 3)
            throw new ArgumentException("A part outline needs at least three points.", nameof(outline));
        // Quantity must be at least 1 here, but With passes quantity through unchecked. Derived
        // copies can therefore hold 0 or less.
        if (quantity < 1)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be at least 1.");
        // Null holes become an empty array, so every later loop and the hash can index Holes
        // without a null check.
        holes ??= Array.Empty<Hole>();
        // Binding is checked against the outline and holes before any derived value is computed,
        // so a mismatched source fails first.
        sourceGeometry?.ValidateBinding(outline, holes);

        var bb = GeometryMath.Bounds(outline);
        double area = GeometryMath.PolygonArea(outline);
        double holeArea = 0;
        for (int i = 0; i < holes.Length; i++) holeArea += GeometryMath.PolygonArea(holes[i].Points);
        // Holes are subtracted by their own area with no overlap check, and the result is floored
        // at 0. For example, an outline of 100 with holes of 30 and 80 gives 0, not -10.
        double finalArea = Math.Max(0, area - holeArea);
        double hullArea = GeometryMath.PolygonArea(GeometryMath.ConvexHull(outline));
        // With a degenerate hull (collinear points, hull area 0) concavity defaults to 1. The Min
        // guards against rounding pushing the ratio past 1.
        double concavity = hullArea > 0 ? Math.Min(1, area / hullArea) : 1;
        // Symmetry is detected only when the caller gives none. An explicit value is trusted as it
        // is.
        var resolvedSymmetry = symmetry ?? RotationalSymmetryDetector.Detect(outline, 360, 0.01);
        // The !(thickness >= 0) form also rejects NaN. Zero is allowed. This runs after the
        // geometry work, so a bad thickness still costs the hull and symmetry pass before it
        // throws.
        if (!double.IsFinite(thickness) || !(thickness >= 0))
            throw new ArgumentOutOfRangeException(nameof(thickness));
        return new PartShape(
            id, outline, holes, new Point2D(bb.MinX, bb.MinY), bb.Width, bb.Height, finalArea, area, concavity,
            resolvedSymmetry,
            quantity, Math.Clamp(priority, 1, 999), grainLocked,
            Math.Max(0, plusTolerance), Math.Max(0, minusTolerance), isOptional, toleranceCopyKind,
            thickness, priorityGroup, groupingMode, groupWasteAllowancePercent,
            Hash(outline, holes), material, null, sourceGeometry);
    }

    /// <summary>
    /// FNV-1a style 64-bit hash over the raw coordinate bits, so any contour or hole edit changes
    /// GeometryVersion. Point order counts, so the same shape starting at another vertex hashes
    /// differently.
    /// </summary>
    internal static long Hash(Point2D[] outline, Hole[] holes)
    {
        ulong hash = 14695981039346656037UL;
        static void Append(long value, ref ulong hash)
        {
            // Preserve every IEEE-754 bit in millimetres, including signed zero
            // and NaN. Geometry versioning must detect an exact contour edit;
            // it is not a quantized or rounded fingerprint.
            hash ^= unchecked((ulong)value);
            hash *= 1099511628211UL;
        }
        // The point count is mixed in before the points, and each hole's count before its points.
        // This keeps a point moving from the outline into a hole, or between holes, from producing
        // the same stream.
        Append(outline.Length, ref hash);
        foreach (var p in outline)
        {
            Append(BitConverter.DoubleToInt64Bits(p.X), ref hash);
            Append(BitConverter.DoubleToInt64Bits(p.Y), ref hash);
        }
        Append(holes.Length, ref hash);
        foreach (var hole in holes)
        {
            Append(hole.Points.Length, ref hash);
            foreach (var point in hole.Points)
            {
                Append(BitConverter.DoubleToInt64Bits(point.X), ref hash);
                Append(BitConverter.DoubleToInt64Bits(point.Y), ref hash);
            }
        }
        // The unchecked cast only reinterprets the bits, so the result may be negative. Compare
        // versions for equality only.
        return unchecked((long)hash);
    }

    /// <summary>An axis-aligned rectangle part — the classic test case.</summary>
    public static PartShape Rectangle(string id, double width, double height,
        double x = 0, double y = 0, int quantity = 1)
    {
        var outline = new[]
        {
            new Point2D(x, y), new Point2D(x + width, y),
            new Point2D(x + width, y + height), new Point2D(x, y + height),
        };
        // The rectangle keeps its x/y offset in the outline, so BMin reports that offset rather
        // than the origin.
        return Create(id, outline, quantity: quantity);
    }
}

/// <summary>A placed instance of a part on the sheet. X/Y is the part's bounding
/// box origin (lower-left corner); rotation is applied about that origin.</summary>
public record Placement(string PartId, double X, double Y,
    double Width, double Height, double RotationDegrees = 0);
