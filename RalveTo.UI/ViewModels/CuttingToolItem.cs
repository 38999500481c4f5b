/*
 * One cutting tool's name and diameter for the settings rows; Caption joins both, showing the
 * diameter in the current length unit, so any change re-announces it.
 */
namespace RalveTo.UI.ViewModels;

using Avalonia.Metadata;
using RalveTo.Core;
using RalveTo.Nesting;
using CommunityToolkit.Mvvm.Input;
using RalveTo.UI.Localization;

public sealed class CuttingToolItem : ViewModelBase
{
    private string _name;
    private decimal _diameter;
    public string Id { get; }
    public UiText Texts => UiText.Current;
    public string Name { get => _name; set { if (SetProperty(ref _name, value ?? "")) OnPropertyChanged(nameof(Caption)); } }
    /// <summary>
    /// Throws for diameters outside 0 to 100; the constructor assigns through this setter, so the
    /// initial value is checked too.
    /// </summary>
    public decimal Diameter { get => _diameter; set { if (value < 0m || value > 100m) throw new ArgumentOutOfRangeException(nameof(value)); if (SetProperty(ref _diameter, value)) OnPropertyChanged(nameof(Caption)); } }

    public string Caption => $"{Name} · {Measurements.Current.Length((double)Diameter)}";

    /// <summary>
    /// Caption and Texts read global state that may change without touching this item.
    /// </summary>
    public void RefreshUnits()
    {
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(Texts));
    }

    public CuttingToolItem(string id, string name, decimal diameter)
    { Id = id; _name = name; Diameter = diameter; }
}
