/*
 * Holds one imported part as an editable row of the parts list. The constructor copies the shape's
 * quantity, priority, tolerances, material, thickness and grouping into backing fields. The
 * setters raise change notifications for the values derived from them, and Build turns the edited
 * values back into a new shape for the nesting. Quantity, Plus and Minus feed MinQuantity and
 * MaxQuantity, and Quantity and Nested feed the placed counts and their brush, so each of those
 * setters re-announces its dependants. PartRowLabels gives every row one shared set of tool-tip
 * texts that is read again when the language changes.
 */
namespace RalveTo.UI.ViewModels;

using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalveTo.Core;
using RalveTo.UI.Localization;

/// <summary>
/// One row of the parts list: an imported part and the settings the user gives it. Quantities are
/// decimals for the numeric inputs; the tolerances are kept as Plus/Minus and shown as min/max.
/// </summary>
public sealed class PartSetupItem : ViewModelBase
{
    /// <summary>
    /// The brushes are static and immutable, so every row shares one instance of each: the
    /// selected-row fill, the preview fill and border, and the unselected preview frame.
    /// </summary>
    private static readonly IBrush SelectedBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE3F2FD));
    private static readonly IBrush PreviewBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFBBDEFB));
    private static readonly IBrush PreviewBorder = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1976D2));
    private static readonly IBrush FrameBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFD6DAE0));
    /// <summary>
    /// These three colour the placed count: nothing placed, some copies missing, or all placed.
    /// </summary>
    private static readonly IBrush NoneBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF808080));
    private static readonly IBrush MissingBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC62828));
    private static readonly IBrush DoneBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2E7D32));

    /// <summary>
    /// The quantity is nullable because the numeric input can be cleared, and every reader here
    /// treats null as zero.
    /// </summary>
    private decimal? _quantity;
    private decimal _priority, _plus, _minus, _thickness, _groupWasteAllowance;
    /// <summary>
    /// Unlike most fields, the spacing, choice group, flip, rotations and choice name are not taken
    /// from the shape; they start null, false or empty.
    /// </summary>
    private decimal? _partSpacing, _choiceGroup;
    private bool _flip, _isOptional, _grainLocked, _requireSameSheet, _importWasRepaired, _importHasWarnings;
    private bool _isSelected, _isPreviewed;
    private string _rotations = string.Empty, _choiceName = string.Empty, _material, _priorityGroup;
    /// <summary>
    /// Both start at zero and change only through the Number and Nested setters.
    /// </summary>
    private int _number, _nested;

    public PartSetupItem(PartShape shape, string sourcePath)
    {
        Shape = shape;
        SourcePath = sourcePath;
        _quantity = shape.Quantity;
        _priority = shape.Priority;
        _plus = shape.PlusTolerance;
        _minus = shape.MinusTolerance;
        _isOptional = shape.IsOptional;
        _grainLocked = shape.GrainLocked;
        // The shape's double thickness is held as a decimal for the numeric input; Build casts it
        // back.
        _thickness = (decimal)shape.Thickness;
        _material = shape.Material;
        _priorityGroup = shape.PriorityGroup;
        // Only RequireSameSheet reads as true. Build later maps a cleared checkbox back to the
        // shape's own mode or to PreferSameSheet.
        _requireSameSheet = shape.GroupingMode == PartGroupingMode.RequireSameSheet;
        _groupWasteAllowance = (decimal)shape.GroupWasteAllowancePercent;
    }

    public PartShape Shape { get; }
    public string SourcePath { get; }
    /// <summary>
    /// PartId and Name both return Shape.Id.
    /// </summary>
    public string PartId => Shape.Id;
    public string Name => Shape.Id;
    public string PathName => Path.GetFileName(SourcePath);
    /// <summary>
    /// Every row returns the same instance, so the tool-tip texts are refreshed once for all rows.
    /// </summary>
    public PartRowLabels Labels => PartRowLabels.Shared;

    /// <summary>The row's position in the list, from 1.</summary>
    public int Number { get => _number; set { if (SetProperty(ref _number, value)) OnPropertyChanged(nameof(PartNumberText)); } }
    /// <summary>
    /// Number's setter raises a change for this text because it is derived from Number alone.
    /// </summary>
    public string PartNumberText => Number.ToString(CultureInfo.CurrentCulture);
    public string PartCode => ViewModels.PartCode.Format(Number);

    public decimal? Quantity
    {
        get => _quantity;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change.
            if (!SetProperty(ref _quantity, value)) return;
            OnPropertyChanged(nameof(MinQuantity)); OnPropertyChanged(nameof(MaxQuantity)); RefreshCounts();
        }
    }
    /// <summary>
    /// A null quantity or input counts as 0. With Quantity 10 and Minus 3, the getter gives 7.
    /// Setting 12 stores Minus = max(0, 10 − 12) = 0, so the minimum reads back as 10.
    /// </summary>
    public decimal? MinQuantity { get => Math.Max(0, (Quantity ?? 0) - Minus); set => Minus = Math.Max(0, (Quantity ?? 0) - (value ?? 0)); }
    /// <summary>
    /// With Quantity 10 and Plus 2, the getter gives 12. Setting 8 stores Plus = max(0, 8 − 10) =
    /// 0, so the maximum reads back as 10.
    /// </summary>
    public decimal? MaxQuantity { get => (Quantity ?? 0) + Plus; set => Plus = Math.Max(0, (value ?? 0) - (Quantity ?? 0)); }
    /// <summary>
    /// A direct tolerance change re-announces only its own bound; Quantity's setter announces both
    /// bounds.
    /// </summary>
    public decimal Plus { get => _plus; set { if (SetProperty(ref _plus, value)) OnPropertyChanged(nameof(MaxQuantity)); } }
    public decimal Minus { get => _minus; set { if (SetProperty(ref _minus, value)) OnPropertyChanged(nameof(MinQuantity)); } }
    public decimal Priority { get => _priority; set => SetProperty(ref _priority, value); }
    /// <summary>Own gap for this part in millimetres; null uses the common gap.</summary>
    public decimal? PartSpacing { get => _partSpacing; set => SetProperty(ref _partSpacing, value); }
    public bool Flip { get => _flip; set => SetProperty(ref _flip, value); }
    /// <summary>
    /// Null from a cleared text box is stored as an empty string, as in the other string setters.
    /// </summary>
    public string Rotations { get => _rotations; set => SetProperty(ref _rotations, value ?? string.Empty); }
    public bool IsOptional { get => _isOptional; set => SetProperty(ref _isOptional, value); }
    public decimal? ChoiceGroup { get => _choiceGroup; set => SetProperty(ref _choiceGroup, value); }
    public string ChoiceName { get => _choiceName; set => SetProperty(ref _choiceName, value ?? string.Empty); }
    public string ChoiceToolTip => UiText.Current["ChoiceToolTip"];
    public string Material { get => _material; set => SetProperty(ref _material, value ?? string.Empty); }
    public decimal Thickness { get => _thickness; set => SetProperty(ref _thickness, value); }
    public bool GrainLocked { get => _grainLocked; set => SetProperty(ref _grainLocked, value); }
    public string PriorityGroup { get => _priorityGroup; set => SetProperty(ref _priorityGroup, value ?? string.Empty); }
    public bool RequireSameSheet { get => _requireSameSheet; set => SetProperty(ref _requireSameSheet, value); }
    public decimal GroupWasteAllowance { get => _groupWasteAllowance; set => SetProperty(ref _groupWasteAllowance, value); }
    /// <summary>The library part this row's shape is, when it came from the shape library.</summary>
    public Library.PartReference? LibraryReference { get; set; }
    /// <summary>The order line this row was loaded from; null for a row not loaded from an order.</summary>
    public Orders.OrderReference? OrderReference { get; set; }

    /// <summary>Copies requested: the quantity as a whole number.</summary>
    public int Ordered => (int)(Quantity ?? 0);
    /// <summary>Copies the current nesting placed.</summary>
    public int Nested { get => _nested; set { if (SetProperty(ref _nested, value)) RefreshCounts(); } }
    /// <summary>
    /// Missing is derived from PartAccounting.NotFitted, given the whole-number request and the
    /// placed count.
    /// </summary>
    public int Missing => PartAccounting.NotFitted(Ordered, Nested);
    public string PlacedText => Nested.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// Ordered truncates the quantity, so 2.7 requested is shown and built as 2.
    /// </summary>
    public string RequestedText => Ordered.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// Nested 0 always gives NoneBrush, even when copies are missing. Otherwise MissingBrush
    /// applies while Missing is above 0, and DoneBrush applies once it is not.
    /// </summary>
    public IBrush PlacedBrush => Nested == 0 ? NoneBrush : Missing > 0 ? MissingBrush : DoneBrush;

    /// <summary>
    /// Either import flag changing re-announces the status text and its visibility.
    /// </summary>
    public bool ImportWasRepaired { get => _importWasRepaired; set { if (SetProperty(ref _importWasRepaired, value)) RefreshStatus(); } }
    public bool ImportHasWarnings { get => _importHasWarnings; set { if (SetProperty(ref _importHasWarnings, value)) RefreshStatus(); } }
    /// <summary>
    /// Warnings take precedence: a part that was both repaired and warned shows only the warnings
    /// text. Neither flag gives an empty string, which HasStatusText turns into false.
    /// </summary>
    public string StatusText => ImportHasWarnings ? UiText.Current["PartImportWarnings"]
        : ImportWasRepaired ? UiText.Current["PartImportRepaired"] : string.Empty;
    public bool HasStatusText => StatusText.Length > 0;
    public string StatusToolTip => UiText.Current["PartImportStatusToolTip"];

    public bool IsSelected { get => _isSelected; set { if (SetProperty(ref _isSelected, value)) OnPropertyChanged(nameof(RowBackground)); } }
    public bool IsPreviewed
    {
        get => _isPreviewed;
        set { if (SetProperty(ref _isPreviewed, value)) { OnPropertyChanged(nameof(PreviewBackground)); OnPropertyChanged(nameof(PreviewBorderBrush)); } }
    }
    /// <summary>
    /// Unselected rows stay transparent, so the list's own background shows through.
    /// </summary>
    public IBrush RowBackground => IsSelected ? SelectedBrush : Brushes.Transparent;
    public IBrush PreviewBackground => IsPreviewed ? PreviewBrush : Brushes.White;
    public IBrush PreviewBorderBrush => IsPreviewed ? PreviewBorder : FrameBrush;
    public string PreviewToolTip => UiText.Current["PreviewToolTip"];

    /// <summary>
    /// The part as the nesting takes it, with this row's quantity and settings; a row with no
    /// quantity builds nothing.
    /// </summary>
    public PartShape? Build() => Ordered <= 0 ? null : Shape.With(
        quantity: Ordered, priority: (int)Priority, grainLocked: GrainLocked, plusTolerance: (int)Plus,
        minusTolerance: (int)Minus, isOptional: IsOptional, thickness: (double)Thickness, priorityGroup: PriorityGroup,
        groupingMode: RequireSameSheet ? PartGroupingMode.RequireSameSheet
            : Shape.GroupingMode == PartGroupingMode.RequireSameSheet ? PartGroupingMode.PreferSameSheet : Shape.GroupingMode,
        groupWasteAllowancePercent: (double)GroupWasteAllowance, material: Material);

    /// <summary>
    /// Announces every property derived from Quantity or Nested, so the count cells and the placed
    /// brush redraw together.
    /// </summary>
    private void RefreshCounts()
    {
        OnPropertyChanged(nameof(Ordered)); OnPropertyChanged(nameof(Missing)); OnPropertyChanged(nameof(PlacedText));
        OnPropertyChanged(nameof(RequestedText)); OnPropertyChanged(nameof(PlacedBrush));
    }

    private void RefreshStatus()
    {
        OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(HasStatusText));
    }
}

/// <summary>The texts every part row shows, read again when the language changes.</summary>
public sealed class PartRowLabels : ViewModelBase
{
    /// <summary>
    /// Made once when the type is first used, so its constructor subscribes to UiText.Current a
    /// single time rather than once per row.
    /// </summary>
    public static PartRowLabels Shared { get; } = new();
    /// <summary>
    /// Only an IsEnglish change triggers RefreshTexts, which raises a change for every property so
    /// each tool-tip getter reads UiText again.
    /// </summary>
    private PartRowLabels() => UiText.Current.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UiText.IsEnglish)) RefreshTexts(); };
    public string RemoveToolTip => UiText.Current["RemoveToolTip"];
    public string DefaultPlaceholder => UiText.Current["DefaultPlaceholder"];
    public string FlipToolTip => UiText.Current["FlipToolTip"];
    public string OptionalToolTip => UiText.Current["OptionalToolTip"];
}
