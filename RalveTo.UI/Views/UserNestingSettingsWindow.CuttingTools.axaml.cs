/*
 * Builds in code the row the settings window shows for each cutting tool: a name box, a diameter
 * input and a remove button, all bound to that row's CuttingToolItem. Removal goes through the
 * window view model's command.
 */
namespace RalveTo.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalveTo.UI.Controls;
using RalveTo.UI.Localization;
using RalveTo.UI.ViewModels;

public partial class UserNestingSettingsWindow : Window
{
    /// <summary>Row template for one cutting tool: name, diameter and a remove button.</summary>
    public IDataTemplate CuttingToolTemplate =>
        new FuncDataTemplate<CuttingToolItem>((_, _) => BuildCuttingToolRow());

    private Control BuildCuttingToolRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,32"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var name = new TextBox();
        // Two-way, so typing writes back to Name; a null is stored as empty.
        name.Bind(TextBox.TextProperty, new Binding(nameof(CuttingToolItem.Name)) { Mode = BindingMode.TwoWay });
        name.MaxLength = 128;
        name.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(name);

        var diameter = new LengthInput();
        Grid.SetColumn(diameter, 1);
        diameter.Bind(LengthInput.MillimetresProperty, new Binding(nameof(CuttingToolItem.Diameter)));
        // The limits mirror the 0 to 100 range that Diameter's setter throws outside of.
        diameter.MinimumMillimetres = 0m;
        diameter.MaximumMillimetres = 100m;
        diameter.IncrementMillimetres = 0.5m;
        // Resolves against the row's CuttingToolItem, which is why the item exposes Texts.
        diameter.Bind(ToolTip.TipProperty, new Binding("Texts[CuttingToolDiameterTip]"));
        row.Children.Add(diameter);

        var remove = new Button
        {
            Content = "×",
            Padding = new Thickness(3),
            Margin = new Thickness(4, 0, 0, 0),
        };
        Grid.SetColumn(remove, 2);
        remove.Click += OnRemoveCuttingTool;
        remove.Bind(ToolTip.TipProperty, new Binding("Texts[RemoveCuttingToolTip]"));
        row.Children.Add(remove);

        return row;
    }

    private void OnRemoveCuttingTool(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the button carries a tool and the window holds the settings view
        // model.
        if (sender is Control { DataContext: CuttingToolItem tool }
            && DataContext is UserNestingSettingsViewModel vm)
            vm.RemoveCuttingToolCommand.Execute(tool);
    }
}
