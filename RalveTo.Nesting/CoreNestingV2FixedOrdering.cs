/*
 * Gets fixed NFP part orderings from the native decision experiment and throws when it returns
 * none; each ordering is a named part sequence.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class CoreNestingV2FixedOrderings
{
    public static IReadOnlyList<CoreNestingV2FixedOrdering> Create(IReadOnlyList<PartShape> expanded) =>
        NativeDecisionExperiment.CreateNfpOrderings(expanded)
            ?? throw new InvalidOperationException(
                "C++ core did not return fixed NFP orderings.");
}

public sealed record CoreNestingV2FixedOrdering(
    string Name,
    IReadOnlyList<PartShape> Parts);
