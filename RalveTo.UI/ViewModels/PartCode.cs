namespace RalveTo.UI.ViewModels;

/// <summary>The short code a part goes by in reports: its row number in the parts list.</summary>
public static class PartCode
{
    public static string Format(int number) => "#" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
