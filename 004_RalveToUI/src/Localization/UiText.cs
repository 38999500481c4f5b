using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalveTo.UI.Localization;

public sealed class UiText : ObservableObject
{
    public static UiText Current { get; } = new();
    public static IReadOnlyList<UiLanguageOption> Languages { get; } =
    [
        new(UiLanguage.Finnish, "Suomi"), new(UiLanguage.English, "English")
    ];

    private UiLanguage _language = UiLanguage.English;
    public UiLanguage Language
    {
        get => _language;
        // Indexer and Keys notifications make every bound label re-read its text; nothing is
        // raised when the language is unchanged.
        set { if (!SetProperty(ref _language, value)) return; OnPropertyChanged(nameof(IsEnglish)); OnPropertyChanged("Item[]"); OnPropertyChanged(nameof(Keys)); }
    }

    /// <summary>
    /// Called after a unit switch, since labels depend on Measurements.Current rather than on a
    /// property here.
    /// </summary>
    public void RefreshUnits() { OnPropertyChanged(nameof(IsEnglish)); OnPropertyChanged("Item[]"); }

    /// <summary>
    /// Rewrites catalog text for units. The first three checks run even in metric mode; everything
    /// after the Inches test only applies when inches are active.
    /// </summary>
    private string L(string key, string text)
    {
        if (key == "button.inches") return IsEnglish ? "Inches" : "Tuumat";
        if (key == "uilan.mm") return IsEnglish ? "Millimeters" : "Millimetrit";
        // These labels append the current unit symbol instead of swapping wording, so they read
        // correctly in either unit system.
        if (key is "check.inches_mm" or "check.inches_mm_option" or "checkinches") return text + " (" + Measurements.Current.Symbol + ")";
        if (!Measurements.Current.Inches) return text;
        if (key is "small_parts_arrangement.PE_BIG_ARRANGMENT" or "tiny_parts_move.CHECK_SHAPES_ARE_TOO_BIG_FOR_ENABLED_BIG_PART_ARRANGEMENT" or
            "tooltip.uilan.rb_128_pt" or "ls.check.inches" or "small_parts_arrangement.PE_JARJESTELY_PIENILLE" or "tiny_parts_move.CHECK_SHAPES_ARE_TOO_SMALL_FOR_DISABLED_BIG_PART_ARRANGEMENT" or
            "check.inches_precision" or "check.inches_precision_n2" or "tinypartdistance.CHECK_SPACING" or "spaceforpart.CHECK_SPACE_FOR_PART" or
            "spaceforpart.CHECK_THE_SPACING" or "spaceforpart.MoveToSpace")
            return Regex.Replace(text, "\\bmm\\b", "in").Replace("MM\u00b2", "in\u00b2").Replace("mm", "in");
        // The "mm²" replace must precede the plain "mm" replace, or "mm²" would become "in²" only
        // by accident of the later pass.
        if (key is "emptyerror.part_name" or "button.part_name" or "header.part_name" or "header.part_none" or
            "tooltip.uilan.part_is_named_sama_kuin_entinen")
            return text.Replace("mm\u00b2", "in\u00b2").Replace("mm", "in");
        // "10 mm" is replaced before "1 mm" because "1 mm" would otherwise also match inside "10
        // mm".
        if (key == "check.millimeters") return text.Replace("10 mm", Measurements.Current.Length(10.0)).Replace("1 mm", Measurements.Current.Length(1.0));
        if (key is "button.64" or "button.principle_32px_width_22_4") return text.Replace("2.6", "2.0").Replace("mm", "in");
        if (key == "button.check.inches") return text.Replace("MM\u00b2", "in\u00b2").Replace("mm\u00b2", "in\u00b2").Replace("mm", "in");
        return text;
    }

