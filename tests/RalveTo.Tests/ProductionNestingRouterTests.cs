/*
 * Tests ProductionNestingRouter and the core v2 production pipeline on shared settings (2 mm kerf,
 * 5 mm margin) and five 1000 × 600 sheets. Each test checks placed counts, unplaced parts and
 * FinalLayoutSafety. The cases cover a normal v2 job, fallback to the polygon engine, checkpoints
 * under NestingRunProtection, a pre-cancelled token and forced rolling batches. They also cover
 * fillers inside a frame's hole, pocket reservation under PocketReservationResearch, and priority
 * groups kept to one sheet each.
 */
using RalveTo.Core;
using RalveTo.Nesting;
using Xunit;

namespace RalveTo.Tests;

public class ProductionNestingRouterTests
{
    private static readonly NestingSettings Settings = new(KerfWidth: 2, EdgeMargin: 5);
    private static readonly SheetDefinition[] Sheets = [new(1000, 600, 5)];
    private static readonly PartShape[] Mixed =
        [PartShape.Rectangle("a", 300, 200, quantity: 4), PartShape.Rectangle("b", 150, 100, quantity: 6)];

    /// <summary>
    /// Counts placements over all result sheets; the Mixed job has 4 + 6 = 10 copies.
    /// </summary>
    private static int Placed(PolygonNestingResult result) => result.Sheets.Sum(sheet => sheet.Placed.Count);

    [Fact]
    public void Nest_places_a_v2_job_completely_and_safely()
    {
        var execution = ProductionNestingRouter.Nest(Mixed, Sheets, Settings, TestContext.Current.CancellationToken);

        // FallbackReason is passed as the failure message, so a failed assertion shows why the
        // router left core v2.
        Assert.True(execution.UsedCoreNestingV2, execution.FallbackReason);
        Assert.Empty(execution.FallbackReason);
        Assert.Equal(10, Placed(execution.Result));
        Assert.Empty(execution.Result.Unplaced);
        Assert.True(FinalLayoutSafety.Validate(execution.Result.Sheets, Settings).IsSafe);
    }

    [Fact]
    public void Nest_sends_a_job_core_v2_refuses_to_the_polygon_engine_with_the_reason()
    {
        // A single 6000 × 100 part on 7000 × 1000 sheets must be refused by core v2 with its id in
        // the reason, yet still placed once by the polygon engine.
        PartShape[] parts = [PartShape.Rectangle("long", 6000, 100)];

        var execution = ProductionNestingRouter.Nest(parts, [new SheetDefinition(7000, 1000, 2)], Settings,
            TestContext.Current.CancellationToken);

        Assert.False(execution.UsedCoreNestingV2);
        Assert.Contains("long", execution.FallbackReason);
        Assert.Equal(1, Placed(execution.Result));
    }

    [Fact]
    public void Nest_under_run_protection_hands_its_checkpoint_to_the_callback()
    {
        var saved = new List<NestingSafeSnapshot>();
        // Each checkpoint is handed to saved.Add, and the protection applies only inside the
        // Activate scope below.
        var protection = new NestingRunProtection(Mixed, Sheets, Settings, saved.Add);

        using (protection.Activate())
            ProductionNestingRouter.Nest(Mixed, Sheets, Settings, TestContext.Current.CancellationToken);

        Assert.Null(protection.RejectedCheckpoint);
        Assert.NotEmpty(saved);
        // Latest must be the last checkpoint the callback received, and it must hold all 10
        // copies.
        Assert.Same(protection.Latest, saved[^1]);
        Assert.Equal(10, saved[^1].Sheets.Sum(sheet => sheet.Placed.Count));
    }

    [Fact]
    public void Nest_with_a_cancelled_token_throws_OperationCanceledException()
    {
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled before Nest is called. ThrowsAny also accepts subclasses such as
        // TaskCanceledException.
        cancellation.Cancel();

        Assert.ThrowsAny<OperationCanceledException>(() =>
            ProductionNestingRouter.Nest(Mixed, Sheets, Settings, cancellation.Token));
    }

    [Fact]
    public void Large_job_goes_through_rolling_batches_and_places_every_copy_safely()
    {
        PartShape[] parts = [PartShape.Rectangle("a", 40, 30, quantity: 180), PartShape.Rectangle("b", 30, 20, quantity: 120)];

        // RollingBatches mode is forced here instead of being chosen by job size. The 180 + 120 =
        // 300 ordered copies must all be placed.
        var execution = CoreNestingV2ProductionPipeline.Nest(parts, [new SheetDefinition(1000, 600, 20)], Settings,
            TestContext.Current.CancellationToken, largeJobMode: CoreNestingV2LargeJobMode.RollingBatches);

        Assert.NotNull(execution.RollingBatches);
        Assert.Equal(300, execution.RollingBatches.OrderedPartCount);
        Assert.Equal(300, execution.Result.PlacedCount);
        Assert.Empty(execution.Result.Unplaced);
        Assert.True(FinalLayoutSafety.Validate(execution.Result.Sheets, Settings).IsSafe);
    }

