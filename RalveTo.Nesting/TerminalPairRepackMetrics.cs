namespace RalveTo.Nesting;

/// <summary>Detailed result data for one optional sheet-pair repair experiment.</summary>
public sealed record TerminalPairRepackMetrics(
  TimeSpan Elapsed,
  int Attempts,
  int CompletedProposals,
  bool Accepted,
  int[] SelectedSheetIndexes,
  int SheetsSaved,
  string SkipReason)
{
  /// <summary>Exact seconds computed by the deterministic finish scheduler after repair, including arrangement.</summary>
  public double FinalFinishSeconds { get; init; }
  /// <summary>Independent decision of whether the repaired full-execution finish is accepted.</summary>
  public bool FinalFinishAccepted { get; init; }
  /// <summary>Total raw remnant area in the two selected sheets, used as a second-stage waterfall tie-breaker.</summary>
  public double RawPairTotalRemnantArea { get; init; }
  /// <summary>Largest raw remnant area in the two selected sheets, used as a later waterfall tie-breaker.</summary>
  public double RawPairLargestRemnantArea { get; init; }
}

/// <summary>Why a terminal pair repack ran or was skipped, as stored in the metrics.</summary>
internal static class TerminalPairRepackSkipReason
{
  internal const string Disabled = nameof(Disabled);
  internal const string IneligibleWorkload = nameof(IneligibleWorkload);
  internal const string RepeatedSetCopies = nameof(RepeatedSetCopies);
  internal const string NoTerminalBoundaryPair = nameof(NoTerminalBoundaryPair);
  internal const string Evaluated = nameof(Evaluated);
}
