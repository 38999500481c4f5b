/*
 * Code-behind for the main window: it registers two value converters, loads the markup, and builds
 * the item templates for the sheet, usage and result lists in code. Click handlers read the row
 * from the clicked control's DataContext and pass it to the MainViewModel held in the window's
 * DataContext. Nesting runs in three steps: a fit check, an optional prompt to the user, then the
 * renest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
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
        // The converters are added before InitializeComponent so the markup loaded there can find
        // them by key.
        Resources.Add("KeepNumericValueWhenEmpty", new KeepNumericValueWhenEmptyConverter());
        Resources.Add("OptionalThickness", new OptionalThicknessConverter());
        InitializeComponent();
        // One root provider is shared by every sheet row the template builds.
        var root = new WindowRoot(this);
        SheetList.ItemTemplate = new FuncDataTemplate<SheetSetupItem>((_, _) => (Control)XamlClosure_1.Build_3(root));
        UsageList.ItemTemplate = new FuncDataTemplate<UsageRow>((_, _) => BuildUsageRow());
        // Each result sheet: its name line, then the sheet drawn with its parts.
        ResultSheetList.ItemTemplate = new FuncDataTemplate<object>((item, scope) => new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Children = { BuildItemText(item, scope), new SheetPreview { Height = 260, [!SheetPreview.SheetProperty] = new Binding(".") } },
        });
    }

    /// <summary>
    /// This is null when the DataContext is unset or of another type, and then every handler does
    /// nothing.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void OnRemovePartClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PartSetupItem row) ViewModel?.RemovePart(row);
    }

    private void OnSelectPartPreviewClick(object? sender, RoutedEventArgs e)
    {
        // Clicking the row that is already previewed clears the preview, so the button toggles it.
        if ((sender as Control)?.DataContext is PartSetupItem row && ViewModel is { } vm)
            vm.PreviewPart = vm.PreviewPart == row ? null : row;
    }

    private void OnSelectPartClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PartSetupItem row && ViewModel is { } vm) vm.SelectedPart = row;
    }

    /// <summary>
    /// The fit check first: parts that fit only at another angle, or fit no sheet, are put to the
    /// user; what they allow goes to the nesting, which then checks the licence.
    /// </summary>
    private async void OnNestClick(object? sender, RoutedEventArgs e)
    {
        // This returns when there is no view model or a nest is already running, so repeated
        // clicks do not start a second run.
        if (ViewModel is not { IsNesting: false } vm) return;
        PartFitPermissionRequests requests;
        try { requests = await vm.FindPartFitRequestsAsync(); }
        catch (Exception error) { vm.ShowOperationNotice(error.Message); return; }
        // Both stay null when the fit check asks nothing, and RenestAsync then gets no rotations
        // or exclusions.
        IReadOnlyDictionary<string, double>? rotations = null;
        IReadOnlySet<string>? excluded = null;
        if (requests.RotationRequests.Count > 0 || requests.UnplaceableRequests.Count > 0)
        {
            // A false dialog result abandons the nest entirely.
            if (!await new PartFitPromptDialog(requests).ShowDialog<bool>(this)) return;
            // Each rotation request maps its part id to its angle, and every unplaceable part id
            // is excluded.
            rotations = requests.RotationRequests.ToDictionary(r => r.PartId, r => r.AngleDegrees);
            excluded = requests.UnplaceableRequests.Select(r => r.PartId).ToHashSet();
        }
        await vm.RenestAsync(rotations, excluded);
    }

    private void OnStopClick(object? sender, RoutedEventArgs e) => ViewModel?.StopNesting();

    private void OnCalculationReportClick(object? sender, RoutedEventArgs e)
    {
        // The report window opens modeless and is owned by this window.
        if (ViewModel is { } vm) new ReportWindow(vm.Texts["CalculationReport"], vm.UserCalculationReport).Show(this);
    }

    private void OnFullReportClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) new ReportWindow(vm.Texts["FullReport"], vm.FullReport).Show(this);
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
        /// <summary>
        /// Only a request for IRootObjectProvider gets this object; every other service type gets
        /// null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
