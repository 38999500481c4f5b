/*
 * Records for nesting-run timing: sampled points with their predicted totals and optional bounds,
 * a standalone prediction, and a completed run whose first sample's prediction is scored against
 * the actual duration.
 */
namespace RalveTo.Nesting;

/// <summary>A sample plus the prediction for the workload at that sample.</summary>
public sealed record NestingTimePoint(
    double ElapsedSeconds,
    long WorkItems,
    double? PredictedSeconds,
    string Basis = "unknown")
{
    public double? LowerSeconds { get; init; }
    public double? UpperSeconds { get; init; }
    public NestingTimeProgress? Progress { get; init; }
    public NestingTimeStageSnapshot? Stages { get; init; }
}

public sealed record NestingTimePrediction(double Seconds, string Basis, int Examples)
{
    public double LowerSeconds { get; init; }
    public double UpperSeconds { get; init; }
}

public sealed record NestingTimeRun(
    NestingTimeJob Job,
    DateTimeOffset FinishedUtc,
    string Outcome,
    double ActualSeconds,
    NestingTimePoint[] Points)
{
    public NestingTimeStageSnapshot? Stages { get; init; }
    /// <summary>
    /// Signed error of the first point's prediction, positive when it overestimates; e.g. predicted
    /// 130, actual 100 gives 30. It is null unless the outcome is "finished" with positive time and
    /// the first point has a prediction.
    /// </summary>
    public double? InitialErrorPercent => Outcome == "finished" && ActualSeconds > 0d
        ? Points.FirstOrDefault()?.PredictedSeconds is { } p ? 100d * (p - ActualSeconds) / ActualSeconds : null
        : null;
    /// <summary>
    /// Inclusive, so exactly 30 or -30 counts as within.
    /// </summary>
    public bool? WithinThirtyPercent => InitialErrorPercent is { } e ? Math.Abs(e) <= 30d : null;
}
