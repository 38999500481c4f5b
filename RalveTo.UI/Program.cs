using Avalonia;
using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Nesting;
using RalveTo.UI.Diagnostics.LocalReports;

namespace RalveTo.UI;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Faults are written to the local report store (RALVETO_LOCAL_REPORTS=off turns it off);
        // frames are kept only for the program's own assemblies.
        LocalDiagnostics.Start(typeof(Program).Assembly, typeof(PartShape).Assembly, typeof(DxfReader).Assembly,
            typeof(PolygonNestingEngine).Assembly);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error) LocalDiagnostics.Capture(error, ReportCause.Unhandled);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => LocalDiagnostics.Capture(e.Exception, ReportCause.UnobservedTask);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
