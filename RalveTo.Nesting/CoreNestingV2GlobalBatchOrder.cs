using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The order a rolling batch takes its parts in: the caller's order, one entry per copy (windows
/// and the conservation audit count copies), with extra manufacturing supplements deferred out of
/// the windows so that required work fills the sheets first.
/// </summary>
internal sealed record CoreNestingV2GlobalBatchOrder(
    IReadOnlyList<PartShape> Parts,
    IReadOnlyList<PartShape> DeferredOverproduction)
{
    public static CoreNestingV2GlobalBatchOrder Create(IReadOnlyList<PartShape> parts)
    {
        var copies = PolygonNestingEngine.ExpandQuantities(parts);
        return new(copies.Where(static part => part.ToleranceCopyKind != ToleranceCopyKind.Overproduction).ToArray(),
            copies.Where(static part => part.ToleranceCopyKind == ToleranceCopyKind.Overproduction).ToArray());
    }
}
