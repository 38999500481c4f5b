/*
 * Writes a PDF with SkiaSharp's SKDocument, one page per ReportSheet in list order. Each page has
 * a heading, a line with the copies, size, material and thickness, a drawing fitted into the left
 * part and a part table on the right. Fonts and paints are made once and shared by all pages. Each
 * page is ended before the next, and the document is closed after the last.
 */
using RalveTo.Core;
using SkiaSharp;

namespace RalveTo.UI.Export;

/// <summary>
/// The PDF production report: a landscape A4 page per nesting with its drawing (parts with a
/// problem in red, common cut lines in blue, each part marked with its code) and its part table.
/// </summary>
internal static class NestingPdfReport
{
    /// <summary>
    /// PDF points (1/72 inch): 842 × 595 is landscape A4, and the drawing ends 20 points before
    /// TableLeft.
    /// </summary>
    private const float PageWidth = 842, PageHeight = 595, Margin = 36, TableLeft = 590, RowHeight = 14;

    public static void Write(Stream stream, string title, IReadOnlyList<ReportSheet> sheets, IReadOnlyList<ReportPart> parts, bool english)
    {
        string T(string englishText, string finnishText) => english ? englishText : finnishText;
        // Grouping first lets several parts share a number without a duplicate-key error; the
        // first Id of each number names its table row.
        var names = parts.GroupBy(p => p.Number).ToDictionary(g => g.Key, g => g.First().Id);
        using var document = SKDocument.CreatePdf(stream);
        using var font = new SKFont(SKTypeface.Default, 9);
        using var small = new SKFont(SKTypeface.Default, 6);
        using var heading = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 13);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var line = new SKPaint { Color = new SKColor(0x37, 0x47, 0x4F), Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, IsAntialias = true };
        using var partFill = new SKPaint { Color = new SKColor(0xB0, 0xBE, 0xC5), IsAntialias = true };
        using var problemFill = new SKPaint { Color = new SKColor(0xEF, 0x9A, 0x9A), IsAntialias = true };
        using var cut = new SKPaint { Color = new SKColor(0x19, 0x76, 0xD2), Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, IsAntialias = true };
        foreach (var sheet in sheets)
        {
            var canvas = document.BeginPage(PageWidth, PageHeight);
            canvas.DrawText($"{title} · {T("Nesting", "Nestaus")} {sheet.Position}/{sheets.Count}", Margin, Margin + 4, SKTextAlign.Left, heading, ink);
            // E.g. FirstSheet 3 and Quantity 4 give "3–6 (× 4)", while one copy gives just "3".
            string copies = sheet.Quantity > 1 ? $"{sheet.FirstSheet}–{sheet.FirstSheet + sheet.Quantity - 1} (× {sheet.Quantity})" : $"{sheet.FirstSheet}";
            canvas.DrawText($"{T("Sheet", "Aihio")} {copies} · {Measurements.Current.Size(sheet.Width, sheet.Height)}"
                + (sheet.Material.Length > 0 ? " · " + sheet.Material : string.Empty)
                + (ThicknessIdentity.IsSpecified(sheet.Thickness) ? " · " + Measurements.Current.Length(sheet.Thickness) : string.Empty),
                Margin, Margin + 22, SKTextAlign.Left, font, ink);

            // The drawing, Y up as on the machine, scaled into the left part of the page.
            var area = new SKRect(Margin, Margin + 36, TableLeft - 20, PageHeight - Margin);
            // The smaller ratio fits the whole sheet and keeps its proportions. E.g. the area is
            // 534 × 487, so a 3000 × 1500 sheet gives min(0.178, 0.325) = 0.178 and is drawn 534 ×
            // 267.
            float scale = (float)Math.Min(area.Width / sheet.Width, area.Height / sheet.Height);
            // Sheet Y is flipped for the downward-growing canvas: Y = 0 lands on the drawn
            // rectangle's bottom edge and Y = Height on area.Top.
            SKPoint Map(Point2D p) => new(area.Left + (float)p.X * scale, area.Top + (float)(sheet.Height - p.Y) * scale);
            canvas.DrawRect(new SKRect(area.Left, area.Top, area.Left + (float)sheet.Width * scale, area.Top + (float)sheet.Height * scale), line);
            foreach (var placement in sheet.Parts)
            {
                // Even-odd filling makes each hole, added as another polygon, a cut-out rather
                // than a filled area.
                using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
                path.AddPoly([.. placement.Geometry.Outline.Select(Map)]);
                foreach (var hole in placement.Geometry.Holes) path.AddPoly([.. hole.Select(Map)]);
                canvas.DrawPath(path, placement.HasProblem ? problemFill : partFill);
                canvas.DrawPath(path, line);
                var bounds = path.Bounds;
                // The +2 lowers the baseline so the 6-point code sits near the middle of the
                // part's bounding box.
                canvas.DrawText(Code(placement.PartNumber), bounds.MidX, bounds.MidY + 2, SKTextAlign.Center, small, ink);
            }
            foreach (var cutLine in sheet.CutLines)
                canvas.DrawLine(Map(new Point2D(cutLine.StartX, cutLine.StartY)), Map(new Point2D(cutLine.EndX, cutLine.EndY)), cut);

            // The part table: each part on this nesting with its count per sheet.
            float y = Margin + 50;
            canvas.DrawText(T("Code", "Koodi"), TableLeft, y, SKTextAlign.Left, font, ink);
            canvas.DrawText(T("Part", "Osa"), TableLeft + 44, y, SKTextAlign.Left, font, ink);
            canvas.DrawText(T("Pcs", "Kpl"), PageWidth - Margin, y, SKTextAlign.Right, font, ink);
            canvas.DrawLine(TableLeft, y + 4, PageWidth - Margin, y + 4, line);
            foreach (var group in sheet.Parts.GroupBy(p => p.PartNumber).OrderBy(g => g.Key))
            {
                // The row advances before the check. Rows start at 100 and step by 14, so 33 rows
                // fit up to 548. The 34th, at 562, is past 559 and gets only an ellipsis, and the
                // rest are skipped.
                y += RowHeight;
                if (y > PageHeight - Margin)
                {
                    canvas.DrawText("…", TableLeft, y, SKTextAlign.Left, font, ink);
                    break;
                }
                string name = names.GetValueOrDefault(group.Key) ?? group.First().Geometry.Name;
                canvas.DrawText(Code(group.Key), TableLeft, y, SKTextAlign.Left, font, ink);
                // Names longer than 30 characters are cut to their first 30 plus an ellipsis.
                canvas.DrawText(name.Length > 30 ? name[..30] + "…" : name, TableLeft + 44, y, SKTextAlign.Left, font, ink);
                canvas.DrawText(group.Count().ToString(System.Globalization.CultureInfo.CurrentCulture), PageWidth - Margin, y, SKTextAlign.Right, font, ink);
            }
            document.EndPage();
        }
        document.Close();
    }

    private static string Code(int number) => ViewModels.PartCode.Format(number);
}
