using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalveTo.UI.Localization;

public sealed class UiText : ObservableObject
{
    public static UiText Current { get; } = new();
    public static IReadOnlyList<UiLanguageOption> Languages { get; } =
    [
        new(UiLanguage.Finnish, "Suomi"), new(UiLanguage.English, "English")
    ];

    private UiLanguage _language = UiLanguage.English;
    public UiLanguage Language
    {
        get => _language;
        // Indexer and Keys notifications make every bound label re-read its text; nothing is
        // raised when the language is unchanged.
        set { if (!SetProperty(ref _language, value)) return; OnPropertyChanged(nameof(IsEnglish)); OnPropertyChanged("Item[]"); OnPropertyChanged(nameof(Keys)); }
    }

    /// <summary>
    /// Called after a unit switch, since labels depend on Measurements.Current rather than on a
    /// property here.
    /// </summary>
    public void RefreshUnits() { OnPropertyChanged(nameof(IsEnglish)); OnPropertyChanged("Item[]"); }

    /// <summary>
    /// Rewrites catalog text for units. The first three checks run even in metric mode; everything
    /// after the Inches test only applies when inches are active.
    /// </summary>
    private string L(string key, string text)
    {
        if (key == "button.inches") return IsEnglish ? "Inches" : "Tuumat";
        if (key == "uilan.mm") return IsEnglish ? "Millimeters" : "Millimetrit";
        // These labels append the current unit symbol instead of swapping wording, so they read
        // correctly in either unit system.
        if (key is "check.inches_mm" or "check.inches_mm_option" or "checkinches") return text + " (" + Measurements.Current.Symbol + ")";
        if (!Measurements.Current.Inches) return text;
        if (key is "small_parts_arrangement.PE_BIG_ARRANGMENT" or "tiny_parts_move.CHECK_SHAPES_ARE_TOO_BIG_FOR_ENABLED_BIG_PART_ARRANGEMENT" or
            "tooltip.uilan.rb_128_pt" or "ls.check.inches" or "small_parts_arrangement.PE_JARJESTELY_PIENILLE" or "tiny_parts_move.CHECK_SHAPES_ARE_TOO_SMALL_FOR_DISABLED_BIG_PART_ARRANGEMENT" or
            "check.inches_precision" or "check.inches_precision_n2" or "tinypartdistance.CHECK_SPACING" or "spaceforpart.CHECK_SPACE_FOR_PART" or
            "spaceforpart.CHECK_THE_SPACING" or "spaceforpart.MoveToSpace")
            return Regex.Replace(text, "\\bmm\\b", "in").Replace("MM\u00b2", "in\u00b2").Replace("mm", "in");
        // The "mm²" replace must precede the plain "mm" replace, or "mm²" would become "in²" only
        // by accident of the later pass.
        if (key is "emptyerror.part_name" or "button.part_name" or "header.part_name" or "header.part_none" or
            "tooltip.uilan.part_is_named_sama_kuin_entinen")
            return text.Replace("mm\u00b2", "in\u00b2").Replace("mm", "in");
        // "10 mm" is replaced before "1 mm" because "1 mm" would otherwise also match inside "10
        // mm".
        if (key == "check.millimeters") return text.Replace("10 mm", Measurements.Current.Length(10.0)).Replace("1 mm", Measurements.Current.Length(1.0));
        if (key is "button.64" or "button.principle_32px_width_22_4") return text.Replace("2.6", "2.0").Replace("mm", "in");
        if (key == "button.check.inches") return text.Replace("MM\u00b2", "in\u00b2").Replace("mm\u00b2", "in\u00b2").Replace("mm", "in");
        return text;
    }

    public bool IsEnglish => Language == UiLanguage.English;
    public IEnumerable<string> Keys => Finnish.Keys;
    /// <summary>
    /// A missing key yields "[key]" so gaps show on screen; L still runs on that placeholder, so
    /// unit rewrites can apply to it.
    /// </summary>
    public string this[string key] => L(key, (IsEnglish ? English : Finnish).TryGetValue(key, out string? value) ? value : $"[{key}]");
    public string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);
    public string PartName(string originalName) => originalName;
    public string PartId(string id) => id;
    public string TranslateEmbeddedPartNames(string text) => text;

    private static readonly IReadOnlyDictionary<string, string> Finnish = new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal);
}
