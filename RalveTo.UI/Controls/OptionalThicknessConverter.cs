using System.Globalization;
using Avalonia.Data.Converters;

namespace RalveTo.UI.Controls;

/// <summary>
/// For optional millimetre values: an empty field is passed back as null ("use the default"),
/// any number as the bound property's type.
/// </summary>
public sealed class OptionalThicknessConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null ? null : System.Convert.ToDecimal(value, culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null ? null
            : System.Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType, culture);
}
