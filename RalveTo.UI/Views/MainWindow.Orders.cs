/*
 * Loads order lines into the job. The user picks an order .json, it is parsed, and a multi-select
 * dialog lists each line with its ordered and remaining counts; the chosen line ids go to the view
 * model. A load failure becomes a notice instead of an exception. The production button opens a
 * non-modal report window on the view model's report text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using RalveTo.UI.Localization;
using RalveTo.UI.Orders;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    /// <summary>Opens an order file, lets the user pick its lines and loads their remaining quantities.</summary>
    private async void OnOpenOrderClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText.Current["OpenOrder"], FileTypeFilter = [new FilePickerFileType(UiText.Current["OrderFiles"]) { Patterns = ["*.json"] }]
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        OrderDocument order;
        // Any exception from loading is caught and shown as a notice with the file name and the
        // error message.
        try { order = OrderDocument.Load(path); }
        catch (Exception error) { vm.ShowOperationNotice(UiText.Current.Format("OrderOpenFailed", Path.GetFileName(path), error.Message)); return; }
        // A cancelled dialog gives null and an empty selection gives length 0; both load nothing.
        if (await PickOrderLinesAsync(order) is { Length: > 0 } lineIds) vm.LoadOrderLines(order, lineIds);
    }

    private void OnOrderProductionClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) new ReportWindow(vm.Texts["OrderProduction"], vm.OrderProductionReport()).Show(this);
    }

    /// <summary>The order's lines in a list to pick from; the chosen line ids, or null when cancelled.</summary>
    private async Task<string[]?> PickOrderLinesAsync(OrderDocument order)
    {
        var texts = UiText.Current;
        // Produced totals keyed by line id. A line with no entry uses the default value, and the
        // remaining count is ordered minus produced, so 10 ordered and 4 produced shows 6.
        var totals = OrderBook.Totals(order);
        var list = new ListBox
        {
            SelectionMode = SelectionMode.Multiple, Height = 320,
            ItemsSource = order.Lines.Select(line => new ListBoxItem
            {
                Tag = line.Id,
                Content = texts.Format("OrderLineChoice", line.Caption, line.Customer, line.OrderNumber, line.LineNumber, line.Ordered,
                    line.Ordered - totals.GetValueOrDefault(line.Id).Produced),
            }).ToArray(),
        };
        var load = new Button { Content = texts["LoadOrderLines"], IsDefault = true };
        var cancel = new Button { Content = texts["Cancel"], IsCancel = true };
        var dialog = new Window
        {
            Title = texts["OpenOrder"], Width = 560, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(12), Spacing = 8,
                Children = { list, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { load, cancel } } },
            },
        };
        // Each item's Tag holds its line id, so the result is the ids of the selected items.
        load.Click += (_, _) => dialog.Close(list.SelectedItems!.OfType<ListBoxItem>().Select(item => (string)item.Tag!).ToArray());
        cancel.Click += (_, _) => dialog.Close(null);
        // Returns null on Cancel and also when the window is closed without a result.
        return await dialog.ShowDialog<string[]?>(this);
    }
}
