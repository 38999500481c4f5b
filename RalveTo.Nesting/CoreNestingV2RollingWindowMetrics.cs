namespace RalveTo.Nesting;

/// <summary>
/// One measured rolling coordinator iteration. The ordered ledger includes
/// regular placement windows and final-required retry passes.
/// </summary>
/// <param name="WindowNumber">The ordered coordinator pass sequence number, not a regular window index.</param>
/// <param name="NewPartCount">
/// The post-final-retry count of newly ordered parts committed after an iteration.
/// </param>
/// <param name="AttemptCount">The inner nested-placement attempt count for the current pass.</param>
/// <param name="FullStockRetry">Whether this coordinator pass used the deferred forced-new-sheet retry skeleton.</param>
/// <param name="FullStockRetryWon">Whether this full-stock result was considered more complete and was committed.</param>
/// <param name="UsedSheetCountAfter">The committed used-sheet population in the visible working result after this pass.</param>
/// <param name="UnplacedCountAfter">The count of parts not placed in the visible working result after this pass.</param>
public sealed record CoreNestingV2RollingWindowMetrics(
    int WindowNumber,
    int NewPartCount,
    int AttemptCount,
    int ActiveSheetCount,
    bool FullStockRetry,
    bool FullStockRetryWon,
    int UsedSheetCountAfter,
    int UnplacedCountAfter,
    TimeSpan Elapsed);
