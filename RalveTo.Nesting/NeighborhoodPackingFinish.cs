/*
 * Post-processes a finished nesting result by running seeded ruin-and-repack on each eligible
 * sheet. A candidate sheet replaces the current one only when its largest verified free shape
 * grows. If any sheet changed, the whole result is checked against inventory, balancing, sheet
 * count, remnant areas and layout safety, and it is reverted on any failure. Elapsed time and a
 * phase-breakdown entry are added to the returned result.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Bounded, deterministic acceptance gate for neighborhood packing.</summary>
internal static class NeighborhoodPackingFinish
{
    internal const string EnvironmentVariable="DRARERIX_NEIGHBORHOOD_FINISH";
    internal static bool Enabled
        =>IsEnabled(Environment.GetEnvironmentVariable(EnvironmentVariable));
    /// <summary>
    /// Only "none", with any case and surrounding whitespace, disables the pass; null, empty and
    /// every other value leave it enabled.
    /// </summary>
    internal static bool IsEnabled(string? value)
        =>!string.Equals(value?.Trim(),"none",StringComparison.OrdinalIgnoreCase);

    internal static CoreNestingV2Result Apply(CoreNestingV2Result result,NestingSettings settings,CancellationToken cancellationToken,out Metrics metrics,bool? enabled=null)
    {
        var stopwatch=Stopwatch.StartNew();
        metrics=new Metrics(0,0,0,0);
        // Returns the input unchanged, with zero metrics, when disabled, when there is more than
        // one repeated set copy, or when any part is unplaced.
        if(!(enabled??Enabled)||result.RepeatedSetCopies>1||result.Unplaced.Count>0)return result;
        using var memo=CompactSearchMemo.Start();
        // Works on a copy so result.Sheets stays intact for the final comparison and for any
        // revert.
        var sheets=result.Sheets.ToArray();
        int considered=0,attempts=0,accepted=0;
        for(int index=0;index<sheets.Length;index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sheet=sheets[index];
            // Skips sheets that have stock geometry and sheets with fewer than two placed parts
            // whose PriorityGroup is empty.
            if(sheet.Stock?.Geometry!=null||sheet.Placed.Count(static placed=>placed.Candidate.Part.PriorityGroup.Length==0)<2)continue;
            considered++;var sheetSettings=sheet.ApplyCuttingTool(settings);
            // Sixteen seeds run in turn, and each one starts from the last accepted sheet.
            for(int seed=16;seed<32;seed++)
            {
                cancellationToken.ThrowIfCancellationRequested();attempts++;
                var attempt=SheetRuinRepack.Try(new SingleItemList<SheetInstance>(sheet),sheetSettings,sheet.Index,seed,cancellationToken,true);
                if(!attempt.Improved)continue;
                var candidate=attempt.Sheets.Single();
                // The largest free shape must grow by more than 1e-6. An area of 100 beats 99.99
                // but not 100.0000005.
                if(candidate.VerifiedFreeSpaceAnalysis.BestShape.Area<=sheet.VerifiedFreeSpaceAnalysis.BestShape.Area+1e-6)continue;
                sheet=candidate;accepted++;
            }
            sheets[index]=sheet;
        }
        metrics=new Metrics(considered,attempts,accepted,stopwatch.Elapsed.TotalSeconds);
        // When no sheet was eligible, the result is returned without any time or breakdown
        // additions.
        if(attempts==0)return result;
        var finished=result with{Sheets=sheets};
        if(accepted>0)
        {
            // Any failed check discards every accepted sheet and reports Accepted as zero.
            if(!(SheetRuinRepack.SameInventory(result.Sheets,sheets)
                &&CoreNestingV2ConstraintPolicy.CanApplyBalancing(result,finished)
                &&finished.UsedSheetCount==result.UsedSheetCount
                &&finished.TotalRecoverableRemnantArea+1e-6>=result.TotalRecoverableRemnantArea
                &&finished.LargestRecoverableRemnantArea+1e-6>=result.LargestRecoverableRemnantArea
                &&FinalLayoutSafety.Validate(sheets,settings).IsSafe))
            {
                finished=result;
                metrics=metrics with{Accepted=0};
            }
        }
        stopwatch.Stop();
        // Refreshes Seconds so it also covers the validation above.
        metrics=metrics with{Seconds=stopwatch.Elapsed.TotalSeconds};
        var elapsed=stopwatch.Elapsed;
        return finished with{TotalElapsed=finished.TotalElapsed+elapsed,EngineElapsed=finished.EngineElapsed+elapsed,
            PostImprovementElapsed=finished.PostImprovementElapsed+elapsed,
            PostImprovementPhaseBreakdown=finished.PostImprovementPhaseBreakdown
                +FormattableString.Invariant($";neighborhood_finish:accepted={metrics.Accepted}:attempts={attempts}:elapsed_seconds={metrics.Seconds:F3}")};
    }

    internal sealed record Metrics(int SheetsConsidered,int Attempts,int Accepted,double Seconds);
}
