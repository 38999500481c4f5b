// Stand-in for the beta service's report enrollment, which is not part of this code. It always
// refuses: a renewal gives no token, so the program never sends reports, usage or support requests.
namespace RalveTo.Licensing.Beta;

public sealed class BetaReportEnrollment(Uri serviceOrigin) : IDisposable
{
    public Uri ServiceOrigin { get; } = serviceOrigin;

    /// <summary>Always null: no token is given.</summary>
    public string? ActiveToken => null;

    public bool NeedsRenewal => ActiveToken is null;

    /// <summary>Gives no token.</summary>
    public Task RenewDetailedAsync(CancellationToken token) => Task.CompletedTask;

    public void Dispose()
    {
    }
}
