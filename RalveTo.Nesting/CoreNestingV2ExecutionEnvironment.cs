using System.Runtime.InteropServices;

namespace RalveTo.Nesting;

/// <summary>
/// The machine and resource decision one v2 run executed under, kept beside its workload so
/// that runs on different machines or concurrency settings are told apart.
/// </summary>
public sealed record CoreNestingV2ExecutionEnvironment(
    NestingResourceDecision Resources,
    string Runtime,
    string OperatingSystem)
{
    public static CoreNestingV2ExecutionEnvironment Capture(CoreNestingV2SearchOptions options) =>
        new(options.ResolvedResourceDecision, RuntimeInformation.FrameworkDescription, RuntimeInformation.OSDescription);
}
