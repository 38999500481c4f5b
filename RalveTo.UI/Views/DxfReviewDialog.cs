/*
 * Builds four windows used around DXF import, install checking and licensing: a review dialog for
 * one imported part, a read-only viewer for a batch report, an error window for a failed
 * installation check, and a license activation window. Each window assembles all of its controls
 * in its constructor. Results go back to the caller through Close(value): the review dialog
 * returns a DxfConflictAction, and the activation window returns true once a license is installed.
 * The other two windows close without a value. The two DXF dialogs choose English or Finnish text
 * once, from UiText.Current.IsEnglish, while the other two show fixed text.
 */
#nullable enable
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RalveTo.UI.Licensing;
using RalveTo.UI.Localization;
namespace RalveTo.UI.Views;

/// <summary>
/// Shows a preview, the size, the holes and the diagnostics of an imported DXF part,
/// together with any proposed repairs, and lets the user choose how to continue the import.
/// </summary>
internal sealed class DxfReviewDialog : Window
{
    /// <summary>
    /// Reads SourceName, Part, RepairCandidate and RepairMarks from the import result. Only the
    /// buttons built below supply a result, which is the action paired with the clicked label.
    /// </summary>
    public DxfReviewDialog(RalveTo.Dxf.DxfImportResult result)
    {
        // The language is read once, so a later language switch does not relabel a dialog that is
        // already open.
        bool english = UiText.Current.IsEnglish;
        Title = english ? "Check DXF import" : "Tarkista DXF-tuonti";
        Width = 780; Height = 680; MinWidth = 560; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18), LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // List order is the left-to-right button order. With no repair candidate, the Accept
        // button reads "Import" and accepts the part unchanged; otherwise it accepts the proposed
        // repairs.
        var actions = new List<(string Text, DxfConflictAction Action)>
        {
            (english ? "Cancel batch" : "Peru erä", DxfConflictAction.Cancel),
            (english ? "Skip file" : "Ohita tiedosto", DxfConflictAction.Skip),
            (result.RepairCandidate == null ? (english ? "Import" : "Tuo osa") : (english ? "Accept repairs and import" : "Hyväksy korjaukset ja tuo"), DxfConflictAction.Accept)
        };
        // Auto-accept is offered only when a repair exists. This dialog just returns
        // AcceptAllRepairs, and the caller applies it to later files.
        if (result.RepairCandidate != null)
        {
            actions.Add((english ? "Repair and accept automatically" : "Korjaa ja hyväksy automaattisesti", DxfConflictAction.AcceptAllRepairs));
        }
        foreach (var (text, action) in actions)
        {
            var button = new Button { Content = text, MinHeight = 34 };
            // The foreach variable is fresh on each iteration, so every handler closes the window
            // with its own action, not the last one in the list.
            button.Click += (_, _) => Close(action);
            buttons.Children.Add(button);
        }
        // The buttons are docked and added before the scroll viewer, so they stay pinned at the
        // bottom while the last child fills and scrolls the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = result.SourceName, FontWeight = FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        content.Children.Add(new TextBlock
        {
            Text = english ? "Check the shape and dimensions. Only this imported copy is changed; the source file is never overwritten. A valid but unintentionally drawn shape cannot be detected automatically." : "Tarkista muoto ja mitat. Vain tuotava kopio muuttuu; lähdetiedostoa ei koskaan kirjoiteta yli. Ehjää mutta väärin piirrettyä muotoa ei voida tunnistaa automaattisesti.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        // This warning appears under the same condition as the auto-accept button, so the warning
        // is on screen whenever that choice is offered.
        if (result.RepairCandidate != null)
        {
            content.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#FFF1D6")),
                BorderBrush = new SolidColorBrush(Color.Parse("#C74620")), BorderThickness = new Thickness(1), Padding = new Thickness(10),
                Child = new TextBlock { Text = english ? "Warning: automatically accepted repairs are not individually checked. The user is responsible for verifying their suitability; DrareRix is not liable for errors or damage caused by unchecked repairs. Automatic acceptance applies to the rest of this import batch." : "Varoitus: automaattisesti hyväksyttyjä korjauksia ei tarkisteta yksitellen. Käyttäjä vastaa niiden soveltuvuuden varmistamisesta; DrareRix ei vastaa tarkistamattomien korjausten aiheuttamista virheistä tai vahingoista. Automaattinen hyväksyntä koskee tämän tuontierän loppuja korjauksia.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold }
            });
        }
        // Prefers the repaired shape and falls back to the original part. The result can be null
        // when both are null, which is guarded below, while the preview still receives the marks.
        var shown = result.RepairCandidate ?? result.Part;
        // The fixed height gives the preview a definite size, because a vertical StackPanel inside
        // a ScrollViewer offers unbounded height.
        content.Children.Add(new Border { Height = 235, Child = new DxfRepairPreview { Shape = shown, RepairMarks = result.RepairMarks } });
        // The hint explaining the marks is shown only when there is at least one mark.
        if (result.RepairMarks.Count > 0)
        {
            content.Children.Add(new TextBlock { Text = english ? "Orange lines and points show the proposed corrections. Use the mouse wheel over a correction to zoom; drag the preview to move it." : "Oranssit viivat ja pisteet näyttävät ehdotetut korjaukset. Zoomaa korjauksen kohdalta hiiren rullalla ja siirrä näkymää vetämällä.", Foreground = new SolidColorBrush(Color.Parse("#C74620")), FontWeight = FontWeight.SemiBold });
        }
        // Example: a shown part with three holes gives the formatted size, then " · holes: 3".
        if (shown != null)
        {
            content.Children.Add(new TextBlock
            {
                Text = $"{Measurements.Current.Size(shown.Width, shown.Height)} · {(english ? $"holes: {shown.Holes.Length}" : $"reikiä: {shown.Holes.Length}")}",
                FontWeight = FontWeight.SemiBold
            });
        }
        // A read-only multi-line TextBox is used rather than a TextBlock so the user can select
        // and copy the diagnostic report.
        content.Children.Add(new TextBox
        {
            Text = RalveTo.UI.Localization.DxfDiagnosticText.Report(result, english), IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 120
        });
        root.Children.Add(new ScrollViewer { Content = content });
        Content = root;
    }
}

