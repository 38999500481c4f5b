namespace RalveTo.Core;

/// <summary>
/// The starter shapes of <see cref="PartCatalogue"/>, in millimetres with the bounding box at the
/// origin. Curves are flattened with <see cref="Arc"/>'s default chord tolerance.
/// </summary>
public static class SampleParts
{
    /// <summary>A strip of width <paramref name="bar"/> following one sine wave over
    /// <paramref name="length"/>, <paramref name="height"/> high overall, sampled at
    /// <paramref name="segments"/> steps.</summary>
    public static PartShape SShape(int quantity, double length, double height, double bar, int segments)
    {
        var centre = new Point2D[segments + 1];
        double amplitude = (height - bar) / 2;
        for (int i = 0; i <= segments; i++)
        {
            double x = length * i / segments;
            centre[i] = new Point2D(x, amplitude * Math.Sin(2 * Math.PI * x / length));
        }
        return Create("S shape", Band(centre, bar), quantity);
    }

    /// <summary>Two half rings of outer radius <paramref name="radius"/> and width
    /// <paramref name="bar"/>, one up and one down, joined into an S curl.</summary>
    public static PartShape SCurl(int quantity, double radius, double bar)
    {
        double r = radius - bar / 2;
        var up = Arc.Points(r, 0, r, Math.PI, -Math.PI);
        var down = Arc.Points(3 * r, 0, r, Math.PI, Math.PI);
        return Create("S curl", Band([.. up, .. down.Skip(1)], bar), quantity);
    }

    /// <summary>A crescent 60 mm thick in the middle between two arcs that meet at both tips.</summary>
    public static PartShape Banana(int quantity = 1)
    {
        var outer = Arc.Points(0, 0, 500, DegToRad(55), DegToRad(70));
        Point2D left = outer[^1], right = outer[0];
        // The inner arc passes through both tips and tops out 60 below the outer arc's top:
        // (top - c)^2 = x^2 + (y - c)^2 solved for its centre height c.
        double top = 500 - 60;
        double c = (top * top - right.X * right.X - right.Y * right.Y) / (2 * (top - right.Y));
        double start = Math.Atan2(left.Y - c, left.X), end = Math.Atan2(right.Y - c, right.X);
        var inner = Arc.Points(0, c, top - c, start, end - start, includeEndPoint: false);
        return Create("Banana blade", [.. outer, .. inner.Skip(1)], quantity);
    }

    /// <summary>A 320 x 80 blank with round ends.</summary>
    public static PartShape Slot(int quantity = 1)
    {
        var right = Arc.Points(280, 40, 40, -Math.PI / 2, Math.PI);
        var left = Arc.Points(40, 40, 40, Math.PI / 2, Math.PI);
        return Create("Slot blank", [.. right, .. left], quantity);
    }

    /// <summary>A ring of outer diameter 300 and inner diameter 180.</summary>
    public static PartShape Ring(int quantity = 1) =>
        Create("Ring", Arc.Circle(150, 150, 150), quantity, Hole.Create(Arc.Circle(150, 150, 90)));

    /// <summary>A round flat of the given diameter.</summary>
    public static PartShape Disc(double diameter, int quantity = 1) =>
        Create("Disc", Arc.Circle(diameter / 2, diameter / 2, diameter / 2), quantity);

    /// <summary>A 300 x 200 plate with a 100 mm hole in the middle.</summary>
    public static PartShape PlateWithHole(int quantity = 1) =>
        Create("Plate with hole", Rectangle(300, 200), quantity, Hole.Create(Arc.Circle(150, 100, 50)));

    /// <summary>An L of 300 x 200 with 60 mm legs.</summary>
    public static PartShape LBracket(int quantity = 1) =>
        Create("L bracket", [new(0, 0), new(300, 0), new(300, 60), new(60, 60), new(60, 200), new(0, 200)], quantity);

    /// <summary>A right-angled gusset of 250 x 250 with its sharp corners cut.</summary>
    public static PartShape Triangle(int quantity = 1) =>
        Create("Triangle gusset", [new(0, 0), new(250, 0), new(250, 20), new(20, 250), new(0, 250)], quantity);

    /// <summary>A regular hexagon of 150 mm corner radius.</summary>
    public static PartShape Hexagon(int quantity = 1)
    {
        var points = new Point2D[6];
        for (int i = 0; i < 6; i++)
        {
            var (cos, sin) = GeometryMath.RotationCosSin(60.0 * i);
            points[i] = new Point2D(150 + 150 * cos, 130 + 150 * sin);
        }
        return Create("Hexagon panel", points, quantity);
    }

