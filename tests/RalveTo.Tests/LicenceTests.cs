/*
 * Drives the licence and legal windows on the headless platform. One test opens the beta
 * activation window from the main menu and swaps in a picker that returns a real file. It then
 * checks that the window stays open showing the refusal. The other test switches document and
 * language in BetaLegalWindow and checks the heading of the shown text.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RalveTo.Licensing.Beta;
using RalveTo.UI;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

public class LicenceTests
{
    /// <summary>A file picker that picks one file on this machine (the headless platform has none).</summary>
    public class PickedFile : DispatchProxy
    {
        private string _path = "";

        public static T Create<T>(string path)
        {
            // DispatchProxy.Create builds a T backed by PickedFile, so the cast reaches that
            // instance to store the path.
            var proxy = Create<T, PickedFile>();
            ((PickedFile)(object)proxy!)._path = path;
            return proxy;
        }

        /// <summary>
        /// Answers three members by name: the picker call returns one file, and that file's Path
        /// and Name come from the stored path. Every other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(_path)]),
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            _ => null,
        };
    }

    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public void Info_beta_activation_refuses_a_written_licence_file_and_stays_open_with_the_message()
    {
        string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.cnclic");
        File.WriteAllText(path, "licence");
        try
        {
            var main = App.CreateMainWindow();
            main.Show();
            main.FindControl<MenuItem>("BetaActivationItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var window = main.OwnedWindows.OfType<LicenseActivationWindow>().Single();
            // Replaces the window's storage provider through TopLevel's private field, so the
            // picker returns the written file.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(window, PickedFile.Create<IStorageProvider>(path));

            // Single also asserts that the window holds exactly one button.
            window.GetLogicalDescendants().OfType<Button>().Single()
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            Assert.True(window.IsVisible);
            // The expected text is the gate's own Install message for the same path, so the test
            // does not hard-code the wording.
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(),
                t => t.Text == main.LicenseGate.Install(path).Message);
        }
        finally { File.Delete(path); }
    }

    [AvaloniaFact]
    public void Legal_window_switches_between_its_documents_and_languages()
    {
        var window = new BetaLegalWindow(english: true, BetaLegalDocument.Privacy);
        window.Show();
        var text = Named<TextBox>(window, "LegalText");
        Assert.StartsWith("Privacy (English)", text.Text);

        // The enum value doubles as the combo box index.
        Named<ComboBox>(window, "LegalDocument").SelectedIndex = (int)BetaLegalDocument.QuickStart;
        Assert.StartsWith("Quick start (English)", text.Text);

        // Index 0 selects Finnish, as the expected heading shows.
        Named<ComboBox>(window, "LegalLanguage").SelectedIndex = 0;
        Assert.StartsWith("Pikaohje (suomi)", text.Text);
    }
}
