using Avalonia;
using Avalonia.Controls;

namespace RalveTo.UI.Controls;

/// <summary>
/// A NumericUpDown that, when <see cref="DefaultValueWhenEmpty"/> is set, puts that value back
/// into a field the user empties.
/// </summary>
public class AdaptiveNumericUpDown : NumericUpDown
{
    public static readonly StyledProperty<decimal?> DefaultValueWhenEmptyProperty =
        AvaloniaProperty.Register<AdaptiveNumericUpDown, decimal?>(nameof(DefaultValueWhenEmpty));

    public decimal? DefaultValueWhenEmpty
    {
        get => GetValue(DefaultValueWhenEmptyProperty);
        set => SetValue(DefaultValueWhenEmptyProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    protected override void OnValueChanged(decimal? oldValue, decimal? newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        if (newValue is null && DefaultValueWhenEmpty is { } fallback)
            SetCurrentValue(ValueProperty, fallback);
    }
}
