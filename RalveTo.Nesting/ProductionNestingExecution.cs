/*
 * Records that carry one nesting run's outcome for diagnostics: the placement result, whether the
 * core V2 path ran or why it fell back, preprocessing metrics and the largest recoverable remnant.
 * Optional metric groups are attached through init-only properties and stay null when omitted,
 * while finish telemetry nests per-sheet rows inside an aggregate record.
 */
namespace RalveTo.Nesting;

/// <summary>Explicit compatibility-scope execution result used by diagnostics and native acceptance tools.</summary>
public sealed record ProductionNestingExecution(
    PolygonNestingResult Result,
    bool UsedCoreNestingV2,
    string FallbackReason,
    CoreNestingV2PreprocessingMetrics Preprocessing,
    double LargestRecoverableRemnantArea = 0,
    SheetRemnantShapeKind LargestRecoverableRemnantKind = SheetRemnantShapeKind.None,
    CoreNestingV2SearchOptions? SearchOptions = null,
    PocketReservationMetrics? PocketReservations = null)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer and is null
    /// otherwise.
    /// </summary>
    public GuardedAssemblyStripMetrics? GuardedAssemblyStrips { get; init; }

    public PackingFinishMetrics? PackingFinish { get; init; }
}

/// <summary>One measured used-sheet finish row or an aggregate row.</summary>
public sealed record SheetFinishRow(
    int SheetIndex,
    int Parts,
    int Proposals,
    bool Accepted,
    double Seconds,
    string Method)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it defaults to zero unless set in an
    /// initializer.
    /// </summary>
    public long PlacementMemoHits { get; init; }

    public long PlacementMemoSavedPositions { get; init; }
}

/// <summary>Finish telemetry across the used-sheet set.</summary>
public sealed record PackingFinishMetrics(
    double Seconds,
    bool LongStripsAccepted,
    int SheetsSaved,
    SheetFinishRow[] Sheets,
    string Scope = "all used sheets")
{

    /// <summary>
    /// Defaults to zero when not supplied in an initializer.
    /// </summary>
    public int TopLeftSettledSheets { get; init; }

    public MixedSheetFinishMetrics? MixedSheets { get; init; }

    public PairGeometryWorkStatistics? PairGeometryCache { get; init; }

    public TerminalPairRepackMetrics? TerminalPair { get; init; }
}
