namespace RalveTo.Nesting;

/// <summary>Observability for pair-geometry reuse.</summary>
public sealed record PairGeometryWorkStatistics(
    long Builds,
    long Reuses,
    int Entries,
    bool Enabled);
