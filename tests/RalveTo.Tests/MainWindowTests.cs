/*
 * Headless Avalonia tests that open the real main window through App.CreateMainWindow and check
 * that its rows, inputs and buttons follow the MainViewModel behind it. Open shows the window and
 * drains the UI dispatcher so bindings settle before anything is read. Row runs layout so the
 * list's item containers exist before one is fetched by index. Several tests find controls by type
 * among a row's visual descendants, so they depend on how many LengthInput and
 * AdaptiveNumericUpDown controls each row template holds. The last test swaps the process-wide
 * Measurements.Current and restores it afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RalveTo.Core;
using RalveTo.UI;
using RalveTo.UI.Controls;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

public class MainWindowTests
{
    /// <summary>
    /// The cast assumes CreateMainWindow sets a MainViewModel as DataContext; RunJobs runs queued
    /// dispatcher work so the first reads see bound values.
    /// </summary>
    private static (MainWindow Window, MainViewModel Model) Open()
    {
        var window = App.CreateMainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (MainViewModel)window.DataContext!);
    }

    private static Control Row(Window window, string list, int index)
    {
        // Without a layout pass ContainerFromIndex can return null for a row that is not realised
        // yet, and the null-forgiving operator would then fail with a NullReferenceException
        // instead of an assertion.
        window.UpdateLayout();
        return window.FindControl<ItemsControl>(list)!.ContainerFromIndex(index)!;
    }

    [AvaloniaFact]
    public void Window_opens_with_the_parts_and_sheets_lists()
    {
        var (window, model) = Open();

        Assert.Equal(BuildVariant.DisplayName, window.Title);
        Assert.Same(model.PartSetup, window.FindControl<ItemsControl>("PartList")!.ItemsSource);
        var sheetRow = Row(window, "SheetList", 0);
        // The first sheet row must hold exactly three LengthInput controls, so adding or dropping
        // a length field in that row template changes this count.
        Assert.Equal(3, sheetRow.GetVisualDescendants().OfType<LengthInput>().Count());
        Assert.Equal("Import DXF", window.FindControl<Button>("ImportButton")!.Content);
    }

    [AvaloniaFact]
    public void Imported_part_shows_as_a_row_and_its_remove_button_takes_it_out()
    {
        var (window, model) = Open();

        model.AddImportedPart(PartShape.Rectangle("Bracket", 100, 50, quantity: 3), "/parts/bracket.dxf");
        var row = Row(window, "PartList", 0);

        Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Bracket");
        // The quantity of 3 passed to Rectangle must show in the row's numeric control and also
        // feed OrderedTotal.
        Assert.Contains(row.GetVisualDescendants().OfType<AdaptiveNumericUpDown>(), n => n.Value == 3);
        Assert.Equal(3, model.OrderedTotal);

        // The remove button is found by its "×" content and clicked with a routed Click event, so
        // the handler runs at once and the model can be checked on the next line.
        row.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "×"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Empty(model.PartSetup);
        Assert.Equal(0, model.OrderedTotal);
    }

    [AvaloniaFact]
    public void Emptied_sheet_priority_keeps_its_value()
    {
        var (window, model) = Open();
        // Priority 4 is set through the model so the one numeric control bound to it can be picked
        // out by value; Single fails if another up-down in the row also shows 4.
        model.SheetSetup[0].Priority = 4;
        var quantity = Row(window, "SheetList", 0).GetVisualDescendants().OfType<AdaptiveNumericUpDown>()
            .Single(n => n.Value == 4);

        // Clearing the field must leave the priority at 4, unlike the part gap below, which falls
        // back to its default.
        quantity.Value = null;

        Assert.Equal(4, model.SheetSetup[0].Priority);
    }

    [AvaloniaFact]
    public void Emptied_part_gap_goes_back_to_the_default()
    {
        var (window, model) = Open();
        var part = model.AddImportedPart(PartShape.Rectangle("Plate", 80, 40), "/parts/plate.dxf");
        part.PartSpacing = 5;
        var gap = Row(window, "PartList", 0).GetVisualDescendants().OfType<LengthInput>().Single();

        // An empty gap field writes null back, and PartSpacing keeps that null rather than turning
        // it into zero.
        gap.Value = null;

        Assert.Null(part.PartSpacing);
    }

    [AvaloniaFact]
    public void Advanced_part_columns_take_width_only_when_shown()
    {
        var grid = new PartTableGrid();
        // Column 5 has zero width until ShowAdvanced is set, so the advanced columns take no room
        // while hidden.
        Assert.Equal(0, grid.ColumnDefinitions[5].Width.Value);

        grid.ShowAdvanced = true;

        Assert.True(grid.ColumnDefinitions[5].Width.Value > 0);
    }

    [AvaloniaFact]
    public void Length_input_shows_and_edits_inches_but_binds_millimetres()
    {
        // Measurements.Current is shared by every test, so the old value is saved here and put
        // back in the finally block.
        var previous = Measurements.Current;
        Measurements.Current = new Measurements(MeasurementUnit.Inches);
        try
        {
            // In inches 25.4 mm reads as 1; writing 2 back gives 2 × 25.4 = 50.8 mm on the bound
            // Millimetres property.
            var input = new LengthInput { Millimetres = 25.4m };
            Assert.Equal(1m, input.Value);

            input.Value = 2m;

            Assert.Equal(50.8m, input.Millimetres);
        }
        finally { Measurements.Current = previous; }
    }
}
