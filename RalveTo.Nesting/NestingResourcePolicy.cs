using System;
using System.Collections.Generic;
using System.Runtime;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>
/// Captured machine memory and processor information, separate from nesting strategy.
/// </summary>
/// <param name="CurrentMemoryHeadroomBytes">Optional instantaneous estimate supplied by a native host.
/// The pure .NET runtime only has GC accounting, which can retain memory after a nest completed.</param>
public sealed record NestingMachineResources(
    int LogicalProcessorCount,
    long TotalAvailableMemoryBytes,
    long HighMemoryLoadThresholdBytes = 0,
    long MemoryLoadBytes = 0)
{
    public long? CurrentMemoryHeadroomBytes { get; init; }
}

/// <summary>Memory-sensitive cache retention ceilings. These caps are cache pruning limits,
/// not throughput targets, and usually are not reached when real headroom is available.</summary>
public sealed record NestingCacheLimits(
    int CandidateGeometries,
    int AngleSets,
    int ConvexDecompositions,
    int NoFitPolygons,
    int PreNestingProfiles,
    int RotationAnalyses);

/// <summary>
/// Effective CPU/memory concurrency for one run. Parallelism targets are chosen from logical
/// processors; all cache limits are derived separately from available memory headroom.
/// </summary>
public sealed record NestingResourceDecision(
    NestingPerformanceMode PerformanceMode,
    int LogicalProcessorCount,
    long TotalAvailableMemoryBytes,
    long MemoryHeadroomBytes,
    bool HighMemoryPressure,
    int OverallParallelism,
    int FixedSequenceParallelism,
    int LastSheetCompactionParallelism,
    int LegacyEngineParallelism,
    bool UseParallelRepairVariants,
    int ParallelVariantBranchParallelism,
    NestingCacheLimits CacheLimits)
{
    /// <summary>
    /// This value is used only for display. It divides by 2^30, so for example 8589934592 bytes
    /// gives 8.0.
    /// </summary>
    public double TotalAvailableMemoryGiB => TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>Allocates nested repair work inside one already parallel variant branch.</summary>
    public NestingResourceDecision ForParallelVariantBranch() => this with
    {
        OverallParallelism = ParallelVariantBranchParallelism,
        FixedSequenceParallelism = Math.Min(FixedSequenceParallelism, ParallelVariantBranchParallelism),
        LastSheetCompactionParallelism = Math.Min(LastSheetCompactionParallelism, ParallelVariantBranchParallelism),
        LegacyEngineParallelism = Math.Min(LegacyEngineParallelism, ParallelVariantBranchParallelism),
        UseParallelRepairVariants = false,
        ParallelVariantBranchParallelism = 1
    };
}

public static class NestingResourcePolicy
{
    private const long GiB = 1024L * 1024 * 1024;
    internal const long WorkerMemoryBytes = 384L * 1024 * 1024;

