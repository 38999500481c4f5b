namespace RalveTo.UI.Settings;

/// <summary>One row in the on-disk Sheet Default store.</summary>
internal sealed record UserSheetDefault(
    decimal Width,
    decimal Height,
    decimal Thickness,
    int Quantity,
    int Priority,
    bool Enabled,
    string Material,
    string? CuttingToolId = null);
