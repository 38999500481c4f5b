namespace RalveTo.Nesting;

/// <summary>Point-in-time capacity, byte and adaptation counters of an adaptive reuse cache.</summary>
public sealed record AdaptiveCacheMemoryReport(int Entries, int Capacity, int InitialCapacity,
    int MaximumCapacity, int Ghosts, long Bytes, long ByteLimit, long PeakBytes, long Evictions,
    long Reuse, int Growths, int Shrinks, long Oversized, bool UnderPressure);
