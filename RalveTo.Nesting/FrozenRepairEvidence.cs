/*
 * Tracks each slot's lowest overlap and sighting count, and ranks slots by that overlap ascending,
 * then count descending, then slot number.
 */
namespace RalveTo.Nesting;

internal sealed class FrozenRepairEvidence
{
    private readonly Dictionary<int, (double Overlap, int Count)> entries = [];

    internal void Add(int[] slots, double[] areas, double overlap)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            // Zero, negative and NaN areas are not counted.
            if (!(areas[i] > 0.0)) continue;
            var e = entries.GetValueOrDefault(slots[i], (Overlap: double.PositiveInfinity, Count: 0));
            entries[slots[i]] = (Math.Min(e.Overlap, overlap), e.Count + 1);
        }
    }

    internal int[] RankedSlots => entries.OrderBy(e => e.Value.Overlap)
        .ThenByDescending(e => e.Value.Count).ThenBy(e => e.Key).Select(e => e.Key).ToArray();
}
