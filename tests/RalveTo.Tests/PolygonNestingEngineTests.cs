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
        Part[] parts = [new("a", 40, 30), new("b", 40, 20), new("wide", 120, 10), new("c", 40, 30), new("tall", 10, 50)];

        var result = new NestingEngine().Arrange(new Sheet(110, 75), settings, parts);

        Assert.Equal(["a", "b", "c"], result.Placements.Select(p => p.PartId));
        Assert.Equal(new Placement("a", 5, 5, 40, 30), result.Placements[0]);
        Assert.Equal(new Placement("b", 47, 5, 40, 20), result.Placements[1]);
        // c does not fit beside a and b, so it starts a new row above the taller of them.
        Assert.Equal(new Placement("c", 5, 37, 40, 30), result.Placements[2]);
        Assert.Equal(["wide", "tall"], result.Unplaced.Select(p => p.Id));
    }
}
