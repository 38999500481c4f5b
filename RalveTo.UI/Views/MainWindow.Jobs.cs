/*
 * Saves and opens job files as .json through the platform file pickers and hands the chosen path
 * to the view model. It also offers a recovered job with a small Restore/Cancel dialog and applies
 * it only on Restore.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using RalveTo.UI.Jobs;
using RalveTo.UI.Localization;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// The file type is built on every read, so its label follows the current language.
    /// </summary>
    private static FilePickerFileType JobFiles => new(UiText.Current["JobFiles"]) { Patterns = ["*.json"] };

    private async void OnSaveJobClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText.Current["SaveJob"], DefaultExtension = "json", FileTypeChoices = [JobFiles]
        });
        // A cancelled picker or a file without a local path saves nothing.
        if (file?.TryGetLocalPath() is { } path) vm.SaveJob(path);
    }

    private async void OnOpenJobClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText.Current["OpenJob"], FileTypeFilter = [JobFiles]
        });
        // Only the first chosen file is opened.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) vm.OpenJob(path);
    }

    /// <summary>Asks whether to restore the nesting the previous session left, and restores it when the user says so.</summary>
    internal async Task OfferRecoveryAsync(RestoredJob recovered)
    {
        var texts = UiText.Current;
        // IsDefault lets Enter press Restore, and IsCancel lets Escape press Cancel.
        var restore = new Button { Content = texts["Restore"], IsDefault = true };
        var cancel = new Button { Content = texts["Cancel"], IsCancel = true };
        var dialog = new Window
        {
            Title = texts["RecoveryTitle"], Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(16), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = texts["RecoveryPrompt"], TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { restore, cancel } },
                },
            },
        };
        // Each button closes the dialog with its own result; closing it any other way gives
        // default(bool), false.
        restore.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        // ViewModel is checked after the dialog, so the job is applied only if a view model is set
        // when the user answers.
        if (await dialog.ShowDialog<bool>(this) && ViewModel is { } vm) vm.ApplyJob(recovered);
    }
}
