using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;

namespace RalveTo.UI;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = CreateMainWindow();
            desktop.MainWindow = window;
            StartSession(desktop, window);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The main window with a new view model, as the program starts it.</summary>
    public static MainWindow CreateMainWindow()
    {
        var window = new MainWindow { DataContext = new MainViewModel() };
        AttachBeta(window);
        return window;
    }

    /// <summary>Attaches the beta service stand-ins (App.Beta.cs, built together with MainViewModel.cs).</summary>
    static partial void AttachBeta(MainWindow window);
}
