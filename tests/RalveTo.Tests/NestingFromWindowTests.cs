/*
 * Runs nesting from a shown main window's view model and checks the sheets, totals, reports and
 * drawn preview that result. Open imports the given parts under made-up DXF paths, sets the first
 * sheet row to 1000 × 500 and drains the dispatcher. NestAsync takes the handle from
 * TryBeginNestingStart, passes its token to RenestCoreAsync and disposes it once the run ends.
 * Other tests click the Nest button and poll for the refusal notice, stop a run just after it
 * starts, or read the newest LocalDiagnostics report file.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RalveTo.Core;
using RalveTo.UI;
using RalveTo.UI.Controls;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Editing;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

/// <summary>
/// Nesting from the main window. The runs call what the authorised path calls after the beta
/// licence check (TryBeginNestingStart, RenestCoreAsync); the licence stand-in refuses Nest itself.
/// </summary>
public class NestingFromWindowTests
{
    /// <summary>
    /// Sheet sizes are set after the parts are imported, so every test nests on a 1000 × 500 first
    /// sheet whatever the defaults are.
    /// </summary>
    private static (MainWindow Window, MainViewModel Model) Open(params PartShape[] parts)
    {
        var window = App.CreateMainWindow();
        window.Show();
        var model = (MainViewModel)window.DataContext!;
        foreach (var part in parts) model.AddImportedPart(part, $"/parts/{part.Id}.dxf");
        model.SheetSetup[0].Width = 1000;
        model.SheetSetup[0].Height = 500;
        Dispatcher.UIThread.RunJobs();
        return (window, model);
    }

    private static async Task NestAsync(MainViewModel model)
    {
        // The null-forgiving operator assumes a start is granted while no run is active. Disposing
        // the handle when the using ends matters because the quality-mode test calls this twice on
        // one model.
        using var start = model.TryBeginNestingStart()!;
        await model.RenestCoreAsync(start.CancellationToken, null, null);
    }

    [AvaloniaFact]
    public async Task Two_part_types_fill_the_sheets_which_the_window_draws()
    {
        var (window, model) = Open(PartShape.Rectangle("Plate", 200, 100, quantity: 4), PartShape.Rectangle("Strip", 300, 50, quantity: 2));
        (model.PartSetup[0].PriorityGroup, model.PartSetup[0].RequireSameSheet) = ("Frame", true);

        await NestAsync(model);

        // A result sheet stands for Multiplicity identical sheets, so placed copies are parts per
        // sheet times multiplicity: 4 plates + 2 strips = 6.
        Assert.Equal(6, model.Sheets.Sum(s => s.Parts.Count * s.Multiplicity));
        Assert.Equal((6, 6, 0), (model.OrderedTotal, model.NestedTotal, model.NotFittedTotal));
        Assert.All(model.PartSetup, row => Assert.Equal(row.Ordered, row.Nested));
        Assert.Contains("Placed: 6 pcs · Missing from order: 0 pcs", model.UserCalculationReport);
        Assert.DoesNotContain("part groups are split", model.UserCalculationReport);
        Assert.Contains("Plate: 4 pcs", model.FullReport);
        Assert.Contains("Outcome finished route v2", model.FullReport);
        Assert.False(model.IsNesting);
        window.UpdateLayout();
        // The first container of the result list must hold one SheetPreview whose Sheet is the
        // model's first sheet object itself.
        var drawn = window.FindControl<ItemsControl>("ResultSheetList")!.ContainerFromIndex(0)!
            .GetVisualDescendants().OfType<SheetPreview>().Single();
        Assert.Same(model.Sheets[0], drawn.Sheet);
    }

    [AvaloniaFact]
    public async Task Identical_sheets_show_once_with_their_count()
    {
        var (_, model) = Open(PartShape.Rectangle("Quarter", 480, 230, quantity: 12));
        // Twelve 480 × 230 copies at four per 1000 × 500 sheet need three of the five sheets
        // allowed. Being identical, those three collapse into one result sheet with Multiplicity
        // 3, shown as "3".
        model.SheetSetup[0].Quantity = 5;

        await NestAsync(model);

        var sheet = Assert.Single(model.Sheets);
        Assert.Equal((3, 4), (sheet.Multiplicity, sheet.Parts.Count));
        Assert.Equal("3", model.SheetCountDisplay);
        Assert.Equal(12, model.NestedTotal);
    }

    [AvaloniaFact]
    public async Task A_job_above_the_direct_route_counts_every_placed_copy_to_its_row()
    {
        // Over 600 copies on one sheet row take the router's pattern batch route, whose copies carry outlines of their own.
        var (window, model) = Open(PartShape.Rectangle("Tab", 5, 5, quantity: 601));

        await NestAsync(model);

        // The drawn copies, the row's Nested count and NestedTotal must each reach 601.
        Assert.Equal((601, 601, 601), (model.Sheets.Sum(s => s.Parts.Count * s.Multiplicity), model.PartSetup[0].Nested, model.NestedTotal));
        // The value is compared with zero formatted the same way, so the check means "utilization
        // is not zero" in any culture.
        Assert.NotEqual(0.0.ToString("P1", CultureInfo.CurrentCulture), model.UtilizationDisplay);
        Assert.Contains("Tab: 601 pcs", model.FullReport);
        // The job is saved to a unique temp file and opened into a fresh view model, so the 601
        // placed copies must survive the save and load.
        string path = Path.Combine(Path.GetTempPath(), $"ralveto-{Guid.NewGuid():N}.json");
        Assert.True(model.SaveJob(path));
        var opened = new MainViewModel();
        Assert.True(opened.OpenJob(path));
        Assert.Equal(601, opened.NestedTotal);
        window.UpdateLayout();
        // Each cell in the totals bar must get its full desired width, so no total is clipped when
        // 601-sized numbers appear.
        Assert.All(window.FindControl<StackPanel>("TotalsBar")!.Children, cell => Assert.Equal(cell.DesiredSize.Width, cell.Bounds.Width));
    }

    [AvaloniaFact]
    public async Task A_part_too_big_for_every_sheet_is_asked_about_and_shows_as_missing()
    {
        var (_, model) = Open(PartShape.Rectangle("Plate", 200, 100, quantity: 2), PartShape.Rectangle("Huge", 3000, 3000, quantity: 1));

        // Fit requests are gathered before nesting. The 3000 × 3000 part is too big for 1000 × 500
        // either way round, so it is reported as unplaceable and never as a rotation request.
        var requests = await model.FindPartFitRequestsAsync();
        await NestAsync(model);

        Assert.Equal("Huge", Assert.Single(requests.UnplaceableRequests).PartId);
        Assert.Empty(requests.RotationRequests);
        Assert.Equal(1, model.PartSetup.Single(p => p.Name == "Huge").Missing);
        Assert.Contains("Placed: 2 pcs · Missing from order: 1 pcs", model.UserCalculationReport);
        Assert.Contains("Huge: 1 pcs missing", model.UserCalculationReport);
    }

    [AvaloniaFact]
    public async Task Quality_mode_from_the_settings_nests_in_power_mode_and_reports_it()
    {
        var (_, model) = Open(PartShape.Rectangle("Plate", 200, 100, quantity: 3));
        LocalDiagnostics.Start(typeof(App).Assembly);
        // Writes a manual report and returns the text of the newest report-v1 file by write time,
        // so each call reads the report for the run just before it.
        string LastReport()
        {
            Assert.True(LocalDiagnostics.CreateManual());
            return File.ReadAllText(new DirectoryInfo(LocalDiagnostics.DefaultDirectory).GetFiles("report-v1-*")
                .MaxBy(file => file.LastWriteTimeUtc)!.FullName);
        }

        await NestAsync(model);
        Assert.DoesNotContain("\"power\": true", LastReport());
        // Only UsePowerMode differs from the built-in defaults, and the current unit is passed
        // back unchanged.
        model.ApplySettings(MainViewModel.BuiltInDefaults with { UsePowerMode = true }, Measurements.Current.Unit);
        await NestAsync(model);

        Assert.Contains("\"power\": true", LastReport());
        Assert.Equal(3, model.NestedTotal);
    }

    [AvaloniaFact]
    public void Nest_with_the_refusing_licence_shows_the_notice_and_keeps_the_sheets()
    {
        var (window, model) = Open(PartShape.Rectangle("Plate", 200, 100, quantity: 2));
        var earlier = new EditableSheet { Name = "earlier", Width = 1000, Height = 500 };
        model.Sheets.Add(earlier);

        window.FindControl<Button>("NestButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click starts work that ends on the dispatcher. The loop waits up to 200 × 10 ms,
        // running dispatcher jobs each time, until a notice appears.
        for (int i = 0; i < 200 && !model.HasOperationNotice; i++) { Thread.Sleep(10); Dispatcher.UIThread.RunJobs(); }

        Assert.Contains("A valid beta license is required", model.OperationNotice);
        // The refusal must leave the sheet list as it was: the earlier sheet is still its only
        // item, as the same instance.
        Assert.Same(earlier, Assert.Single(model.Sheets));
        Assert.False(model.IsNesting);
    }

    [AvaloniaFact]
    public async Task Stop_during_a_run_ends_it_without_a_result()
    {
        var (_, model) = Open(PartShape.Rectangle("Plate", 200, 100, quantity: 40));
        var start = model.TryBeginNestingStart()!;

        // StopNesting is called before the run is awaited, and the run must then end with no
        // sheets, a stopped notice and an interrupted report. The handle is disposed only after
        // the run has finished.
        var run = model.RenestCoreAsync(start.CancellationToken, null, null);
        model.StopNesting();
        await run;
        start.Dispose();

        Assert.Empty(model.Sheets);
        Assert.Equal(0, model.NestedTotal);
        Assert.Contains("Nesting stopped", model.OperationNotice);
        Assert.Contains("Calculation was interrupted", model.UserCalculationReport);
        Assert.False(model.IsNesting);
    }
}
