/*
 * Two HTTP clients for the diagnostics service, each made by ServiceHttp.Create (https unless
 * plain http is allowed, Bearer credential, 30-second timeout). ReportHttpTransport puts one
 * report's bytes under its id and turns the status into a ReportDelivery, while SupportTransport
 * reads the support thread list. Each owns its HttpClient and disposes it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using RalveTo.UI.Diagnostics.Usage;

namespace RalveTo.UI.Diagnostics.LocalReports;

public sealed record ReportSendResult(ReportDelivery Delivery);

/// <summary>The attached files of one report: the manifest and each file's bytes by name.</summary>
public sealed record ReportAttachmentBundle(ReportAttachmentManifest Manifest, IReadOnlyDictionary<string, byte[]> Files);

/// <summary>One support conversation; LastRole names who wrote its last message.</summary>
public sealed record SupportThread(string Id, string Subject, string LastRole);

/// <summary>Uploads the exact bytes the user reviewed, under the report's id, with the enrollment token.</summary>
public sealed class ReportHttpTransport : IReportTransport, IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _endpoint;

    public ReportHttpTransport(Uri endpoint, string credential, bool allowHttp)
    {
        _client = ServiceHttp.Create(endpoint, credential, allowHttp);
        _endpoint = endpoint;
    }

    public async Task<ReportSendResult> SendAsync(Guid id, ReadOnlyMemory<byte> exactPreview, CancellationToken cancellation)
    {
        using var content = new ReadOnlyMemoryContent(exactPreview);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The id in D form (hyphenated hex groups) follows a slash after the endpoint's text,
        // which gives each report its own resource.
        using var response = await _client.PutAsync(new Uri(_endpoint + "/" + id.ToString("D")), content, cancellation).ConfigureAwait(false);
        // Order matters: 429, 408 and any 5xx are Retry before the rest are checked, and 410 Gone
        // is Deleted. Any other 2xx is Accepted, and everything else, e.g. 404, is Rejected.
        return new(ServiceHttp.IsRetry(response.StatusCode) ? ReportDelivery.Retry
            : response.StatusCode == HttpStatusCode.Gone ? ReportDelivery.Deleted
            : response.IsSuccessStatusCode ? ReportDelivery.Accepted : ReportDelivery.Rejected);
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>Reads the user's support conversations.</summary>
public sealed class SupportTransport : IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _endpoint;

    public SupportTransport(Uri endpoint, string credential, bool allowHttp)
    {
        _client = ServiceHttp.Create(endpoint, credential, allowHttp);
        _endpoint = endpoint;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, and a JSON null body gives an empty array.
    /// </summary>
    public async Task<SupportThread[]> ListAsync(CancellationToken cancellation)
        => await _client.GetFromJsonAsync(_endpoint, ServiceJsonContext.Default.SupportThreadArray, cancellation).ConfigureAwait(false) ?? [];

    public void Dispose() => _client.Dispose();
}
