namespace RalveTo.Nesting;

/// <summary>A finished rolling-batch run: the combined result and the run's window metrics.</summary>
internal sealed record CoreNestingV2RollingExecution(
    CoreNestingV2Result Result,
    CoreNestingV2RollingBatchMetrics Metrics);
