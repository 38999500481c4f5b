using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The minimum immutable inputs for one distinct candidate/search evaluation.
/// Array equality is by reference: a reused candidate matches, while a
/// defensive copy of the same geometry does not.
/// </summary>
internal readonly record struct PlacementEvaluationKey(
    long GeometryVersion,
    Point2D[] Outline,
    Hole[] Holes,
    long AngleBits,
    int PreferenceRank,
    NestingSettings Settings,
    long SearchGapBits,
    int SearchSwitches)
{
    /// <summary>Validation switch, not a tuning parameter. Useful for a regression comparison.</summary>
    internal static bool Enabled
    {
        // An override from Suppress takes precedence over the environment setting, scoped to the
        // current async flow.
        get { return s_override.Value ?? s_enabled; }
    }

    internal static IDisposable Suppress(bool enabled)
    {
        // The previous override, which may be null, is restored when the returned handle is
        // disposed, so nested scopes unwind correctly.
        bool? previous = s_override.Value;
        s_override.Value = enabled;
        return new Restore(previous);
    }

    internal static PlacementEvaluationKey From(
        Candidate candidate, int preferenceRank, NestingSettings settings,
        double gap, int searches) =>
        new(candidate.Part.GeometryVersion, candidate.Part.Outline,
            candidate.Part.Holes,
            BitConverter.DoubleToInt64Bits(candidate.AngleDegrees),
            preferenceRank, settings, BitConverter.DoubleToInt64Bits(gap),
            searches);

    /// <summary>
    /// Only the exact value "0" disables the cache; unset or any other value leaves it on.
    /// </summary>
    private static readonly bool s_enabled = !string.Equals(
        Environment.GetEnvironmentVariable("RALVETO_PLACEMENT_CACHE"), "0",
        StringComparison.OrdinalIgnoreCase);
    private static readonly AsyncLocal<bool?> s_override = new();

    private sealed class Restore(bool? previous) : IDisposable
    {
        public void Dispose() => s_override.Value = previous;
    }
}
