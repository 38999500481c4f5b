using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RalveTo.UI.Controls;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>Font size of the part rows' remove button.</summary>
    public const double GroupGap = 14;

    public MainWindow()
    {
        Resources.Add("KeepNumericValueWhenEmpty", new KeepNumericValueWhenEmptyConverter());
        Resources.Add("OptionalThickness", new OptionalThicknessConverter());
        // Converters must be registered before InitializeComponent so the layout's resource
        // lookups find them.
        InitializeComponent();
        var root = new WindowRoot(this);
        SheetList.ItemTemplate = new FuncDataTemplate<SheetSetupItem>((_, _) => (Control)XamlClosure_1.Build_3(root));
        UsageList.ItemTemplate = new FuncDataTemplate<UsageRow>((_, _) => BuildUsageRow());
        ResultSheetList.ItemTemplate = new FuncDataTemplate<object>(BuildItemText);
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void OnRemovePartClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PartSetupItem row) ViewModel?.RemovePart(row);
    }

    private void OnSelectPartPreviewClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PartSetupItem row && ViewModel is { } vm)
            vm.PreviewPart = vm.PreviewPart == row ? null : row;
    }

    private void OnSelectPartClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PartSetupItem row && ViewModel is { } vm) vm.SelectedPart = row;
    }

    private void OnClosePartPreviewClick(object? sender, RoutedEventArgs e) => ViewModel?.ClosePartPreview();

    private void OnRemoveSheetRow(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is SheetSetupItem row) ViewModel?.SheetSetup.Remove(row);
    }

    private void OnClearSheetCuttingTool(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is SheetSetupItem row) row.SelectedCuttingTool = null;
    }

    /// <summary>Gives the code-built sheet-row template the window as its root object.</summary>
    private sealed class WindowRoot(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
