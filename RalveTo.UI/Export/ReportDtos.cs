using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Nesting;

namespace RalveTo.UI.Export;

/// <summary>
/// Export/serialization-only snapshot of one sheet. StockProfile carries the stock's geometry when known.
/// For repeats, Quantity replaces materializing identical Placements.
/// </summary>
public sealed record ReportSheet(
    int Position,
    long FirstSheet,
    int Quantity,
    double Width,
    double Height,
    string Material,
    double Thickness,
    double PartArea,
    double Gap,
    ReportPlacement[] Parts,
    DxfExportCutLine[] CutLines,
    RemnantCut? Remnant,
    bool HasProblems,
    StockProfile? Stock = null)
{
    /// <summary>The stock's geometry area, or the Width x Height box when none is carried.</summary>
    public double Area => Stock?.Geometry?.Area ?? Width * Height;

    /// <summary>
    /// The recoverable remnant of this sheet. Defaults empty.
    /// </summary>
    public SheetRemnantShape RecoverableRemnant { get; init; } = SheetRemnantShape.Empty;

    /// <summary>
    /// Nested part volume at known sheet thickness.
    /// </summary>
    public double PartVolume { get; init; }

    /// <summary>
    /// Counts of placed parts whose thickness was or was not known; PartVolume covers only the
    /// known ones.
    /// </summary>
    public int KnownThicknessParts { get; init; }
    public int UnknownThicknessParts { get; init; }
    /// <summary>
    /// Per-sheet totals of part perimeter and holes, the values the ReportSheetUsage row carries
    /// for each material.
    /// </summary>
    public double PartsPerimeter { get; init; }
    /// <summary>
    /// Holes is a long, matching the long Sheets and Parts counts in ReportSheetUsage.
    /// </summary>
    public long Holes { get; init; }
}

/// <summary>Sheet usage row for the material usage report.</summary>
public sealed record ReportSheetUsage(string Material, double Thickness, double Width, double Height, long Sheets, long Parts, double PartsPerimeter, long Holes);
