/*
 * Holds the base and allowed rotation angles chosen for nesting, with adaptive and
 * import-alignment flags and a reason.
 */
namespace RalveTo.Nesting;

public sealed record CoreNestingV2RotationAnalysis(
    IReadOnlyList<double> BaseAngles,
    IReadOnlyList<double> AllowedAngles,
    bool UsesAdaptive45,
    bool UsesAdaptive15,
    string Reason)
{
    public bool UsesImportAlignment { get; init; }
    public double ImportAlignmentAngleDegrees { get; init; }
    public double ImportAlignmentAreaReductionRatio { get; init; }

    /// <summary>
    /// Never negative: 4 base and 6 allowed angles give 2, and fewer allowed than base gives 0.
    /// </summary>
    public int AdditionalAngleCount => Math.Max(0, AllowedAngles.Count - BaseAngles.Count);
}
