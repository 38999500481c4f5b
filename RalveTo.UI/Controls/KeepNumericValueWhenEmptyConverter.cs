using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace RalveTo.UI.Controls;

/// <summary>
/// Numeric inputs edit decimals. A field the user leaves empty sends back nothing, so the bound
/// number keeps its value instead of becoming null.
/// </summary>
public sealed class KeepNumericValueWhenEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null ? null : System.Convert.ToDecimal(value, culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null ? BindingOperations.DoNothing
            : System.Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType, culture);
}
