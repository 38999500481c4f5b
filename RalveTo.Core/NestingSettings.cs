/*
 * Holds the immutable option set for a nesting run and derives effective values from it: per-side
 * edge margins fall back to EdgeMargin, the remnant-cut tool diameter falls back to KerfWidth, and
 * the minimum gap adds kerf and tool margin. Derived values are recomputed on every read.
 */
namespace RalveTo.Core;

public record NestingSettings(
    double KerfWidth,
    double EdgeMargin,
    bool AllowHoleNesting = true,
    double ToolMargin = 2.0,
    double GridStep = 10.0,
    double AngleStepDegrees = 90.0,
    PlacementStrategy Strategy = PlacementStrategy.LowestPosition,
    bool TryAllStrategies = true,
    bool UseAllSortOrders = true,
    int RandomRestarts = 32,
    int RandomSeed = 12345,
    double ConcavityThreshold = 0.95,
    bool UseExactGridSearch = false,
    bool UseSymmetryReduction = true,
    bool AdaptiveRefinement = true,
    double MinRefineStep = 0.5,
    double RefineSizeFraction = 0.02,
    int MaxRefineLevels = 4,
    int RefineCandidateAngles = 3,
    int AngleRefineLevels = 6,
    double SheetGap = 500.0,
    int MaxSheetInstances = 999_999,
    bool AdaptiveAngleRefinement = false,
    double MinAngleStepDegrees = 0.5,
    bool UseContactPointSearch = false,
    bool UsePartPairing = false,
    double? LeftEdgeMargin = null,
    double? RightEdgeMargin = null,
    double? BottomEdgeMargin = null,
    double? TopEdgeMargin = null,
    double? RemnantCutToolDiameter = null,
    bool EnableProfiling = false,
    bool EnableLocalRepair = false,
    bool UseNfpCandidateSearch = false,
    bool UseEvolutionarySearch = false,
    int EvolutionaryMutationCount = 2)
{
    /// <summary>
    /// Preset with kerf 10, all four side margins pinned to 0, and the multi-strategy, multi-order
    /// and random-restart searches off; every other parameter keeps its default.
    /// </summary>
    public static NestingSettings DeepnestComparisonDefaults { get; } = new(
        KerfWidth: 10.0,
        EdgeMargin: 0.0,
        AllowHoleNesting: true,
        ToolMargin: 2.0,
        GridStep: 10.0,
        AngleStepDegrees: 90.0,
        TryAllStrategies: false,
        UseAllSortOrders: false,
        RandomRestarts: 0,
        LeftEdgeMargin: 0.0,
        RightEdgeMargin: 0.0,
        BottomEdgeMargin: 0.0,
        TopEdgeMargin: 0.0);

    public const bool DefaultProductionImportAlignment = true;

    /// <summary>
    /// A null side margin inherits EdgeMargin, and negatives clamp to 0.
    /// </summary>
    public double ResolvedLeftEdgeMargin => Math.Max(0.0, LeftEdgeMargin ?? EdgeMargin);
    public double ResolvedRightEdgeMargin => Math.Max(0.0, RightEdgeMargin ?? EdgeMargin);
    public double ResolvedBottomEdgeMargin => Math.Max(0.0, BottomEdgeMargin ?? EdgeMargin);
    public double ResolvedTopEdgeMargin => Math.Max(0.0, TopEdgeMargin ?? EdgeMargin);
    /// <summary>
    /// Falls back to KerfWidth and never drops below 0.01, so a zero kerf gives 0.01.
    /// </summary>
    public double ResolvedRemnantCutToolDiameter => Math.Max(0.01, RemnantCutToolDiameter ?? KerfWidth);
    /// <summary>
    /// Example: kerf 10 plus tool margin 2 gives 12.
    /// </summary>
    public double MinGap => Math.Max(0.01, KerfWidth + ToolMargin);
    public double AngleFloor => Math.Max(0.01, MinAngleStepDegrees);
    /// <summary>
    /// Init-only and not a constructor parameter, so it stays false unless set in an object
    /// initializer or a with expression.
    /// </summary>
    public bool UseImportAlignment { get; init; }

    public double RefineFloorFor(double width, double height)
    {
        // Example: 2% of min(300, 800) is 6, below GridStep 10 and above MinRefineStep 0.5, so 6;
        // a 10-unit part gives 0.2, raised to 0.5.
        var fraction = Math.Min(width, height) * RefineSizeFraction;
        return Math.Max(MinRefineStep, Math.Min(GridStep, fraction));
    }
}
