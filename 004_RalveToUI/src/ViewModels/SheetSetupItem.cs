namespace RalveTo.UI.ViewModels;

using RalveTo.Core;

/// <summary>
/// One row of the sheets list, with the fields the sheet-row template binds. Lengths are in
/// millimetres; an empty gap uses the common gap.
/// </summary>
public sealed class SheetSetupItem : ViewModelBase
{
    private bool _isSelected = true, _millSelected;
    private decimal? _width, _height, _marginX, _halfSheetGap, _quantity = 1;
    private string _note = string.Empty, _bottomSummary = string.Empty;
    private PartShape? _shape;
    private CuttingToolItem? _selectedCuttingTool;
    private IReadOnlyList<CuttingToolItem> _availableCuttingTools = [];

    /// <summary>Whether the sheet is used in the nesting.</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public decimal? Width { get => _width; set => SetProperty(ref _width, value); }
    public decimal? Height { get => _height; set => SetProperty(ref _height, value); }
    public decimal? MarginX { get => _marginX; set => SetProperty(ref _marginX, value); }
    public decimal? HalfSheetGap { get => _halfSheetGap; set => SetProperty(ref _halfSheetGap, value); }
    public decimal? Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
    public string Note { get => _note; set => SetProperty(ref _note, value ?? string.Empty); }
    public string NoteHint => Localization.UiText.Current["SheetNoteHint"];
    /// <summary>The shaped stock shown above the row while <see cref="MillSelected"/> is set.</summary>
    public bool MillSelected { get => _millSelected; set => SetProperty(ref _millSelected, value); }
    public PartShape? Shape { get => _shape; set => SetProperty(ref _shape, value); }
    public string BottomSummary { get => _bottomSummary; set => SetProperty(ref _bottomSummary, value ?? string.Empty); }
    public IReadOnlyList<CuttingToolItem> AvailableCuttingTools { get => _availableCuttingTools; set => SetProperty(ref _availableCuttingTools, value); }
    public CuttingToolItem? SelectedCuttingTool { get => _selectedCuttingTool; set => SetProperty(ref _selectedCuttingTool, value); }

    /// <summary>
    /// The sheet as the nesting takes it; a sheet that is not used, or whose size is missing,
    /// builds nothing. An empty quantity means one sheet.
    /// </summary>
    public SheetDefinition? Build() => !IsSelected || Width is not > 0 || Height is not > 0 ? null
        : new SheetDefinition((double)Width.Value, (double)Height.Value, (int)(Quantity ?? 1),
            CuttingToolDiameter: SelectedCuttingTool is null ? null : (double)SelectedCuttingTool.Diameter);
}
