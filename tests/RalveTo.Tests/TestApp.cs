using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(RalveTo.Tests.TestApp))]

namespace RalveTo.Tests;

/// <summary>The program's own App on the headless platform, for the [AvaloniaFact] tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<RalveTo.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
