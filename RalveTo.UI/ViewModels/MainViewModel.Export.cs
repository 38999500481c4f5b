using Clipper2Lib;
using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Nesting;
using RalveTo.UI.Editing;
using RalveTo.UI.Export;

namespace RalveTo.UI.ViewModels;

/// <summary>The result sheets as export records, the DXF and PDF export and the common-line approval.</summary>
public partial class MainViewModel
{
    /// <summary>How far, in millimetres, two edges may stand from the kerf width and still share one cut.</summary>
    private const double CommonLineTolerance = 0.01;

    /// <summary>
    /// Writes the chosen files beside <paramref name="path"/>, named by its file name: Name_Index.dxf
    /// per nesting or Name.dxf for all, and Name.pdf. Tool centres write the approved common-line
    /// export. Returns the files written.
    /// </summary>
    public IReadOnlyList<string> ExportNesting(NestingExportOptions options, bool toolCentres, string path)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!, name = Path.GetFileNameWithoutExtension(path);
        var sheets = toolCentres ? GetApprovedCommonLineExport() : BuildExportSheets();
        var written = new List<string>();
        void Dxf(string file, Action<TextWriter> write)
        {
            using (var writer = new StreamWriter(file)) write(writer);
            written.Add(file);
        }
        if (options.IncludesDxf && options.DxfLayout == NestingDxfLayout.CombinedFile)
            Dxf(Path.Combine(folder, name + ".dxf"), writer => DxfWriter.WriteCombined(writer, sheets, toolCentres));
        else if (options.IncludesDxf)
            for (int index = 0; index < sheets.Count; index++)
                Dxf(Path.Combine(folder, $"{name}_{index + 1}.dxf"), writer => DxfWriter.Write(writer, sheets[index], index + 1, toolCentres));
        if (options.IncludesPdf)
        {
            string file = Path.Combine(folder, name + ".pdf");
            using (var stream = File.Create(file)) NestingPdfReport.Write(stream, name, BuildReportSheets(), BuildReportParts(), Texts.IsEnglish);
            written.Add(file);
        }
        return written;
    }

    /// <summary>The result sheets in sheet millimetres, one record per nesting with its copies as Quantity.</summary>
    internal IReadOnlyList<DxfExportSheet> BuildExportSheets() => [.. Sheets.Select(sheet => new DxfExportSheet(
        sheet.Width, sheet.Height, sheet.Multiplicity, [.. sheet.Parts.Select(ExportPart)], [],
        Thickness: sheet.Thickness, Material: sheet.Material, Gap: sheet.Gap))];

    /// <summary>
    /// X, Y and the angle carry the part's own coordinates onto the placed outline: the turn about
    /// the origin, then the shift that brings the part's first outline point onto its placed one.
    /// </summary>
    private DxfExportPart ExportPart(EditablePart placed)
    {
        var (cos, sin) = GeometryMath.RotationCosSin(placed.AngleDegrees);
        var first = placed.Part.Outline[0];
        return new DxfExportPart(RowOf(placed.Part)?.Name ?? placed.Part.Id, placed.Outline, placed.Holes,
            placed.Outline[0].X - (first.X * cos - first.Y * sin), placed.Outline[0].Y - (first.X * sin + first.Y * cos),
            placed.AngleDegrees, placed.Part.SourceGeometry);
    }

    /// <summary>The parts-list row a placed copy comes from, found by the id the engine ties every copy of a row to.</summary>
    internal PartSetupItem? RowOf(PartShape part) => PartSetup.FirstOrDefault(row => NestingRunProtection.IsCopyOf(part, row.PartId));

    internal IReadOnlyList<ReportSheet> BuildReportSheets() => [.. Sheets.Select((sheet, index) => new ReportSheet(
        index + 1, FirstSheetNumber(index), sheet.Multiplicity, sheet.Width, sheet.Height, sheet.Material, sheet.Thickness,
        sheet.Parts.Sum(p => p.Part.Area), sheet.Gap,
        [.. sheet.Parts.Select(p => new ReportPlacement(RowOf(p.Part)?.Number ?? 0, ExportPart(p)) { HasProblem = p.Problem is not null })],
        [.. sheet.CommonLinePreview.Select(l => new DxfExportCutLine(l.Start.X, l.Start.Y, l.End.X, l.End.Y))],
        null, sheet.ProblemCount > 0))];

    /// <summary>Every ordered or placed row with how many copies the result sheets hold.</summary>
    internal IReadOnlyList<ReportPart> BuildReportParts() => [.. PartSetup.Where(row => row.Ordered > 0 || row.Nested > 0).Select(row =>
        new ReportPart(row.Number, row.Name, row.Material, (double)row.Thickness, row.Ordered, row.Nested)
        {
            Preview = new DxfExportPart(row.Name, row.Shape.Outline, [.. row.Shape.Holes.Select(h => h.Points)], 0, 0, 0, row.Shape.SourceGeometry),
        })];

    /// <summary>
    /// Finds on every result sheet the straight edges of neighbouring parts that stand the kerf width
    /// apart, so one cut along their middle separates both; shows them on the sheets and keeps the
    /// export (the common lines as cut lines, the tool-centre paths around the parts) with the
    /// layout it was taken from, which CommonLineIsCurrent compares.
    /// </summary>
    public void ApproveCommonLines()
    {
        if (!CommonLineCombine) return;
        double kerf = (double)KerfWidth;
        var export = BuildExportSheets();
        var approved = new List<DxfExportSheet>();
        int count = 0;
        for (int index = 0; index < Sheets.Count; index++)
        {
            var sheet = Sheets[index];
            var lines = FindCommonLines(sheet.Parts, kerf);
            sheet.CommonLinePreview = lines;
            count += lines.Count;
            approved.Add(export[index] with
            {
                CutLines = [.. lines.Select(l => new DxfExportCutLine(l.Start.X, l.Start.Y, l.End.X, l.End.Y))],
                ToolPaths = new DxfToolPaths(kerf, ToolCentrePaths(sheet.Parts, kerf / 2)),
            });
        }
        _commonLineExport = approved;
        _commonLineSource = LayoutSnapshot.Capture(Sheets);
        _commonLineTool = KerfWidth;
        CommonLineStatus = Texts.IsEnglish ? $"{count} common lines approved" : $"{count} yhteistä linjaa hyväksytty";
    }

    /// <summary>
    /// Two edges of different parts share a cut when they run opposite ways, stand the kerf width
    /// apart and overlap along their length; the cut runs on their middle line over the overlap.
    /// </summary>
    internal static List<(Point2D Start, Point2D End)> FindCommonLines(IReadOnlyList<EditablePart> parts, double kerf)
    {
        var lines = new List<(Point2D, Point2D)>();
        var bounds = parts.Select(p => GeometryMath.Bounds(p.Outline)).ToArray();
        double reach = kerf + CommonLineTolerance;
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count; j++)
            {
                // Parts whose boxes stand farther apart than a cut have no edge to share.
                if (bounds[j].MinX > bounds[i].MaxX + reach || bounds[i].MinX > bounds[j].MaxX + reach
                    || bounds[j].MinY > bounds[i].MaxY + reach || bounds[i].MinY > bounds[j].MaxY + reach) continue;
                foreach (var (a0, a1) in Edges(parts[i].Outline))
                    foreach (var (b0, b1) in Edges(parts[j].Outline))
                    {
                        double length = Distance(a0, a1);
                        if (length <= CommonLineTolerance) continue;
                        // Unit direction and left normal of edge a; b must run the other way, both its
                        // ends the kerf width from a's line on one side (which makes it parallel).
                        double ux = (a1.X - a0.X) / length, uy = (a1.Y - a0.Y) / length;
                        if (ux * (b1.X - b0.X) + uy * (b1.Y - b0.Y) >= 0) continue;
                        double d0 = (b0.X - a0.X) * -uy + (b0.Y - a0.Y) * ux, d1 = (b1.X - a0.X) * -uy + (b1.Y - a0.Y) * ux;
                        if (d0 * d1 <= 0 || Math.Abs(Math.Abs(d0) - kerf) > CommonLineTolerance || Math.Abs(Math.Abs(d1) - kerf) > CommonLineTolerance) continue;
                        double t0 = Math.Max(0, Math.Min((b0.X - a0.X) * ux + (b0.Y - a0.Y) * uy, (b1.X - a0.X) * ux + (b1.Y - a0.Y) * uy));
                        double t1 = Math.Min(length, Math.Max((b0.X - a0.X) * ux + (b0.Y - a0.Y) * uy, (b1.X - a0.X) * ux + (b1.Y - a0.Y) * uy));
                        if (t1 - t0 <= CommonLineTolerance) continue;
                        double half = (d0 + d1) / 4;
                        lines.Add((new Point2D(a0.X + ux * t0 - uy * half, a0.Y + uy * t0 + ux * half),
                            new Point2D(a0.X + ux * t1 - uy * half, a0.Y + uy * t1 + ux * half)));
                    }
            }
        return lines;

        static IEnumerable<(Point2D, Point2D)> Edges(Point2D[] ring) => ring.Select((p, k) => (p, ring[(k + 1) % ring.Length]));
        static double Distance(Point2D a, Point2D b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }

    /// <summary>
    /// The tool centre runs half the kerf outside each outline and inside each hole. Parts a shared
    /// cut apart merge into one path around both (the tolerance closes the seam between them), so
    /// the shared edge is cut once, by its common line.
    /// </summary>
    private static IReadOnlyList<Point2D[]> ToolCentrePaths(IReadOnlyList<EditablePart> parts, double radius)
    {
        PathD Path(Point2D[] ring, bool outer)
        {
            var path = new PathD(ring.Select(p => new PointD(p.X, p.Y)));
            return Clipper.IsPositive(path) == outer ? path : Clipper.ReversePath(path);
        }
        var contours = new PathsD(parts.SelectMany(p => p.Holes.Select(h => Path(h, false)).Prepend(Path(p.Outline, true))));
        var grown = Clipper.InflatePaths(contours, radius + CommonLineTolerance, JoinType.Round, EndType.Polygon, precision: 4);
        return [.. Clipper.InflatePaths(grown, -CommonLineTolerance, JoinType.Round, EndType.Polygon, precision: 4)
            .Select(path => path.Select(p => new Point2D(p.x, p.y)).ToArray())];
    }
}
