namespace RalveTo.UI.Editing;

/// <summary>
/// The visible layout at one moment: every sheet's size and copies and every part's identity,
/// angle and position. An approval taken from it stays valid only while the layout is the same.
/// </summary>
public sealed class LayoutSnapshot
{
    private readonly (double Width, double Height, int Multiplicity, (string Id, double Angle, double X, double Y)[] Parts)[] _sheets;

    private LayoutSnapshot((double, double, int, (string, double, double, double)[])[] sheets) => _sheets = sheets;

    public static LayoutSnapshot Capture(IEnumerable<EditableSheet> sheets)
        => new([.. sheets.Select(s => (s.Width, s.Height, s.Multiplicity, s.Parts.Select(p => (p.Part.Id, p.AngleDegrees, p.X, p.Y)).ToArray()))]);

    public bool SameAs(LayoutSnapshot other)
        => _sheets.Length == other._sheets.Length && _sheets.Zip(other._sheets).All(pair =>
            pair.First.Width == pair.Second.Width && pair.First.Height == pair.Second.Height
            && pair.First.Multiplicity == pair.Second.Multiplicity && pair.First.Parts.SequenceEqual(pair.Second.Parts));
}
