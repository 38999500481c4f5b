/*
 * Keeps the main window's editable state: the part and sheet rows, the result sheets, the running
 * flag, the notice line and the summary figures. The constructor applies the saved defaults and
 * rebuilds texts when the language or unit switches. Part rows added through AddImportedPart are
 * watched by OnPartRowChanged, so a change in ordered or nested count or material reruns
 * UpdateStats. UpdateStats derives every total, usage row and area figure from PartSetup and
 * Sheets, so it has to run again after either of them changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using RalveTo.Core;
using RalveTo.UI.Editing;
using RalveTo.UI.Localization;
using RalveTo.UI.Settings;

namespace RalveTo.UI.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Set together with the cancellation source of the nesting slot; both must be clear before
    /// TryBeginNestingStart hands out a new slot.
    /// </summary>
    private bool _isNesting;
    private bool _showAdvancedPartSettings;
    private string _operationNotice = string.Empty;
    private string _headerText = string.Empty;
    private PartSetupItem? _selectedPart;
    private PartSetupItem? _previewPart;
    /// <summary>
    /// Recounted from the part rows by UpdateStats; they are never set anywhere else.
    /// </summary>
    private int _orderedTotal, _nestedTotal, _notFittedTotal;
    /// <summary>
    /// The figures start as "—", and the sheet count as "0", so the window shows placeholders
    /// before any nesting has run.
    /// </summary>
    private string _sheetCountDisplay = "0", _utilizationDisplay = "—", _nestedPartAreaDisplay = "—", _consumedSheetAreaDisplay = "—";
    private string _calculationTimeDisplay = "—", _remnantDisplay = "—", _combinedRemnantsDisplay = "—";
    private string _nestedPartVolumeDisplay = "—", _nestedPartVolumeWarningDisplay = string.Empty, _recoverableRemnantText = string.Empty;
    private bool _hasNestedPartVolume, _isNestedPartVolumePartial;

    public MainViewModel()
    {
        // The user's saved defaults, or one sheet row to fill in, its size empty.
        ApplyUserDefaults(UserDefaultsStore.Load());
        // A language or unit switch raises IsEnglish once, beside its other notifications, so the
        // texts are rebuilt once per switch.
        UiText.Current.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UiText.IsEnglish)) OnTextsChanged(); };
        // Sheets is still empty here, so the sheet count reads 0 and the area and utilization
        // figures stay "—".
        UpdateStats();
    }

    /// <summary>
    /// All labels read from the one shared UiText instance, so a language switch reaches every view
    /// that binds through Texts.
    /// </summary>
    public UiText Texts => UiText.Current;
    public ObservableCollection<PartSetupItem> PartSetup { get; } = [];
    public ObservableCollection<SheetSetupItem> SheetSetup { get; } = [];
    /// <summary>The sheets of the current nesting; empty until a nesting has run.</summary>
    public ObservableCollection<EditableSheet> Sheets { get; } = [];
    public ObservableCollection<UsageRow> UsageRows { get; } = [];

    public bool IsNesting { get => _isNesting; private set => SetProperty(ref _isNesting, value); }
    public bool ShowAdvancedPartSettings { get => _showAdvancedPartSettings; set => SetProperty(ref _showAdvancedPartSettings, value); }
    /// <summary>The settings line under the title.</summary>
    public string HeaderText { get => _headerText; private set => SetProperty(ref _headerText, value); }
    /// <summary>
    /// HasOperationNotice is raised only when the text actually changes, and an empty text hides
    /// the notice.
    /// </summary>
    public string OperationNotice { get => _operationNotice; private set { if (SetProperty(ref _operationNotice, value)) OnPropertyChanged(nameof(HasOperationNotice)); } }
    public bool HasOperationNotice => OperationNotice.Length > 0;

    public PartSetupItem? SelectedPart
    {
        get => _selectedPart;
        set
        {
            // The old row loses its flag before the new one gets it. Choosing the already selected
            // row again therefore ends with its flag true, and at most one row is flagged.
            if (_selectedPart is not null) _selectedPart.IsSelected = false;
            SetProperty(ref _selectedPart, value);
            if (value is not null) value.IsSelected = true;
        }
    }
    /// <summary>The part shown large beside the lists; null when the preview is closed.</summary>
    public PartSetupItem? PreviewPart
    {
        get => _previewPart;
        set
        {
            if (_previewPart is not null) _previewPart.IsPreviewed = false;
            // HasPartPreview is announced only when the previewed row really changes. The
            // IsPreviewed flags move in the same order as in SelectedPart.
            if (SetProperty(ref _previewPart, value)) OnPropertyChanged(nameof(HasPartPreview));
            if (value is not null) value.IsPreviewed = true;
        }
    }
    public bool HasPartPreview => PreviewPart is not null;

    public int OrderedTotal { get => _orderedTotal; private set => SetProperty(ref _orderedTotal, value); }
    public int NestedTotal { get => _nestedTotal; private set => SetProperty(ref _nestedTotal, value); }
    public int NotFittedTotal { get => _notFittedTotal; private set => SetProperty(ref _notFittedTotal, value); }
    public string SheetCountDisplay { get => _sheetCountDisplay; private set => SetProperty(ref _sheetCountDisplay, value); }
    public string UtilizationDisplay { get => _utilizationDisplay; private set => SetProperty(ref _utilizationDisplay, value); }
    public string NestedPartAreaDisplay { get => _nestedPartAreaDisplay; private set => SetProperty(ref _nestedPartAreaDisplay, value); }
    public string ConsumedSheetAreaDisplay { get => _consumedSheetAreaDisplay; private set => SetProperty(ref _consumedSheetAreaDisplay, value); }
    // Figures of the nesting result; they stay "—" until a nesting has run.
    public string CalculationTimeDisplay { get => _calculationTimeDisplay; private set => SetProperty(ref _calculationTimeDisplay, value); }
    public string RemnantDisplay { get => _remnantDisplay; private set => SetProperty(ref _remnantDisplay, value); }
    public string CombinedRemnantsDisplay { get => _combinedRemnantsDisplay; private set => SetProperty(ref _combinedRemnantsDisplay, value); }
    public string NestedPartVolumeDisplay { get => _nestedPartVolumeDisplay; private set => SetProperty(ref _nestedPartVolumeDisplay, value); }
    public string NestedPartVolumeWarningDisplay { get => _nestedPartVolumeWarningDisplay; private set => SetProperty(ref _nestedPartVolumeWarningDisplay, value); }
    public bool HasNestedPartVolume { get => _hasNestedPartVolume; private set => SetProperty(ref _hasNestedPartVolume, value); }
    public bool IsNestedPartVolumePartial { get => _isNestedPartVolumePartial; private set => SetProperty(ref _isNestedPartVolumePartial, value); }
    public string RecoverableRemnantText { get => _recoverableRemnantText; private set => SetProperty(ref _recoverableRemnantText, value); }
    /// <summary>
    /// Follows RecoverableRemnantText: an empty text means no recoverable remnant is shown.
    /// </summary>
    public bool HasRecoverableRemnant => RecoverableRemnantText.Length > 0;

    // Window-wide labels of the sheet rows.
    public string RemoveSheetLabel => Texts["RemoveSheetLabel"];
    public string UseSheetLabel => Texts["UseSheetLabel"];
    public string OverallLabel => Texts["OverallLabel"];
    public string CuttingToolLabel => Texts["CuttingToolLabel"];
    public string EmptyCuttingToolLabel => Texts["EmptyCuttingToolLabel"];
    public string SheetCuttingToolLabel => Texts["SheetCuttingToolLabel"];

    /// <summary>
    /// Passing an empty string clears the notice.
    /// </summary>
    public void ShowOperationNotice(string message) => OperationNotice = message;

    /// <summary>Adds a part row for an imported shape and returns it; its quantity comes from the shape.</summary>
    public PartSetupItem AddImportedPart(PartShape shape, string sourcePath)
    {
        var row = new PartSetupItem(shape, sourcePath);
        // The row is subscribed before it joins the list, so every row in PartSetup that came
        // through here keeps the totals in step.
        row.PropertyChanged += OnPartRowChanged;
        PartSetup.Add(row);
        UpdateStats();
        return row;
    }

    /// <summary>Takes a part row out of the list, with its selection and preview.</summary>
    public void RemovePart(PartSetupItem row)
    {
        // A row that is not in the list is left untouched, so its handler is not detached twice.
        if (!PartSetup.Remove(row)) return;
        row.PropertyChanged -= OnPartRowChanged;
        if (SelectedPart == row) SelectedPart = null;
        // Closing the preview through its property also clears the row's IsPreviewed flag.
        if (PreviewPart == row) ClosePartPreview();
        UpdateStats();
    }

    public void ClosePartPreview() => PreviewPart = null;

    private void OnPartRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties change the totals and usage table; other row edits do no recount.
        if (e.PropertyName is nameof(PartSetupItem.Ordered) or nameof(PartSetupItem.Nested) or nameof(PartSetupItem.Material))
            UpdateStats();
    }

    /// <summary>Numbers the part rows and recounts the totals, the usage table and the area figures.</summary>
    public void UpdateStats()
    {
        // Row numbers are 1-based positions, so removing a row renumbers every row after it.
        for (int i = 0; i < PartSetup.Count; i++) PartSetup[i].Number = i + 1;
        OrderedTotal = PartSetup.Sum(p => p.Ordered);
        NestedTotal = PartSetup.Sum(p => p.Nested);
        NotFittedTotal = PartSetup.Sum(p => p.Missing);

        // The usage table is rebuilt in full from the part rows, in their order.
        UsageRows.Clear();
        foreach (var p in PartSetup)
            UsageRows.Add(new UsageRow(p.Name, p.SourcePath, p.Ordered, Measurements.Current.Size(p.Shape.Width, p.Shape.Height),
                p.Nested, p.Missing, p.Material, p.Nested == 0 ? string.Empty : p.Missing > 0 ? Texts["UsageMissing"] : Texts["UsageDone"]));

        double partArea = PartSetup.Sum(p => p.Nested * p.Shape.Area);
        // Sheet area counts every copy. For example, one 1000 × 500 mm sheet shown × 3 gives
        // 1,500,000 mm², and 600,000 mm² of nested parts against it gives 40.0 %.
        double sheetArea = Sheets.Sum(s => s.Width * s.Height * s.Multiplicity);
        SheetCountDisplay = Sheets.Sum(s => s.Multiplicity).ToString(CultureInfo.CurrentCulture);
        // With no result sheets the area figures show "—" rather than a zero area.
        NestedPartAreaDisplay = Sheets.Count == 0 ? "—" : Measurements.Current.Area(partArea);
        ConsumedSheetAreaDisplay = Sheets.Count == 0 ? "—" : Measurements.Current.Area(sheetArea);
        // The sheetArea > 0 guard keeps the division from running on zero, so utilization stays
        // "—" without sheets.
        UtilizationDisplay = sheetArea > 0 ? (partArea / sheetArea).ToString("P1", CultureInfo.CurrentCulture) : "—";
    }
}
