/*
 * Runs the beta-service side of the main window, builds the plain-language calculation report, and
 * controls access to approved common-line geometry. AttachBetaClient starts a one-minute
 * entitlement tick loop. AttachBetaReports needs that loop's cancellation source and starts a
 * 15-second loop that renews report credentials, uploads usage and reviewed reports, and polls
 * support replies, posting UI changes through the dispatcher. CloseBetaAsync cancels the shared
 * token, awaits both loops, then disposes the enrollment, client and token source. The report is
 * rebuilt on every read, and common-line export is handed out only while its cached snapshot still
 * matches.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.Licensing;
using RalveTo.Licensing.Beta;
using RalveTo.Nesting;
using RalveTo.UI.Diagnostics;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Diagnostics.Usage;
using RalveTo.UI.Editing;
using RalveTo.UI.Jobs;
using RalveTo.UI.Localization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace RalveTo.UI.ViewModels;
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Set once by AttachBetaClient; while it is null, AuthorizeBetaNestingAsync refuses without
    /// showing a notice.
    /// </summary>
    public BetaClient? BetaClient { get; private set; }
    public BetaReportEnrollment? BetaReports { get; private set; }
    /// <summary>
    /// Optional callback. HasValidBetaFileLicense treats a throwing callback the same as an invalid
    /// license.
    /// </summary>
    private Func<bool>? _betaLegacyLicense;
    /// <summary>
    /// Created only when AttachBetaClient runs with background true, so AttachBetaReports throws
    /// for a session attached without the background loop.
    /// </summary>
    private CancellationTokenSource? _betaStop;
    private Task? _betaBackground;
    private Task? _betaReportBackground;
    private bool _hasSupportReplies;
    private const int ReportDetailLimit = 8;
    /// <summary>
    /// These three flags each add a warning line to the report and are cleared together by
    /// ResetCalculationReportState.
    /// </summary>
    private bool _reportInterrupted;
    private bool _reportPreviousLayout;
    private bool _reportStorageFailed;
    private bool _commonLineCombine;
    /// <summary>
    /// Cache for the approved common-line export: the layout snapshot, the generated sheets and the
    /// kerf width. CommonLineIsCurrent compares all three against the live values.
    /// </summary>
    private LayoutSnapshot? _commonLineSource;
    private IReadOnlyList<DxfExportSheet>? _commonLineExport;
    private decimal _commonLineTool;
    private string _commonLineStatus;
    public bool HasSupportReplies => _hasSupportReplies;
    /// <summary>
    /// A bullet is appended only after a support thread whose last message came from an admin has
    /// been seen.
    /// </summary>
    public string SupportInfoLabel => _hasSupportReplies ? "Info •" : "Info";
    /// <summary>
    /// Throws unless a client is attached, no enrollment is attached yet, and the background token
    /// exists. Passing null is allowed; the loop then skips every tick at the ActiveToken check.
    /// </summary>
    public void AttachBetaReports(BetaReportEnrollment? reports)
    {
        if (BetaClient is null || BetaReports is not null || _betaStop is null)
            throw new InvalidOperationException();
        BetaReports = reports;
        InitializeBetaUsage();
        _betaReportBackground = RunBetaReportsAsync(_betaStop.Token);
    }
    private async Task RunBetaReportsAsync(CancellationToken token)
    {
        var review = new ReportReviewService(LocalDiagnostics.DefaultDirectory);
        // MinValue makes support replies get checked on the first tick that has a credential.
        DateTimeOffset nextSupportCheck = DateTimeOffset.MinValue;
        try
        {
            // PeriodicTimer raises its first tick one period after start, so nothing is sent
            // during the first 15 seconds.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // Credentials are renewed only when there is work: pending usage, or a review
                // snapshot that is automatic or contains a report marked Review or SendSanitized.
                if (BetaReports?.NeedsRenewal == true
                    && ((_usageTracker?.HasWork ?? false) || (review.TrySnapshot(out var snapshot)
                        && (snapshot.Automatic || System.Array.Exists(snapshot.Reports,
                            report => report.Decision is ReviewDecision.Review or ReviewDecision.SendSanitized)))))
                    await BetaReports.RenewDetailedAsync(token).ConfigureAwait(false);
                // Without an active credential, nothing is uploaded on this tick.
                if (BetaReports?.ActiveToken is not { } credential) continue;
                if (_usageTracker?.HasWork == true)
                    using (var usage = new UsageHttpTransport(
                        new Uri(BetaClient!.Configuration.Endpoint, "/v1/usage"), credential,
                        BetaClient.Configuration.IsLocalDevelopment))
                    {
                        await _usageTracker.SendDueAsync(usage, token).ConfigureAwait(false);
                        // The loop continues off the UI thread because of ConfigureAwait(false),
                        // so the usage refresh is posted to the dispatcher.
                        Dispatcher.UIThread.Post(RefreshUsageTracking);
                    }
                using var transport = new ReportHttpTransport(
                    new Uri(BetaClient!.Configuration.Endpoint, "/v1/reports"), credential,
                    BetaClient.Configuration.IsLocalDevelopment);
                // Due reports are sent on every tick that has a credential. This is independent of
                // the support schedule below.
                await review.SendDueAsync(transport, token).ConfigureAwait(false);
                // Support is polled at most every 15 minutes. Any failure other than cancellation
                // pushes the next attempt out by one day.
                if (DateTimeOffset.UtcNow >= nextSupportCheck)
                {
                    nextSupportCheck = DateTimeOffset.UtcNow.AddMinutes(15);
                    try
                    {
                        using var support = new SupportTransport(new Uri(
                            BetaReports!.ServiceOrigin, "/v1/support"), credential,
                            BetaClient.Configuration.IsLocalDevelopment);
                        await RefreshSupportRepliesAsync(support, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch { nextSupportCheck = DateTimeOffset.UtcNow.AddDays(1); }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { /* local reports and nesting remain usable */ }
    }
    /// <summary>Reads the support list and marks Info when a thread has an answer.</summary>
    internal async Task RefreshSupportRepliesAsync(SupportTransport support, CancellationToken token)
    {
        var list = await support.ListAsync(token).ConfigureAwait(false);
        // Becomes false again when no thread's last role is "admin", so the Info marker clears on
        // the next successful poll.
        bool reply = System.Array.Exists(list, t => t.LastRole == "admin");
        // Both the field and the change notifications are set on the UI thread, so bindings read a
        // consistent value.
        Dispatcher.UIThread.Post(() =>
        {
            _hasSupportReplies = reply;
            OnPropertyChanged(nameof(HasSupportReplies));
            OnPropertyChanged(nameof(SupportInfoLabel));
        });
    }
    internal void ReportBetaError(string message) => ShowOperationNotice(message);
    internal bool HasValidBetaFileLicense
    { get { try { return _betaLegacyLicense?.Invoke() == true; } catch { return false; } } }
    internal void UseBetaFileLicense(Func<bool> validate) => _betaLegacyLicense = validate;
    /// <summary>Installs the solution-controlled beta entitlement client.</summary>
    /// <param name="client">Service configuration and API key (never a developer key).</param>
    /// <param name="legacyLicense">Optional successful 0.9.3+license presence check. The import
    /// or execution path must perform its normal signature validation before this returns true.</param>
    /// <param name="background">True starts the real network/authorization loop; false is for controlled
    /// tests and non-UI embedding that supplies ticks explicitly.</param>
    public void AttachBetaClient(BetaClient client, Func<bool>? legacyLicense = null, bool background = true)
    {
        if (IsNesting || BetaClient is not null) throw new InvalidOperationException("Beta session already attached or nesting is running.");
        BetaClient = client;
        _betaLegacyLicense = legacyLicense;
        if (background)
        {
            _betaStop = new CancellationTokenSource();
            _betaBackground = RunBetaBackgroundAsync(client, _betaStop.Token);
        }
    }
    /// <summary>
    /// Ticks once immediately, then every minute. Only cancellation is caught here; any other
    /// exception faults the task and is rethrown when CloseBetaAsync awaits it.
    /// </summary>
    private static async Task RunBetaBackgroundAsync(BetaClient client, CancellationToken token)
    {
        try
        {
            await client.TickAsync(token).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                await client.TickAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Offline/server failures are contained by BetaClient; user content remains untouched.
        }
    }
    /// <summary>
    /// Checks in order: no client means false, then the file-license callback, then the service.
    /// The localized notice appears only when the service refuses.
    /// </summary>
    private async Task<bool> AuthorizeBetaNestingAsync()
    {
        if (BetaClient is null) return false;
        if (HasValidBetaFileLicense) return true;
        if (await BetaClient.AuthorizeNewNestingAsync()) return true;
        ShowOperationNotice(Texts.IsEnglish
            ? "A valid beta license is required for a new nesting. Open Info → Beta activation. Your current work can still be saved and exported."
            : "Uusi nestaus tarvitsee voimassa olevan beta-luvan. Avaa Info → Beta-aktivointi. Nykyisen työn voi edelleen tallentaa ja viedä.");
        return false;
    }
    /// <summary>
    /// Cancels first so both loops leave their timer waits. Disposal waits until both loops have
    /// finished, so no in-flight call still uses the enrollment or client. Null checks make it
    /// usable when no background was started.
    /// </summary>
    public async Task CloseBetaAsync()
    {
        _betaStop?.Cancel();
        if (_betaBackground is not null) await _betaBackground.ConfigureAwait(false);
        if (_betaReportBackground is not null) await _betaReportBackground.ConfigureAwait(false);
        BetaReports?.Dispose();
        if (BetaClient is not null) await BetaClient.DisposeAsync().ConfigureAwait(false);
        _betaStop?.Dispose();
    }
    // Plain-language audit of what a user can see now. It intentionally avoids signatures,
    // file names and implementation details from the Developer diagnostics report.
    public string UserCalculationReport => BuildUserCalculationReport();
    /// <summary>
    /// The developer report is always an empty string.
    /// </summary>
    public string DeveloperDiagnosticsReport => string.Empty;
    private void ResetCalculationReportState()
    { _reportInterrupted = _reportPreviousLayout = _reportStorageFailed = false; }
    private string BuildUserCalculationReport()
    {
        var b = new StringBuilder();
        bool en = Texts.IsEnglish;
        // The language is read once, so a single report never mixes languages.
        string T(string englishText, string finnishText) => en ? englishText : finnishText;
        b.AppendLine(T("DrareRix — Calculation report", "DrareRix — Laskentaraportti"));
        if (IsNesting) b.AppendLine(T("Nesting in progress. The figures below describe the currently visible layout.",
            "Nestaus kesken. Alla olevat luvut kuvaavat tällä hetkellä näkyvää asettelua."));
        if (_reportInterrupted) b.AppendLine(T("⚠ Calculation was interrupted. This is not a completed calculation.",
            "⚠ Laskenta keskeytyi. Tämä ei ole loppuun laskettu tulos."));
        if (_reportPreviousLayout) b.AppendLine(T("⚠ No new verified result. Any visible layout is from the previous run.",
            "⚠ Ei uutta varmennettua tulosta. Mahdollinen näkyvä asettelu on edellisestä ajosta."));
        if (_reportStorageFailed) b.AppendLine(T("⚠ Recovery could not be saved. Save the job manually.",
            "⚠ Palautustallennus epäonnistui. Tallenna työ itse."));
        int ordered = PartSetup.Count(p => p.Ordered > 0);
        b.AppendLine(T($"Order: {OrderedTotal} pcs · {ordered} part types",
            $"Tilaus: {OrderedTotal} kpl · {ordered} osatyyppiä"));
        if (Sheets.Count == 0)
        {
            b.AppendLine(T("No layout to display.", "Ei näytettävää asettelua."));
            // Returns early only when there are no sheets and also no previous result, restored
            // time or interruption to describe.
            if (_lastResult is null && _restoredElapsedTicks is null && !_reportInterrupted) return b.ToString();
        }
        b.AppendLine(T($"Placed: {NestedTotal} pcs · Missing from order: {NotFittedTotal} pcs",
            $"Sijoitettu: {NestedTotal} kpl · Tilauksesta puuttuu: {NotFittedTotal} kpl"));
        // Counts placed parts beyond what the order needed. For example, ordered 10, not fitted 2
        // and nested 9 gives 9 − 8 = 1 additional. The clamp keeps it at zero when fewer were
        // placed.
        int additional = Math.Max(0, NestedTotal - (OrderedTotal - NotFittedTotal));
        if (additional > 0) b.AppendLine(T($"Additional parts: {additional} pcs (included in the placed total)",
            $"Lisäosia: {additional} kpl (sisältyvät sijoitettujen määrään)"));
        b.AppendLine(T($"Sheets: {SheetCountDisplay} · Utilization: {UtilizationDisplay} · Calculation: {CalculationTimeDisplay}",
            $"Aihiot: {SheetCountDisplay} · Käyttöaste: {UtilizationDisplay} · Laskenta: {CalculationTimeDisplay}"));
        b.AppendLine(T("Parts net area: " + NestedPartAreaDisplay + " · Sheets gross area: " + ConsumedSheetAreaDisplay,
            "Osien nettoala: " + NestedPartAreaDisplay + " · Aihioiden bruttoala: " + ConsumedSheetAreaDisplay));
        b.AppendLine(T("Largest useful remnant: " + RemnantDisplay + " · Combined useful remnants: " + CombinedRemnantsDisplay,
            "Suurin hyötypala: " + RemnantDisplay + " · Hyötypalat yhteensä: " + CombinedRemnantsDisplay));
        if (HasNestedPartVolume)
            b.AppendLine(T("Parts net volume: " + NestedPartVolumeDisplay,
                "Osien nettotilavuus: " + NestedPartVolumeDisplay)
                + (IsNestedPartVolumePartial ? " · " + NestedPartVolumeWarningDisplay : string.Empty));
        // Distinct gap and margin combinations, taken only from sheets that hold parts. At most
        // four are listed, followed by a count of the rest.
        var blocks = Sheets.Where(s => s.Parts.Count > 0)
            .Select(s => (s.Gap, s.MarginLeft, s.MarginRight, s.MarginBottom, s.MarginTop)).Distinct().ToArray();
        foreach (var block in blocks.Take(4))
            b.AppendLine(T(
                $"Part gap: {Measurements.Current.Length(block.Gap)} · Edges L/R/B/T: {Measurements.Current.Number(block.MarginLeft)}/{Measurements.Current.Number(block.MarginRight)}/{Measurements.Current.Number(block.MarginBottom)}/{Measurements.Current.Length(block.MarginTop)}",
                $"Osaväli: {Measurements.Current.Length(block.Gap)} · Reunat V/O/A/Y: {Measurements.Current.Number(block.MarginLeft)}/{Measurements.Current.Number(block.MarginRight)}/{Measurements.Current.Number(block.MarginBottom)}/{Measurements.Current.Length(block.MarginTop)}"));
        if (blocks.Length > 4)
            b.AppendLine(T($"… {blocks.Length - 4} other clearance combinations.",
                $"… {blocks.Length - 4} muuta väliyhdistelmää."));
        var missing = PartSetup.Where(p => p.Missing > 0).ToArray();
        if (missing.Length > 0)
        {
            b.AppendLine();
            b.AppendLine(T($"⚠ Missing parts: {NotFittedTotal} pcs in {missing.Length} part types. Use the Parts list's Missing filter.",
                $"⚠ Puuttuu {NotFittedTotal} kpl / {missing.Length} osatyyppiä. Käytä osaluettelon Puuttuvat-suodatinta."));
            foreach (var item in missing.Take(8))
                b.AppendLine($"  {item.PartCode} {ReportName(item.Name)}: {item.Missing} " + T("pcs missing", "kpl puuttuu"));
            // Passes the number of missing part types, so the omitted line appears only beyond
            // eight types.
            AppendOmitted(missing.Length);
            int thicknessMismatches = ThicknessMismatchCount();
            if (thicknessMismatches > 0)
                b.AppendLine(T($"⚠ {thicknessMismatches} ordered part types have no enabled sheet with matching material/thickness.",
                    $"⚠ {thicknessMismatches} tilatulle osatyypille ei ole käytössä materiaaliltaan/paksuudeltaan sopivaa aihiota."));
        }
        // Each sheet's problems are weighted by its Multiplicity and summed as long. For example,
        // 3 problems on a sheet used 4 times count as 12.
        long problemCount = Sheets.Sum(s => (long)s.ProblemCount * s.Multiplicity);
        if (problemCount > 0)
        {
            b.AppendLine();
            b.AppendLine(T($"⚠ Check {problemCount} placed parts before cutting: spacing, edges, cut lines or material/thickness. Use the Warnings filter.",
                $"⚠ Tarkista {problemCount} sijoitettua osaa ennen leikkausta: osavälit, reunat, leikkuulinjat tai materiaali/paksuus. Käytä Varoitukset-suodatinta."));
            // Details are taken from sheets in order until eight are shown. The omitted line
            // counts unweighted details, not problemCount.
            int shown = 0, details = Sheets.Sum(s => s.ProblemDetails.Count);
            for (int sheetIndex = 0; sheetIndex < Sheets.Count && shown < 8; sheetIndex++)
                foreach (string detail in Sheets[sheetIndex].ProblemDetails.Take(8 - shown))
                {
                    b.AppendLine($"  {T("Sheet", "Aihio")} {FirstSheetNumber(sheetIndex)}: {ReportName(detail, 220)}");
                    shown++;
                }
            AppendOmitted(details);
        }
        // Import warnings count only for part types that are ordered or placed.
        int importWarningParts = PartSetup.Count(p => p.ImportHasWarnings && (p.Ordered > 0 || p.Nested > 0));
        if (importWarningParts > 0)
            b.AppendLine(T($"⚠ Import warnings in {importWarningParts} part types. Check the Parts list's Warnings filter.",
                $"⚠ Tuontivaroitus {importWarningParts} osatyypissä. Tarkista osaluettelon Varoitukset-suodatin."));
        // Groups are keyed by trimmed name, ignoring case, so "A " and "a" form one group.
        var groups = PartSetup.Where(p => p.Ordered > 0 && !string.IsNullOrWhiteSpace(p.PriorityGroup))
            .GroupBy(p => p.PriorityGroup.Trim(), StringComparer.OrdinalIgnoreCase).ToArray();
        var groupSheets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Adds each sheet's Multiplicity once for every distinct group on it. A group on a single
        // sheet with multiplicity 2 therefore counts as spread over 2 sheets.
        if (groups.Length > 0)
            foreach (var sheet in Sheets)
                foreach (string group in sheet.Parts.Select(p => p.Part.PriorityGroup.Trim())
                    .Where(g => g.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                    groupSheets[group] = groupSheets.GetValueOrDefault(group) + sheet.Multiplicity;
        // A group is flagged when a required-same-sheet group spans two or more sheets, when any
        // member is missing or has an ordered count unlike the first member's, or when the first
        // member is ordered but none of it is nested.
        bool GroupSplit(IGrouping<string, PartSetupItem> group)
        {
            bool spread = groupSheets.TryGetValue(group.Key, out long sheets) && sheets >= 2;
            return (group.Any(p => p.RequireSameSheet) && spread)
                || group.Any(p => p.Missing > 0 || p.Ordered != group.First().Ordered)
                || (group.First().Ordered > 0 && group.First().Nested <= 0);
        }
        var splitGroups = groups.Where(GroupSplit).ToArray();
        if (splitGroups.Length > 0)
        {
            b.AppendLine(T($"⚠ {splitGroups.Length} part groups are split or incomplete:",
                $"⚠ {splitGroups.Length} osaryhmää hajaantui tai jäi vajaaksi:"));
            foreach (var group in splitGroups.Take(8))
                b.AppendLine("  " + ReportName(group.Key) + " · " + (group.Any(p => p.RequireSameSheet)
                    ? T("same sheet required", "sama aihio vaadittu") : T("same sheet preferred", "samaa aihiota suositaan")));
            AppendOmitted(splitGroups.Length);
        }
        // The all-clear line appears only when none of the four warning kinds produced output.
        if (missing.Length == 0 && problemCount == 0 && importWarningParts == 0 && splitGroups.Length == 0)
            b.AppendLine(T("No missing parts or detected layout warnings.",
                "Ei puuttuvia osia tai havaittuja asetteluvaroituksia."));
        return b.ToString();
        // Adds an overflow line only when the total exceeds the eight entries shown.
        void AppendOmitted(int total)
        {
            if (total > 8) b.AppendLine(T($"… {total - 8} more entries in the Parts list or sheet warnings.",
                $"… {total - 8} merkintää muualla osaluettelossa tai aihiovaroituksissa."));
        }
    }
    /// <summary>
    /// Replaces line breaks and tabs with spaces so each entry stays on one line. It then
    /// truncates: a 100-character name with the default limit becomes its first 90 characters plus
    /// "…".
    /// </summary>
    private static string ReportName(string value, int limit = 90)
    {
        string clean = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return clean.Length <= limit ? clean : clean[..limit] + "…";
    }
    public bool CommonLineCombine { get => _commonLineCombine; set => SetProperty(ref _commonLineCombine, value); }
    public string CommonLineStatus { get => _commonLineStatus; private set => SetProperty(ref _commonLineStatus, value); }
    /// <summary>
    /// A fresh snapshot is captured on every read. Any layout edit, kerf change or switching the
    /// toggle off makes the cached export stale.
    /// </summary>
    public bool CommonLineIsCurrent => CommonLineCombine && _commonLineExport is not null
        && _commonLineTool == KerfWidth && _commonLineSource!.SameAs(LayoutSnapshot.Capture(Sheets));
    /// <summary>
    /// Returns the cached export only while it is current. Otherwise it clears the cache and
    /// previews and throws with the localized message.
    /// </summary>
    public IReadOnlyList<DxfExportSheet> GetApprovedCommonLineExport()
    {
        if (CommonLineIsCurrent) return _commonLineExport!;
        ClearCommonLines(); throw new InvalidOperationException(Texts["CommonLineApprovalRequired"]);
    }
    /// <summary>
    /// Does nothing when no export is cached, so the approval notice is shown only once per cleared
    /// export. Clearing also empties every sheet's preview.
    /// </summary>
    private void ClearCommonLines()
    {
        if (_commonLineExport is null) return;
        foreach (var sheet in Sheets) sheet.CommonLinePreview = [];
        _commonLineExport = null; _commonLineSource = null; CommonLineStatus = string.Empty;
        ShowOperationNotice(Texts["CommonLineApprovalRequired"]);
    }
}
