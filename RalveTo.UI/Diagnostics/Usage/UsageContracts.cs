/*
 * Declares an asynchronous, cancellable transport that sends usage messages, and a three-value
 * usage outcome enum.
 */
using System.Text.Json.Serialization;

namespace RalveTo.UI.Diagnostics.Usage;

public interface IUsageTransport
{
    Task<UsageSendResult> SendAsync(UsageMessage message, CancellationToken cancellation);
}

/// <summary>
/// JSON stores these outcomes by member name rather than by number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UsageOutcome>))]
public enum UsageOutcome
{
    Completed,
    Cancelled,
    Failed,
}
