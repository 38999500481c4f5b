namespace RalveTo.Nesting;

/// <summary>
/// Stand-in for the engine's missing hidden-string helper. Its strings are not recovered and no
/// decoder is written: the accessor returns its own name, like the vj.avp stand-in.
/// </summary>
internal static class GeometryText
{
    public static string A(string text, string key) => nameof(A);
}
