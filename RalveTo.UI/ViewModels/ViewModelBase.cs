using CommunityToolkit.Mvvm.ComponentModel;

namespace RalveTo.UI.ViewModels;

/// <summary>Base of the view models: property change notification through ObservableObject.</summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>Every bound property is read again, e.g. after a language change.</summary>
    public void RefreshTexts() => OnPropertyChanged(string.Empty);
}
