namespace RalveTo.UI.Settings;

/// <summary>
/// One Cutting Tool row: a library tool that can be picked per Sheet Default.
/// </summary>
public sealed record UserCuttingTool(string Id, string Name, decimal Diameter);

/// <summary>
/// Per-user defaults persistence model: nesting settings, Sheet Default rows,
/// <see cref="CuttingTools"/> and <see cref="DisplayUnit"/>.  When not given, the
/// cutting tools are absent and the unit is millimetres.
/// </summary>
internal sealed record UserDefaultsDocument(
    int Version,
    UserNestingDefaults Settings,
    UserSheetDefault[] Sheets,
    UserCuttingTool[]? CuttingTools = null,
    MeasurementUnit DisplayUnit = MeasurementUnit.Millimetres);
