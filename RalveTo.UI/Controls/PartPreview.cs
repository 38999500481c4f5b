using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalveTo.Core;

namespace RalveTo.UI.Controls;

/// <summary>
/// Draws a part's outline and holes scaled to fit the control, in the drawing's own coordinates
/// (Y down on screen; callers that want Y up flip the control).
/// </summary>
public class PartPreview : Control
{
    private static readonly IBrush Fill = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB0BEC5));
    private static readonly IPen Outline = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromUInt32(0xFF37474F)), 1);

    public static readonly StyledProperty<PartShape?> ShapeProperty =
        AvaloniaProperty.Register<PartPreview, PartShape?>(nameof(Shape));

    static PartPreview() => AffectsRender<PartPreview>(ShapeProperty);

    public PartShape? Shape
    {
        get => GetValue(ShapeProperty);
        set => SetValue(ShapeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (Shape is not { Width: > 0, Height: > 0 } shape) return;
        double scale = Math.Min((Bounds.Width - 2) / shape.Width, (Bounds.Height - 2) / shape.Height);
        if (scale <= 0) return;
        // Centred in the control: the shape's bounding box is moved to the origin and scaled.
        double left = (Bounds.Width - shape.Width * scale) / 2, top = (Bounds.Height - shape.Height * scale) / 2;
        Point Map(Point2D p) => new(left + (p.X - shape.BMin.X) * scale, top + (p.Y - shape.BMin.Y) * scale);

        context.DrawGeometry(Fill, Outline, Geometry(shape.Outline, shape.Holes.Select(static hole => hole.Points), Map));
    }

    /// <summary>An outline and its holes as one even-odd figure, each point mapped to the control.</summary>
    internal static StreamGeometry Geometry(Point2D[] outline, IEnumerable<Point2D[]> holes, Func<Point2D, Point> map)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // Even-odd filling leaves the holes open.
            g.SetFillRule(FillRule.EvenOdd);
            void Figure(Point2D[] points)
            {
                if (points.Length < 2) return;
                g.BeginFigure(map(points[0]), true);
                for (int i = 1; i < points.Length; i++) g.LineTo(map(points[i]));
                g.EndFigure(true);
            }
            Figure(outline);
            foreach (var hole in holes) Figure(hole);
        }
        return geometry;
    }
}
