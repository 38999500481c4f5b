/*
 * Opens the main window's information dialogs: licence activation, trial terms and local
 * diagnostic reports, each modal to the main window.
 */
using Avalonia.Interactivity;
using RalveTo.Licensing.Beta;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Licensing;
using RalveTo.UI.Localization;

namespace RalveTo.UI.Views;

public partial class MainWindow
{
    /// <summary>The workplace licence check (a stand-in that always refuses, stubs/).</summary>
    internal WorkplaceLicenseGate LicenseGate { get; } = new();

    /// <summary>
    /// The activation dialog's bool result is awaited but not used here.
    /// </summary>
    private async void OnBetaActivationClick(object? sender, RoutedEventArgs e) =>
        await new LicenseActivationWindow(LicenseGate).ShowDialog<bool>(this);

    private async void OnBetaDocumentsClick(object? sender, RoutedEventArgs e) =>
        await new BetaLegalWindow(UiText.Current.IsEnglish, BetaLegalDocument.TrialTerms).ShowDialog(this);

    /// <summary>
    /// A new review service on the default diagnostics directory is created for each opening.
    /// </summary>
    private async void OnLocalReportsClick(object? sender, RoutedEventArgs e) =>
        await new LocalReportsWindow(new ReportReviewService(LocalDiagnostics.DefaultDirectory), UiText.Current.IsEnglish).ShowDialog(this);
}
