namespace RalveTo.Nesting;
/// <summary>Validated work limits for focused sheet-neighbourhood repacking.</summary>
public sealed record NeighborhoodRepackingLimits(int MaximumTrials, int MaximumStates, int BeamWidth, int MaximumNeighbors, int TrialsPerPlacement);
