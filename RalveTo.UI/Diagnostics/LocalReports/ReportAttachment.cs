/*
 * Records for a report's manifest and each attached file's name, kind, size and hash.
 */
namespace RalveTo.UI.Diagnostics.LocalReports;

public sealed record ReportAttachmentFile(string Name, string Kind, int Bytes, string Sha256);
public sealed record ReportAttachmentManifest(int SchemaVersion, Guid ReportId, string NoticeVersion, ReportAttachmentFile[] Files);