    internal static NestingCacheLimits CacheLimits => ProcessCacheLimits.Value;
    /// <summary>
    /// Cache limits are resolved once per process from the first capture, in normal mode, and never
    /// change afterwards. Later power-mode runs or changes in memory do not alter them.
    /// </summary>
    private static readonly Lazy<NestingCacheLimits> ProcessCacheLimits = new(() => Resolve(
        CaptureMachineResources()).CacheLimits,
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Captures the machine envelope without applying a nesting mode yet.</summary>
    public static NestingMachineResources CaptureMachineResources()
    {
        var memory = GC.GetGCMemoryInfo();
        var machine = new NestingMachineResources(
            Math.Max(1, Environment.ProcessorCount),
            Math.Max(0, memory.TotalAvailableMemoryBytes),
            Math.Max(0, memory.HighMemoryLoadThresholdBytes),
            Math.Max(0, memory.MemoryLoadBytes));
        // The host headroom is attached after construction because it is an init property rather
        // than a positional parameter.
        return machine with { CurrentMemoryHeadroomBytes = NestingLiveMemory.CaptureAvailableBytes(memory) };
    }

    /// <summary>Captures CPU and memory headroom immediately before a nest and chooses the worker
    /// envelope for the requested strategy.</summary>
    public static NestingResourceDecision Capture(
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal) =>
        Resolve(CaptureMachineResources(), performanceMode);

    /// <summary>Captures processor count and total memory only, ignoring the current memory load.</summary>
    public static NestingResourceDecision CaptureLogicalResources(
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal)
    {
        var memory = GC.GetGCMemoryInfo();
        var machine = new NestingMachineResources(
            Math.Max(1, Environment.ProcessorCount),
            Math.Max(0, memory.TotalAvailableMemoryBytes),
            Math.Max(0, memory.HighMemoryLoadThresholdBytes),
            0);
        return ResolveLogicalResources(machine, performanceMode);
    }

    /// <summary>Resolves the envelope as if no memory were currently in use.</summary>
    public static NestingResourceDecision ResolveLogicalResources(NestingMachineResources machine,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal)
    {
        ArgumentNullException.ThrowIfNull(machine);

        // Both the GC load and the host headroom are cleared, so the result depends only on
        // processor count and total memory.
        return Resolve(machine with { MemoryLoadBytes = 0, CurrentMemoryHeadroomBytes = null },
            performanceMode);
    }

    /// <summary>Resolves worker and cache envelopes from logical cores across machine cores scales.
    /// Available memory is authoritative: software cache caps lower the thresholds, but they are
    /// never targets or floors that consume unavailable physical memory.</summary>
    public static NestingResourceDecision Resolve(NestingMachineResources machine,
        NestingPerformanceMode performanceMode = NestingPerformanceMode.Normal)
    {
        ArgumentNullException.ThrowIfNull(machine);

        // A non-positive processor count is treated as one core, so cpuBound is always at least
        // one.
        int logicalCores = Math.Max(1, machine.LogicalProcessorCount);
        // Test harness that forces max CPU. Highest priority - test overrides performance mode.
        if (DeveloperHardwareExperiment.Current.MaximumCpu)
            performanceMode = NestingPerformanceMode.Power;
        // A zero or negative total falls back to 4 GiB, which puts the cache limits in the small
        // tier.
        long totalMemory = machine.TotalAvailableMemoryBytes > 0
            ? machine.TotalAvailableMemoryBytes : 4L * GiB;
        // If the threshold is missing, it falls back to 90% of total. For example, 4 GiB total
        // gives about 3.6 GiB.
        long highLoadThreshold = machine.HighMemoryLoadThresholdBytes > 0
            ? machine.HighMemoryLoadThresholdBytes : (long)(totalMemory * 0.90);
        long measuredMemoryLoad = Math.Max(0, machine.MemoryLoadBytes);
        // A zero load means no measurement was taken (CaptureLogicalResources and
        // ResolveLogicalResources force zero), so the whole of total memory counts as available
        // and pressure stays false.
        long availableMemory = measuredMemoryLoad > 0
            ? Math.Max(0, highLoadThreshold - measuredMemoryLoad) : totalMemory;
        bool highMemoryPressure = measuredMemoryLoad > 0 &&
            (measuredMemoryLoad >= highLoadThreshold || availableMemory < GiB);
        // A host-supplied headroom replaces the GC-derived estimate and decides pressure on its
        // own, because GC accounting can still hold memory after a nest has completed. It is
        // capped at total memory. A negative value is ignored and the GC figures stay in force.
        if (machine.CurrentMemoryHeadroomBytes is { } currentAvailable && currentAvailable >= 0)
        {
            availableMemory = Math.Min(totalMemory, currentAvailable);
            highMemoryPressure = availableMemory < GiB;
        }

        bool performance = performanceMode == NestingPerformanceMode.Power;

        // Power mode keeps one logical thread free. Normal mode runs a single worker on one or two
        // threads and otherwise keeps one thread (two from twelve threads up) for UI marshalling
        // and host responsiveness.
        int cpuBound = performance
            ? Math.Max(1, logicalCores - 1)
            : logicalCores <= 2 ? 1 : logicalCores - (logicalCores >= 12 ? 2 : 1);

        // A mandatory memory reserve is kept for the host and the operating system. Beyond that
        // reserve each worker needs about 384 MiB.
        long minimumReserve = performance
            ? Math.Max(1610612736L, totalMemory / 10L)
            : Math.Max(2 * GiB, totalMemory / 4L);
        // The experiment can only raise the reserve, never lower it below the mode's minimum.
        if (DeveloperHardwareExperiment.Current.LargeMemory)
            minimumReserve = Math.Max(minimumReserve,
                DeveloperHardwareExperiment.ReserveBytes(totalMemory));
        long workerHeadroom = Math.Max(0, availableMemory - minimumReserve);
        // workerHeadroom / 384 MiB gives the worker count, then it is clamped to at least one and
        // at most cpuBound. With 16 GiB available and a 4 GiB reserve, 12 GiB / 384 MiB = 32, so a
        // 16-thread host in normal mode gets 14. The clamp runs before the cast, so very large
        // headroom cannot overflow int.
        int memoryBound = (int)Math.Clamp(workerHeadroom / WorkerMemoryBytes, 1, cpuBound);

        // A genuinely low-memory host keeps one worker rather than making cache caps a second
        // competing memory target. High-memory hosts expose one worker per eligible logical core.
        if (highMemoryPressure)
            memoryBound = 1;

        // memoryBound is already at least one and at most cpuBound. The outer Max(1, ...) is an
        // extra guard on the same bound.
        int overall = Math.Max(1, Math.Min(cpuBound, memoryBound));
        // Parallel repair variants need enough workers (two in power mode, four otherwise),
        // at least 2 GiB of worker headroom and no memory pressure. Each variant branch then
        // receives half of the workers.
        bool parallelVariants = overall >= (performance ? 2 : 4)
            && workerHeadroom >= 2_147_483_648
            && !highMemoryPressure;
        // Each branch gets half of the workers, rounded down. For example, 7 workers give 3 per
        // branch.
        int parallelVariantBranches = parallelVariants
            ? Math.Max(1, overall / 2) : 1;

        // Normal mode caps the fixed-sequence, last-sheet compaction and legacy engine passes;
        // power mode lets them use every worker.
        int fixedSequence = performance ? overall : Math.Min(3, overall);
        int lastSheetCompaction = performance ? overall : Math.Min(4, overall);
        int legacy = performance ? overall : Math.Min(4, overall);

        // Cache budgets scale with physical memory (where the speed benefit exists) but never
        // contend with the unavailable-headroom targets above. Three tiers: small <6 GiB,
        // typical 6-16 GiB, large ≥16 GiB.
        NestingCacheLimits cacheLimits = totalMemory switch
        {
            < 6L * GiB => new NestingCacheLimits(
                2_048, 2_048, 512, 1_024, 256, 256),
            < 16L * GiB => new NestingCacheLimits(
                8_192, 4_096, 2_048, 4_096, 1_024, 1_024),
            _ => new NestingCacheLimits(
                32_768, 16_384, 8_192, 16_384, 4_096, 4_096)
        };
        return new NestingResourceDecision(
            performanceMode,
            logicalCores,
            totalMemory,
            availableMemory,
            highMemoryPressure,
            overall,
            fixedSequence,
            lastSheetCompaction,
            legacy,
            parallelVariants,
            parallelVariantBranches,
            cacheLimits);
    }
}

/// <summary>Snapshot of memory-sensitive products' cache retention budgets.
/// Useful for host diagnostics and regression tests.</summary>
public static class GeometryCacheRetentionDiagnostics
{
    /// <summary>
    /// A new dictionary is built on each call, so callers may change it without affecting later
    /// snapshots.
    /// </summary>
    public static IReadOnlyDictionary<string, BoundedCacheStatistics> Snapshot() => new Dictionary<string, BoundedCacheStatistics>
    {
        ["candidate"] = Candidate.CacheRetention,
        ["pair-angle"] = PairAngleResultCache.Retention,
        ["no-fit-polygon"] = NoFitPolygon.CacheRetention,
        ["convex-decomposition"] = ConvexDecomposition.CacheRetention,
        ["angle-cache"] = PolygonNestingEngine.AngleCacheRetention,
        ["prenesting-profile"] = PartPreNestingAnalyzer.CacheRetention,
        ["nesting-v2-rotation"] = CoreNestingV2RotationAnalyzer.CacheRetention,
        ["nesting-v2-alignment"] = CoreNestingV2RotationAnalyzer.AlignmentCacheRetention,
    };
}

/// <summary>The host's instantaneous available memory, where the platform reports one.</summary>
internal static class NestingLiveMemory
{
    /// <summary>
    /// Linux reports it as MemAvailable in /proc/meminfo (in kB). Elsewhere null, so callers fall
    /// back to the GC accounting in <paramref name="memory"/>.
    /// </summary>
    internal static long? CaptureAvailableBytes(GCMemoryInfo memory)
    {
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
                if (line.StartsWith("MemAvailable:", StringComparison.Ordinal) &&
                    long.TryParse(line["MemAvailable:".Length..].Trim().Split(' ')[0], out var kilobytes))
                    return kilobytes * 1024;
        }
        catch (IOException)
        {
        }
        return null;
    }
}
