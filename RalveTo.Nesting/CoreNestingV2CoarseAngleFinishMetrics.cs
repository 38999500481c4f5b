namespace RalveTo.Nesting;

/// <summary>
/// Records one sequential recoverable-remnant trial at a coarser angle.
/// </summary>
public sealed record CoarseAngleFinishTrial(
    double AngleStep,
    double Seconds,
    double LastRemnant,
    double LargestRemnant,
    bool Accepted,
    int Attempts);

/// <summary>
/// Captures whether the bounded coarse recoverable-remnant finish was enabled.
/// </summary>
public sealed record CoarseAngleFinishMetrics(
    double Elapsed,
    CoarseAngleFinishTrial[] Trials,
    bool Accepted,
    double SeedRemnant,
    double ResultingRemnant);
