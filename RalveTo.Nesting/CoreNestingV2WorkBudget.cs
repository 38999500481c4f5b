namespace RalveTo.Nesting;

/// <summary>
/// Counts started work of one unit against a ceiling. A request that would pass the ceiling is
/// refused whole and recorded, so callers can stop a stage once its budget has said no.
/// Safe to charge from parallel candidate searches.
/// </summary>
public sealed class CoreNestingV2WorkBudget
{
    private long _started;
    private long _deniedRequests;

    public CoreNestingV2WorkBudget(CoreNestingV2WorkUnit unit, long maximum)
    {
        Unit = unit;
        Maximum = maximum;
    }

    public CoreNestingV2WorkUnit Unit { get; }
    public long Maximum { get; }
    public long Started => Interlocked.Read(ref _started);
    public long DeniedRequests => Interlocked.Read(ref _deniedRequests);
    public bool WasDenied => DeniedRequests > 0;

    /// <summary>Charges <paramref name="count"/> units, or none when they would pass the ceiling.</summary>
    public bool TryStart(long count = 1)
    {
        while (true)
        {
            long started = Interlocked.Read(ref _started);
            if (count > Maximum - started)
            {
                Interlocked.Increment(ref _deniedRequests);
                return false;
            }
            if (Interlocked.CompareExchange(ref _started, started + count, started) == started) return true;
        }
    }
}

/// <summary>Ceiling for one work unit in a resolved workload policy.</summary>
public sealed record CoreNestingV2WorkLimit(CoreNestingV2WorkUnit Unit, long Maximum);

/// <summary>Counted work of one unit against its ceiling, if it has one.</summary>
public sealed record CoreNestingV2WorkUsage(CoreNestingV2WorkUnit Unit, long Count, long? Limit, bool LimitReached);
