namespace RalveTo.UI.ViewModels;

using RalveTo.Core;
using RalveTo.UI.Settings;

/// <summary>
/// One row of the sheets list, with the fields the sheet-row template binds (those of
/// <see cref="Settings.UserSheetDefault"/>). Lengths are in millimetres; an empty thickness is a
/// part's default thickness, an empty material takes parts without a material.
/// </summary>
public sealed class SheetSetupItem : ViewModelBase
{
    private bool _isSelected = true, _millSelected;
    private decimal? _width, _height, _thickness, _quantity = 1, _priority = 500;
    private string _material = string.Empty, _bottomSummary = string.Empty;
    private PartShape? _shape;
    private CuttingToolItem? _selectedCuttingTool;
    private IReadOnlyList<CuttingToolItem> _availableCuttingTools = [];

    /// <summary>Whether the sheet is used in the nesting.</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public decimal? Width { get => _width; set => SetProperty(ref _width, value); }
    public decimal? Height { get => _height; set => SetProperty(ref _height, value); }
    public decimal? Thickness { get => _thickness; set => SetProperty(ref _thickness, value); }
    public decimal? Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
    /// <summary>Sheets of a higher priority are used first.</summary>
    public decimal? Priority { get => _priority; set => SetProperty(ref _priority, value); }
    public string Material { get => _material; set => SetProperty(ref _material, value ?? string.Empty); }
    public string MaterialHint => Localization.UiText.Current["SheetMaterialHint"];
    /// <summary>The shaped stock shown above the row while <see cref="MillSelected"/> is set.</summary>
    public bool MillSelected { get => _millSelected; set => SetProperty(ref _millSelected, value); }
    public PartShape? Shape { get => _shape; set => SetProperty(ref _shape, value); }
    public string BottomSummary { get => _bottomSummary; set => SetProperty(ref _bottomSummary, value ?? string.Empty); }
    public IReadOnlyList<CuttingToolItem> AvailableCuttingTools { get => _availableCuttingTools; set => SetProperty(ref _availableCuttingTools, value); }
    public CuttingToolItem? SelectedCuttingTool { get => _selectedCuttingTool; set => SetProperty(ref _selectedCuttingTool, value); }

    /// <summary>
    /// The sheet as the nesting takes it, with this row's cutting tool; a row that is not used,
    /// or whose size is missing, builds nothing.
    /// </summary>
    public SheetDefinition? Build() => !IsSelected || Width is not > 0 || Height is not > 0 ? null
        : new SheetDefinition((double)Width.Value, (double)Height.Value, (int)(Quantity ?? 1), (int)(Priority ?? 500),
            (double?)Thickness ?? PartShape.DefaultThickness, Material, CuttingToolDiameter: (double?)SelectedCuttingTool?.Diameter);

    /// <summary>The row as a saved sheet default.</summary>
    internal UserSheetDefault ToDefault() => new(Width ?? 0, Height ?? 0, Thickness ?? 0, (int)(Quantity ?? 1),
        (int)(Priority ?? 500), IsSelected, Material, SelectedCuttingTool?.Id);

    /// <summary>A row from a saved sheet default, its tool looked up among <paramref name="tools"/>.</summary>
    internal static SheetSetupItem FromDefault(UserSheetDefault sheet, IReadOnlyList<CuttingToolItem> tools) => new()
    {
        Width = sheet.Width > 0 ? sheet.Width : null, Height = sheet.Height > 0 ? sheet.Height : null,
        Thickness = sheet.Thickness > 0 ? sheet.Thickness : null, Quantity = sheet.Quantity, Priority = sheet.Priority,
        IsSelected = sheet.Enabled, Material = sheet.Material, AvailableCuttingTools = tools,
        SelectedCuttingTool = tools.FirstOrDefault(t => t.Id == sheet.CuttingToolId),
    };
}
