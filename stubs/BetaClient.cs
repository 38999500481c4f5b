// Stand-in for the beta licence service client, which is not part of this code. It always refuses:
// no new nesting is authorised and it talks to no service.
namespace RalveTo.Licensing.Beta;

/// <summary>Where the beta service is; the endpoint is a setting that points at this machine.</summary>
public sealed record BetaClientConfiguration(Uri Endpoint, bool IsLocalDevelopment)
{
    /// <summary>The endpoint comes from RALVETO_BETA_ENDPOINT, by default a port on this machine.</summary>
    public static BetaClientConfiguration FromEnvironment()
    {
        var endpoint = new Uri(Environment.GetEnvironmentVariable("RALVETO_BETA_ENDPOINT") ?? "http://localhost:5080/");
        return new BetaClientConfiguration(endpoint, endpoint.IsLoopback);
    }
}

public sealed class BetaClient(BetaClientConfiguration configuration) : IAsyncDisposable
{
    public BetaClientConfiguration Configuration { get; } = configuration;

    public Task TickAsync(CancellationToken token) => Task.CompletedTask;

    /// <summary>Always refuses.</summary>
    public Task<bool> AuthorizeNewNestingAsync() => Task.FromResult(false);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
