namespace RalveTo.Nesting;

/// <summary>Point-in-time statistics for a bounded reuse cache.</summary>
public readonly record struct BoundedCacheStatistics(int Entries, int Capacity,
    int PeakEntries, long Evictions);
