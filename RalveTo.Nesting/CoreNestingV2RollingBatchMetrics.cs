namespace RalveTo.Nesting;

/// <summary>
/// Carries the rolling coordinator's measured window count and elapsed time
/// alongside its nested placement diagnostics, while leaving that
/// diagnostics record and its constructors unchanged.
/// </summary>
/// <param name="WindowCount">
/// The number of measured rolling coordinator iterations, counting a placement
/// window or a final-required retry pass. This is not the nested search
/// attempt count.
/// </param>
/// <param name="NewPartsPerWindow">
/// The post-final-retry count of newly ordered parts committed to the visible
/// working result after each measured coordinator iteration.
/// </param>
/// <param name="OrderedPartCount">
/// The number of parts ordered by the production mix for this batch,
/// measured before any placement and recorded verbatim.
/// </param>
/// <param name="DeferredOverproductionCount">
/// <c>OrderedPartCount</c> minus the number of new parts ultimately placed;
/// <c>0</c> when every newly-ordered part fits.
/// </param>
/// <param name="FullStockRetryCount">
/// The number of deferred forced-new-sheet retry passes that were actually
/// executed for an uncertain deferral, success or budget exhaustion.
/// </param>
/// <param name="FullStockRetryWinnerCount">
/// The number of executed retries whose full-stock result was more complete
/// than the active bounded result and was committed.
/// </param>
/// <param name="Elapsed">
/// The total elapsed time for the whole rolling coordinator run.
/// </param>
/// <param name="Windows">
/// The immutable ordered ledger of every measured rolling coordinator
/// iteration, including regular, final-required, and retry passes.
/// </param>
/// <param name="PlacementDiagnostics">
/// The immutable ordered sequence of admitted or rejected placement diagnostics,
/// exactly as carried by each window's diagnostics.
/// </param>
/// <param name="FinalRequiredRetryRequested">
/// The number of final new parts requested from an executed final-required retry
/// pass, or <c>0</c> when no final-required retry pass was executed.
/// </param>
/// <param name="FinalRequiredRetryPlaced">
/// The number of final new parts placed by an executed final-required retry pass,
/// or <c>0</c> when no final-required retry pass was executed.
/// </param>
/// <param name="PeakActiveSheetCount">
/// The peak active sheet count observed across the coordinator's measured
/// passes; never greater than <c>ActiveUsedSheetLimit</c>.
/// </param>
/// <param name="ActiveUsedSheetLimit">
/// The bounded active-sheet limit, normally <c>1</c> or <c>3</c>.
/// </param>
/// <param name="FullStockRetryEnabled">
/// Whether the deferred forced-new-sheet retry was enabled for this batch;
/// <see langword="false"/> when no non-empty parts were ordered.
/// </param>
public sealed record CoreNestingV2RollingBatchMetrics(
    int WindowCount,
    int NewPartsPerWindow,
    int OrderedPartCount,
    int DeferredOverproductionCount,
    int FullStockRetryCount,
    int FullStockRetryWinnerCount,
    int FinalRequiredRetryRequested,
    int FinalRequiredRetryPlaced,
    int PeakActiveSheetCount,
    TimeSpan Elapsed,
    IReadOnlyList<CoreNestingV2RollingWindowMetrics> Windows,
    IReadOnlyList<CoreNestingV2PlacementDiagnostics> PlacementDiagnostics)
{
    /// <summary>
    /// Defaults to 1, the Normal policy's active-sheet limit, so a record built without setting it
    /// reports a single open sheet. Set it with the policy actually used, because
    /// PeakActiveSheetCount is documented as never exceeding this value and a mismatched limit
    /// would make that bound misleading.
    /// </summary>
    public int ActiveUsedSheetLimit { get; init; } = 1;

    /// <summary>
    /// Defaults to false, so only batches that ordered non-empty parts and ran under a
    /// retry-enabled policy should set it. When false, FullStockRetryCount and
    /// FullStockRetryWinnerCount are expected to stay 0, and the winner count can never exceed the
    /// retry count.
    /// </summary>
    public bool FullStockRetryEnabled { get; init; }
}
