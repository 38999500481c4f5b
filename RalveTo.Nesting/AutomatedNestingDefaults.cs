namespace RalveTo.Nesting;

/// <summary>Environment switches of the automated nesting defaults; each default is on unless its
/// variable holds the disabled value.</summary>
internal static class AutomatedNestingDefaults
{
    internal const string AlignedCopyCompactionEnvironmentVariable = "RALVETO_NESTING_ALIGNED_COPY_COMPACTION";
    internal const string AlignedCopyCompactionDisabledValue = "false";
}
