namespace RalveTo.Nesting;

/// <summary>Engine messages written with an English text and a translation; the English one is used.</summary>
internal static class EngineMessage
{
    public static string Txt(string english, string translation) => english;
}
