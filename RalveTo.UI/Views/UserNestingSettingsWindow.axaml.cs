/*
 * Builds a nesting-settings window entirely in code: a scrollable editor of nesting defaults with
 * an optional usage-tracking panel below it, above a docked bottom bar that holds a status message
 * and save, remove and close buttons. Almost every control is bound by path to the DataContext,
 * and all visible text is bound through "Strings[key]" indexer paths, so the window keeps no
 * setting values of its own. Click handlers reach the view model through the ViewModel property,
 * which is null unless the DataContext is a UserNestingSettingsViewModel. The named fields are
 * configured by the builder methods and then registered into a NameScope that is attached to the
 * window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Globalization;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RalveTo.Licensing.Beta;
using RalveTo.UI.Controls;
using RalveTo.UI.Localization;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views;

public partial class UserNestingSettingsWindow : Window
{
    /// <summary>
    /// Every Hint text block shares this one immutable gray brush.
    /// </summary>
    private static readonly IBrush HintBrush = new ImmutableSolidColorBrush(0xFF808080);

    /// <summary>
    /// Starts at Opacity 0 in BuildBottomBar, so its 20-pixel MinHeight keeps the space reserved
    /// while it shows nothing; ShowNotification sets the text and Opacity 1, and nothing in this
    /// class hides it again.
    /// </summary>
    private readonly TextBlock SettingsSaveNotification = new() { Name = "SettingsSaveNotification" };
    /// <summary>
    /// The Name on each of these fields is the key under which InitializeLayout registers it; the
    /// fields exist before InitializeLayout runs, so the builder methods can configure them in
    /// place.
    /// </summary>
    private readonly Button BtnSaveNestingDefaults = new() { Name = "BtnSaveNestingDefaults" };
    private readonly Button BtnRemoveNestingDefaults = new() { Name = "BtnRemoveNestingDefaults" };
    private readonly Button BtnCloseUserSettings = new() { Name = "BtnCloseUserSettings" };
    private readonly StackPanel NestingSettingsEditor = new() { Name = "NestingSettingsEditor" };
    private readonly CheckBox ChkCommonLineCombine = new() { Name = "ChkCommonLineCombine" };
    private readonly CheckBox ChkImportAlignment = new() { Name = "ChkImportAlignment" };
    private readonly CheckBox ChkUsageTracking = new() { Name = "ChkUsageTracking" };

    public UserNestingSettingsWindow()
    {
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // The title is bound rather than assigned, so it shows whatever the DataContext's Strings
        // indexer returns for the key.
        Bind(TitleProperty, Text("UserSettingsTitle"));
        Width = 570;
        Height = 650;
        MinWidth = 500;
        MinHeight = 500;
        // CenterOwner only has an owner to centre on when the window is opened with one, as
        // ShowDialog(owner) does.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        // Window-level styles reach every matching control in this tree; "0.##" shows at most two
        // decimals, so 12.5 displays as "12.5" and 12 as "12".
        Styles.Add(new Style(x => x.OfType<NumericUpDown>())
        {
            Setters =
            {
                new Setter(NumericUpDown.ShowButtonSpinnerProperty, false),
                new Setter(NumericUpDown.FormatStringProperty, "0.##"),
                new Setter(MinWidthProperty, 110d)
            }
        });
        // Only grids that carry the "settingrow" class, which SettingRow adds, get this margin and
        // delay; the plain button grid in the bottom bar does not.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("settingrow"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(0, 3, 0, 3)),
                new Setter(ToolTip.ShowDelayProperty, 400)
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(0, 5, 0, 5)),
                new Setter(ToolTip.ShowDelayProperty, 400)
            }
        });

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        // DockPanel lays out children in order and lets the last child fill the rest, so the
        // bottom bar must be added before the ScrollViewer; in the reverse order the bar would
        // take the remaining space instead.
        root.Children.Add(BuildBottomBar());

        var scrollContent = new StackPanel { Spacing = 4 };
        // BuildEditor fills the NestingSettingsEditor field in place and returns nothing.
        BuildEditor();
        scrollContent.Children.Add(NestingSettingsEditor);
        // The usage panel is a sibling of the editor rather than a child, so the editor's !IsBusy
        // binding does not disable it.
        scrollContent.Children.Add(BuildUsagePanel());

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = scrollContent
        });

        var nameScope = new NameScope();
        foreach (var named in new Control[]
                 {
                     SettingsSaveNotification, BtnSaveNestingDefaults, BtnRemoveNestingDefaults,
                     BtnCloseUserSettings, NestingSettingsEditor, ChkCommonLineCombine,
                     ChkImportAlignment, ChkUsageTracking
                 })
        {
            // The null-forgiving operator relies on every field having been given a Name in its
            // initializer.
            nameScope.Register(named.Name!, named);
        }
        NameScope.SetNameScope(this, nameScope);
        // Complete is called only after every control is registered and the scope is attached to
        // the window.
        nameScope.Complete();
    }

    private StackPanel BuildBottomBar()
    {
        var bottomBar = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Spacing = 6 };
        // Docking to the bottom keeps the buttons visible while the editor above scrolls.
        DockPanel.SetDock(bottomBar, Dock.Bottom);

        SettingsSaveNotification.MinHeight = 20;
        SettingsSaveNotification.Opacity = 0;
        SettingsSaveNotification.TextWrapping = TextWrapping.Wrap;
        SettingsSaveNotification.FontWeight = FontWeight.SemiBold;
        bottomBar.Children.Add(SettingsSaveNotification);

        var buttonRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var defaultsButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Disables both defaults buttons while IsBusy is true; the close button is outside this
        // panel, so it stays usable during a save.
        defaultsButtons.Bind(IsEnabledProperty, new Binding("!IsBusy"));

        BtnSaveNestingDefaults.Bind(ContentProperty, Text("SaveNestingDefaults"));
        BtnSaveNestingDefaults.Click += OnSaveNestingDefaultsClick;
        BtnSaveNestingDefaults.Padding = new Thickness(10, 5);
        BtnSaveNestingDefaults.Bind(ToolTip.TipProperty, Text("SaveNestingDefaultsTooltip"));
        defaultsButtons.Children.Add(BtnSaveNestingDefaults);

        BtnRemoveNestingDefaults.Bind(ContentProperty, Text("RemoveNestingDefaults"));
        BtnRemoveNestingDefaults.Click += OnRemoveNestingDefaultsClick;
        BtnRemoveNestingDefaults.Padding = new Thickness(10, 5);
        // This binding applies on top of the parent panel's !IsBusy binding, so the button is
        // usable only when defaults exist and the view model is not busy.
        BtnRemoveNestingDefaults.Bind(IsEnabledProperty, new Binding("HasUserNestingDefaults"));
        BtnRemoveNestingDefaults.Bind(ToolTip.TipProperty, Text("RemoveNestingDefaultsTooltip"));
        defaultsButtons.Children.Add(BtnRemoveNestingDefaults);

        buttonRow.Children.Add(defaultsButtons);

        // Column 1 is Auto-sized, so the close button keeps its own width at the right while the
        // defaults buttons take the star column.
        Grid.SetColumn(BtnCloseUserSettings, 1);
        BtnCloseUserSettings.Bind(ContentProperty, Text("Close"));
        BtnCloseUserSettings.MinWidth = 100;
        BtnCloseUserSettings.Padding = new Thickness(12, 5);
        // Closes the window without calling the view model.
        BtnCloseUserSettings.Click += (_, _) => Close();
        buttonRow.Children.Add(BtnCloseUserSettings);

        bottomBar.Children.Add(buttonRow);
        return bottomBar;
    }

    private void BuildEditor()
    {
        var editor = NestingSettingsEditor;
        // Every control inside the editor is disabled while IsBusy is true.
        editor.Bind(IsEnabledProperty, new Binding("!IsBusy"));
        editor.Spacing = 4;

        var heading = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold };
        heading.Bind(TextBlock.TextProperty, Text("UserSettingsTitle"));
        editor.Children.Add(heading);

        editor.Children.Add(Hint("UserSettingsDescription", null, new Thickness(0, 0, 0, 10)));

        editor.Children.Add(SectionHeader("MeasurementUnits", 8));
        var unitsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        // The shared GroupName makes checking one button uncheck the other; each button reflects
        // its own boolean property rather than one shared value.
        var metric = new RadioButton { GroupName = "MeasurementUnits", Content = "mm" };
        metric.Bind(ToggleButton.IsCheckedProperty, new Binding("IsMetricUnits"));
        unitsPanel.Children.Add(metric);
        var inch = new RadioButton { GroupName = "MeasurementUnits", Content = "inch" };
        inch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsInchUnits"));
        unitsPanel.Children.Add(inch);
        editor.Children.Add(unitsPanel);

        // A null font size keeps the inherited size, and default is a zero Thickness.
        editor.Children.Add(Hint("MeasurementUnitsHint", null, default));

        editor.Children.Add(SectionHeader("NestingPerformanceMode", 8));
        var performancePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        performancePanel.Bind(ToolTip.TipProperty, Text("NestingPerformanceModeTooltip"));
        // Set directly because a StackPanel is covered by neither the settingrow style nor the
        // CheckBox style that set the 400 ms delay.
        ToolTip.SetShowDelay(performancePanel, 400);
        var fastMode = new RadioButton { GroupName = "NestingPerformanceMode" };
        fastMode.Bind(ContentProperty, Text("PerformanceModeFast"));
        fastMode.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFastNestingMode"));
        performancePanel.Children.Add(fastMode);
        var qualityMode = new RadioButton { GroupName = "NestingPerformanceMode" };
        qualityMode.Bind(ContentProperty, Text("PerformanceModeQuality"));
        qualityMode.Bind(ToggleButton.IsCheckedProperty, new Binding("IsQualityNestingMode"));
        performancePanel.Children.Add(qualityMode);
        editor.Children.Add(performancePanel);

        editor.Children.Add(Hint("NestingPerformanceModeHint", 12, new Thickness(0, 0, 0, 5)));

        editor.Children.Add(SectionHeader("CuttingTools", 8));
        editor.Children.Add(Hint("CuttingToolsHint", 12, default));

        var tools = new ItemsControl();
        // One row per item in the view model's CuttingTools list, each built by the template
        // below.
        tools.Bind(ItemsControl.ItemsSourceProperty, new Binding("CuttingTools"));
        // Every CuttingToolItem in the list gets its own control tree from
        // BuildCuttingToolRow; the item and the index arguments passed to the template are
        // ignored.
        tools.ItemTemplate = new FuncDataTemplate<CuttingToolItem>((_, _) => BuildCuttingToolRow());
        editor.Children.Add(tools);

        var addTool = new Button();
        addTool.Bind(ContentProperty, Text("AddCuttingTool"));
        // Adding goes through the view model; the new row comes from the ItemsSource binding, not
        // from this window.
        addTool.Click += OnAddCuttingTool;
        addTool.HorizontalAlignment = HorizontalAlignment.Left;
        addTool.Margin = new Thickness(0, 4, 0, 8);
        editor.Children.Add(addTool);

        // Each row binds a LengthInput to a millimetre property; spacing and margin range from 0
        // to 100 mm in 0.5 mm steps, while the four sheet trims range from 0 to 500 mm in 1 mm
        // steps.
        editor.Children.Add(SettingRow("PartSpacingTooltip", "PartSpacing", LengthEditor("PartSpacingMm", 100m, 0.5m)));
        editor.Children.Add(SettingRow("EdgeMarginTooltip", "EdgeMargin", LengthEditor("EdgeMarginMm", 100m, 0.5m)));
        editor.Children.Add(SettingRow("SheetTrimLeftTooltip", "SheetTrimLeft", LengthEditor("SheetTrimLeftMm", 500m, 1m)));
        editor.Children.Add(SettingRow("SheetTrimRightTooltip", "SheetTrimRight", LengthEditor("SheetTrimRightMm", 500m, 1m)));
        editor.Children.Add(SettingRow("SheetTrimTopTooltip", "SheetTrimTop", LengthEditor("SheetTrimTopMm", 500m, 1m)));
        editor.Children.Add(SettingRow("SheetTrimBottomTooltip", "SheetTrimBottom", LengthEditor("SheetTrimBottomMm", 500m, 1m)));

        ChkCommonLineCombine.Bind(ContentProperty, Text("CommonLineCombine"));
        ChkCommonLineCombine.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCommonLineCombineEnabled"));
        editor.Children.Add(ChkCommonLineCombine);

        editor.Children.Add(Hint("CommonLineCombineHint", 12, new Thickness(0, 0, 0, 8)));

        editor.Children.Add(SectionHeader("PartRotation", 12));

        // The range is 0 to 180 degrees in steps of 5; the preset buttons below write the same
        // RotationStepDegrees property.
        var rotationStep = new NumericUpDown();
        rotationStep.Bind(NumericUpDown.ValueProperty, new Binding("RotationStepDegrees"));
        rotationStep.Minimum = 0m;
        rotationStep.Maximum = 180m;
        rotationStep.Increment = 5m;
        editor.Children.Add(SettingRow("RotationStepTooltip", "RotationStep", rotationStep));

        var presets = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        // Each preset keeps its digits in Tag and only shows the degree sign: "45" displays "45°",
        // and a click parses the Tag to 45 for RotationStepDegrees; every preset falls inside the
        // spinner's 0–180 range.
        foreach (var angle in new[] { "90", "45", "30", "15", "10", "5" })
        {
            var preset = new Button { Content = angle + "°", Tag = angle };
            preset.Click += OnRotationPresetClick;
            preset.Margin = new Thickness(0, 0, 4, 4);
            presets.Children.Add(preset);
        }
        editor.Children.Add(presets);

        var warningText = new TextBlock();
        warningText.Bind(TextBlock.TextProperty, Text("RotationPerformanceWarning"));
        // The warning box uses fixed colours that do not follow the application theme.
        warningText.Foreground = new ImmutableSolidColorBrush(0xFF703D00);
        warningText.FontWeight = FontWeight.SemiBold;
        warningText.TextWrapping = TextWrapping.Wrap;
        editor.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFF3CD),
            BorderBrush = new ImmutableSolidColorBrush(0xFFB77900),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8),
            Child = warningText
        });

        ChkImportAlignment.Bind(ContentProperty, Text("ImportAlignment"));
        ChkImportAlignment.Bind(ToggleButton.IsCheckedProperty, new Binding("IsImportAlignmentEnabled"));
        ChkImportAlignment.Bind(ToolTip.TipProperty, Text("ImportAlignmentTooltip"));
        editor.Children.Add(ChkImportAlignment);

        editor.Children.Add(SectionHeader("AdvancedOptions", 12));

        // Not registered by name, unlike the other checkboxes that are fields; it binds
        // IsHoleNestingEnabled under the name autoClose.
        var autoClose = new CheckBox();
        autoClose.Bind(ContentProperty, Text("HoleNesting"));
        autoClose.Bind(ToggleButton.IsCheckedProperty, new Binding("IsHoleNestingEnabled"));
        autoClose.Bind(ToolTip.TipProperty, Text("HoleNestingTooltip"));
        editor.Children.Add(autoClose);
    }

    private StackPanel BuildUsagePanel()
    {
        var usagePanel = new StackPanel();
        // The whole tracking section, including the opt-in box, is hidden when
        // IsUsageTrackingAvailable is false.
        usagePanel.Bind(IsVisibleProperty, new Binding("IsUsageTrackingAvailable"));
        usagePanel.Spacing = 5;
        usagePanel.Margin = new Thickness(0, 14, 0, 4);

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, Text("UsageTrackingTitle"));
        usagePanel.Children.Add(title);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, Text("UsageTrackingDescription"));
        usagePanel.Children.Add(description);

        ChkUsageTracking.Bind(ContentProperty, Text("UsageTrackingOptIn"));
        // Unlike the other checkbox bindings, this one states TwoWay explicitly.
        ChkUsageTracking.Bind(ToggleButton.IsCheckedProperty, new Binding("IsUsageTrackingEnabled") { Mode = BindingMode.TwoWay });
        usagePanel.Children.Add(ChkUsageTracking);

        var idLabel = new TextBlock();
        idLabel.Bind(TextBlock.TextProperty, Text("UsageTrackingIdLabel"));
        // The identifier label and value appear only while tracking is enabled.
        idLabel.Bind(IsVisibleProperty, new Binding("IsUsageTrackingEnabled"));
        idLabel.FontSize = 12;
        usagePanel.Children.Add(idLabel);

        var idValue = new TextBlock();
        idValue.Bind(TextBlock.TextProperty, new Binding("UsageTrackingId"));
        idValue.Bind(IsVisibleProperty, new Binding("IsUsageTrackingEnabled"));
        idValue.FontSize = 12;
        usagePanel.Children.Add(idValue);

        var privacy = new Button();
        privacy.Bind(ContentProperty, Text("UsagePrivacyDetails"));
        privacy.Click += OnUsagePrivacyClick;
        privacy.HorizontalAlignment = HorizontalAlignment.Left;
        usagePanel.Children.Add(privacy);

        return usagePanel;
    }

    /// <summary>
    /// Builds an indexer path on the DataContext, e.g. Text("Close") becomes "Strings[Close]";
    /// every visible caption in the window goes through here.
    /// </summary>
    private static Binding Text(string key) => new("Strings[" + key + "]");

    /// <summary>
    /// Only the top margin varies between callers (8 or 12); the bottom margin is always 2.
    /// </summary>
    private static TextBlock SectionHeader(string key, double topMargin)
    {
        var header = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, topMargin, 0, 2) };
        header.Bind(TextBlock.TextProperty, Text(key));
        return header;
    }

    /// <summary>
    /// Font size is changed only when one is given, so callers passing null keep the inherited
    /// size.
    /// </summary>
    private static TextBlock Hint(string key, double? fontSize, Thickness margin)
    {
        var hint = new TextBlock();
        hint.Bind(TextBlock.TextProperty, Text(key));
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Foreground = HintBrush;
        if (fontSize.HasValue)
        {
            hint.FontSize = fontSize.Value;
        }
        hint.Margin = margin;
        return hint;
    }

    /// <summary>
    /// The label takes the star column and the editor a fixed 110-pixel column, which matches the
    /// 110 MinWidth the window style gives NumericUpDown; the tooltip sits on the whole row, so
    /// hovering the label shows it as well.
    /// </summary>
    private static Grid SettingRow(string tooltipKey, string labelKey, Control editor)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110") };
        row.Classes.Add("settingrow");
        row.Bind(ToolTip.TipProperty, Text(tooltipKey));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, Text(labelKey));
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);
        return row;
    }

    /// <summary>
    /// Bounds are always given in millimetres, with the minimum fixed at zero.
    /// </summary>
    private static LengthInput LengthEditor(string valuePath, decimal maximum, decimal increment)
    {
        var input = new LengthInput();
        input.Bind(LengthInput.MillimetresProperty, new Binding(valuePath));
        input.MinimumMillimetres = 0m;
        input.MaximumMillimetres = maximum;
        input.IncrementMillimetres = increment;
        return input;
    }

    /// <summary>
    /// Null when the DataContext is missing or of another type, which turns the handlers below into
    /// no-ops except where noted.
    /// </summary>
    private UserNestingSettingsViewModel? ViewModel => DataContext as UserNestingSettingsViewModel;

    /// <summary>
    /// The notification shows only after SaveAsync completes; if it throws, the message is skipped
    /// and, since this is async void, the exception goes to the UI synchronization context.
    /// </summary>
    private async void OnSaveNestingDefaultsClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        await vm.SaveAsync();
        ShowNotification("NestingDefaultsSaved");
    }

    private void OnRemoveNestingDefaultsClick(object? sender, RoutedEventArgs e)
    {
        // Only the call is conditional, so the removed message appears even when there is no view
        // model.
        ViewModel?.RemoveDefaults();
        ShowNotification("NestingDefaultsRemoved");
    }

    private void ShowNotification(string key)
    {
        // The text is looked up once and assigned, not bound, so it keeps the language active at
        // the time of the click.
        SettingsSaveNotification.Text = UiText.Current[key];
        SettingsSaveNotification.Opacity = 1;
    }

    private void OnAddCuttingTool(object? sender, RoutedEventArgs e) => ViewModel?.AddCuttingTool();

    /// <summary>A preset button's Tag holds its angle without the degree sign.</summary>
    private void OnRotationPresetClick(object? sender, RoutedEventArgs e)
    {
        // Invariant culture parses the digit-only Tag the same way under any locale; a click is
        // ignored when there is no view model or the sender has no string Tag.
        if (ViewModel is { } vm && sender is Button { Tag: string angle })
            vm.RotationStepDegrees = decimal.Parse(angle, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Opens the privacy document modally over this window, picking its language from
    /// UiText.Current.IsEnglish.
    /// </summary>
    private async void OnUsagePrivacyClick(object? sender, RoutedEventArgs e) =>
        await new BetaLegalWindow(UiText.Current.IsEnglish, BetaLegalDocument.Privacy).ShowDialog(this);
}
