namespace RalveTo.UI.Localization;

/// <summary>
/// Explicit numbers keep each language's value fixed even if members are reordered.
/// </summary>
public enum UiLanguage
{
    Finnish = 0,
    English = 1,
}
