/*
 * Derives a part name and quantity from DXF text values, falling back to the source file name. The
 * quantity comes from the first text matching the quantity pattern, or else from the file name.
 * The name comes from the first non-empty name label, else from the first quantity-bearing text
 * with its quantity removed, else from the cleaned file name.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RalveTo.Dxf;

public sealed record DxfPartMetadata(string Name, int Quantity);

public static partial class DxfMetadataParser
{
    public static DxfPartMetadata Parse(string sourceName, IEnumerable<string> texts)
    {
        string sourceBaseName = Path.GetFileNameWithoutExtension(sourceName);
        List<string> values = texts.Where(static value => !string.IsNullOrWhiteSpace(value)).Select(static value => value.Trim()).ToList();
        Match quantity = values.Select(static value => QuantityRegex().Match(value)).FirstOrDefault(static match => match.Success) ?? Match.Empty;
        if (!quantity.Success) quantity = QuantityRegex().Match(sourceBaseName);
        // A missing count becomes 1, and so does one too large for int; parsed counts are clamped
        // to 1..9999, so "0 pcs" gives 1.
        int parsedQuantity = quantity.Success && int.TryParse(quantity.Groups["qty"].Value, out int number) ? Math.Clamp(number, 1, 9999) : 1;

        string? explicitName = values.Select(static value => NameRegex().Match(value)).Where(static match => match.Success)
            .Select(static match => match.Groups["name"].Value.Trim()).FirstOrDefault(static value => value.Length > 0);
        if (explicitName is null)
        {
            // A text carrying a quantity is taken as the likely name, e.g. "Bracket 4 pcs" cleans
            // to "Bracket".
            string? likelyName = values.FirstOrDefault(static value => QuantityRegex().IsMatch(value));
            if (likelyName is not null) explicitName = CleanName(likelyName);
        }

        explicitName = string.IsNullOrWhiteSpace(explicitName) ? CleanName(sourceBaseName) : explicitName;
        // If cleaning leaves nothing, the raw base name is used instead.
        return new((string.IsNullOrWhiteSpace(explicitName) ? sourceBaseName : explicitName).Trim(), parsedQuantity);
    }

    private static string CleanName(string value)
    {
        string withoutQuantity = QuantityRegex().Replace(value, " ");
        string collapsed = WhitespaceRegex().Replace(withoutQuantity, " ");
        return collapsed.Trim(' ', '-', '_', '.');
    }

    /// <summary>
    /// The digits must not follow another digit, and the unit must not be followed by a digit or
    /// letter, so "2x3" is not read as a quantity.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?<qty>\d+)\s*(?:kpl|pcs?|pc|x)(?!\s*\d|[a-zåäö])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuantityRegex();

    [GeneratedRegex(@"\b(?:nimi|name|osa|part)\s*[:=]\s*(?<name>[^;|]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NameRegex();

    [GeneratedRegex(@"[_\s]+")]
    private static partial Regex WhitespaceRegex();
}
