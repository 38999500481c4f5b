namespace RalveTo.Nesting;

/// <summary>One bounded refinement trial.</summary>
public sealed record LocalRefinementAttempt(
    string Method,
    string Trigger,
    int SourceSheet,
    int TargetSheet,
    int SourceSlot,
    int Trials,
    bool Feasible,
    bool Accepted,
    string Reason,
    int MovingParts = 0,
    string TargetKind = "legacy",
    int ExpandedNeighbours = 0,
    int ExpansionPasses = 0);

/// <summary>Telemetry and output for bounded refinement.</summary>
public sealed record LocalRefinementReport(
    LocalRefinementOptions Options,
    IReadOnlyList<LocalRefinementAttempt> Attempts,
    int Accepted,
    TimeSpan Elapsed,
    int QualityEvaluations = 0,
    int RegionProposals = 0,
    int RegionCollisionChecks = 0);

/// <summary>Refined result together with its refinement report.</summary>
internal sealed record LocalRefinementResult(CoreNestingV2Result Result, LocalRefinementReport Report);
