/*
 * Opens the nesting settings dialog modally over this window when a view model is set, and passes
 * sheet adding to it.
 */
using Avalonia.Interactivity;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm)
            await new UserNestingSettingsWindow { DataContext = new UserNestingSettingsViewModel(vm) }.ShowDialog(this);
    }

    private void OnAddSheetClick(object? sender, RoutedEventArgs e) => ViewModel?.AddSheet();
}
