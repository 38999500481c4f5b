using RalveTo.Licensing.Beta;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;

namespace RalveTo.UI;

public partial class App
{
    /// <summary>
    /// The beta client and its report enrollment (stand-ins that always refuse, stubs/) are attached
    /// as MainViewModel expects, with the window's workplace licence check as the file licence; they
    /// are closed with the window.
    /// </summary>
    static partial void AttachBeta(MainWindow window)
    {
        var model = (MainViewModel)window.DataContext!;
        var client = new BetaClient(BetaClientConfiguration.FromEnvironment());
        model.AttachBetaClient(client, legacyLicense: window.LicenseGate.HasValidLicense);
        model.AttachBetaReports(new BetaReportEnrollment(client.Configuration.Endpoint));
        window.Closed += async (_, _) => await model.CloseBetaAsync();
    }
}
