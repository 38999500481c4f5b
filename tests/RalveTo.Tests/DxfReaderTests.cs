/*
 * Feeds DxfReader hand-built DXF text and checks the part it builds: the outline, a circular hole
 * and the name and quantity read from text. It also checks that a small gap is repaired only after
 * confirmation and that a wider open gap fails.
 */
using Xunit;
using RalveTo.Dxf;

namespace RalveTo.Tests;

public class DxfReaderTests
{
    private static string Dxf(params string[] entities) =>
        "0\nSECTION\n2\nENTITIES\n" + string.Concat(entities) + "0\nENDSEC\n0\nEOF\n";

    /// <summary>
    /// Formats the coordinates with the invariant culture so decimals use a point, whatever the
    /// machine's locale.
    /// </summary>
    private static string LwPolyline(bool closed, params (double X, double Y)[] points) =>
        $"0\nLWPOLYLINE\n90\n{points.Length}\n70\n{(closed ? 1 : 0)}\n"
        + string.Concat(points.Select(p => FormattableString.Invariant($"10\n{p.X}\n20\n{p.Y}\n")));

    [Fact]
    public void Rectangle_with_circle_and_text_becomes_a_named_part_with_one_hole()
    {
        string text = Dxf(
            LwPolyline(true, (0, 0), (200, 0), (200, 100), (0, 100)),
            "0\nCIRCLE\n10\n100\n20\n50\n40\n20\n",
            "0\nTEXT\n1\nName: Bracket; 4 pcs\n");

        var result = new DxfReader().ImportText(text, "drawing.dxf");

        Assert.True(result.Success, result.Message);
        var part = result.Part!;
        Assert.Equal("Bracket", part.Id);
        Assert.Equal(4, part.Quantity);
        Assert.Single(part.Holes);
        // The expected area is the 200 by 100 rectangle minus the radius-20 circle (group 40):
        // 20000 - 1256.6 = 18743.4, compared to whole units.
        Assert.Equal(200 * 100 - Math.PI * 20 * 20, part.Area, 0);
        Assert.Equal(2, part.SourceGeometry!.Contours.Length);
        DxfReader.ValidateSourceGeometry(part.SourceGeometry, part.Outline, [.. part.Holes.Select(h => h.Points)]);
    }

    [Fact]
    public void Gap_within_repair_tolerance_needs_confirmation_and_then_yields_the_part()
    {
        // The last vertex (0, 0.2) stops 0.2 short of the start, inside the 0.5 tolerance passed
        // below.
        string text = Dxf(LwPolyline(false, (0, 0), (200, 0), (200, 100), (0, 100), (0, 0.2)));

        var result = new DxfReader(new DxfReaderOptions(0.5)).ImportText(text, "plate.dxf");

        Assert.Equal(DxfImportError.RepairRequired, result.Error);
        Assert.Null(result.Part);
        Assert.Single(result.RepairMarks);
        var accepted = result.AcceptRepairs();
        Assert.True(accepted.Success);
        Assert.Equal("plate", accepted.Part!.Id);
        Assert.Equal(200 * 100, accepted.Part.Area, 6);
    }

    [Fact]
    public void Open_contour_beyond_tolerance_fails_with_OpenContour()
    {
        // The missing side from (0,100) back to (0,0) is 100 long, beyond what the default options
        // repair, so no repair candidate is offered.
        string text = Dxf(LwPolyline(false, (0, 0), (200, 0), (200, 100), (0, 100)));

        var result = new DxfReader().ImportText(text, "open.dxf");

        Assert.Equal(DxfImportError.OpenContour, result.Error);
        Assert.Null(result.Part);
        Assert.Null(result.RepairCandidate);
    }
}
