using Avalonia.Controls;
using Avalonia.Media;

namespace RalveTo.UI.Views;

/// <summary>Shows a report's text, read-only and selectable so it can be copied.</summary>
public sealed class ReportWindow : Window
{
    public ReportWindow(string title, string text)
    {
        Title = title;
        Width = 760;
        Height = 560;
        Content = new TextBox
        {
            Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("monospace"), Margin = new(8),
        };
    }
}
