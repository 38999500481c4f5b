/*
 * Tests local crash reports, their review and sending, the sending of usage, and the support reply
 * marker, against an HttpListener on a free loopback port. Collector writes reports into a fresh
 * temporary folder. Fail throws and captures an exception with a recognisable message, so the
 * tests can check that a report keeps the exception type and frames but not the message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RalveTo.UI;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Diagnostics.Usage;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

public class LocalReportsTests
{
    /// <summary>A service on this machine at a free port: answers each request with reply(index) and keeps what it got.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Requests are kept in the order received. Reply gets the count before the new request is
        /// added, so the first request sees index 0.
        /// </summary>
        public List<(string Method, string Path, string? Authorization, string Body)> Requests { get; } = [];
        public Uri Origin { get; }

        public Loopback(Func<int, (int Status, string Body)> reply)
        {
            // Binding port 0 lets the operating system pick a free port; the probe is stopped so
            // that the HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = new Uri($"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Origin.ToString());
            _listener.Start();
            // Serves requests one at a time on a background task, with no cancellation of its own.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    var request = context.Request;
                    // Reads the whole body before replying, so the tests can inspect exactly what
                    // was sent.
                    string body = await new StreamReader(request.InputStream).ReadToEndAsync();
                    (int status, string answer) = reply(Requests.Count);
                    lock (Requests) Requests.Add((request.HttpMethod, request.Url!.AbsolutePath, request.Headers["Authorization"], body));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Only builds a GUID-named path under the temp folder; nothing here creates it.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), $"reports-{Guid.NewGuid():N}");

    /// <summary>
    /// Builds a collector over a store in the given folder, with build 1.0.0, a null second value,
    /// an empty GUID and this test assembly as its assembly list.
    /// </summary>
    private static LocalReportCollector Collector(string folder) =>
        new(new LocalReportStore(folder), new ReportBuild("1.0.0", null, Guid.Empty), [typeof(LocalReportsTests).Assembly]);

    private static void Fail(LocalReportCollector collector)
    {
        // Throwing, rather than just constructing, gives the exception a real stack trace for the
        // report's frames.
        try { throw new InvalidOperationException("customer part name"); }
        catch (Exception error) { Assert.True(collector.Capture(error, ReportCause.Unhandled)); }
    }

    [Fact]
    public void A_captured_exception_writes_a_local_report_with_its_kind_and_frames_but_not_its_message()
    {
        string folder = NewFolder();
        var collector = Collector(folder);
        // An import stage with 3 part types is recorded before the failure.
        collector.Record(ReportStage.Import, new ReportCounts(PartTypes: 3));
        Fail(collector);

        Assert.True(new ReportReviewService(folder).TrySnapshot(out var snapshot));
        var report = Assert.Single(snapshot.Reports);
        Assert.Equal((ReportCause.Unhandled, ReviewDecision.Review), (report.Cause, report.Decision));
        string text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "report-v1-*")));
        Assert.Contains("System.InvalidOperationException", text);
        // il_offset in the text shows that stack frames were written, while the message itself is
        // left out.
        Assert.Contains("il_offset", text);
        Assert.DoesNotContain("customer part name", text);
    }

    [AvaloniaFact]
    public async Task Reports_the_user_chose_to_send_are_sent_to_the_service_and_declined_ones_are_not()
    {
        var main = App.CreateMainWindow();
        main.Show();
        main.FindControl<MenuItem>("LocalReportsItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Opening the reports window from the menu must produce exactly one window, which is
        // closed before the test builds its own.
        Assert.Single(main.OwnedWindows.OfType<LocalReportsWindow>()).Close();

        string folder = NewFolder();
        var collector = Collector(folder);
        Fail(collector);
        collector.Record(ReportStage.Nesting, new ReportCounts(PartTypes: 7));
        // The two failures give two reports; between them, the nesting stage is recorded with 7
        // part types.
        Fail(collector);
        var review = new ReportReviewService(folder);
        var window = new LocalReportsWindow(review, english: true);
        window.Show();
        var list = window.GetLogicalDescendants().OfType<ListBox>().Single();
        void Choose(int index, string button)
        {
            list.SelectedIndex = index;
            window.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        // Declines the first report and marks the second for a sanitized send.
        Choose(0, "DeclineReport");
        Choose(1, "SendSanitizedReport");
        Assert.True(review.TrySnapshot(out var chosen));

        using var service = new Loopback(_ => (200, ""));
        using (var transport = new ReportHttpTransport(new Uri(service.Origin, "/v1/reports"), "token", true))
            await review.SendDueAsync(transport, CancellationToken.None);

        // Only the report marked for sending is delivered, as a PUT under /v1/reports named by its
        // ReportId, with the bearer token.
        var sent = Assert.Single(service.Requests);
        Assert.Equal(("PUT", $"/v1/reports/{chosen.Reports[1].ReportId:D}", "Bearer token"), (sent.Method, sent.Path, sent.Authorization));
        // The sanitized body leaves out the 7 part types recorded before the second failure.
        Assert.DoesNotContain("\"part_types\": 7", sent.Body);
        Assert.True(review.TrySnapshot(out var after));
        Assert.Equal([ReviewDecision.Declined, ReviewDecision.Delivered], after.Reports.Select(r => r.Decision));
    }

    [Fact]
    public async Task The_usage_tracker_sends_due_usage_and_keeps_it_while_the_service_asks_to_retry()
    {
        var tracker = new UsageTracker();
        tracker.Record(UsageOutcome.Completed, 4, 20, 2, TimeSpan.FromSeconds(12));
        Assert.False(tracker.HasWork); // no run is recorded without the user's consent
        tracker.Enabled = true;
        tracker.Record(UsageOutcome.Completed, 4, 20, 2, TimeSpan.FromSeconds(12));
        // The first request gets 503 and later ones get 200, so the first send leaves the usage
        // queued and the second delivers it.
        using var service = new Loopback(index => (index == 0 ? 503 : 200, ""));
        using var transport = new UsageHttpTransport(new Uri(service.Origin, "/v1/usage"), "token", true);

        await tracker.SendDueAsync(transport, CancellationToken.None);
        Assert.True(tracker.HasWork);
        await tracker.SendDueAsync(transport, CancellationToken.None);

        Assert.False(tracker.HasWork);
        // The same usage is posted twice: the request that was refused and the one that succeeded.
        Assert.Equal(2, service.Requests.Count);
        Assert.All(service.Requests, r => Assert.Equal(("POST", "/v1/usage", "Bearer token"), (r.Method, r.Path, r.Authorization)));
        Assert.Contains("\"outcome\":\"Completed\"", service.Requests[1].Body);
    }

    [AvaloniaFact]
    public async Task A_support_list_whose_last_message_is_from_admin_marks_the_info_button()
    {
        var main = App.CreateMainWindow();
        main.Show();
        var model = (MainViewModel)main.DataContext!;
        // The first reply lists only a thread whose last message is from the user; the second adds
        // a thread whose last role is admin.
        using var service = new Loopback(index => (200, index == 0
            ? """[{"id":"1","subject":"Import","lastRole":"user"}]"""
            : """[{"id":"1","subject":"Import","lastRole":"user"},{"id":"2","subject":"Export","lastRole":"admin"}]"""));
        using var support = new SupportTransport(new Uri(service.Origin, "/v1/support"), "token", true);

        await model.RefreshSupportRepliesAsync(support, CancellationToken.None);
        Dispatcher.UIThread.RunJobs();
        Assert.False(model.HasSupportReplies);
        await model.RefreshSupportRepliesAsync(support, CancellationToken.None);
        Dispatcher.UIThread.RunJobs();

        // After the second refresh the flag is set, and the Info button's text gains a dot.
        Assert.True(model.HasSupportReplies);
        Assert.Equal("Info •", main.FindControl<Button>("InfoButton")!.Content);
        Assert.Equal(("GET", "Bearer token"), (service.Requests[1].Method, service.Requests[1].Authorization));
    }
}
