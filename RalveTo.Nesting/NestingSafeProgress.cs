/*
 * Records a nesting result's missing parts per identifier and snapshots placed sheets with stage
 * and elapsed time.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed record NestingMissingPart(string Id, int Requested, int Placed)
{
    /// <summary>
    /// Not clamped, so placing more than requested gives a negative count.
    /// </summary>
    public int Missing => Requested - Placed;
}

public sealed record NestingSafeSnapshot(
    IReadOnlyList<SheetInstance> Sheets,
    IReadOnlyList<NestingMissingPart> Parts,
    string Stage,
    TimeSpan Elapsed)
{
    public int PlacedCount => Parts.Sum(p => p.Placed);
    public int RequestedCount => Parts.Sum(p => p.Requested);
}
