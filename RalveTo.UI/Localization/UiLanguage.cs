namespace RalveTo.UI.Localization;

/// <summary>
/// Explicit numbers keep each language's value fixed even if members are reordered.
/// </summary>
public enum UiLanguage
{
    Finnish = 0,
    English = 1,
}

/// <summary>One entry of the language choice: the language and its name in that language.</summary>
public sealed record UiLanguageOption(UiLanguage Language, string Name);
