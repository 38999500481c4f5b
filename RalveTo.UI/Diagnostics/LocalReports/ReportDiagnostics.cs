/*
 * Declares the contracts and value sets used for local error reports. A sink writes a report's
 * bytes with a timestamp and returns a success flag. Transports send a report, or its attachments,
 * asynchronously by id and can be cancelled. The enums classify a report's cause, its delivery
 * outcome and the stage of the application it came from.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalveTo.UI.Diagnostics.LocalReports;

namespace RalveTo.UI.Diagnostics.LocalReports
{
    public interface ILocalReportSink
    {
        bool TryWrite(byte[] bytes, DateTimeOffset now);
    }

    public interface IReportAttachmentTransport
    {
        Task<ReportSendResult> SendAttachmentsAsync(Guid reportId, ReportAttachmentBundle bundle, CancellationToken cancellation);
    }

    /// <summary>
    /// Test-only sender.
    /// </summary>
    public interface IReportTestSender
    {
        bool Accept(ReadOnlyMemory<byte> exactPreview);
    }

    public interface IReportTransport
    {
        Task<ReportSendResult> SendAsync(Guid id, ReadOnlyMemory<byte> exactPreview, CancellationToken cancellation);
    }

    /// <summary>
    /// Each member has an explicit value, so reordering the members leaves every member's integer
    /// unchanged.
    /// </summary>
    public enum ReportCause
    {
        Handled = 0,
        Fatal = 1,
        Unhandled = 2,
        UnobservedTask = 3,
        Manual = 4
    }

    public enum ReportDelivery
    {
        Accepted = 0,
        Retry = 1,
        Rejected = 2,
        Deleted = 3,
        AttachmentsUnavailable = 4
    }

    public enum ReportStage
    {
        Unknown = 0,
        Startup = 1,
        Ready = 2,
        Import = 3,
        Export = 4,
        Nesting = 5,
        NestingCompleted = 6,
        NestingCancelled = 7,
        Recovery = 8
    }
}
