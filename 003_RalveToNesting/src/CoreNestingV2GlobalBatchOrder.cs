using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The order a rolling batch takes its parts in: the caller's order, with extra manufacturing
/// supplements deferred out of the windows so that required work fills the sheets first.
/// </summary>
internal sealed record CoreNestingV2GlobalBatchOrder(
    IReadOnlyList<PartShape> Parts,
    IReadOnlyList<PartShape> DeferredOverproduction)
{
    public static CoreNestingV2GlobalBatchOrder Create(IReadOnlyList<PartShape> parts) =>
        new(parts.Where(static part => part.ToleranceCopyKind != ToleranceCopyKind.Overproduction).ToArray(),
            parts.Where(static part => part.ToleranceCopyKind == ToleranceCopyKind.Overproduction).ToArray());
}
