namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>Which automatic attachments to include when exporting.</summary>
public sealed record ReportAttachmentSelection(
    bool Work,
    bool Parts,
    bool Screenshot,
    bool NestingReport)
{
    /// <summary>
    /// True when at least one attachment is chosen; false if none.
    /// </summary>
    public bool Any => Work || Parts || Screenshot || NestingReport;
}