/// <summary>
/// Shows a prepared batch report string with a single Close button. Closing returns no value.
/// </summary>
internal sealed class DxfBatchReportDialog : Window
{
    public DxfBatchReportDialog(string report)
    {
        bool english = UiText.Current.IsEnglish;
        Title = english ? "DXF import report" : "DXF-tuonnin raportti";
        Width = 740; Height = 500; MinWidth = 440; MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        // The button label comes from a UiText lookup by key, unlike this file's inline
        // two-language strings.
        var close = new Button { Content = UiText.Current["Close"], HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // LastChildFill defaults to true, so the report box fills everything above the docked
        // button.
        root.Children.Add(new TextBox { Text = report, IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        Content = root;
    }
}


/// <summary>
/// Shows the supplied detail between a fixed heading and a reinstall notice. The window centers on
/// the screen rather than on an owner, and it cannot be resized.
/// </summary>
internal sealed class InstallationIntegrityFailureWindow : Window
{
    internal InstallationIntegrityFailureWindow(string detail)
    {
        Title = "DrareRix – asennuksen varmennus epäonnistui";
        Width = 650;
        Height = 330;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var close = new Button
        {
            Content = "Sulje",
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Click += (_, _) => Close();

        var root = new Border { Padding = new Thickness(28) };
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = "DrareRixin asennustiedostoja on muutettu tai asennus on vioittunut.",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.DarkRed,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = detail, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = "Asenna alkuperäinen DrareRix-paketti uudelleen. Nestausta ei käynnistetty.\n\nThe installation is damaged or has been modified. Reinstall DrareRix from the original package.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        // The close button sits in the same stack as the text, below the notice, not docked.
        panel.Children.Add(close);
        root.Child = panel;
        Content = root;
    }
}

/// <summary>
/// Shows the gate's machine code for the user to copy and lets them pick a license file to install
/// through the gate. The window closes with true only after a valid install.
/// </summary>
public sealed class LicenseActivationWindow : Window
{
    private readonly WorkplaceLicenseGate _gate;
    /// <summary>
    /// Status line shared with SelectLicenseAsync, which rewrites its text and color after each
    /// attempt.
    /// </summary>
    private readonly TextBlock _message = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    public LicenseActivationWindow(WorkplaceLicenseGate gate)
    {
        _gate = gate;
        Title = "DrareRix – aktivointi";
        Width = 620;
        Height = 360;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Read-only but still selectable, so the code can be copied. A fixed-width font makes
        // similar-looking characters easier to tell apart.
        var machineCode = new TextBox
        {
            Text = gate.MachineCode,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var selectButton = new Button
        {
            Content = "Valitse lisenssitiedosto…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 7)
        };
        selectButton.Click += async (_, _) => await SelectLicenseAsync();

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "DrareRix tarvitsee tälle tietokoneelle tehdyn lisenssin.",
            FontSize = 16,
            FontWeight = FontWeight.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "1. Kopioi alla oleva aktivointikoodi.\n2. Tee omistajan työkalulla lisenssi tälle koodille.\n3. Valitse saamasi .cnclic-tiedosto."
        });
        panel.Children.Add(new TextBlock { Text = "Tämän tietokoneen aktivointikoodi", FontWeight = FontWeight.Bold });
        panel.Children.Add(machineCode);
        panel.Children.Add(selectButton);
        panel.Children.Add(_message);
        panel.Children.Add(new TextBlock
        {
            Text = "IP-osoitetta tai internetyhteyttä ei tarvita.",
            Foreground = Brushes.Gray
        });
        Content = panel;
    }

    /// <summary>
    /// Flow: open the picker. If the user cancels, return silently. If the item has no local path,
    /// show a red error. Otherwise install it, show the gate's message, and close only on success.
    /// After a failure the window stays open for another try.
    /// </summary>
    private async System.Threading.Tasks.Task SelectLicenseAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Valitse DrareRix-lisenssi",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("DrareRix-lisenssi")
                {
                    // The filter limits what the picker lists to this extension. The gate still
                    // validates whatever file is chosen.
                    Patterns = ["*.cnclic"]
                }
            ]
        });
        if (files.Count == 0)
        {
            return;
        }
        // TryGetLocalPath yields null for storage items without a file-system path, and Install
        // needs a path.
        var path = files[0].TryGetLocalPath();
        if (path == null)
        {
            _message.Text = "Valittu tiedosto ei ole paikallinen tiedosto.";
            _message.Foreground = Brushes.Red;
            return;
        }
        var result = _gate.Install(path);
        _message.Text = result.Message;
        // The gate's message is shown for both outcomes, and only the color tells success from
        // failure.
        _message.Foreground = result.IsValid ? Brushes.Green : Brushes.Red;
        if (result.IsValid)
        {
            // Passing true lets a caller awaiting the dialog's result tell a successful activation
            // from a plain close.
            Close(true);
        }
    }
}
