using System.Collections.ObjectModel;
using RalveTo.Core;
using RalveTo.UI.Diagnostics.Usage;
using RalveTo.UI.Localization;
using RalveTo.UI.Settings;

namespace RalveTo.UI.ViewModels;

/// <summary>
/// The current nesting settings, the cutting tools, the user's saved defaults, the developer
/// experiment values and usage tracking.
/// </summary>
public partial class MainViewModel
{
    /// <summary>The built-in settings, used while the user has saved no defaults.</summary>
    internal static readonly UserNestingDefaults BuiltInDefaults = new(false, 2m, 2m, 10m, 10m, 10m, 10m, false, 90m,
        NestingSettings.DefaultProductionImportAlignment, true);

    /// <summary>The current settings, in millimetres and degrees; the settings window edits them.</summary>
    private UserNestingDefaults _nestingDefaults = BuiltInDefaults;

    private decimal _devSearchSeconds, _devPostSeconds, _devRepairSeconds, _devPopulation, _devGenerations, _devMutations,
        _devPartGap, _devFragmentationShare;
    private bool _devUseEvolutionarySearch, _devForcePostImprovement, _devDisablePostImprovement, _devExhaustiveFixedSequences,
        _devExactGridSearch, _devLargeMemory, _devGpuPairFiltering, _devMaximumCpu;
    private bool _devUseImportPairHints = true, _devParallelLastSheetCompaction = true, _devAdaptivePostPhaseScheduling = true;
    private int _developerSeriesIndex;
    private string _developerOverridesSummary = string.Empty;
    private UsageTracker? _usageTracker;
    internal UsageTracker? UsageTracker => _usageTracker;

    /// <summary>The common cutting tool's kerf width in millimetres.</summary>
    public decimal KerfWidth => _nestingDefaults.KerfWidth;
    internal UserNestingDefaults NestingDefaults => _nestingDefaults;
    /// <summary>The tools a sheet row can pick instead of the common one; the settings window edits the list.</summary>
    public ObservableCollection<CuttingToolItem> CuttingTools { get; } = [];

    public bool DevLargeMemory { get => _devLargeMemory; set { if (SetProperty(ref _devLargeMemory, value)) RefreshDeveloperSummary(); } }
    public bool DevGpuPairFiltering { get => _devGpuPairFiltering; set { if (SetProperty(ref _devGpuPairFiltering, value)) RefreshDeveloperSummary(); } }
    public bool DevMaximumCpu { get => _devMaximumCpu; set { if (SetProperty(ref _devMaximumCpu, value)) RefreshDeveloperSummary(); } }

    /// <summary>The nesting settings from the current settings.</summary>
    internal NestingSettings BuildSettings()
    {
        var d = _nestingDefaults;
        return new NestingSettings((double)d.KerfWidth, (double)d.LeftEdgeMargin, d.AllowHoleNesting, (double)d.ToolMargin,
            AngleStepDegrees: (double)d.AngleStep, LeftEdgeMargin: (double)d.LeftEdgeMargin, RightEdgeMargin: (double)d.RightEdgeMargin,
            BottomEdgeMargin: (double)d.BottomEdgeMargin, TopEdgeMargin: (double)d.TopEdgeMargin)
        { UseImportAlignment = d.UseImportAlignment };
    }

    /// <summary>Nesting runs are counted for the usage service once the beta reports are attached.</summary>
    private void InitializeBetaUsage() => _usageTracker ??= new UsageTracker();

    /// <summary>The number of finished runs not yet sent to the usage service.</summary>
    public int PendingUsage => _usageTracker?.Pending ?? 0;

    private void RefreshUsageTracking() => OnPropertyChanged(nameof(PendingUsage));

    /// <summary>Adds a sheet row, an empty one that can pick among the cutting tools if none is given.</summary>
    public SheetSetupItem AddSheet(SheetSetupItem? row = null)
    {
        row ??= new SheetSetupItem { AvailableCuttingTools = CuttingTools };
        // The header names the common tool apart once a sheet has a tool of its own.
        row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SheetSetupItem.SelectedCuttingTool)) RefreshHeader(); };
        SheetSetup.Add(row);
        return row;
    }

    /// <summary>Adds a cutting tool with the common tool's width.</summary>
    public CuttingToolItem AddCuttingTool()
    {
        var tool = new CuttingToolItem(Guid.NewGuid().ToString("N"), Texts["NewCuttingTool"], Math.Min(KerfWidth, 100m));
        CuttingTools.Add(tool);
        return tool;
    }

    /// <summary>Takes a tool out of the list; the sheets that used it go back to the common tool.</summary>
    public void RemoveCuttingTool(CuttingToolItem tool)
    {
        CuttingTools.Remove(tool);
        foreach (var row in SheetSetup.Where(row => row.SelectedCuttingTool == tool)) row.SelectedCuttingTool = null;
    }

    /// <summary>
    /// Takes the saved defaults: settings, cutting tools, unit and sheet rows. Without them the
    /// built-in settings hold and the list starts with one empty sheet row.
    /// </summary>
    internal void ApplyUserDefaults(UserDefaultsDocument? document)
    {
        ApplySettings(document?.Settings ?? BuiltInDefaults, document?.DisplayUnit ?? MeasurementUnit.Millimetres);
        CuttingTools.Clear();
        foreach (var tool in document?.CuttingTools ?? []) CuttingTools.Add(new CuttingToolItem(tool.Id, tool.Name, tool.Diameter));
        SheetSetup.Clear();
        foreach (var sheet in document?.Sheets ?? []) AddSheet(SheetSetupItem.FromDefault(sheet, CuttingTools));
        if (SheetSetup.Count == 0) AddSheet();
    }

    /// <summary>The settings window's values take effect; a new unit changes every length shown.</summary>
    internal void ApplySettings(UserNestingDefaults settings, MeasurementUnit unit)
    {
        _nestingDefaults = settings;
        CommonLineCombine = settings.CommonLineCombine;
        RefreshHeader();
        if (Measurements.Current.Unit == unit) return;
        Measurements.Current = new Measurements(unit);
        UiText.Current.RefreshUnits();
    }

    private void RefreshHeader() => HeaderText = BuildHeaderText(BuildSettings());

    /// <summary>The current settings, tools, unit and sheet rows as the user's defaults.</summary>
    internal UserDefaultsDocument BuildUserDefaults() => new(1, _nestingDefaults, [.. SheetSetup.Select(row => row.ToDefault())],
        [.. CuttingTools.Select(t => new UserCuttingTool(t.Id, t.Name, t.Diameter))], Measurements.Current.Unit);

    /// <summary>Labels, row texts and figures read again after a language or unit change.</summary>
    private void OnTextsChanged()
    {
        SetRecoverableRemnantText(_recoverableRemnantAreaMm2, _recoverableRemnantKind);
        if (_lastResult is not null) ShowResultTexts(_lastResult);
        RefreshTexts();
        foreach (var row in PartSetup) row.RefreshTexts();
        foreach (var row in SheetSetup) row.RefreshTexts();
        foreach (var tool in CuttingTools) tool.RefreshUnits();
        RefreshHeader();
        UpdateStats();
    }
}
