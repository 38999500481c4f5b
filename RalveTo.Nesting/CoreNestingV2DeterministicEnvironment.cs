namespace RalveTo.Nesting;

/// <summary>Environment switch that gives the single-sheet compactor its deterministic edge sweeps
/// instead of its part-order trials; unset, the order trials run.</summary>
internal static class CoreNestingV2DeterministicEnvironment
{
    internal const string EnvironmentVariable = "RALVETO_NESTING_V2_DETERMINISTIC";
    internal const string EnabledValue = "true";
}
