namespace RalveTo.Nesting;

/// <summary>Why a time prediction has the value it has; stored with every sampled point.</summary>
public static class NestingTimePredictionBasis
{
    public const string ReferenceEstimate = "reference-estimate";
    public const string SimilarSavedRuns = "similar-saved-runs";
    public const string DifferentSavedRuns = "different-saved-runs";
    public const string SameBuildRuns = "same-build-runs";
    public const string CurrentProgress = "current-progress";
    public const string StagePinned = "stage-pinned";
    public const string DifferentStagePins = "different-stage-pins";
    public const string InvalidatedStages = "invalidated-stages";
    public const string NoHistoryNoLiveEstimate = "no-history-no-live-estimate";
    public const string FinalWork = "final-work";
}

/// <summary>The NestingTimeJob routes that report stages but no batch progress.</summary>
public static class NestingTimeRouteInputs
{
    /// <summary>The direct Core v2 route.</summary>
    public const string Nest = "v2";
    /// <summary>The polygon engine, which keeps the best of several strategies.</summary>
    public const string BestResult = "v1";
}

/// <summary>Stage branch names shared by every route.</summary>
public static class NestingTimeStageNames
{
    public const string FinalSummary = "FinalSummary";
}

/// <summary>Progress phase names of the timing observation.</summary>
public static class NestingPhases
{
    public const string AutoExplore = "auto-explore";
    public const string Exploring = "exploring";
    public const string Closing = "closing";
    public const string CompletingNestCopies = "completing-nest-copies";
    public const string CopyPaths = "copy-paths";
}

/// <summary>Timing observation routes.</summary>
public static class NestingRoutes
{
    public const string Auto = "auto";
}

/// <summary>Timing plan kinds, named after the NestingTimeJob routes they price.</summary>
public static class NestingStrategy
{
    public static class GreedyCore
    {
        public static class NestingPatternNames
        {
            /// <summary>Pattern batches: seeds repeated, then copied.</summary>
            public const string Iterative = "pattern";
            /// <summary>Large jobs nested in windows of 600 copies.</summary>
            public const string Uniform = "extreme";
            /// <summary>Pattern batches priced from the three seed-size regimes.</summary>
            public const string AreaBasis = "area-basis";
        }
    }
}

/// <summary>Instantaneous available physical memory, where the host reports it.</summary>
internal static class NestingLiveMemory
{
    /// <summary>
    /// Reads MemAvailable from /proc/meminfo (Linux), capped at the GC's total available memory so
    /// a container limit still applies; null where the host has no such figure.
    /// </summary>
    internal static long? CaptureAvailableBytes(GCMemoryInfo memory)
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return null;
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(static l => l.StartsWith("MemAvailable:", StringComparison.Ordinal));
            var parts = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts is not { Length: >= 2 } || !long.TryParse(parts[1], out var kilobytes)) return null;
            return Math.Min(kilobytes * 1024, memory.TotalAvailableMemoryBytes);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
