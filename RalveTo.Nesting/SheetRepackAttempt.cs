namespace RalveTo.Nesting;

/// <summary>Immutable evidence for one exact repair candidate.</summary>
public sealed record SheetRepackAttempt(
    IReadOnlyList<SheetInstance> Sheets,
    int TargetSheet,
    int? DonorSheet,
    int Seed,
    string Method,
    string[] RemovedParts,
    int Positions,
    int CompleteLayouts,
    bool Improved);
