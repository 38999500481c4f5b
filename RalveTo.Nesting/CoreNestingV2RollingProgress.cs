namespace RalveTo.Nesting;

/// <summary>
/// A synchronous value passed to an optional callback at defined stages of the
/// rolling coordinator's work. Both the nested placement kernel and the production
/// batch pipeline ride on this same typed callback shape.
/// </summary>
/// <param name="Stage">The defined work stage the coordinator just entered.</param>
/// <param name="WindowNumber">
/// The one-based number of the rolling window being processed, or
/// <c>0</c> for stages that belong to the run as a whole rather than a
/// particular window.
/// </param>
/// <param name="WindowCount">
/// The number of rolling windows in this run, when known; or <c>0</c>
/// where it has not been established at that point in the run.
/// </param>
/// <param name="CompletedNewPartCount">
/// Committed new parts across completed windows before the current unit, or the
/// committed batch contribution for a completed batch delta.
/// </param>
/// <param name="TotalNewPartCount">The production mix's total new-part count; or <c>0</c> when not established.</param>
/// <param name="ActiveSheetCount">
/// The running count of distinct sheets the coordinator has committed to at
/// this point, where known; or <c>0</c> otherwise.
/// </param>
public sealed record CoreNestingV2RollingProgress(
    CoreNestingV2RollingProgressStage Stage,
    int WindowNumber,
    int WindowCount,
    int CompletedNewPartCount,
    int TotalNewPartCount,
    int ActiveSheetCount);
