namespace RalveTo.Nesting;

/// <summary>
/// Options used by the bounded local refinement layer.
/// </summary>
public sealed record LocalRefinementOptions(
    LocalRefinementMode Mode,
    int MaximumCalls = 12,
    int MaximumDonorParts = 2,
    int MaximumReceivers = 2,
    bool UseGeometryRegions = false,
    bool ExpandRepairBlockers = false);
