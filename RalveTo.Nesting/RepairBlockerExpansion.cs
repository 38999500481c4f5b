using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed record RepairExpansionResult(CoreNestingV2Result BestFeasible, int Evaluations, int Iterations, int Passes, int[] AddedSlots, CompressionRegion Region, string Reason);

internal static class RepairBlockerExpansion
{
    /// <summary>
    /// Counts outline vertices plus every hole's vertices, so a part with many holes weighs more
    /// than its outer outline alone suggests.
    /// </summary>
    private static int Weight(PlacedPart p) => p.Outline.Length + p.Holes.Sum(h => h.Points.Length);

    /// <summary>
    /// Runs the region compression repair and, while it finds no feasible layout, adds the
    /// lightest fixed part touching the region to the moving slots and widens the region to cover
    /// it, so a crowded pocket gets room. Stops at the first feasible layout, after the given
    /// passes, or when the region holds 11 moving slots.
    /// </summary>
    internal static RepairExpansionResult Repair(CoreNestingV2Result baseline, NestingSettings settings, int targetIndex, CompressionGoal goal,
        CompressionRegion region, int maximumPasses = 4, CancellationToken token = default)
    {
        SheetInstance target = baseline.Sheets.Single(sheet => sheet.Index == targetIndex);
        double gap = PolygonNestingEngine.SearchGap(settings);
        List<int> added = new();
        int evaluations = 0, iterations = 0, passes = 0;
        string reason = "no pass ran";
        CoreNestingV2Result? best = null;
        while (passes < maximumPasses)
        {
            token.ThrowIfCancellationRequested();
            passes++;
            CompressionRepairResult repair = CompressionRepair.Repair(baseline, settings, targetIndex, goal, null, token, region);
            evaluations += repair.Work.Evaluations;
            iterations += repair.Work.Iterations;
            reason = repair.Work.Reason;
            best = repair.BestFeasible;
            if (best is not null || region.MovingSlots.Count >= 11) break;
            // Ties in weight go to the part nearest the focus, so the order is the same on every run.
            HashSet<int> moving = region.MovingSlots.ToHashSet();
            int next = Enumerable.Range(0, target.Placed.Count)
                .Where(slot => !moving.Contains(slot) && Touches(target.Placed[slot], region, gap))
                .OrderBy(slot => Weight(target.Placed[slot]))
                .ThenBy(slot => Math.Abs(target.Placed[slot].CentreX - region.Focus.X) + Math.Abs(target.Placed[slot].CentreY - region.Focus.Y))
                .DefaultIfEmpty(-1)
                .First();
            if (next < 0) { reason = "no blocker left to add"; break; }
            added.Add(next);
            PlacedPart part = target.Placed[next];
            double minX = Math.Min(region.MinX, part.MinX), minY = Math.Min(region.MinY, part.MinY);
            region = region with
            {
                MinX = minX,
                MinY = minY,
                Width = Math.Max(region.MinX + region.Width, part.MaxX) - minX,
                Height = Math.Max(region.MinY + region.Height, part.MaxY) - minY,
                MovingSlots = [.. region.MovingSlots, next]
            };
        }

        return new RepairExpansionResult(best, evaluations, iterations, passes, added.ToArray(), region, reason);
    }

    private static bool Touches(PlacedPart part, CompressionRegion region, double gap) =>
        part.MaxX + gap >= region.MinX && part.MinX - gap <= region.MinX + region.Width &&
        part.MaxY + gap >= region.MinY && part.MinY - gap <= region.MinY + region.Height;
}
