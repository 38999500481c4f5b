/*
 * Builds, in code, a window that lists the local diagnostic reports with their time, cause and
 * current decision. Three buttons record a decision for the selected report through the review
 * service and then reload the list. Show fills the reports array and the list items from the same
 * snapshot in the same order, so the list's selected index also indexes the array. The language is
 * fixed when the window is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using RalveTo.UI.Diagnostics.LocalReports;

namespace RalveTo.UI.Views;

/// <summary>
/// The local diagnostic reports and the user's decision for each: send, send sanitized (without
/// the job's counts) or keep on this computer. Only reports the user chose to send are sent.
/// </summary>
internal sealed class LocalReportsWindow : Window
{
    public LocalReportsWindow(ReportReviewService review, bool english)
    {
        string T(string englishText, string finnishText) => english ? englishText : finnishText;
        Title = T("DrareRix — Local reports", "DrareRix — Paikalliset raportit");
        Width = 640;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new ListBox { Name = "ReportList" };
        // The button handlers read this array, so it is replaced only inside Show, together with
        // the list items.
        ReviewedReport[] reports = [];
        // All three delivered states collapse to one "sent" label; any other unlisted decision
        // prints its enum name.
        string Describe(ReviewedReport r) => $"{r.CreatedUtc.ToLocalTime():g} · {r.Cause} · " + (r.Decision switch
        {
            ReviewDecision.Review => T("not decided", "ei päätetty"),
            ReviewDecision.Automatic => T("send", "lähetä"),
            ReviewDecision.SendSanitized => T("send sanitized", "lähetä ilman työn tietoja"),
            ReviewDecision.Declined => T("don't send", "älä lähetä"),
            ReviewDecision.Delivered or ReviewDecision.DeliveredToTest or ReviewDecision.PartialDelivery => T("sent", "lähetetty"),
            _ => r.Decision.ToString(),
        });
        void Show()
        {
            // The selection is kept across reloads so the user stays on the report just decided.
            int selected = list.SelectedIndex;
            // When no snapshot can be taken, the list becomes empty rather than keeping stale
            // entries.
            reports = review.TrySnapshot(out var snapshot) ? snapshot.Reports : [];
            list.ItemsSource = reports.Select(Describe).ToArray();
            // Clamps the old index to the new length. Index 4 with 3 reports becomes 2, no reports
            // gives −1 (no selection), and the initial −1 stays −1.
            list.SelectedIndex = Math.Min(selected, reports.Length - 1);
        }
        Show();

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        void Add(string name, string text, ReviewDecision decision)
        {
            var button = new Button { Name = name, Content = text, Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) =>
            {
                // With nothing selected, the buttons do nothing.
                if (list.SelectedIndex < 0) return;
                review.Decide(reports[list.SelectedIndex].ReportId, decision);
                // Reloads so the label shows the decision just recorded.
                Show();
            };
            buttons.Children.Add(button);
        }
        Add("SendReport", T("Send", "Lähetä"), ReviewDecision.Automatic);
        Add("SendSanitizedReport", T("Send sanitized", "Lähetä ilman työn tietoja"), ReviewDecision.SendSanitized);
        Add("DeclineReport", T("Don't send", "Älä lähetä"), ReviewDecision.Declined);
        var close = new Button { Content = T("Close", "Sulje") };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);

        // The list takes the star row and fills the window; the buttons sit in the auto row below
        // it.
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(18), RowSpacing = 12 };
        content.Children.Add(list);
        Grid.SetRow(buttons, 1);
        content.Children.Add(buttons);
        Content = content;
    }
}
