namespace RalveTo.UI.Editing;

using RalveTo.UI.ViewModels;

/// <summary>
/// One sheet of the nesting result as the window shows it: its name, size in millimetres and how
/// many identical copies it stands for. The nesting fills these.
/// </summary>
public sealed class EditableSheet : ViewModelBase
{
    public string Name { get; init; } = string.Empty;
    public double Width { get; init; }
    public double Height { get; init; }
    public int Multiplicity { get; init; } = 1;
}
