using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Reports how a completed nest honored the priority-group policies.</summary>
/// <param name="Name">Name of the priority group.</param>
/// <param name="Mode">Mode of the priority group.</param>
/// <param name="WasteAllowancePercent">Waste allowance percent of the priority group.</param>
/// <param name="PlacedCount">Placed count of the priority group.</param>
/// <param name="UnplacedRequiredCount">Unplaced required count of the priority group.</param>
/// <param name="SheetNumbers">Sheet numbers of the priority group.</param>
public sealed record PriorityGroupOutcome(string Name, PartGroupingMode Mode, double WasteAllowancePercent, int PlacedCount, int UnplacedRequiredCount, IReadOnlyList<int> SheetNumbers)
{
    /// <summary>
    /// Satisfied only when every required member is placed and all placed members share one sheet;
    /// a group with nothing placed still counts as satisfied if none were required.
    /// </summary>
    public bool IsSatisfied => UnplacedRequiredCount == 0 && SheetNumbers.Count <= 1;
}
