using RalveTo.Core;
using RalveTo.UI.Diagnostics.Usage;
using RalveTo.UI.Settings;

namespace RalveTo.UI.ViewModels;

/// <summary>The current nesting settings, the developer experiment values and usage tracking.</summary>
public partial class MainViewModel
{
    /// <summary>The current settings, in millimetres and degrees; the settings window edits them.</summary>
    private UserNestingDefaults _nestingDefaults = new(false, 2m, 2m, 10m, 10m, 10m, 10m, false, 90m,
        NestingSettings.DefaultProductionImportAlignment, true);

    private decimal _devSearchSeconds, _devPostSeconds, _devRepairSeconds, _devPopulation, _devGenerations, _devMutations,
        _devPartGap, _devFragmentationShare;
    private bool _devUseEvolutionarySearch, _devForcePostImprovement, _devDisablePostImprovement, _devExhaustiveFixedSequences,
        _devExactGridSearch, _devLargeMemory, _devGpuPairFiltering, _devMaximumCpu;
    private bool _devUseImportPairHints = true, _devParallelLastSheetCompaction = true, _devAdaptivePostPhaseScheduling = true;
    private int _developerSeriesIndex;
    private string _developerOverridesSummary = string.Empty;
    private UsageTracker? _usageTracker;

    /// <summary>The common cutting tool's kerf width in millimetres.</summary>
    public decimal KerfWidth => _nestingDefaults.KerfWidth;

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
}
