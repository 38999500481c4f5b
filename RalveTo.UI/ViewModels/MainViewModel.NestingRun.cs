/*
 * Drives nesting runs from the main view model. It builds a header line in English or Finnish that
 * summarises the effective settings, collects rotation and unplaceable-part permission requests
 * before a run, starts and cancels runs, and formats the remnant and report text. Each developer
 * experiment property rebuilds a command-line style summary whenever its value changes, so the
 * view can show which overrides are active. RenestAsync prevents overlapping runs by checking
 * IsNesting before and after the asynchronous authorization, and it needs a nesting start before
 * it hands off to RenestCoreAsync. StopNesting cancels through the shared _nestingCts.
 */
using RalveTo.Core;
using RalveTo.UI.Localization;
using RalveTo.Nesting;

namespace RalveTo.UI.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Texts.IsEnglish picks one of two branches that build the same line in the same order, so a
    /// change to one branch should be made in the other too. Every length goes through
    /// Measurements.Current, so it follows the current unit and is followed by that unit's symbol.
    /// </summary>
    private string BuildHeaderText(NestingSettings settings)
    {
        if (Texts.IsEnglish)
        {
            // A step of zero or less shows rotation as disabled. Otherwise a step of 5 with
            // refinement and a minimum of 0.25 gives "5° → refinement down to 0.25°". The step
            // keeps one decimal and the minimum keeps two.
            var angles = settings.AngleStepDegrees <= 0
                ? "disabled"
                : $"{settings.AngleStepDegrees:0.#}°" + (settings.AdaptiveAngleRefinement
                    ? $" → refinement down to {settings.MinAngleStepDegrees:0.##}°"
                    : " (no refinement)");
            // The "common tool" wording is used when any sheet row has its own cutting tool
            // selected. Edge margins are the resolved values, listed left, right, bottom, top.
            return $"{(SheetSetup.Any(s => s.SelectedCuttingTool is not null) ? "Common tool" : "Tool")} {Measurements.Current.Number(settings.KerfWidth)} + clearance {Measurements.Current.Number(settings.ToolMargin)} = gap {Measurements.Current.Number(settings.MinGap)} {Measurements.Current.Symbol}  ·  " +
                   $"edges L/R/B/T {Measurements.Current.Number(settings.ResolvedLeftEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedRightEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedBottomEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedTopEdgeMargin)} {Measurements.Current.Symbol}  ·  coarse grid {Measurements.Current.Number(settings.GridStep)} {Measurements.Current.Symbol}  ·  " +
                   $"rotation {angles}  ·  best quality" +
                   (settings.UseImportAlignment ? "  ·  minimum-box alignment (unlocked parts)" : string.Empty);
        }

        // Finnish version of the angle text above, with the same threshold and number formats.
        var anglesFi = settings.AngleStepDegrees <= 0
            ? "ei käännetä"
            : $"{settings.AngleStepDegrees:0.#}°" + (settings.AdaptiveAngleRefinement
                ? $" → tarkennus {settings.MinAngleStepDegrees:0.##}° asti"
                : " (ei tarkennusta)");
        return $"{(SheetSetup.Any(s => s.SelectedCuttingTool is not null) ? "Yhteinen terä" : "Terä")} {Measurements.Current.Number(settings.KerfWidth)} + vara {Measurements.Current.Number(settings.ToolMargin)} = väli {Measurements.Current.Number(settings.MinGap)} {Measurements.Current.Symbol}  ·  " +
               $"reunat V/O/A/Y {Measurements.Current.Number(settings.ResolvedLeftEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedRightEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedBottomEdgeMargin)}/{Measurements.Current.Number(settings.ResolvedTopEdgeMargin)} {Measurements.Current.Symbol}  ·  karkea haku {Measurements.Current.Number(settings.GridStep)} {Measurements.Current.Symbol}  ·  " +
               $"kääntö {anglesFi}  ·  paras laatu" +
               (settings.UseImportAlignment ? "  ·  laatikkosuoristus (syynsuunta vapaa)" : string.Empty);
    }

    /// <summary>
    /// Fire-and-forget entry point for synchronous callers. The returned task is discarded, so
    /// nothing here observes its exceptions.
    /// </summary>
    public void Renest()
    {
        _ = RenestAsync();
    }

    public void RunBenchmark()
    {
    }

    /// <summary>
    /// Each Dev property below stores its value and rebuilds the overrides summary only when
    /// SetProperty reports a real change. For the numeric properties, zero means no override.
    /// </summary>
    public decimal DevSearchSeconds
    {
        get => _devSearchSeconds;
        set
        {
            if (SetProperty(ref _devSearchSeconds, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevPostSeconds
    {
        get => _devPostSeconds;
        set
        {
            if (SetProperty(ref _devPostSeconds, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevRepairSeconds
    {
        get => _devRepairSeconds;
        set
        {
            if (SetProperty(ref _devRepairSeconds, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevPopulation
    {
        get => _devPopulation;
        set
        {
            if (SetProperty(ref _devPopulation, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevGenerations
    {
        get => _devGenerations;
        set
        {
            if (SetProperty(ref _devGenerations, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevMutations
    {
        get => _devMutations;
        set
        {
            if (SetProperty(ref _devMutations, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevPartGap
    {
        get => _devPartGap;
        set
        {
            if (SetProperty(ref _devPartGap, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public decimal DevFragmentationShare
    {
        get => _devFragmentationShare;
        set
        {
            if (SetProperty(ref _devFragmentationShare, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevUseEvolutionarySearch
    {
        get => _devUseEvolutionarySearch;
        set
        {
            if (SetProperty(ref _devUseEvolutionarySearch, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevForcePostImprovement
    {
        get => _devForcePostImprovement;
        set
        {
            if (SetProperty(ref _devForcePostImprovement, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevDisablePostImprovement
    {
        get => _devDisablePostImprovement;
        set
        {
            if (SetProperty(ref _devDisablePostImprovement, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    /// <summary>
    /// This flag is inverted: RefreshDeveloperSummary emits its argument when the value is false,
    /// so its neutral state is true. DevParallelLastSheetCompaction and
    /// DevAdaptivePostPhaseScheduling work the same way.
    /// </summary>
    public bool DevUseImportPairHints
    {
        get => _devUseImportPairHints;
        set
        {
            if (SetProperty(ref _devUseImportPairHints, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevExhaustiveFixedSequences
    {
        get => _devExhaustiveFixedSequences;
        set
        {
            if (SetProperty(ref _devExhaustiveFixedSequences, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevParallelLastSheetCompaction
    {
        get => _devParallelLastSheetCompaction;
        set
        {
            if (SetProperty(ref _devParallelLastSheetCompaction, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevExactGridSearch
    {
        get => _devExactGridSearch;
        set
        {
            if (SetProperty(ref _devExactGridSearch, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public bool DevAdaptivePostPhaseScheduling
    {
        get => _devAdaptivePostPhaseScheduling;
        set
        {
            if (SetProperty(ref _devAdaptivePostPhaseScheduling, value))
            {
                RefreshDeveloperSummary();
            }
        }
    }

    public IReadOnlyList<string> DeveloperSeriesNames { get; }

    /// <summary>
    /// Unlike the Dev properties, changing the series index does not rebuild the summary.
    /// </summary>
    public int DeveloperSeriesIndex
    {
        get => _developerSeriesIndex;
        set => SetProperty(ref _developerSeriesIndex, value);
    }

    public string DeveloperOverridesSummary
    {
        get => _developerOverridesSummary;
        private set => SetProperty(ref _developerOverridesSummary, value);
    }

    /// <summary>
    /// Computed from the summary string and has no backing field, so RefreshDeveloperSummary raises
    /// its change notification itself.
    /// </summary>
    public bool DeveloperOverridesActive => DeveloperOverridesSummary.Length > 0;

    /// <summary>
    /// Builds a space-separated argument list with one term for each active override, in a fixed
    /// order. Seconds, gap and share values are written only when they are positive. Counts are
    /// written only when they are at least 1, and they are cut to an int, so DevPopulation 12.7
    /// gives "--population 12". When every value is neutral the summary is empty and
    /// DeveloperOverridesActive becomes false.
    /// </summary>
    private void RefreshDeveloperSummary()
    {
        var terms = new List<string>();
        if (_devSearchSeconds > 0) terms.Add($"--search-seconds {_devSearchSeconds:0.##}");
        if (_devPostSeconds > 0) terms.Add($"--post-seconds {_devPostSeconds:0.##}");
        if (_devRepairSeconds > 0) terms.Add($"--repair-seconds {_devRepairSeconds:0.##}");
        if (_devPopulation >= 1) terms.Add($"--population {(int)_devPopulation}");
        if (_devGenerations >= 1) terms.Add($"--generations {(int)_devGenerations}");
        if (_devMutations >= 1) terms.Add($"--mutations {(int)_devMutations}");
        if (_devPartGap > 0) terms.Add($"--gap {_devPartGap:0.##}");
        if (_devFragmentationShare > 0) terms.Add($"--fragmentation-share {_devFragmentationShare:0.###}");
        if (_devUseEvolutionarySearch) terms.Add("--deepnest-v2-evolution");
        if (_devForcePostImprovement) terms.Add("--deepnest-v2-force-post");
        if (_devDisablePostImprovement) terms.Add("--deepnest-v2-baseline");
        // These three checks are negated, so each flag adds its argument when it is switched off.
        if (!_devUseImportPairHints) terms.Add("--deepnest-v2-no-pair-hints");
        if (_devExhaustiveFixedSequences) terms.Add("--deepnest-v2-exhaustive-quality");
        if (!_devParallelLastSheetCompaction) terms.Add("--deepnest-v2-sequential-post");
        if (!_devAdaptivePostPhaseScheduling) terms.Add("--deepnest-v2-all-post-phases");
        if (_devExactGridSearch) terms.Add("--deepnest-v2-exact-grid");
        // These three flags are written with an explicit true value instead of as a bare switch.
        if (_devLargeMemory) terms.Add("--large-memory true");
        if (_devGpuPairFiltering) terms.Add("--gpu true");
        if (_devMaximumCpu) terms.Add("--max-cpu true");

        DeveloperOverridesSummary = string.Join(" ", terms);
        OnPropertyChanged(nameof(DeveloperOverridesActive));
    }

    /// <summary>
    /// Sets every override back to its neutral state: zero for numbers, false for ordinary flags,
    /// and true for the three inverted flags. The values go through the properties, so any change
    /// notifications and summary refreshes run as they do for user edits.
    /// </summary>
    public void ResetDeveloperExperimentSettings()
    {
        DevSearchSeconds = 0m;
        DevPostSeconds = 0m;
        DevRepairSeconds = 0m;
        DevPopulation = 0m;
        DevGenerations = 0m;
        DevMutations = 0m;
        DevPartGap = 0m;
        DevFragmentationShare = 0m;
        DevUseEvolutionarySearch = false;
        DevForcePostImprovement = false;
        DevDisablePostImprovement = false;
        DevUseImportPairHints = true;
        DevExhaustiveFixedSequences = false;
        DevParallelLastSheetCompaction = true;
        DevAdaptivePostPhaseScheduling = true;
        DevExactGridSearch = false;
        DevLargeMemory = false;
        DevGpuPairFiltering = false;
        DevMaximumCpu = false;
    }

    public void RunDeepnestComparison()
    {
    }

    public void RunDeepnestComparison20()
    {
    }

    public void RunDeepnestComparison600()
    {
    }

    public void RunHardDeepnestComparison30()
    {
    }

    public void RunHardDeepnestComparison210()
    {
    }

    public void RunHardDeepnestComparison600()
    {
    }

    public void RunComparisonGate()
    {
    }

    public void RunLastSheetRemnantProbe()
    {
    }

    public void RunLastSheetEvacuationProbe()
    {
    }

    public void RunPartTypeDensityProbe()
    {
    }

    public void ShowDeepnestComparison()
    {
    }

    /// <summary>
    /// Builds settings, parts and sheets from the setup rows and drops rows whose Build returns
    /// null. It then runs EmptySheetRotationAdvisor.AnalyzeFit on a thread-pool thread and turns
    /// each result into a request for its setup row. Cancellation is checked before the analysis
    /// and again after it returns.
    /// </summary>
    public async Task<PartFitPermissionRequests> FindPartFitRequestsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var settings = BuildSettings();
        // Each built shape is paired with the row it came from, so results keyed by part Id can be
        // traced back to that row.
        var parts = PartSetup
            .Select(item => (item, shape: item.Build()))
            .Where(entry => entry.shape is not null)
            .Select(entry => (entry.item, shape: entry.shape!))
            .ToArray();
        var sheets = SheetSetup.Select(item => item.Build())
            .Where(definition => definition is not null)
            .Select(definition => definition!)
            .ToArray();
        var analysis = await Task.Run(() => EmptySheetRotationAdvisor.AnalyzeFit(
                parts.Select(entry => entry.shape).ToArray(),
                sheets,
                settings,
                cancellationToken),
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Shape Ids must be unique, because ToDictionary throws on a duplicate key. The indexer
        // lookups below throw if the analysis reports an Id that is not among the built parts.
        var partsById = parts.ToDictionary(entry => entry.shape.Id, entry => entry.item);
        var rotationRequests = analysis.RotationAdvice
            .Select(item => CreateRotationRequest(item, partsById[item.PartId]))
            .ToArray();
        var unplaceableRequests = analysis.UnplaceableParts
            .Select(item => CreateUnplaceableRequest(item, partsById[item.PartId]))
            .ToArray();
        return new PartFitPermissionRequests(rotationRequests, unplaceableRequests);
    }

    /// <summary>
    /// authorizedExtraRotations and excludedPartIds may be null; they are passed unchanged to
    /// RenestCoreAsync.
    /// </summary>
    public async Task RenestAsync(
        IReadOnlyDictionary<string, double>? authorizedExtraRotations = null,
        IReadOnlySet<string>? excludedPartIds = null)
    {
        if (IsNesting)
        {
            return;
        }

        // IsNesting is checked again after the await because a run may have started while
        // authorization was pending. A refused authorization also ends the call without nesting.
        if (!await AuthorizeBetaNestingAsync() ||
            IsNesting)
        {
            return;
        }

        // A null start or an already cancelled token ends the call. The using statement disposes
        // the start after RenestCoreAsync completes or throws.
        using var start = TryBeginNestingStart();
        if (start is null || start.CancellationToken.IsCancellationRequested)
        {
            return;
        }

        await RenestCoreAsync(start.CancellationToken, authorizedExtraRotations, excludedPartIds);
    }

    public void StopNesting()
    {
        // The null-conditional call means this does nothing when no token source exists.
        _nestingCts?.Cancel();
    }

    /// <summary>
    /// Stores the raw area and kind, then sets the display text. An area of zero or less clears the
    /// text. The HasRecoverableRemnant notification is raised on both paths so bound views read it
    /// again.
    /// </summary>
    private void SetRecoverableRemnantText(double areaMm2, SheetRemnantShapeKind kind)
    {
        _recoverableRemnantAreaMm2 = areaMm2;
        _recoverableRemnantKind = kind;
        if (areaMm2 <= 0)
        {
            RecoverableRemnantText = string.Empty;
            OnPropertyChanged(nameof(HasRecoverableRemnant));
            return;
        }

        // Any kind other than LShape is described as rectangular.
        var kindText = kind == SheetRemnantShapeKind.LShape
            ? (Texts.IsEnglish ? "L-shaped" : "L-muotoinen")
            : (Texts.IsEnglish ? "rectangular" : "suorakulmainen");
        RecoverableRemnantText = Texts.IsEnglish
            ? $"Largest recoverable remnant: {Measurements.Current.Area(areaMm2)} ({kindText})"
            : $"Suurin hyötypala: {Measurements.Current.Area(areaMm2)} ({kindText})";
        OnPropertyChanged(nameof(HasRecoverableRemnant));
    }

    private string BuildFullReport(PolygonNestingResult result)
    {
        // The report is the body, then the resource usage section, then the stored time-estimate
        // text, in that order.
        var report = BuildFullReportBody(result);
        return report + ResourceReportFormatter.Format(result.ResourceUsage, Texts.IsEnglish) + _timeEstimateReport;
    }

    /// <summary>
    /// The decimal overload treats a thickness of zero or less as unspecified and shows a dash. The
    /// double overload leaves that decision to ThicknessIdentity.IsSpecified.
    /// </summary>
    private static string ThicknessDisplay(decimal thickness)
        => thickness > 0
            ? Measurements.Current.Length((double)thickness)
            : "—";

    private static string ThicknessDisplay(double thickness)
        => ThicknessIdentity.IsSpecified(thickness)
            ? Measurements.Current.Length(thickness)
            : "—";
}
