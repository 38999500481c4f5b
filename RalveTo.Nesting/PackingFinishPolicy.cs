namespace RalveTo.Nesting;

/// <summary>
/// Packing finish switches. Each defaults on unless its environment variable is "0";
/// set one off to reproduce the previous solution when comparing.
/// </summary>
public static class PackingFinishPolicy
{
    /// <summary>Long rectangular strip orientations need direction-specific packing.</summary>
    public static bool LongStrips { get; } = FlagDefault("NEST_BALANCED_STRIP");

    /// <summary>Certify every tentatively usable sheet instead of stopping at the first feasible count.</summary>
    public static bool EverySheet { get; } = FlagDefault("NEST_BALANCED_EVERYSHEET");

    private static readonly bool MixedDefault = FlagDefault("NEST_MIXED_SHEETS");
    /// <summary>
    /// An AsyncLocal override applies only to the current async flow, so concurrent runs can use
    /// different settings without changing the process-wide defaults.
    /// </summary>
    private static readonly AsyncLocal<bool?> MixedOverride = new();

    /// <summary>
    /// Both transfer switches are overridden together. While an override is active, each switch
    /// ignores its environment default.
    /// </summary>
    private static readonly AsyncLocal<(bool Enabled, bool Paired)?> TransferOverride = new();

    /// <summary>Search short active-transfer alternatives.</summary>
    public static bool TransferAlternatives
    {
        get
        {
            var o = TransferOverride.Value;
            return o is null ? TransferDefault : o.Value.Enabled;
        }
    }

    /// <summary>Search two-blocker removal as a distinct higher-cost alternative.</summary>
    public static bool TwoBlockerTransfer
    {
        get
        {
            var o = TransferOverride.Value;
            return o is null ? TwoBlockerDefault : o.Value.Paired;
        }
    }

    private static readonly bool TransferDefault = FlagDefault("NEST_TRANSFER_ALT");
    private static readonly bool TwoBlockerDefault = FlagDefault("NEST_TWO_BLOCKERS");
    private static readonly bool SparseDefault = FlagDefault("NEST_SPARSE_PATTERNS");
    private static readonly AsyncLocal<bool?> SparseOverride = new();

    /// <summary>Add sparse start patterns to the exhaustive certification families.</summary>
    public static bool SparsePatterns
    {
        get
        {
            var o = SparseOverride.Value;
            return o is null ? SparseDefault : o.Value;
        }
    }

    public static bool MixedSheets
    {
        get
        {
            var o = MixedOverride.Value;
            return o is null ? MixedDefault : o.Value;
        }
    }

    internal static IDisposable OverrideSparse(bool sparse)
    {
        var before = SparseOverride.Value;
        SparseOverride.Value = sparse;
        // Disposing restores the value that was there before, not the default, so nested overrides
        // unwind correctly. This assumes they are disposed in reverse order.
        return new Restore(() => SparseOverride.Value = before);
    }

    internal static IDisposable OverrideTransfer(bool enabled, bool paired)
    {
        var before = TransferOverride.Value;
        TransferOverride.Value = (enabled, paired);
        return new Restore(() => TransferOverride.Value = before);
    }

    internal static IDisposable OverrideMixed(bool enabled)
    {
        var before = MixedOverride.Value;
        MixedOverride.Value = enabled;
        return new Restore(() => MixedOverride.Value = before);
    }

    private sealed class Restore(Action undo) : IDisposable 
    { 
        /// <summary>
        /// The guard ensures a repeated Dispose does not restore twice and overwrite a later
        /// override.
        /// </summary>
        bool disposed; 
        public void Dispose() { 
            if (!disposed) { disposed = true; undo(); } 
        } 
    }
    /// <summary>
    /// A switch is off only when its variable is exactly "0". A variable that is unset, empty or
    /// has any other value leaves the switch on. The flags are read once, at type initialization.
    /// </summary>
    private static bool FlagDefault(string name) => !string.Equals(Environment.GetEnvironmentVariable(name), "0", StringComparison.OrdinalIgnoreCase);
}
