using Avalonia.Controls.ApplicationLifetimes;
using RalveTo.UI.Jobs;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;

namespace RalveTo.UI;

public partial class App
{
    /// <summary>
    /// Starts this session's marker and the nesting's recovery copy under the user's app-data
    /// folder. After an unexpected end of the previous session the window offers the nesting it
    /// left; a clean exit marks the session complete.
    /// </summary>
    private static void StartSession(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        var model = (MainViewModel)window.DataContext!;
        model.RecoveryDirectory = CurrentNestingRecovery.DefaultDirectory;
        var session = MainViewModel.StartSession(ApplicationSessionGuard.DefaultDirectory, model.RecoveryDirectory, out var recovered);
        desktop.Exit += (_, _) => session.Complete();
        if (recovered is not null) window.Opened += async (_, _) => await window.OfferRecoveryAsync(recovered);
    }
}
