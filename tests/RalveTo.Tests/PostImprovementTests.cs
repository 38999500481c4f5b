/*
 * Checks the step that improves a core v2 layout after placement. NestWithoutPostImprovement
 * builds the baseline with that step switched off. The router's result must match or beat the
 * baseline in sheet count and utilization, and CoreNestingV2PostImprover.Improve must accept a
 * change with at least one gaining phase. EvaluateProposal is fed a deliberately colliding layout
 * and an unchanged copy to show which it scores.
 */
using Xunit;
using RalveTo.Core;
using RalveTo.Nesting;

namespace RalveTo.Tests;

public class PostImprovementTests
{
    private static readonly NestingSettings Settings = new(KerfWidth: 2, EdgeMargin: 5);
    private static readonly SheetDefinition[] Sheets = [new(1000, 600, Quantity: 10)];

    // Placement alone spreads these over three sheets, the last one under a third used.
    private static readonly PartShape[] Parts =
        [Rectangle("big", 450, 280, 6), Rectangle("mid", 300, 140, 5), Rectangle("small", 120, 90, 7)];

    private static PartShape Rectangle(string id, double width, double height, int quantity) =>
        PartShape.Create(id, [new(0, 0), new(width, 0), new(width, height), new(0, height)], quantity: quantity);

    /// <summary>
    /// This is the Baseline search with only UsePostImprovement turned off. The leading true
    /// argument is passed as is.
    /// </summary>
    private static CoreNestingV2Result NestWithoutPostImprovement() =>
        new CoreNestingV2Engine(true, CoreNestingV2SearchOptions.Baseline with { UsePostImprovement = false })
            .Nest(Parts, Sheets, Settings, TestContext.Current.CancellationToken);

    [Fact]
    public void Router_improves_the_layout_after_placement_without_using_more_sheets_or_less_material()
    {
        var off = NestWithoutPostImprovement();

        var routed = ProductionNestingRouter.Nest(Parts, Sheets, Settings, TestContext.Current.CancellationToken);

        Assert.True(routed.UsedCoreNestingV2);
        Assert.Empty(routed.Result.Unplaced);
        Assert.True(FinalLayoutSafety.Validate(routed.Result.Sheets, Settings).IsSafe);
        Assert.True(routed.Result.UsedSheetCount <= off.UsedSheetCount);
        // The baseline utilization is PlacedArea / UsedSheetArea. The 1e-9 slack lets an equal
        // ratio pass despite floating-point rounding.
        Assert.True(routed.Result.Utilization >= off.PlacedArea / off.UsedSheetArea - 1e-9);

        var outcome = CoreNestingV2PostImprover.Improve(off, Settings, CoreNestingV2SearchOptions.Baseline,
            TestContext.Current.CancellationToken);
        Assert.True(outcome.Accepted);
        Assert.Contains(outcome.Phases, phase => phase.Gained);
        Assert.True(FinalLayoutSafety.Validate(outcome.Result.Sheets, Settings).IsSafe);
    }

    [Fact]
    public void A_proposal_that_collides_is_rejected_and_a_safe_copy_is_scored()
    {
        var best = NestWithoutPostImprovement();
        var sheet = best.Sheets.First(s => s.Placed.Count >= 2);
        var (first, second) = (sheet.Placed[0], sheet.Placed[1]);
        // The second part is moved onto the first one; the sheet still holds the same parts.
        var colliding = SheetRuinRepack.Replace(sheet, placed => !ReferenceEquals(placed, second));
        colliding.Add(PlacedPart.Create(second.Candidate, first.MinX, first.MinY));
        var proposal = best with { Sheets = best.Sheets.Select(s => s == sheet ? colliding : s).ToArray() };

        // A colliding proposal must come back unscored with the current best as the candidate. The
        // copy made with `_ => true` keeps every part in place, so it is scored and returned
        // itself.
        var rejected = CoreNestingV2PostImprover.EvaluateProposal(best, proposal, Settings, TestContext.Current.CancellationToken);
        var copy = best with { Sheets = best.Sheets.Select(s => SheetRuinRepack.Replace(s, _ => true)).ToArray() };
        var scored = CoreNestingV2PostImprover.EvaluateProposal(best, copy, Settings, TestContext.Current.CancellationToken);

        Assert.Same(best, rejected.Candidate);
        Assert.False(rejected.CandidateWasScored);
        Assert.Same(copy, scored.Candidate);
        Assert.True(scored.CandidateWasScored);
    }
}