    public bool IsEnglish => Language == UiLanguage.English;
    public IEnumerable<string> Keys => Finnish.Keys;
    /// <summary>
    /// A missing key yields "[key]" so gaps show on screen; L still runs on that placeholder, so
    /// unit rewrites can apply to it.
    /// </summary>
    public string this[string key] => L(key, (IsEnglish ? English : Finnish).TryGetValue(key, out string? value) ? value : $"[{key}]");
    public string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);
    public string PartName(string originalName) => originalName;
    public string PartId(string id) => id;
    public string TranslateEmbeddedPartNames(string text) => text;

    private static readonly IReadOnlyDictionary<string, string> Finnish = new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ImportDxf"] = "Import DXF",
        ["Nest"] = "Nest",
        ["Stop"] = "Stop",
        ["Export"] = "Export",
        ["Settings"] = "Settings",
        ["SaveJob"] = "Save job",
        ["OpenJob"] = "Open job",
        ["JobFiles"] = "Job files",
        ["JobSaved"] = "Job saved: {0}",
        ["JobSaveFailed"] = "The job could not be saved: {0}",
        ["JobOpenFailed"] = "The job {0} could not be opened; the current work is unchanged. {1}",
        ["RecoveryTitle"] = "Restore the last nesting?",
        ["RecoveryPrompt"] = "The program did not close normally last time. Restore the nesting that was in progress?",
        ["Restore"] = "Restore",
        ["Orders"] = "Orders",
        ["OpenOrder"] = "Open order…",
        ["OrderFiles"] = "Order files",
        ["OrderOpenFailed"] = "The order {0} could not be opened: {1}",
        ["OrderLineChoice"] = "{0} · {1} {2}/{3} · ordered {4}, remaining {5}",
        ["LoadOrderLines"] = "Load remaining quantities",
        ["OrderProduction"] = "Order production",
        ["OrderProductionLine"] = "{0} · {1} {2}/{3}: {4} of {5} pcs on the sheets",
        ["NoOrderLoaded"] = "No order lines are loaded.",
        ["Info"] = "Info",
        ["BetaActivation"] = "Beta activation",
        ["BetaDocuments"] = "Beta documents",
        ["LocalReports"] = "Local reports",
        ["ShowAdvancedPartSettings"] = "Advanced part settings",
        ["OrderedTotal"] = "Ordered",
        ["NestedTotal"] = "Placed",
        ["NotFittedTotal"] = "Missing",
        ["SheetCount"] = "Sheets",
        ["Utilization"] = "Utilization",
        ["Parts"] = "Parts",
        ["PartColumn"] = "Part",
        ["PlacedColumn"] = "Placed",
        ["QuantityColumn"] = "Quantity",
        ["MinQuantityColumn"] = "Min",
        ["MaxQuantityColumn"] = "Max",
        ["PriorityColumn"] = "Priority",
        ["PartSpacingColumn"] = "Gap",
        ["FlipColumn"] = "Flip",
        ["RotationsColumn"] = "Rotations",
        ["OptionalColumn"] = "Opt.",
        ["ChoiceGroupColumn"] = "Group",
        ["ChoiceNameColumn"] = "Choice",
        ["RemoveToolTip"] = "Remove this part from the list",
        ["DefaultPlaceholder"] = "default",
        ["FlipToolTip"] = "Allow flipped copies",
        ["OptionalToolTip"] = "Optional: the part may be left out",
        ["ChoiceToolTip"] = "Parts with the same choice name are alternatives",
        ["PreviewToolTip"] = "Show the part larger",
        ["ClosePreview"] = "Close the preview",
        ["PartImportRepaired"] = "Repaired on import",
        ["PartImportWarnings"] = "Import warnings",
        ["PartImportStatusToolTip"] = "What the DXF import reported for this part",
        ["SheetsTitle"] = "Sheets",
        ["SheetWidthColumn"] = "Width",
        ["SheetHeightColumn"] = "Height",
        ["SheetThicknessColumn"] = "Thickness",
        ["SheetQuantityColumn"] = "Qty",
        ["SheetPriorityColumn"] = "Priority",
        ["SheetMaterialColumn"] = "Material",
        ["AddSheet"] = "Add sheet",
        ["SheetMaterialHint"] = "The sheet's material; empty takes parts without a material",
        ["RemoveSheetLabel"] = "Remove this sheet",
        ["UseSheetLabel"] = "Use this sheet in the nesting",
        ["OverallLabel"] = "common",
        ["CuttingToolLabel"] = "Cutting tool",
        ["EmptyCuttingToolLabel"] = "Common cutting tool",
        ["SheetCuttingToolLabel"] = "Cutting tool for this sheet",
        ["UsageTitle"] = "Usage",
        ["UsageName"] = "Part",
        ["UsageQuantity"] = "Quantity",
        ["UsageDimensions"] = "Size",
        ["UsagePlaced"] = "Placed",
        ["UsageRemaining"] = "Missing",
        ["UsageMaterial"] = "Material",
        ["UsageStatus"] = "Status",
        ["UsageMissing"] = "missing",
        ["UsageDone"] = "done",
        ["ResultSheetsTitle"] = "Nested sheets",
        ["CalculationReport"] = "Calculation report",
        ["FullReport"] = "Full report",
        ["CalculationTime"] = "Calculation",
        ["PartFitTitle"] = "Parts that do not fit as set",
        ["PartFitRotations"] = "These parts fit on an empty sheet only when turned to another angle. Allow that angle:",
        ["PartFitUnplaceable"] = "These parts fit on no enabled sheet. Leave them out of this nesting:",
        ["PartFitAllow"] = "Allow and nest",
        ["Cancel"] = "Cancel",
        ["Close"] = "Close",
        ["CancelImport"] = "Cancel import",
        ["CancelImportTip"] = "Stop importing after the current file",
        ["CancellingImport"] = "Cancelling import…",
        ["ConflictApplyAll"] = "Do the same for the remaining files",
        ["ConflictExplain"] = "This file could not be imported. Skip it, stop the import here, or cancel the whole import.",
        ["TipConflictApplyAll"] = "Use this choice for every following file that cannot be imported",
        ["DxfBatchTitle"] = "DXF import report",
        ["DxfErrorTitle"] = "DXF import error",
        ["ImportingDxf"] = "Importing DXF files",
        ["FileProgress"] = "File {0} of {1}",
        ["TipConflictCancel"] = "Cancel the whole import; no part of this batch is added",
        ["TipConflictStop"] = "Stop here and keep the parts imported so far",
        ["TipConflictSkip"] = "Leave this file out and go on with the next one",
        ["DxfReportImported"] = "Imported: {0}",
        ["DxfReportRepaired"] = "Imported with repairs: {0}",
        ["DxfReportSkipped"] = "Skipped: {0}",
        ["DxfReportNotImported"] = "Not imported: {0}",
        ["DxfReportStopped"] = "Import stopped; the remaining files were not read.",
        ["DxfReportCancelled"] = "Import cancelled; no parts were added.",
        ["UpdateChecking"] = "Checking for updates…",
        ["UpdateProgressTitle"] = "Update",
        ["CommonLineApprovalRequired"] = "The common-line export is no longer current. Approve the common lines again.",
        ["CommonLineExport"] = "Common-line DXF",
        ["CommonLineExportWarning"] = "Shared cut lines: check them before cutting.",
        ["ExportAllSheetLayouts"] = "All nestings in one file",
        ["ExportConfirm"] = "Export",
        ["ExportDialogText"] = "Choose what to write and how the nestings are laid out in the files.",
        ["ExportDialogTitle"] = "Export",
        ["ExportDxfAndPdf"] = "DXF and PDF",
        ["ExportDxfLayout"] = "DXF",
        ["ExportFilesLabel"] = "Files",
        ["ExportPdfProductionReport"] = "PDF production report",
        ["ExportPerSheetLayout"] = "One file per nesting",
        ["ExportNothing"] = "Nothing to export yet: nest the parts first.",
        ["ExportWritten"] = "Files written ({0}): {1}",
        ["ApproveCommonLines"] = "Approve common lines",
        ["TipCancel"] = "Close without exporting",
        ["TipCombinedFile"] = "Every nesting on its own layer in one DXF file",
        ["TipSeparateFiles"] = "One DXF file per nesting, named Name_Index.dxf",
        ["UserSettingsTitle"] = "Nesting settings",
        ["UserSettingsDescription"] = "These defaults are used for new jobs and new sheet rows.",
        ["MeasurementUnits"] = "Units",
        ["MeasurementUnitsHint"] = "Lengths are stored in millimetres; inches only change what is shown.",
        ["NestingPerformanceMode"] = "Nesting mode",
        ["NestingPerformanceModeTooltip"] = "Fast gives a result sooner; quality searches longer.",
        ["NestingPerformanceModeHint"] = "Quality mode can take much longer on large jobs.",
        ["PerformanceModeFast"] = "Fast",
        ["PerformanceModeQuality"] = "Quality",
        ["PartSpacing"] = "Tool width",
        ["PartSpacingTooltip"] = "Width of the common cutting tool's cut (kerf)",
        ["EdgeMargin"] = "Clearance",
        ["EdgeMarginTooltip"] = "Space left between parts beyond the tool's width",
        ["SheetTrimLeft"] = "Trim left",
        ["SheetTrimLeftTooltip"] = "Unusable strip at the sheet's left edge",
        ["SheetTrimRight"] = "Trim right",
        ["SheetTrimRightTooltip"] = "Unusable strip at the sheet's right edge",
        ["SheetTrimTop"] = "Trim top",
        ["SheetTrimTopTooltip"] = "Unusable strip at the sheet's top edge",
        ["SheetTrimBottom"] = "Trim bottom",
        ["SheetTrimBottomTooltip"] = "Unusable strip at the sheet's bottom edge",
        ["PartRotation"] = "Part rotation",
        ["RotationStep"] = "Rotation step",
        ["RotationStepTooltip"] = "Angle step tried when rotating parts",
        ["RotationPerformanceWarning"] = "Small rotation steps make nesting much slower.",
        ["AdvancedOptions"] = "Advanced",
        ["HoleNesting"] = "Nest parts inside holes",
        ["HoleNestingTooltip"] = "Small parts may be placed inside the holes of larger parts",
        ["ImportAlignment"] = "Align parts by their smallest box",
        ["ImportAlignmentTooltip"] = "Turns unlocked parts to their minimum bounding box on import",
        ["CommonLineCombine"] = "Combine common lines",
        ["CommonLineCombineHint"] = "Neighbouring straight edges can share one cut.",
        ["CuttingTools"] = "Cutting tools",
        ["CuttingToolsHint"] = "Tools that sheets can use instead of the common tool.",
        ["AddCuttingTool"] = "Add tool",
        ["NewCuttingTool"] = "Tool",
        ["CuttingToolDiameterTip"] = "Tool diameter",
        ["RemoveCuttingToolTip"] = "Remove this tool",
        ["SaveNestingDefaults"] = "Save defaults",
        ["SaveNestingDefaultsTooltip"] = "Save these settings as your defaults",
        ["RemoveNestingDefaults"] = "Remove defaults",
        ["RemoveNestingDefaultsTooltip"] = "Go back to the built-in settings",
        ["NestingDefaultsSaved"] = "Saved. The next start begins with these settings and sheets.",
        ["NestingDefaultsRemoved"] = "Removed. The next start begins with the built-in settings.",
        ["UsageTrackingTitle"] = "Usage data",
        ["UsageTrackingDescription"] = "Anonymous usage counts help improve the program.",
        ["UsageTrackingOptIn"] = "Send anonymous usage data",
        ["UsageTrackingIdLabel"] = "Usage ID",
        ["UsagePrivacyDetails"] = "Privacy details",
    };
}
