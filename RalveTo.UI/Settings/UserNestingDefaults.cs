namespace RalveTo.UI.Settings;

/// <summary>
/// Nesting settings held in <see cref="UserDefaultsDocument"/>, exposed as a
/// record so that instances compare structurally.
/// </summary>
internal sealed record UserNestingDefaults(
    bool UsePowerMode,
    decimal KerfWidth,
    decimal ToolMargin,
    decimal LeftEdgeMargin,
    decimal RightEdgeMargin,
    decimal BottomEdgeMargin,
    decimal TopEdgeMargin,
    bool CommonLineCombine,
    decimal AngleStep,
    bool UseImportAlignment,
    bool AllowHoleNesting);
