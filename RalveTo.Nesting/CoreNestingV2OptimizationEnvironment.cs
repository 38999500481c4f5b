namespace RalveTo.Nesting;

/// <summary>Environment switch that turns off the v2 engine's reuse optimizations (such as the
/// trial-order cache of the single-sheet compactor); unset, they stay on.</summary>
internal static class CoreNestingV2OptimizationEnvironment
{
    internal const string DisableVariable = "RALVETO_NESTING_V2_OPTIMIZATIONS";
    internal const string DisabledValue = "false";
}
