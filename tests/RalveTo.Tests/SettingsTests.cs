/*
 * Tests for turning sheet rows into sheet definitions, for saving, loading and removing user
 * defaults, for switching the unit and the language, and for removing a cutting tool. Every test
 * gets a fresh temporary defaults folder from the constructor. Dispose puts the folder, unit and
 * language back, because these are shared by the whole program. Tests in this collection run one
 * at a time for the same reason.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RalveTo.Core;
using RalveTo.UI;
using RalveTo.UI.Localization;
using RalveTo.UI.Settings;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

/// <summary>These tests change the unit, the language and the defaults folder, which the whole program shares.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public sealed class SettingsCollection;

[Collection(nameof(SettingsTests))]
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the real folder is captured before
    /// the constructor replaces it.
    /// </summary>
    private readonly string _previousFolder = UserDefaultsStore.Folder;
    /// <summary>
    /// The GUID suffix gives each test instance its own folder, so saved defaults never carry over
    /// between tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralveto-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => UserDefaultsStore.Folder = _folder;

    public void Dispose()
    {
        UserDefaultsStore.Folder = _previousFolder;
        // Resets to millimetres and English, the state the other tests expect.
        Measurements.Current = new Measurements(MeasurementUnit.Millimetres);
        UiText.Current.Language = UiLanguage.English;
        // The folder only exists if a test saved or wrote something, so it is deleted recursively
        // only when present.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [AvaloniaFact]
    public void Sheet_row_builds_its_sheet_with_size_stock_and_tool()
    {
        var model = new MainViewModel();
        var tool = model.AddCuttingTool();
        tool.Diameter = 6m;
        var row = model.SheetSetup[0];
        (row.Width, row.Height, row.Thickness, row.Quantity, row.Priority, row.Material, row.SelectedCuttingTool)
            = (3000m, 1500m, 2m, 4m, 700m, "S355", tool);

        // The row's thickness 2, quantity 4 and priority 700 land in the definition's order of
        // quantity, priority, thickness. The tool's diameter 6 is copied into the definition.
        Assert.Equal(new SheetDefinition(3000, 1500, 4, 700, 2, "S355", CuttingToolDiameter: 6), row.Build());
    }

    [AvaloniaFact]
    public void Row_with_an_empty_width_or_not_in_use_builds_no_sheet()
    {
        // A row with no width builds nothing.
        var row = new SheetSetupItem { Height = 1500m };
        Assert.Null(row.Build());

        row.Width = 3000m;
        // With the width set, a row that is not selected also builds nothing.
        row.IsSelected = false;
        Assert.Null(row.Build());
    }

    [AvaloniaFact]
    public void Value_changed_in_the_settings_window_is_saved_and_a_new_model_starts_with_it()
    {
        var model = new MainViewModel();
        model.SheetSetup[0].Width = 2500m;
        model.SheetSetup[0].Height = 1250m;
        var settings = new UserNestingSettingsViewModel(model);
        var window = new UserNestingSettingsWindow { DataContext = settings };
        window.Show();
        var buttons = window.GetVisualDescendants().OfType<Button>().ToArray();

        buttons.Single(b => Equals(b.Content, "45°")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The 45° button changes the model's angle step at once, before anything is saved.
        Assert.Equal(45, model.BuildSettings().AngleStepDegrees);
        buttons.Single(b => b.Name == "BtnSaveNestingDefaults").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits at most about two seconds, pumping the UI dispatcher so the save's queued work can
        // finish, until the defaults exist.
        for (int i = 0; i < 200 && !settings.HasUserNestingDefaults; i++) { Thread.Sleep(10); Dispatcher.UIThread.RunJobs(); }
        buttons.Single(b => b.Name == "BtnCloseUserSettings").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.False(window.IsVisible);
        var next = new MainViewModel();
        // A new model reads the saved file from the temporary folder, so it starts with both the
        // angle step and the sheet width 2500.
        Assert.Equal(45, next.BuildSettings().AngleStepDegrees);
        Assert.Equal(2500m, Assert.Single(next.SheetSetup).Width);
    }

    [AvaloniaFact]
    public async Task Removed_defaults_give_the_built_in_settings_again()
    {
        var settings = new UserNestingSettingsViewModel(new MainViewModel()) { RotationStepDegrees = 15m };
        await settings.SaveAsync();

        settings.RemoveDefaults();

        Assert.False(settings.HasUserNestingDefaults);
        // The cast lets the built-in decimal step be compared with the built settings' value.
        Assert.Equal(MainViewModel.BuiltInDefaults.AngleStep, (decimal)new MainViewModel().BuildSettings().AngleStepDegrees);
    }

    [AvaloniaFact]
    public void Unreadable_defaults_file_gives_the_built_in_settings()
    {
        Directory.CreateDirectory(_folder);
        // Invalid JSON under the expected file name.
        File.WriteAllText(Path.Combine(_folder, "user-defaults.json"), "{ not json");

        Assert.Null(UserDefaultsStore.Load());
        // When nothing can be loaded, a new model falls back to a single sheet row.
        Assert.Single(new MainViewModel().SheetSetup);
    }

    [AvaloniaFact]
    public async Task Switching_to_inches_changes_what_lengths_show()
    {
        var model = new MainViewModel();
        var settings = new UserNestingSettingsViewModel(model);
        model.AddImportedPart(PartShape.Rectangle("Plate", 254, 127, quantity: 3), "/parts/Plate.dxf");
        (model.SheetSetup[0].Width, model.SheetSetup[0].Height) = (1000, 500);
        // A nesting run is done first so that the report and remnant text contain lengths.
        // Disposing the start handle ends the run.
        using (var start = model.TryBeginNestingStart()!) await model.RenestCoreAsync(start.CancellationToken, null, null);

        settings.IsInchUnits = true;

        // 25.4 mm shows as 1 inch.
        Assert.Equal("1 in", Measurements.Current.Length(25.4));
        Assert.DoesNotContain("mm", model.UserCalculationReport + model.RecoverableRemnantText);
        Assert.False(settings.IsMetricUnits);
        Assert.Equal(MeasurementUnit.Inches, model.BuildUserDefaults().DisplayUnit);
    }

    [AvaloniaFact]
    public void Removed_cutting_tool_puts_its_sheets_back_on_the_common_tool()
    {
        var model = new MainViewModel();
        var settings = new UserNestingSettingsViewModel(model);
        var tool = model.AddCuttingTool();
        model.SheetSetup[0].SelectedCuttingTool = tool;

        // Removing the tool also clears it from every sheet that used it, leaving null, which
        // means the common tool.
        settings.RemoveCuttingToolCommand.Execute(tool);

        Assert.Empty(model.CuttingTools);
        Assert.Null(model.SheetSetup[0].SelectedCuttingTool);
    }

    [AvaloniaFact]
    public void Language_change_refreshes_the_window_labels_and_part_rows()
    {
        var window = App.CreateMainWindow();
        window.Show();
        var model = (MainViewModel)window.DataContext!;
        model.AddImportedPart(PartShape.Rectangle("Bracket", 100, 50), "/parts/bracket.dxf");
        // Layout must run so that the part list has item containers before ContainerFromIndex is
        // called.
        window.UpdateLayout();
        var remove = window.FindControl<ItemsControl>("PartList")!.ContainerFromIndex(0)!
            .GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "×"));

        UiText.Current.Language = UiLanguage.Finnish;
        // Runs the queued work so that the new language reaches the bound labels.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Poista tämä osa luettelosta", ToolTip.GetTip(remove));
        Assert.Equal("Yhteinen terä", window.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => c.DataContext is SheetSetupItem).PlaceholderText);
        Assert.Equal("Tuo DXF", window.FindControl<Button>("ImportButton")!.Content);
        // Reads every control's text, tooltip and placeholder and ignores nulls. The test fails if
        // any string begins with '['.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Control>().SelectMany(c => new[] { (c as TextBlock)?.Inlines?.Text ?? (c as TextBlock)?.Text,
            ToolTip.GetTip(c) as string, (c as TextBox)?.PlaceholderText }), text => text?.StartsWith('[') == true);
    }
}
