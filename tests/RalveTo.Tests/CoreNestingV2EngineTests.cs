/*
 * Runs CoreNestingV2Engine on small rectangle parts to check rotation to fit, hole nesting,
 * same-sheet grouping, unplaceable parts and rejection of a zero watchdog timeout. Every nesting
 * goes through Nest, which also requires FinalLayoutSafety to judge the result's sheets safe
 * before any test-specific assertion runs.
 */
using Xunit;
using RalveTo.Core;
using RalveTo.Nesting;

namespace RalveTo.Tests;

public class CoreNestingV2EngineTests
{
    private static readonly NestingSettings Settings = new(KerfWidth: 2, EdgeMargin: 0, ToolMargin: 0);

    /// <summary>
    /// Corners run counter-clockwise from (x, y), so Rectangle(0, 0, 40, 90) gives (0,0), (40,0),
    /// (40,90), (0,90).
    /// </summary>
    private static Point2D[] Rectangle(double x, double y, double width, double height) =>
        [new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)];

    private static CoreNestingV2Result Nest(PartShape[] parts, SheetDefinition[] sheets, NestingSettings settings)
    {
        var result = new CoreNestingV2Engine().Nest(parts, sheets, settings, TestContext.Current.CancellationToken);
        Assert.True(FinalLayoutSafety.Validate(result.Sheets, settings).IsSafe);
        return result;
    }

    [Fact]
    public void Part_that_fits_only_when_rotated_is_placed_rotated()
    {
        var part = PartShape.Create("tall", Rectangle(0, 0, 40, 90));

        var result = Nest([part], [new SheetDefinition(100, 60)], Settings);

        var placed = Assert.Single(result.Sheets.SelectMany(sheet => sheet.Placed));
        Assert.Empty(result.Unplaced);
        // The 90-long part cannot stand upright on the 60-high sheet, so only a quarter turn fits.
        // The remainder by 180 gives 90 or -90 whatever multiple of a half turn is added, for
        // example 270 % 180 = 90 and -270 % 180 = -90.
        Assert.Contains(placed.Candidate.AngleDegrees % 180, new[] { 90.0, -90.0 });
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void Small_part_goes_into_the_hole_of_a_large_part_only_with_hole_nesting(bool allowHoleNesting, int usedSheets)
    {
        var frame = PartShape.Create("frame", Rectangle(0, 0, 200, 200), [Hole.Create(Rectangle(40, 40, 120, 120))]);
        var small = PartShape.Create("small", Rectangle(0, 0, 40, 40));
        var settings = Settings with { AllowHoleNesting = allowHoleNesting };

        // On a 205 square sheet the 200 frame leaves a 5 margin, too little for the 40 part beside
        // it. It can share the sheet only inside the 120 hole; without hole nesting it needs the
        // second sheet.
        var result = Nest([frame, small], [new SheetDefinition(205, 205, Quantity: 2)], settings);

        Assert.Empty(result.Unplaced);
        Assert.Equal(usedSheets, result.UsedSheetCount);
    }

    [Fact]
    public void Required_same_sheet_group_ends_on_one_sheet()
    {
        var wide = PartShape.Create("wide", Rectangle(0, 0, 60, 100));
        var group = PartShape.Create(
            "grouped", Rectangle(0, 0, 30, 45), quantity: 3,
            priorityGroup: "G", groupingMode: PartGroupingMode.RequireSameSheet);

        var result = Nest([wide, group], [new SheetDefinition(100, 100, Quantity: 3)], Settings);

        // Picks the sheets that hold any part of group G; exactly one such sheet holding all three
        // copies shows the group was not split.
        var groupSheets = result.Sheets
            .Where(sheet => sheet.Placed.Any(placed => placed.Candidate.Part.PriorityGroup == "G"))
            .ToArray();
        Assert.Single(groupSheets);
        Assert.Equal(3, groupSheets[0].Placed.Count(placed => placed.Candidate.Part.PriorityGroup == "G"));
    }

    [Fact]
    public void Part_larger_than_every_sheet_comes_back_unplaced()
    {
        var fits = PartShape.Create("fits", Rectangle(0, 0, 50, 50));
        var huge = PartShape.Create("huge", Rectangle(0, 0, 150, 150));

        var result = Nest([fits, huge], [new SheetDefinition(100, 100, Quantity: 2)], Settings);

        Assert.Equal("huge", Assert.Single(result.Unplaced).Id);
        // The 150 square exceeds the 100 sheet at any angle, so it alone comes back unplaced, and
        // the 50 part needs only one sheet.
        Assert.Equal(1, result.UsedSheetCount);
    }

    [Fact]
    public void Watchdog_timeout_that_is_not_positive_is_rejected()
    {
        var engine = new CoreNestingV2Engine(searchOptions: new CoreNestingV2SearchOptions(WatchdogTimeout: TimeSpan.Zero));

        Assert.Throws<ArgumentOutOfRangeException>(() => engine.Nest(
            [PartShape.Create("part", Rectangle(0, 0, 10, 10))],
            [new SheetDefinition(100, 100)],
            Settings,
            TestContext.Current.CancellationToken));
    }
}
