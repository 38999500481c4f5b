using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Batch blocker hints for NFP origins under the developer GPU pair-evaluation profile. This code
/// has no GPU backend, so the batch is evaluated on the CPU: for each origin, the first placed part
/// whose box widened by the gap overlaps the candidate's box. A hint only rejects an origin once
/// <see cref="CanReject"/> confirms the clash exactly.
/// </summary>
internal sealed record NestingGpuPlacementHints(int[] Blockers, int[]? CandidateEdges, int[]? PlacedEdges)
{
    internal static bool IsEnabled(Candidate candidate, SheetInstance sheet, int originCount, double gap) =>
        DeveloperHardwareExperiment.Current.GpuPairFiltering && originCount > 0 && sheet.Placed.Count > 0;

    internal static NestingGpuPlacementHints Analyze(Candidate candidate, SheetInstance sheet, Point2D[] origins,
        double gap, CancellationToken cancellationToken)
    {
        var blockers = new int[origins.Length];
        for (var origin = 0; origin < origins.Length; origin++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double x = origins[origin].X, y = origins[origin].Y;
            blockers[origin] = -1;
            for (var index = 0; index < sheet.Placed.Count; index++)
            {
                var placed = sheet.Placed[index];
                if (x + candidate.Width + gap > placed.MinX && x - gap < placed.MaxX &&
                    y + candidate.Height + gap > placed.MinY && y - gap < placed.MaxY)
                {
                    blockers[origin] = index;
                    break;
                }
            }
        }
        return new NestingGpuPlacementHints(blockers, null, null);
    }

    internal static bool CanReject(Candidate candidate, SheetInstance sheet, double x, double y, double gap,
        bool allowHoleNesting, int blocker, int candidateEdge, int placedEdge) =>
        blocker < sheet.Placed.Count && Collision.Clash(candidate, x, y, sheet.Placed[blocker], gap, allowHoleNesting);
}
