using Avalonia.Controls;
using RalveTo.UI.Controls;

namespace RalveTo.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        Resources.Add("KeepNumericValueWhenEmptyConverter", new KeepNumericValueWhenEmptyConverter());
        Resources.Add("OptionalThicknessConverter", new OptionalThicknessConverter());
        // Converters must be registered before InitializeComponent so the layout's resource
        // lookups find them.
        InitializeComponent();
    }
}
