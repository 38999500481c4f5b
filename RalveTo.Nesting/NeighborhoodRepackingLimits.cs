namespace RalveTo.Nesting;

/// <summary>Bounds for per-sheet ruin repacking; no time source participates in acceptance.</summary>
public sealed record NeighborhoodRepackingLimits(
    int MaximumTrials=240_000,
    int MaximumStates=768,
    int BeamWidth=2,
    int MaximumNeighbors=12,
    int TrialsPerPlacement=320);
