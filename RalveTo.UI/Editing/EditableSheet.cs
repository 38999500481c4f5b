namespace RalveTo.UI.Editing;

using RalveTo.Core;
using RalveTo.UI.ViewModels;

/// <summary>
/// One sheet of the nesting result as the window shows it: its name, size in millimetres and how
/// many identical copies it stands for. The nesting fills these.
/// </summary>
public sealed class EditableSheet : ViewModelBase
{
    private IReadOnlyList<(Point2D Start, Point2D End)> _commonLinePreview = [];

    public string Name { get; init; } = string.Empty;
    public double Width { get; init; }
    public double Height { get; init; }
    public int Multiplicity { get; init; } = 1;
    /// <summary>The part gap and the edge margins the sheet was nested with, in millimetres.</summary>
    public double Gap { get; init; }
    public double MarginLeft { get; init; }
    public double MarginRight { get; init; }
    public double MarginBottom { get; init; }
    public double MarginTop { get; init; }
    public string Material { get; init; } = string.Empty;
    public double Thickness { get; init; }
    /// <summary>The placed parts, in sheet coordinates (origin at the sheet's lower-left corner).</summary>
    public IReadOnlyList<EditablePart> Parts { get; init; } = [];
    public int ProblemCount => Parts.Count(p => p.Problem is not null);
    public IReadOnlyList<string> ProblemDetails => [.. Parts.Where(p => p.Problem is not null).Select(p => $"{p.Part.Id}: {p.Problem}")];
    /// <summary>The approved common cut lines drawn over the sheet; empty when none are approved.</summary>
    public IReadOnlyList<(Point2D Start, Point2D End)> CommonLinePreview { get => _commonLinePreview; set => SetProperty(ref _commonLinePreview, value); }

    /// <summary>One copy of this sheet, with its own part list.</summary>
    public EditableSheet CloneSingle() => new()
    {
        Name = Name, Width = Width, Height = Height, Multiplicity = 1, Gap = Gap, MarginLeft = MarginLeft, MarginRight = MarginRight,
        MarginBottom = MarginBottom, MarginTop = MarginTop, Material = Material, Thickness = Thickness, Parts = [.. Parts],
    };
}

/// <summary>
/// One placed part: the part, its angle and position (X, Y of its placed bounding box), and its
/// placed outline and holes; Problem says what is wrong with it, null when nothing is.
/// </summary>
public sealed record EditablePart(PartShape Part, double AngleDegrees, double X, double Y, Point2D[] Outline, Point2D[][] Holes, string? Problem = null);
