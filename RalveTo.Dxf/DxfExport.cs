using RalveTo.Core;

namespace RalveTo.Dxf;

/// <summary>Describes one physical sheet and its geometry for DXF export.</summary>
public sealed record DxfExportSheet(
    double Width,
    double Height,
    int Quantity,
    IReadOnlyList<DxfExportPart> Parts,
    IReadOnlyList<DxfExportCutLine> CutLines,
    StockGeometry? Geometry = null,
    DxfToolPaths? ToolPaths = null,
    double Thickness = 0,
    string Material = "",
    double Gap = 0);

/// <summary>
/// One placed part for DXF export: Outline and Holes are the placed contours in sheet millimetres;
/// X, Y and AngleDegrees place the part-local SourceGeometry the same way, so arcs and circles can
/// be written exactly.
/// </summary>
public sealed record DxfExportPart(
    string Name,
    Point2D[] Outline,
    Point2D[][] Holes,
    double X,
    double Y,
    double AngleDegrees,
    SourceGeometry? SourceGeometry = null);

/// <summary>One straight cut between two points on the sheet, in sheet millimetres.</summary>
public sealed record DxfExportCutLine(double StartX, double StartY, double EndX, double EndY);

/// <summary>Closed tool-centre paths of a sheet, offset by half the tool diameter from the parts.</summary>
public sealed record DxfToolPaths(double ToolDiameter, IReadOnlyList<Point2D[]> Paths);

/// <summary>One step in an in-memory full-sheet combining operation.</summary>
public readonly record struct DxfSheetPlacement(
    DxfExportSheet Sheet,
    double OriginX,
    double OriginY,
    int PositionNumber);

/// <summary>
/// The deterministic output of an in-memory full-sheet combining operation.
/// </summary>
public sealed record DxfCombinedLayout(
    IReadOnlyList<DxfSheetPlacement> Placements,
    double XStep);

public static class DxfNestingLayout
{
    public static DxfCombinedLayout ArrangeInRow(
        IReadOnlyList<DxfExportSheet> sheets,
        double gap = 500.0)
    {
        // An empty list returns no placements and a step of zero.
        if (sheets.Count == 0)
            return new DxfCombinedLayout([], 0);

        // Each sheet gets a slot as wide as the widest sheet plus the gap, so no sheet overlaps
        // its neighbour. A negative gap counts as zero. Example: widths 1200 and 2000 with gap 500
        // give a step of 2500 and origins 0 and 2500.
        var xStep = sheets.Max(static sheet => sheet.Width) + Math.Max(0, gap);
        var placements = new DxfSheetPlacement[sheets.Count];
        // Position numbers start at one and follow input order.
        for (var index = 0; index < sheets.Count; index++)
            placements[index] = new DxfSheetPlacement(sheets[index], index * xStep, 0, index + 1);

        return new DxfCombinedLayout(placements, xStep);
    }
}
