namespace RalveTo.Nesting;

/// <summary>The aggregates a layout is ranked by, taken once from a result.</summary>
public sealed record NestingQualityMetrics(int PlacedCount, int UsedSheetCount, double UsedSheetArea, double Utilization, double Score)
{
    public static NestingQualityMetrics From(PolygonNestingResult result) =>
        new(result.PlacedCount, result.UsedSheetCount, result.UsedSheetArea, result.Utilization, result.Score);
}

/// <summary>Ranks layouts by their quality score: placed parts first, then sheets, concentration and spread.</summary>
public sealed class NestingQualityComparer
{
    public static NestingQualityComparer Instance { get; } = new();

    public bool IsBetter(PolygonNestingResult candidate, PolygonNestingResult incumbent) =>
        candidate.Quality.Score > incumbent.Quality.Score;
}
