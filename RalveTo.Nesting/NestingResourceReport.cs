/*
 * Holds one immutable snapshot of scheduling, timing, allocation and garbage-collection counters,
 * plus a per-phase breakdown. It is built through its seventeen-argument constructor, can be
 * copied with changed values through the init setters or a with expression, and is taken apart
 * again by Deconstruct in the same parameter order.
 */
using System.Collections.Generic;

namespace RalveTo.Nesting;

/// <summary>Resource consumption for one nesting call or one named phase of a ranking attempt.</summary>
public sealed record NestingResourceReport
{
    /// <summary>
    /// Parameters are copied straight into properties with no checks, so no range or null rules are
    /// enforced here, and Phases keeps the caller's list reference rather than a copy.
    /// </summary>
    public NestingResourceReport(
        bool SharedScheduling,
        int MaximumWorkers,
        int PeakWorkers,
        long JobsCompleted,
        long HelperTasks,
        long CapacityMisses,
        double WaitSeconds,
        int MinimumObservedWorkerLimit,
        double WallSeconds,
        double CpuSeconds,
        double AverageCpuPercent,
        long AllocatedBytes,
        double GcPauseSeconds,
        int Gen0Collections,
        int Gen1Collections,
        int Gen2Collections,
        IReadOnlyList<NestingPhaseResources> Phases)
    {
        this.SharedScheduling = SharedScheduling;
        this.MaximumWorkers = MaximumWorkers;
        this.PeakWorkers = PeakWorkers;
        this.JobsCompleted = JobsCompleted;
        this.HelperTasks = HelperTasks;
        this.CapacityMisses = CapacityMisses;
        this.WaitSeconds = WaitSeconds;
        this.MinimumObservedWorkerLimit = MinimumObservedWorkerLimit;
        this.WallSeconds = WallSeconds;
        this.CpuSeconds = CpuSeconds;
        this.AverageCpuPercent = AverageCpuPercent;
        this.AllocatedBytes = AllocatedBytes;
        this.GcPauseSeconds = GcPauseSeconds;
        this.Gen0Collections = Gen0Collections;
        this.Gen1Collections = Gen1Collections;
        this.Gen2Collections = Gen2Collections;
        this.Phases = Phases;
    }
    /// <summary>
    /// Record equality compares every property, including PairAngleCacheMemory; Phases is compared
    /// through the list's own Equals, which for ordinary lists means the same instance, not the
    /// same items.
    /// </summary>
    public bool SharedScheduling { get; init; }
    public int MaximumWorkers { get; init; }
    public int PeakWorkers { get; init; }
    public long JobsCompleted { get; init; }
    public long HelperTasks { get; init; }
    public long CapacityMisses { get; init; }
    public double WaitSeconds { get; init; }
    public int MinimumObservedWorkerLimit { get; init; }
    public double WallSeconds { get; init; }
    public double CpuSeconds { get; init; }
    public double AverageCpuPercent { get; init; }
    public long AllocatedBytes { get; init; }
    public double GcPauseSeconds { get; init; }
    public int Gen0Collections { get; init; }
    public int Gen1Collections { get; init; }
    public int Gen2Collections { get; init; }
    public IReadOnlyList<NestingPhaseResources> Phases { get; init; }
    /// <summary>
    /// Not a constructor parameter, so it is null unless set by an object initializer or a with
    /// expression, such as report with { PairAngleCacheMemory = m }; Deconstruct does not return
    /// it.
    /// </summary>
    public AdaptiveCacheMemoryReport? PairAngleCacheMemory { get; init; }

    /// <summary>
    /// Out parameters follow the constructor order, so positional deconstruction such as var
    /// (shared, max, peak, ...) = report needs all seventeen targets, using discards for unwanted
    /// ones.
    /// </summary>
    public void Deconstruct(
        out bool SharedScheduling,
        out int MaximumWorkers,
        out int PeakWorkers,
        out long JobsCompleted,
        out long HelperTasks,
        out long CapacityMisses,
        out double WaitSeconds,
        out int MinimumObservedWorkerLimit,
        out double WallSeconds,
        out double CpuSeconds,
        out double AverageCpuPercent,
        out long AllocatedBytes,
        out double GcPauseSeconds,
        out int Gen0Collections,
        out int Gen1Collections,
        out int Gen2Collections,
        out IReadOnlyList<NestingPhaseResources> Phases)
    {
        SharedScheduling = this.SharedScheduling;
        MaximumWorkers = this.MaximumWorkers;
        PeakWorkers = this.PeakWorkers;
        JobsCompleted = this.JobsCompleted;
        HelperTasks = this.HelperTasks;
        CapacityMisses = this.CapacityMisses;
        WaitSeconds = this.WaitSeconds;
        MinimumObservedWorkerLimit = this.MinimumObservedWorkerLimit;
        WallSeconds = this.WallSeconds;
        CpuSeconds = this.CpuSeconds;
        AverageCpuPercent = this.AverageCpuPercent;
        AllocatedBytes = this.AllocatedBytes;
        GcPauseSeconds = this.GcPauseSeconds;
        Gen0Collections = this.Gen0Collections;
        Gen1Collections = this.Gen1Collections;
        Gen2Collections = this.Gen2Collections;
        Phases = this.Phases;
    }
}
