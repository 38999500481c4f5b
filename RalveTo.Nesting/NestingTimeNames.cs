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
