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
}
