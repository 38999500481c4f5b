namespace RalveTo.Nesting;

/// <summary>
/// Process-level resource usage observed while a timed phase is active.
/// The values are aggregate process bookkeeping and contain no geometry.
/// </summary>
public sealed record NestingPhaseResources(
    /// <summary>Phase(s) covered.</summary>
    string Phases,
    /// <summary>Observed wall time.</summary>
    double ObservedSeconds,
    /// <summary>Process CPU time delta.</summary>
    double ProcessCpuSeconds,
    /// <summary>CPU delta divided by observed wall time, as a percentage.</summary>
    double AverageProcessCpuPercent,
    /// <summary>Average inferred workers.</summary>
    double AverageWorkers,
    /// <summary>Peak inferred workers.</summary>
    int PeakWorkers,
    /// <summary>Peak process working set.</summary>
    long PeakWorkingSetBytes,
    /// <summary>Peak private memory.</summary>
    long PeakPrivateBytes,
    /// <summary>Peak managed heap size.</summary>
    long PeakManagedBytes,
    /// <summary>Peak process thread count.</summary>
    int PeakProcessThreads,
    /// <summary>Number of process-resource observations.</summary>
    int Samples);
