namespace RalveTo.Core;

/// <summary>
/// The thickness counterpart of <see cref="MaterialIdentity"/>: when a part and a sheet count as
/// the same thickness.
/// </summary>
public static class ThicknessIdentity
{
    /// <summary>Thicknesses closer than this are the same stock.</summary>
    public const double Tolerance = 1e-6;

    /// <summary>A finite thickness above zero; zero, negative and NaN mean "not given".</summary>
    public static bool IsSpecified(double thickness) => double.IsFinite(thickness) && thickness > 0;

    /// <summary>Two unspecified thicknesses match each other; otherwise within <see cref="Tolerance"/>.</summary>
    public static bool Matches(double first, double second)
    {
        bool firstSpecified = IsSpecified(first);
        if (firstSpecified != IsSpecified(second)) return false;
        return !firstSpecified || Math.Abs(first - second) <= Tolerance;
    }
}
