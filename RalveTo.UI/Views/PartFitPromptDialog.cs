using Avalonia.Controls;
using Avalonia.Layout;
using RalveTo.UI.Localization;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views;

/// <summary>
/// Asks before a nesting whether the parts that fit only at another angle may turn to it and the
/// parts that fit no sheet may be left out; closes with true when the user allows both.
/// </summary>
public sealed class PartFitPromptDialog : Window
{
    public PartFitPromptDialog(PartFitPermissionRequests requests)
    {
        var texts = UiText.Current;
        Title = texts["PartFitTitle"];
        Width = 520;
        SizeToContent = SizeToContent.Height;
        var lines = new StackPanel { Spacing = 4, Margin = new(12) };
        if (requests.RotationRequests.Count > 0)
        {
            lines.Children.Add(new TextBlock { Text = texts["PartFitRotations"], TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.Bold });
            foreach (var request in requests.RotationRequests)
                lines.Children.Add(new TextBlock { Text = $"{request.PartCode} {request.PartName}: {request.AngleDegrees:0.##}°" });
        }
        if (requests.UnplaceableRequests.Count > 0)
        {
            lines.Children.Add(new TextBlock { Text = texts["PartFitUnplaceable"], TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.Bold });
            foreach (var request in requests.UnplaceableRequests)
                lines.Children.Add(new TextBlock { Text = $"{request.PartCode} {request.PartName}" });
        }
        var allow = new Button { Content = texts["PartFitAllow"], IsDefault = true };
        var cancel = new Button { Content = texts["Cancel"], IsCancel = true };
        allow.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        lines.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 8, 0, 0), Children = { allow, cancel } });
        Content = new ScrollViewer { Content = lines, MaxHeight = 600 };
    }
}
