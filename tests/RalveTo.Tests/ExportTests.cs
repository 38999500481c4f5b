/*
 * Exercises MainViewModel.ExportNesting and the common-line workflow on hand-built result sheets,
 * then reads the written files back. DXF output is re-imported with DxfReader, so the 1000 by 500
 * sheet comes back as the outline and the placed parts as its holes. The PDF is scanned as Latin-1
 * text for page objects. Each test writes into its own temporary folder, which Dispose deletes
 * with its contents.
 */
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Nesting;
using RalveTo.UI;
using RalveTo.UI.Editing;
using RalveTo.UI.Export;
using RalveTo.UI.ViewModels;
using Xunit;

namespace RalveTo.Tests;

/// <summary>Export of the result sheets: DXF per nesting or combined, the PDF report, common lines.</summary>
public sealed class ExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ralveto-export").FullName;

    // A 100 x 40 slot with a round right end (a half circle out to x = 120), as a DXF gives it.
    private const string SlotDxf = "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n90\n4\n70\n1\n10\n0\n20\n0\n10\n100\n20\n0\n42\n1\n10\n100\n20\n40\n10\n0\n20\n40\n0\nENDSEC\n0\nEOF\n";

    private static MainViewModel Model(params PartShape[] parts)
    {
        // Takes the view model that the app's main window is created with, then adds each part as
        // if imported from a path under /parts.
        var model = (MainViewModel)App.CreateMainWindow().DataContext!;
        foreach (var part in parts) model.AddImportedPart(part, $"/parts/{part.Id}.dxf");
        return model;
    }

    /// <summary>A result sheet with the parts placed as the engine places them (angle, then lower-left corner).</summary>
    private static EditableSheet Sheet(params (PartShape Part, double Angle, double X, double Y)[] parts) => new()
    {
        Name = "sheet", Width = 1000, Height = 500, Material = "S235", Thickness = 3, Parts = [.. parts.Select(p =>
        {
            // The engine's placement supplies the turned and moved outline and holes; EditablePart
            // keeps them together with the angle and position.
            var placed = PlacedPart.Create(Candidate.Create(p.Part, p.Angle), p.X, p.Y);
            return new EditablePart(p.Part, p.Angle, p.X, p.Y, placed.Outline, [.. placed.Holes.Select(h => h.Points)]);
        })],
    };

    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(Point2D[] points)
        => (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    public void Dispose() => Directory.Delete(_folder, true);

    [AvaloniaFact]
    public void Separate_files_give_a_dxf_per_nesting_with_the_parts_at_their_placed_positions()
    {
        var slot = new DxfReader().ImportText(SlotDxf, "Slot.dxf").Part!;
        var plate = PartShape.Rectangle("Plate", 200, 100);
        var model = Model(slot, plate);
        model.Sheets.Add(Sheet((slot, 0, 10, 20)));
        model.Sheets.Add(Sheet((slot, 90, 50, 30), (plate, 0, 300, 30)));
        
        // Separate files number the chosen name per nesting, so job.dxf becomes job_1.dxf and
        // job_2.dxf.
        var written = model.ExportNesting(new NestingExportOptions(NestingExportFiles.Dxf, NestingDxfLayout.SeparateFiles), false, Path.Combine(_folder, "job.dxf"));

        Assert.Equal([Path.Combine(_folder, "job_1.dxf"), Path.Combine(_folder, "job_2.dxf")], written);
        var first = new DxfReader().Import(written[0]).Part!;
        var second = new DxfReader().Import(written[1]).Part!;
        // The sheet is the largest contour, so the reader takes it as the outline and the parts as its holes.
        Assert.Equal((0, 0, 1000, 500), Bounds(second.Outline));
        var firstSlot = Bounds(Assert.Single(first.Holes).Points);
        // The slot spans 0..120 by 0..40, so moved to (10, 20) it spans (10, 20) to (130, 60).
        // Rounding to three decimals absorbs the chord error of the read-back arc.
        Assert.Equal((10, 20, 130, 60), (Math.Round(firstSlot.MinX, 3), Math.Round(firstSlot.MinY, 3), Math.Round(firstSlot.MaxX, 3), Math.Round(firstSlot.MaxY, 3)));
        var holes = second.Holes.Select(h => Bounds(h.Points)).OrderBy(b => b.MinX).ToArray();
        // Turned 90 degrees, the slot is 40 wide and 120 tall, so with its lower-left corner at
        // (50, 30) it spans (50, 30) to (90, 150).
        Assert.Equal((50, 30, 90, 150), (Math.Round(holes[0].MinX, 3), Math.Round(holes[0].MinY, 3), Math.Round(holes[0].MaxX, 3), Math.Round(holes[0].MaxY, 3)));
        // The plate is unturned and has straight edges, so its bounds match exactly without
        // rounding.
        Assert.Equal((300, 30, 500, 130), holes[1]);
        // The slot's round end is written as an arc (a bulge), not as the reader's chords.
        Assert.Contains("\n42\n1\n", File.ReadAllText(written[1]));
    }

    [AvaloniaFact]
    public void The_combined_file_has_one_layer_per_nesting()
    {
        var plate = PartShape.Rectangle("Plate", 200, 100);
        var model = Model(plate);
        model.Sheets.Add(Sheet((plate, 0, 10, 10)));
        model.Sheets.Add(Sheet((plate, 0, 10, 10)));
        model.Sheets.Add(Sheet((plate, 90, 10, 10)));

        string file = Assert.Single(model.ExportNesting(new NestingExportOptions(NestingExportFiles.Dxf, NestingDxfLayout.CombinedFile), false, Path.Combine(_folder, "all.dxf")));

        // Collects the values of DXF group code 8, the layer name, and expects one layer per
        // sheet, numbered from 1.
        var layers = Regex.Matches(File.ReadAllText(file), "\n8\n(.*)\n").Select(m => m.Groups[1].Value).Distinct();
        Assert.Equal(["1", "2", "3"], layers);
        Assert.Equal("all.dxf", Path.GetFileName(file));
    }

    [AvaloniaFact]
    public void The_pdf_report_has_a_page_per_nesting()
    {
        var plate = PartShape.Rectangle("Plate", 200, 100, quantity: 3);
        var model = Model(plate);
        model.Sheets.Add(Sheet((plate, 0, 10, 10), (plate, 0, 220, 10)));
        model.Sheets.Add(Sheet((plate, 90, 10, 10)));

        string file = Assert.Single(model.ExportNesting(new NestingExportOptions(NestingExportFiles.Pdf, NestingDxfLayout.SeparateFiles), false, Path.Combine(_folder, "report.pdf")));

        // Latin-1 maps each byte to one character, so binary PDF content can still be read as text
        // for the regex.
        string text = File.ReadAllText(file, System.Text.Encoding.Latin1);
        Assert.StartsWith("%PDF", text);
        // The negative lookahead skips the /Type /Pages tree node and counts only the page
        // objects.
        Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page(?!s)").Count);
    }

    [AvaloniaFact]
    public void Two_parts_edge_to_edge_share_one_common_line_until_a_part_moves()
    {
        var plate = PartShape.Rectangle("Plate", 100, 50, quantity: 2);
        var model = Model(plate);
        double kerf = (double)model.KerfWidth;
        // The first plate ends at x = 110 and the second starts one kerf further, so the gap
        // between them equals the kerf.
        model.Sheets.Add(Sheet((plate, 0, 10, 10), (plate, 0, 110 + kerf, 10)));
        model.CommonLineCombine = true;

        model.ApproveCommonLines();

        var (start, end) = Assert.Single(model.Sheets[0].CommonLinePreview);
        // The common line runs down the middle of the kerf gap, at x = 110 + kerf / 2, over the
        // plates' shared height from y = 10 to 60.
        Assert.Equal((110 + kerf / 2, 10, 60), (start.X, Math.Min(start.Y, end.Y), Math.Max(start.Y, end.Y)));
        Assert.True(model.CommonLineIsCurrent);
        // The tool centre goes once around both parts; the common line cuts between them.
        var approved = Assert.Single(model.GetApprovedCommonLineExport());
        Assert.Single(approved.ToolPaths!.Paths);
        Assert.Single(approved.CutLines);

        // Replacing the sheet with the second plate at x = 300 makes the approved common lines out
        // of date.
        model.Sheets[0] = Sheet((plate, 0, 10, 10), (plate, 0, 300, 10));

        Assert.False(model.CommonLineIsCurrent);
        Assert.Empty(MainViewModel.FindCommonLines(model.Sheets[0].Parts, kerf));
        // Exporting with common lines after the change throws, clears the status and posts the
        // approval-required notice.
        Assert.Throws<InvalidOperationException>(() => model.ExportNesting(
            new NestingExportOptions(NestingExportFiles.Dxf, NestingDxfLayout.CombinedFile), true, Path.Combine(_folder, "common.dxf")));
        Assert.Equal(string.Empty, model.CommonLineStatus);
        Assert.Equal(model.Texts["CommonLineApprovalRequired"], model.OperationNotice);
    }

    [Fact]
    public void Export_preferences_come_back_as_saved_and_an_unreadable_file_gives_the_default()
    {
        string path = Path.Combine(_folder, "settings", "export.json");

        // Save gets a path whose settings folder does not exist yet, so the round trip works only
        // if Save creates it.
        NestingExportPreferences.Save(new NestingExportOptions(NestingExportFiles.Pdf, NestingDxfLayout.CombinedFile), path);

        Assert.Equal(new NestingExportOptions(NestingExportFiles.Pdf, NestingDxfLayout.CombinedFile), NestingExportPreferences.Load(path));
        File.WriteAllText(path, "{");
        // A truncated JSON file loads as the default: DXF and PDF, in separate files.
        Assert.Equal(new NestingExportOptions(NestingExportFiles.DxfAndPdf, NestingDxfLayout.SeparateFiles), NestingExportPreferences.Load(path));
    }
}