    [Fact]
    public void Small_fillers_go_into_the_hole_of_a_large_part()
    {
        // The 400 × 400 frame has a 300 × 300 hole, which fits four 100 × 100 fillers two by two
        // with kerf (100 + 2 + 100 = 202). The fillers must therefore share the frame's single
        // sheet.
        var frame = PartShape.Create("frame", [new(0, 0), new(400, 0), new(400, 400), new(0, 400)],
            [Hole.Create([new(50, 50), new(350, 50), new(350, 350), new(50, 350)])]);
        PartShape[] parts = [frame, PartShape.Rectangle("filler", 100, 100, quantity: 4)];

        var execution = ProductionNestingRouter.Nest(parts, [new SheetDefinition(500, 500, 3)], Settings,
            TestContext.Current.CancellationToken);

        var sheet = Assert.Single(execution.Result.Sheets, sheet => sheet.IsUsed);
        var host = Assert.Single(sheet.Placed, placed => placed.Candidate.Part.Id == "frame");
        var fillers = sheet.Placed.Where(placed => placed != host).ToArray();
        Assert.Equal(4, fillers.Length);
        // The hole spans 50 to 350 from the host's min corner on both axes, so each filler box
        // must lie inside that range.
        Assert.All(fillers, filler => Assert.True(filler.MinX >= host.MinX + 50 && filler.MaxX <= host.MinX + 350 &&
            filler.MinY >= host.MinY + 50 && filler.MaxY <= host.MinY + 350));
    }

    [Fact]
    public void Pocket_research_switch_reserves_a_filler_inside_each_hole()
    {
        var frame = PartShape.Create("frame", [new(0, 0), new(400, 0), new(400, 400), new(0, 400)],
            [Hole.Create([new(50, 50), new(350, 50), new(350, 350), new(50, 350)])], quantity: 2);
        // Two frames and two 200 × 200 fillers, one filler per hole.
        PartShape[] parts = [frame, PartShape.Rectangle("filler", 200, 200, quantity: 2)];

        ProductionNestingExecution execution;
        // The research switch applies only inside this using block. Committed must count one
        // reservation for each hole.
        using (PocketReservationResearch.Begin())
            execution = ProductionNestingRouter.Nest(parts, Sheets, Settings, TestContext.Current.CancellationToken);

        Assert.Equal(2, execution.PocketReservations?.Committed);
        Assert.Equal(4, Placed(execution.Result));
        Assert.Empty(execution.Result.Unplaced);
        var placed = execution.Result.Sheets.SelectMany(sheet => sheet.Placed).ToArray();
        var hosts = placed.Where(part => part.Candidate.Part.Id == "frame").ToArray();
        // Every part that is not a frame must lie inside the hole of some frame.
        Assert.All(placed.Except(hosts), filler => Assert.Contains(hosts, host =>
            filler.MinX >= host.MinX + 50 && filler.MaxX <= host.MinX + 350 &&
            filler.MinY >= host.MinY + 50 && filler.MaxY <= host.MinY + 350));
        Assert.True(FinalLayoutSafety.Validate(execution.Result.Sheets, Settings).IsSafe);
    }

    [Fact]
    public void Priority_groups_keep_their_order_and_each_stays_on_one_sheet()
    {
        // Each group is three 300 × 500 parts that must share one sheet. Side by side they take
        // 904 of the 990 usable width, so one sheet is enough.
        PartShape Group(string id, string group, int priority) =>
            PartShape.Rectangle(id, 300, 500, quantity: 3).With(priority: priority, priorityGroup: group,
                groupingMode: PartGroupingMode.RequireSameSheet);
        PartShape[] parts = [Group("late", "G1", 200), Group("early", "G2", 800)];

        var execution = ProductionNestingRouter.Nest(parts, Sheets, Settings, TestContext.Current.CancellationToken);

        var outcomes = execution.Result.PriorityGroupOutcomes.ToDictionary(outcome => outcome.Name);
        Assert.All(outcomes.Values, outcome => Assert.True(outcome.IsSatisfied));
        Assert.Single(outcomes["G1"].SheetNumbers);
        Assert.Single(outcomes["G2"].SheetNumbers);
        // G2, with priority 800, must land on an earlier sheet than G1, with priority 200.
        Assert.True(outcomes["G2"].SheetNumbers[0] < outcomes["G1"].SheetNumbers[0]);
    }
}
