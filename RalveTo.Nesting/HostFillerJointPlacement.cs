/*
 * Immutable records hold the measured outcome of a joint placement step, with an optional nested
 * record of strip search figures.
 */
namespace RalveTo.Nesting;

public sealed record HostFillerJointPlacementMetrics(
    TimeSpan Elapsed,
    int Allocated,
    int BeforeInsideSmallest,
    int AfterInsideSmallest,
    bool Accepted,
    string Reason)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public AssemblyStripPlacementMetrics? Strips { get; init; }
}

public sealed record AssemblyStripPlacementMetrics(
    bool Partial,
    int Assemblies,
    int LooseParts,
    int SearchNodes,
    string SearchResult)
{
    /// <summary>
    /// Candidate values are nullable and init-only, so null means that value was never set.
    /// </summary>
    public int? CandidateSheets { get; init; }

    public int? CandidateUnplaced { get; init; }

    public double? CandidateWastePercent { get; init; }

    public double? CandidateRemnantArea { get; init; }

    public int? CandidateInsideSmallest { get; init; }

    public bool? CandidateSafe { get; init; }
}