    /// <summary>A 1000 x 60 strip.</summary>
    public static PartShape Strip(int quantity = 1) => Create("Long strip", Rectangle(1000, 60), quantity);

    /// <summary>A 120 x 80 plate.</summary>
    public static PartShape SmallPlate(int quantity = 1) => Create("Small plate", Rectangle(120, 80), quantity);

    /// <summary>A <paramref name="length"/> x <paramref name="width"/> strip lying at
    /// <paramref name="angleDegrees"/> to the X axis.</summary>
    public static PartShape DiagonalStrip(int quantity, double length, double width, double angleDegrees)
    {
        var (cos, sin) = GeometryMath.RotationCosSin(angleDegrees);
        return Create("Diagonal strip", GeometryMath.Rotate(Rectangle(length, width), 0, 0, cos, sin), quantity);
    }

    /// <summary>A <paramref name="width"/> x <paramref name="height"/> plate whose sides lean by
    /// <paramref name="skewDegrees"/>.</summary>
    public static PartShape Parallelogram(int quantity, double width, double height, double skewDegrees)
    {
        double shift = height * Math.Tan(DegToRad(skewDegrees));
        return Create("Parallelogram plate", [new(0, 0), new(width, 0), new(width + shift, height), new(shift, height)], quantity);
    }

    /// <summary>A 600 mm blade narrowing from 120 mm to a point.</summary>
    public static PartShape TaperedBlade(int quantity = 1) =>
        Create("Tapered blade", [new(0, 0), new(480, 20), new(600, 60), new(480, 100), new(0, 120)], quantity);

    /// <summary>Two arms of <paramref name="armLength"/> and <paramref name="armWidth"/> meeting
    /// at <paramref name="openingDegrees"/>.</summary>
    public static PartShape Vee(int quantity, double armLength, double armWidth, double openingDegrees)
    {
        double half = DegToRad(openingDegrees / 2);
        var (dx, dy) = (Math.Sin(half), Math.Cos(half));
        var left = new Point2D(-armLength * dx, armLength * dy);
        var right = new Point2D(armLength * dx, armLength * dy);
        return Create("V bracket", Band([left, new(0, 0), right], armWidth), quantity);
    }

    /// <summary>A straight 250 mm handle running into a 140° blade of 300 mm radius.</summary>
    public static PartShape Sickle(int quantity = 1)
    {
        var blade = Arc.Points(0, 300, 300, -Math.PI / 2, DegToRad(140));
        return Create("Sickle profile", Band([new(-250, 0), .. blade], 50), quantity);
    }

    public static PartShape Square(double side, int quantity = 1) => Create("Square panel", Rectangle(side, side), quantity);

    /// <summary>A right-angled wedge of <paramref name="width"/> x <paramref name="height"/>.</summary>
    public static PartShape Wedge(double width, double height, int quantity = 1) =>
        Create("Wedge panel", [new(0, 0), new(width, 0), new(0, height)], quantity);

    public static PartShape Filler(double width, double height, int quantity = 1) => Create("Spacer block", Rectangle(width, height), quantity);

    private static double DegToRad(double degrees) => GeometryMath.DegToRad(degrees);

    private static Point2D[] Rectangle(double width, double height) =>
        [new(0, 0), new(width, 0), new(width, height), new(0, height)];

    /// <summary>Moves the outline (and holes by the same amount) so its bounding box starts at the origin.</summary>
    private static PartShape Create(string id, Point2D[] outline, int quantity, params Hole[] holes)
    {
        var bounds = GeometryMath.Bounds(outline);
        return PartShape.Create(id, GeometryMath.Offset(outline, -bounds.MinX, -bounds.MinY),
            [.. holes.Select(hole => hole.Offset(-bounds.MinX, -bounds.MinY))], quantity);
    }

    /// <summary>A band of <paramref name="width"/> around an open centre line: one side out, the
    /// other back, each point pushed along the mean normal of its neighbouring segments.</summary>
    private static Point2D[] Band(Point2D[] centre, double width)
    {
        var left = new Point2D[centre.Length];
        var right = new Point2D[centre.Length];
        for (int i = 0; i < centre.Length; i++)
        {
            var before = centre[Math.Max(0, i - 1)];
            var after = centre[Math.Min(centre.Length - 1, i + 1)];
            double tx = after.X - before.X, ty = after.Y - before.Y;
            double length = Math.Sqrt(tx * tx + ty * ty);
            double nx = -ty / length * width / 2, ny = tx / length * width / 2;
            left[i] = new Point2D(centre[i].X + nx, centre[i].Y + ny);
            right[i] = new Point2D(centre[i].X - nx, centre[i].Y - ny);
        }
        return [.. right, .. left.Reverse()];
    }
}
