using System;

namespace RalveTo.Core;

// Simulation, groups, and planned runs share this exact material identity.
// The displayed name stays trimmed because it is project data; comparison
// normalization is separate so persisted spelling is never rewritten.
public static class MaterialIdentity
{
    public static string Normalize(string name)
    {
        // Null is treated as an empty name, so two null names match each other.
        return (name ?? string.Empty).Trim();
    }

    public static string Key(string name)
    {
        return Normalize(name).ToUpperInvariant();
    }

    /// <summary>
    /// Same result as comparing Key values for ordinary text, without allocating upper-case copies.
    /// </summary>
    public static bool Matches(string first, string second)
    {
        return string.Equals(
            Normalize(first),
            Normalize(second),
            StringComparison.OrdinalIgnoreCase);
    }
}
