using System.Globalization;
using RalveTo.Core;

namespace RalveTo.Dxf;

/// <summary>
/// Writes nested sheets as plain ASCII DXF (R12 entities, millimetres) that <see cref="DxfReader"/>
/// reads back. Each nesting goes on the layer named by its position number: the sheet outline, each
/// placed part's outline and holes, then the cut lines. A part with source geometry is written from
/// it, so arcs and circles stay exact: each source point is scaled to millimetres, turned by
/// AngleDegrees about the origin and shifted by X, Y. With tool centres, a sheet that has tool paths
/// gets them instead of the part contours.
/// </summary>
public static class DxfWriter
{
    /// <summary>One nesting in its own file, on the layer named by its number.</summary>
    public static void Write(TextWriter writer, DxfExportSheet sheet, int number, bool toolCentres = false)
        => Write(writer, [new DxfSheetPlacement(sheet, 0, 0, number)], toolCentres);

    /// <summary>Every nesting in one file, side by side as ArrangeInRow lays them out, each on its own layer.</summary>
    public static void WriteCombined(TextWriter writer, IReadOnlyList<DxfExportSheet> sheets, bool toolCentres = false)
        => Write(writer, DxfNestingLayout.ArrangeInRow(sheets).Placements, toolCentres);

    public static void Write(TextWriter writer, IReadOnlyList<DxfSheetPlacement> placements, bool toolCentres = false)
    {
        var dxf = new Output(writer);
        dxf.Pair(0, "SECTION"); dxf.Pair(2, "HEADER");
        dxf.Pair(9, "$ACADVER"); dxf.Pair(1, "AC1009");
        dxf.Pair(9, "$INSUNITS"); dxf.Pair(70, "4");
        dxf.Pair(0, "ENDSEC");
        dxf.Pair(0, "SECTION"); dxf.Pair(2, "TABLES");
        dxf.Pair(0, "TABLE"); dxf.Pair(2, "LAYER"); dxf.Pair(70, placements.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var placement in placements)
        {
            dxf.Pair(0, "LAYER"); dxf.Pair(2, Layer(placement)); dxf.Pair(70, "0");
            dxf.Pair(62, "7"); dxf.Pair(6, "CONTINUOUS");
        }
        dxf.Pair(0, "ENDTAB");
        dxf.Pair(0, "ENDSEC");
        dxf.Pair(0, "SECTION"); dxf.Pair(2, "ENTITIES");
        foreach (var placement in placements) WriteSheet(dxf, placement, toolCentres);
        dxf.Pair(0, "ENDSEC");
        dxf.Pair(0, "EOF");
    }

    private static string Layer(DxfSheetPlacement placement) => placement.PositionNumber.ToString(CultureInfo.InvariantCulture);

    private static void WriteSheet(Output dxf, DxfSheetPlacement placement, bool toolCentres)
    {
        var sheet = placement.Sheet;
        string layer = Layer(placement);
        double ox = placement.OriginX, oy = placement.OriginY;
        Point2D Shift(Point2D p) => new(p.X + ox, p.Y + oy);
        if (sheet.Geometry is { } stock)
        {
            dxf.Polyline(layer, [.. stock.Outline.Select(Shift)]);
            foreach (var hole in stock.Holes) dxf.Polyline(layer, [.. hole.Select(Shift)]);
        }
        else
            dxf.Polyline(layer, [Shift(new(0, 0)), Shift(new(sheet.Width, 0)), Shift(new(sheet.Width, sheet.Height)), Shift(new(0, sheet.Height))]);

        if (toolCentres && sheet.ToolPaths is { } tools)
            foreach (var path in tools.Paths) dxf.Polyline(layer, [.. path.Select(Shift)]);
        else
            foreach (var part in sheet.Parts) WritePart(dxf, layer, part, ox, oy);

        foreach (var cut in sheet.CutLines)
        {
            dxf.Pair(0, "LINE"); dxf.Pair(8, layer);
            dxf.Number(10, cut.StartX + ox); dxf.Number(20, cut.StartY + oy);
            dxf.Number(11, cut.EndX + ox); dxf.Number(21, cut.EndY + oy);
        }
    }

    /// <summary>
    /// Source contours are written when there is one for the outline and each hole; otherwise the
    /// placed point contours are.
    /// </summary>
    private static void WritePart(Output dxf, string layer, DxfExportPart part, double ox, double oy)
    {
        if (part.SourceGeometry is not { } source || source.Contours.Length != part.Holes.Length + 1)
        {
            dxf.Polyline(layer, [.. part.Outline.Select(p => new Point2D(p.X + ox, p.Y + oy))]);
            foreach (var hole in part.Holes) dxf.Polyline(layer, [.. hole.Select(p => new Point2D(p.X + ox, p.Y + oy))]);
            return;
        }
        var (cos, sin) = GeometryMath.RotationCosSin(part.AngleDegrees);
        double scale = source.UnitScale;
        Point2D Place(double x, double y) => new(
            (x * cos - y * sin) * scale + part.X + ox,
            (x * sin + y * cos) * scale + part.Y + oy);
        foreach (var contour in source.Contours)
        {
            if (contour.Circle is { } circle)
            {
                var centre = Place(circle.X, circle.Y);
                dxf.Pair(0, "CIRCLE"); dxf.Pair(8, layer);
                dxf.Number(10, centre.X); dxf.Number(20, centre.Y); dxf.Number(40, circle.Radius * scale);
                continue;
            }
            // A turn keeps every arc's bulge, so the vertices are moved and the bulges kept.
            dxf.Polyline(layer, [.. contour.Vertices.Select(v => Place(v.X, v.Y))], [.. contour.Vertices.Select(v => v.Bulge)]);
        }
    }

    private sealed class Output(TextWriter writer)
    {
        public void Pair(int code, string value)
        {
            writer.Write(code.ToString(CultureInfo.InvariantCulture));
            writer.Write('\n');
            writer.Write(value);
            writer.Write('\n');
        }

        public void Number(int code, double value) => Pair(code, value.ToString("0.##########", CultureInfo.InvariantCulture));

        /// <summary>A closed R12 POLYLINE with its VERTEX entities and SEQEND; a bulge of zero is left out.</summary>
        public void Polyline(string layer, Point2D[] points, double[]? bulges = null)
        {
            Pair(0, "POLYLINE"); Pair(8, layer); Pair(66, "1"); Pair(70, "1");
            Number(10, 0); Number(20, 0);
            for (int index = 0; index < points.Length; index++)
            {
                Pair(0, "VERTEX"); Pair(8, layer);
                Number(10, points[index].X); Number(20, points[index].Y);
                if (bulges is not null && bulges[index] != 0) Number(42, bulges[index]);
            }
            Pair(0, "SEQEND"); Pair(8, layer);
        }
    }
}
