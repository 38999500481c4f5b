namespace RalveTo.Nesting;

/// <summary>A queue item's copy identity within the live Candidate list.</summary>
public readonly record struct FitOrderCopy(int PartIndex, int CopyIndex);

/// <summary>
/// A host/filler pair of part copies together with its prepared fit.
/// </summary>
public sealed record AllocatedHostFiller(
    FitOrderCopy Host,
    FitOrderCopy Filler,
    PreparedHostFillerFit Fit);
