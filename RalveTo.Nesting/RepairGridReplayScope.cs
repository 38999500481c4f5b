using System;
using System.Collections.Generic;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>
/// Bounds total grid points queried across all candidates and memories for one target-removal
/// trial. A rejected query cannot insert an entry, and its caller keeps the original exact work.
/// </summary>
internal sealed class RepairGridReplayCapacity
{
    private readonly int _maximumPoints;

    public RepairGridReplayCapacity(int maximumPoints) => _maximumPoints = Math.Max(0, maximumPoints);

    internal int Count { get; private set; }

    internal bool HasRoom => Count < _maximumPoints;

    internal void TryReserve()
    {
        // Reserving past the budget is a caller error, not a soft miss; callers check HasRoom
        // first.
        if (!HasRoom) throw new InvalidOperationException(
            "Repair grid replay capacity is exhausted.");
        Count++;
    }
}

/// <summary>
/// Optional replay scoped to one focused repair-grid search on one thread. All memories share one
/// point budget and are recorded in the audit when the scope ends.
/// </summary>
internal sealed class RepairGridReplayScope : IDisposable
{
    internal const string EnvironmentVariable = "PSLNEST_REPAIR_GRID_REPLAY";
    internal const int MaximumRecordedPoints = 262144;
    /// <summary>
    /// Keyed by reference so equal but distinct candidates get separate memos.
    /// </summary>
    private readonly Dictionary<Candidate, RepairGridReplayMemo> _candidates = new(ReferenceEqualityComparer.Instance);
    private readonly RepairGridReplayCapacity _capacity;
    private SheetInstance _source;

    public RepairGridReplayScope(SheetInstance source, int maximumPoints = MaximumRecordedPoints)
    {
        _source = source;
        _capacity = new RepairGridReplayCapacity(maximumPoints);
    }

    internal int RecordedPoints => _capacity.Count;

    /// <summary>
    /// Replay is on unless the variable is exactly "0"; unset or any other value enables it.
    /// </summary>
    internal static bool IsEnabled => !string.Equals(
        Environment.GetEnvironmentVariable(EnvironmentVariable), "0", StringComparison.OrdinalIgnoreCase);

    internal RepairGridReplayMemo GetMemory(Candidate candidate, double gap, bool allowHoles)
    {
        // The first call fixes gap and allowHoles for a candidate; later calls with other values
        // reuse it, and CanReplayRemoval then rejects mismatches.
        if (!_candidates.TryGetValue(candidate, out var memory))
            _candidates.Add(candidate, memory = new RepairGridReplayMemo(_source, candidate, gap, allowHoles,
                RepairGridReplayMemo.MaximumEntries, _capacity));
        return memory;
    }

    public void Dispose()
    {
        // Totals are only added on dispose, so a scope that is never disposed contributes nothing
        // to the summary.
        foreach (var memory in _candidates.Values) RepairGridReplayAudit.Record(memory);
    }
}

/// <summary>
/// Aggregate, read-only accounting for optional exact-result reuse.
/// </summary>
public static class RepairGridReplayAudit
{
    private static long _memories, _points, _hits, _reused, _source, _removed, _capped;

    internal static void Record(RepairGridReplayMemo memo)
    {
        // Scopes on different threads may record at once, hence atomic adds.
        Interlocked.Increment(ref _memories);
        Interlocked.Add(ref _points, memo.Count);
        Interlocked.Add(ref _hits, memo.CacheHits);
        Interlocked.Add(ref _reused, memo.ReusedQueries);
        Interlocked.Add(ref _source, memo.SourceQueries);
        Interlocked.Add(ref _removed, memo.RemovedBlockerQueries);
        Interlocked.Add(ref _capped, memo.CappedMisses);
    }

    public static string Summary =>
        $"memories={Interlocked.Read(ref _memories)} memoryPoints={Interlocked.Read(ref _points)} hits={Interlocked.Read(ref _hits)} reused={Interlocked.Read(ref _reused)} sourceQueries={Interlocked.Read(ref _source)} removedBlockerQueries={Interlocked.Read(ref _removed)} cappedMisses={Interlocked.Read(ref _capped)}";
}
