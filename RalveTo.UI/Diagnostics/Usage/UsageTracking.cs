using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveTo.UI.Diagnostics.Usage;

/// <summary>One finished nesting run as the usage service receives it: counts and times only.</summary>
public sealed record UsageMessage(Guid Id, DateTimeOffset FinishedUtc, UsageOutcome Outcome,
    int PartTypes, long Parts, int Sheets, double Seconds);

/// <summary>Retry keeps the message for a later tick; Accepted and Rejected are final.</summary>
public enum UsageSendResult
{
    Accepted,
    Retry,
    Rejected,
}

/// <summary>Nesting runs not yet sent to the usage service, kept in memory for this session.</summary>
public sealed class UsageTracker
{
    private readonly object _gate = new();
    private readonly List<UsageMessage> _pending = [];

    public bool HasWork { get { lock (_gate) return _pending.Count > 0; } }
    public int Pending { get { lock (_gate) return _pending.Count; } }
    /// <summary>The user's consent; without it no run is recorded.</summary>
    public bool Enabled { get; set; }

    public void Record(UsageOutcome outcome, int partTypes, long parts, int sheets, TimeSpan elapsed)
    {
        if (!Enabled) return;
        lock (_gate) _pending.Add(new UsageMessage(Guid.NewGuid(), DateTimeOffset.UtcNow, outcome, partTypes, parts, sheets, elapsed.TotalSeconds));
    }

    /// <summary>Sends the pending messages oldest first; a Retry stops the round and keeps the rest.</summary>
    public async Task SendDueAsync(IUsageTransport transport, CancellationToken cancellation)
    {
        UsageMessage[] due;
        lock (_gate) due = [.. _pending];
        foreach (var message in due)
        {
            if (await transport.SendAsync(message, cancellation).ConfigureAwait(false) == UsageSendResult.Retry) return;
            lock (_gate) _pending.Remove(message);
        }
    }
}

/// <summary>Posts usage messages to the usage endpoint with the enrollment token.</summary>
public sealed class UsageHttpTransport : IUsageTransport, IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _endpoint;

    /// <param name="allowHttp">Plain http is accepted only for a local development service.</param>
    public UsageHttpTransport(Uri endpoint, string credential, bool allowHttp)
    {
        _client = ServiceHttp.Create(endpoint, credential, allowHttp);
        _endpoint = endpoint;
    }

    public async Task<UsageSendResult> SendAsync(UsageMessage message, CancellationToken cancellation)
    {
        using var response = await _client.PostAsJsonAsync(_endpoint, message, ServiceJsonContext.Default.UsageMessage, cancellation).ConfigureAwait(false);
        return ServiceHttp.IsRetry(response.StatusCode) ? UsageSendResult.Retry
            : response.IsSuccessStatusCode ? UsageSendResult.Accepted : UsageSendResult.Rejected;
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>The HTTP rules the report, usage and support transports share.</summary>
internal static class ServiceHttp
{
    public static HttpClient Create(Uri endpoint, string credential, bool allowHttp)
    {
        if (endpoint.Scheme != Uri.UriSchemeHttps && !(allowHttp && endpoint.Scheme == Uri.UriSchemeHttp))
            throw new ArgumentException("The service endpoint must use https.", nameof(endpoint));
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        return client;
    }

    /// <summary>Throttling and server faults are tried again later.</summary>
    public static bool IsRetry(HttpStatusCode status) => status is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout || (int)status >= 500;
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(UsageMessage))]
[JsonSerializable(typeof(RalveTo.UI.Diagnostics.LocalReports.SupportThread[]))]
internal sealed partial class ServiceJsonContext : JsonSerializerContext;
