using Xunit;
using RalveTo.Core;
using RalveTo.Nesting;

namespace RalveTo.Tests;

public class PolygonNestingEngineTests
{
    [Fact]
    public void Arrange_fills_shelves_and_returns_what_does_not_fit()
    {
        // Usable area 100 x 65 inside 5 mm margins; kerf 2 mm between parts and between rows.
        var settings = new NestingSettings(KerfWidth: 2, EdgeMargin: 5);
        // The usable area spans x 5 to 105 and y 5 to 70. The parts are given in this order, and
        // the result lists placements in the order they were placed.
        Part[] parts = [new("a", 40, 30), new("b", 40, 20), new("wide", 120, 10), new("c", 40, 30), new("tall", 10, 50)];

        var result = new NestingEngine().Arrange(new Sheet(110, 75), settings, parts);

        // "wide" is 120 long, more than the 100 usable width, so it is left out.
        Assert.Equal(["a", "b", "c"], result.Placements.Select(p => p.PartId));
        Assert.Equal(new Placement("a", 5, 5, 40, 30), result.Placements[0]);
        // b starts at 5 + 40 + 2 = 47, that is, after a and one kerf.
        Assert.Equal(new Placement("b", 47, 5, 40, 20), result.Placements[1]);
        // c does not fit beside a and b, so it starts a new row above the taller of them.
        Assert.Equal(new Placement("c", 5, 37, 40, 30), result.Placements[2]);
        // The second row starts at 5 + 30 + 2 = 37, and tall would reach 37 + 50 = 87, past the
        // usable top at 75 − 5 = 70.
        Assert.Equal(["wide", "tall"], result.Unplaced.Select(p => p.Id));
    }

    /// <summary>
    /// Strategy, sort-order and restart search are switched off so the polygon runs stay short. The
    /// 10 mm margin sets the bounds checked below.
    /// </summary>
    private static readonly NestingSettings Fast = new(KerfWidth: 2, EdgeMargin: 10, GridStep: 5,
        TryAllStrategies: false, UseAllSortOrders: false, RandomRestarts: 0);

    private static PartShape Rectangle(string id, double width, double height, int quantity) =>
        PartShape.Create(id, [new(0, 0), new(width, 0), new(width, height), new(0, height)], quantity: quantity);

    [Fact]
    public void Nest_places_every_copy_of_a_rectangle_and_an_L_with_a_hole_inside_the_margins()
    {
        // The L outline with a 30 × 30 square hole checks that non-rectangular parts with holes
        // are placed legally.
        var bracket = PartShape.Create("L",
            [new(0, 0), new(200, 0), new(200, 60), new(60, 60), new(60, 200), new(0, 200)],
            [Hole.Create([new(15, 15), new(45, 15), new(45, 45), new(15, 45)])], quantity: 3);

        var result = new PolygonNestingEngine().Nest(
            [Rectangle("plate", 150, 80, 4), bracket], [new SheetDefinition(1000, 600, Quantity: 3)], Fast);

        Assert.Empty(result.Unplaced);
        // Placed copies are matched to their part by an id prefix via StartsWith.
        Assert.Equal(4, result.Sheets.SelectMany(s => s.Placed).Count(p => p.Candidate.Part.Id.StartsWith("plate")));
        Assert.Equal(3, result.Sheets.SelectMany(s => s.Placed).Count(p => p.Candidate.Part.Id.StartsWith("L")));
        Assert.True(FinalLayoutSafety.Validate(result.Sheets, Fast).IsSafe);
        foreach (var sheet in result.Sheets)
            foreach (var placed in sheet.Placed)
            {
                // With a 10 mm margin on 1000 × 600, every bounding-box edge relative to the sheet
                // origin must lie within 10–990 in x and 10–590 in y, with 1e-6 allowed for
                // rounding.
                Assert.InRange(placed.MinX - sheet.OriginX, 10 - 1e-6, 990 + 1e-6);
                Assert.InRange(placed.MaxX - sheet.OriginX, 10 - 1e-6, 990 + 1e-6);
                Assert.InRange(placed.MinY - sheet.OriginY, 10 - 1e-6, 590 + 1e-6);
                Assert.InRange(placed.MaxY - sheet.OriginY, 10 - 1e-6, 590 + 1e-6);
            }
    }

    [Fact]
    public void Nest_returns_a_part_larger_than_every_sheet_unplaced()
    {
        // The 1200 × 100 part exceeds 1000 × 600 and 800 × 800 in both orientations, so only
        // "small" is placed.
        var result = new PolygonNestingEngine().Nest(
            [Rectangle("huge", 1200, 100, 1), Rectangle("small", 100, 100, 1)],
            [new SheetDefinition(1000, 600), new SheetDefinition(800, 800)], Fast);

        Assert.Equal(["huge"], result.Unplaced.Select(p => p.Id));
        Assert.Equal("small", Assert.Single(result.Sheets.SelectMany(s => s.Placed)).Candidate.Part.Id);
    }

    [Fact]
    public void AnglesFor_turns_a_grain_locked_part_only_end_to_end()
    {
        Point2D[] outline = [new(0, 0), new(200, 0), new(200, 60), new(60, 60), new(60, 200), new(0, 200)];
        // A 90° step gives four angles for a free part; the grain-locked part keeps only 0 and
        // 180.
        var settings = Fast with { AngleStepDegrees = 90 };

        Assert.Equal([0d, 90d, 180d, 270d], PolygonNestingEngine.AnglesFor(PartShape.Create("free", outline), settings));
        Assert.Equal([0d, 180d], PolygonNestingEngine.AnglesFor(PartShape.Create("grain", outline, grainLocked: true), settings));
    }

    [Fact]
    public void Nest_never_opens_a_sheet_for_an_optional_part()
    {
        // Each 250 × 250 part fills almost all of the 280 × 280 usable area on a 300 × 300 sheet.
        // The optional part would need the second sheet, so it is left unplaced and only one sheet
        // is used.
        var optional = PartShape.Create("optional", [new(0, 0), new(250, 0), new(250, 250), new(0, 250)], isOptional: true);

        var result = new PolygonNestingEngine().Nest(
            [Rectangle("required", 250, 250, 1), optional], [new SheetDefinition(300, 300, Quantity: 2)], Fast);

        Assert.Equal(1, result.UsedSheetCount);
        Assert.Equal(["optional"], result.Unplaced.Select(p => p.Id));
    }
}
