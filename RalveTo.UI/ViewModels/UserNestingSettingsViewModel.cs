using CommunityToolkit.Mvvm.Input;
using RalveTo.UI.Localization;
using RalveTo.UI.Settings;

namespace RalveTo.UI.ViewModels;

/// <summary>
/// The settings window's values. A change takes effect in the main window at once; Save keeps
/// the settings, tools, unit and sheet rows as the user's defaults for the next start.
/// </summary>
public sealed class UserNestingSettingsViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;
    private bool _isBusy, _hasUserNestingDefaults, _isInchUnits, _isQualityNestingMode, _isCommonLineCombineEnabled,
        _isImportAlignmentEnabled, _isHoleNestingEnabled;
    private decimal _partSpacingMm, _edgeMarginMm, _sheetTrimLeftMm, _sheetTrimRightMm, _sheetTrimTopMm, _sheetTrimBottomMm,
        _rotationStepDegrees;

    public UserNestingSettingsViewModel(MainViewModel owner)
    {
        _owner = owner;
        var d = owner.NestingDefaults;
        (_isQualityNestingMode, _partSpacingMm, _edgeMarginMm, _sheetTrimLeftMm, _sheetTrimRightMm, _sheetTrimBottomMm, _sheetTrimTopMm)
            = (d.UsePowerMode, d.KerfWidth, d.ToolMargin, d.LeftEdgeMargin, d.RightEdgeMargin, d.BottomEdgeMargin, d.TopEdgeMargin);
        (_isCommonLineCombineEnabled, _rotationStepDegrees, _isImportAlignmentEnabled, _isHoleNestingEnabled)
            = (d.CommonLineCombine, d.AngleStep, d.UseImportAlignment, d.AllowHoleNesting);
        _isInchUnits = Measurements.Current.Inches;
        _hasUserNestingDefaults = UserDefaultsStore.Exists;
        RemoveCuttingToolCommand = new RelayCommand<CuttingToolItem>(tool => owner.RemoveCuttingTool(tool!));
    }

    public UiText Strings => UiText.Current;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public bool HasUserNestingDefaults { get => _hasUserNestingDefaults; private set => SetProperty(ref _hasUserNestingDefaults, value); }

    public bool IsInchUnits { get => _isInchUnits; set => Set(ref _isInchUnits, value, nameof(IsMetricUnits)); }
    public bool IsMetricUnits { get => !IsInchUnits; set => IsInchUnits = !value; }
    /// <summary>Quality mode is the power mode of the saved settings.</summary>
    public bool IsQualityNestingMode { get => _isQualityNestingMode; set => Set(ref _isQualityNestingMode, value, nameof(IsFastNestingMode)); }
    public bool IsFastNestingMode { get => !IsQualityNestingMode; set => IsQualityNestingMode = !value; }

    public IReadOnlyList<CuttingToolItem> CuttingTools => _owner.CuttingTools;
    public IRelayCommand<CuttingToolItem> RemoveCuttingToolCommand { get; }

    /// <summary>The common tool's width (the kerf).</summary>
    public decimal PartSpacingMm { get => _partSpacingMm; set => Set(ref _partSpacingMm, value); }
    /// <summary>The clearance added to the tool's width between parts.</summary>
    public decimal EdgeMarginMm { get => _edgeMarginMm; set => Set(ref _edgeMarginMm, value); }
    public decimal SheetTrimLeftMm { get => _sheetTrimLeftMm; set => Set(ref _sheetTrimLeftMm, value); }
    public decimal SheetTrimRightMm { get => _sheetTrimRightMm; set => Set(ref _sheetTrimRightMm, value); }
    public decimal SheetTrimTopMm { get => _sheetTrimTopMm; set => Set(ref _sheetTrimTopMm, value); }
    public decimal SheetTrimBottomMm { get => _sheetTrimBottomMm; set => Set(ref _sheetTrimBottomMm, value); }
    public bool IsCommonLineCombineEnabled { get => _isCommonLineCombineEnabled; set => Set(ref _isCommonLineCombineEnabled, value); }
    public decimal RotationStepDegrees { get => _rotationStepDegrees; set => Set(ref _rotationStepDegrees, value); }
    public bool IsImportAlignmentEnabled { get => _isImportAlignmentEnabled; set => Set(ref _isImportAlignmentEnabled, value); }
    public bool IsHoleNestingEnabled { get => _isHoleNestingEnabled; set => Set(ref _isHoleNestingEnabled, value); }

    /// <summary>Usage data is offered once the beta reports are attached; it goes out only with the enrollment's token.</summary>
    public bool IsUsageTrackingAvailable => _owner.UsageTracker is not null;
    public bool IsUsageTrackingEnabled
    {
        get => _owner.UsageTracker?.Enabled ?? false;
        set { if (_owner.UsageTracker is { } tracker && tracker.Enabled != value) { tracker.Enabled = value; OnPropertyChanged(); } }
    }
    public string UsageTrackingId => string.Empty;

    public void AddCuttingTool() => _owner.AddCuttingTool();

    /// <summary>Keeps the current settings, tools, unit and sheet rows as the user's defaults.</summary>
    public async Task SaveAsync()
    {
        IsBusy = true;
        try { await UserDefaultsStore.SaveAsync(_owner.BuildUserDefaults()); }
        finally { IsBusy = false; }
        HasUserNestingDefaults = true;
    }

    /// <summary>Deletes the saved defaults; the next start takes the built-in settings.</summary>
    public void RemoveDefaults()
    {
        UserDefaultsStore.Remove();
        HasUserNestingDefaults = false;
    }

    /// <summary>Sets a value and hands the whole settings to the main window.</summary>
    private void Set<T>(ref T field, T value, string? alsoChanged = null, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name)) return;
        if (alsoChanged is not null) OnPropertyChanged(alsoChanged);
        _owner.ApplySettings(new UserNestingDefaults(IsQualityNestingMode, PartSpacingMm, EdgeMarginMm, SheetTrimLeftMm,
            SheetTrimRightMm, SheetTrimBottomMm, SheetTrimTopMm, IsCommonLineCombineEnabled, RotationStepDegrees,
            IsImportAlignmentEnabled, IsHoleNestingEnabled), IsInchUnits ? MeasurementUnit.Inches : MeasurementUnit.Millimetres);
    }
}
