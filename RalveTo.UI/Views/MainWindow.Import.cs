/*
 * Runs the DXF import from the main window. It picks files, shows a progress window, gives the
 * view model a set of callbacks that drive that window and open the per-file dialogs, then shows
 * the batch report. ImportDialogs is the bridge the view model calls during the batch, and every
 * dialog it opens is modal to the main window.
 */
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RalveTo.Dxf;
using RalveTo.UI.Localization;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    /// <summary>Imports the chosen .dxf files as one batch behind a progress window, then shows the batch report.</summary>
    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText.Current["ImportDxf"],
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("DXF") { Patterns = ["*.dxf", "*.DXF"] }]
        });
        // Files without a local path are dropped. A cancelled picker leaves no paths, so nothing
        // happens.
        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0) return;
        var progress = new DxfImportProgressWindow(paths.Count);
        // Show rather than ShowDialog keeps the progress window non-modal, so this method can go
        // on to run the import while it is open.
        progress.Show(this);
        string report;
        // The finally block closes the progress window even when the import throws; the report
        // dialog is then skipped because the exception propagates.
        try { report = await vm.ImportDxfFilesAsync(paths, new ImportDialogs(this, progress)); }
        finally { progress.Close(); }
        await new DxfBatchReportDialog(report).ShowDialog(this);
    }

    /// <summary>The import batch's dialogs, owned by the main window.</summary>
    private sealed class ImportDialogs(MainWindow owner, DxfImportProgressWindow progress) : IDxfImportDialogs
    {
        /// <summary>
        /// The batch reads cancellation from the progress window.
        /// </summary>
        public bool IsCancellationRequested => progress.IsCancellationRequested;
        public void SetProgress(int current, int total, string fileName) => progress.SetProgress(current, total, fileName);
        public void MarkCurrentCompleted(int current) => progress.MarkCurrentCompleted(current);
        /// <summary>
        /// Each question dialog is owned by the main window, not the progress window.
        /// </summary>
        public Task<double?> AskRepairToleranceAsync(string fileName) => new DxfRepairToleranceDialog(fileName).ShowDialog<double?>(owner);
        public Task<DxfConflictAction?> ReviewAsync(DxfImportResult result) => new DxfReviewDialog(result).ShowDialog<DxfConflictAction?>(owner);
        public Task<DxfConflictDecision?> ResolveConflictAsync(string fileName, string message) => new DxfConflictDialog(fileName, message).ShowDialog<DxfConflictDecision?>(owner);
    }
}
