namespace RalveTo.Nesting;

/// <summary>
/// Carries the new rolling policy fields for active-used-sheet limit and
/// deferred forced-new-sheet retry without changing the deployed default
/// rolling normal policy.
/// </summary>
internal readonly record struct CoreNestingV2RollingBatchPolicy(
    int ActiveUsedSheetCount,
    bool AllowFullStockRetry)
{
    /// <summary>
    /// The deployed default keeps one sheet open with no fresh-sheet retry; changing either value
    /// changes default rolling behaviour.
    /// </summary>
    public static CoreNestingV2RollingBatchPolicy Normal =>
        new(ActiveUsedSheetCount: 1, AllowFullStockRetry: false);

    /// <summary>
    /// Allows three open sheets plus the forced-new-sheet retry, trading time for more complete
    /// placement.
    /// </summary>
    public static CoreNestingV2RollingBatchPolicy FullStockQuality =>
        new(ActiveUsedSheetCount: 3, AllowFullStockRetry: true);
}
