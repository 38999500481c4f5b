using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RalveTo.UI.Export;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Export: the dialog, its choice kept as the next default, the file name chosen (the DXF per
    /// nesting, the combined DXF and the PDF are named by it), the files written and named in the notice.
    /// </summary>
    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        if (vm.Sheets.Count == 0)
        {
            vm.ShowOperationNotice(vm.Texts["ExportNothing"]);
            return;
        }
        var choice = await new NestingExportDialog(vm.CommonLineIsCurrent).ShowDialog<NestingExportChoice?>(this);
        if (choice is null) return;
        // The common-line button's fixed choice is not the user's layout choice, so it is not kept.
        if (!choice.ToolCentres) NestingExportPreferences.Save(choice.Options, null);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = vm.Texts["ExportDialogTitle"],
            SuggestedFileName = "nesting",
            DefaultExtension = choice.Options.IncludesDxf ? "dxf" : "pdf",
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            var written = vm.ExportNesting(choice.Options, choice.ToolCentres, path);
            vm.ShowOperationNotice(string.Format(vm.Texts["ExportWritten"], written.Count, string.Join(", ", written.Select(Path.GetFileName))));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            vm.ShowOperationNotice(error.Message);
        }
    }

    private void OnApproveCommonLinesClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        vm.ApproveCommonLines();
        vm.ShowOperationNotice(vm.CommonLineStatus);
    }
}
