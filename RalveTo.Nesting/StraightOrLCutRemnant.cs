/*
 * Decides whether a remnant, made of one rectangle or an L of two, lies in a sheet's plain stock
 * so that freeing it takes one straight cut or one cut and its return. IsRecoverable first checks
 * the corners, the bounds and how many sheet edges are touched. It then asks BoundaryCuts for the
 * interior outline segments. BoundaryCuts builds a merged coordinate grid with Cuts and marks each
 * grid cell where Inside flips across a grid line.
 */
namespace RalveTo.Nesting;

public static class StraightOrLCutRemnant
{
  private const double Eps = 1e-7;
  /// <summary>Whether a stock-local straight/L remnant is one saw cut from the sheet content.</summary>
  public static bool IsRecoverable(SheetRemnantShape shape, SheetInstance sheet)
  {
    // Any stock carrying its own Geometry is rejected here.
    if (!shape.IsUseful || sheet.Stock?.Geometry != null) return false;
    // Only the bottom-right quadrant is literal stock-local saw geometry.
    if (!shape.ContainsBottomRightCorner(sheet.OriginX, sheet.OriginY, sheet.Width)) return false;
    var rects = shape.Kind == SheetRemnantShapeKind.LShape
      ? new[] { shape.First, shape.Second! } : new[] { shape.First };
    double left = sheet.OriginX, right = left + sheet.Width, bottom = sheet.OriginY, top = bottom + sheet.Height;
    // An L must also reach the bottom-left and top-right corners yet leave the top-left corner
    // open.
    if (shape.Kind == SheetRemnantShapeKind.LShape &&
      (!Covered(left, bottom, rects) || !Covered(right, top, rects) || Covered(left, top, rects)))
      return false;
    // Every rectangle must lie within the sheet, allowing Eps of slack on each side.
    if (rects.Any(c => c.X < left - Eps || c.Y < bottom - Eps || c.X + c.Width > right + Eps || c.Y + c.Height > top + Eps))
      return false;
    // Each sheet edge counts once if any rectangle lies on it, and at least two of the four must
    // be touched.
    if ((rects.Any(c => Math.Abs(c.X - left) <= Eps) ? 1 : 0) +
      (rects.Any(c => Math.Abs(c.X + c.Width - right) <= Eps) ? 1 : 0) +
      (rects.Any(c => Math.Abs(c.Y - bottom) <= Eps) ? 1 : 0) +
      (rects.Any(c => Math.Abs(c.Y + c.Height - top) <= Eps) ? 1 : 0) < 2) return false;
    var cuts = BoundaryCuts(shape, sheet.OriginX, sheet.OriginY, sheet.Width, sheet.Height);
    // No interior boundary, or a single straight one, is accepted at once.
    if (cuts.Count <= 1) return true;
    if (cuts.Count != 2) return false;
    // A two-step boundary is legal only as one full-through cut and its immediate return.
    var first = cuts[0]; var second = cuts[1];
    return first.Axis != second.Axis
      && (Math.Abs(first.Position - second.Start) <= Eps || Math.Abs(first.Position - second.End) <= Eps)
      && (Math.Abs(second.Position - first.Start) <= Eps || Math.Abs(second.Position - first.End) <= Eps);
  }

  /// <summary>Boundary cuts around the physical area, as axis (0 vertical, 1 horizontal), position and span.</summary>
  public static IReadOnlyList<(int Axis, double Position, double Start, double End)> BoundaryCuts(
    SheetRemnantShape shape, double left, double bottom, double width, double height)
  {
    if (!shape.IsUseful) return Array.Empty<(int, double, double, double)>();
    double right = left + width, top = bottom + height;
    var rects = shape.Kind == SheetRemnantShapeKind.LShape
      ? new[] { shape.First, shape.Second! } : new[] { shape.First };
    // Grid lines are every rectangle edge plus the sheet edges, sorted and merged within Eps.
    double[] xs = Cuts(rects.SelectMany(c => new[] { c.X, c.X + c.Width }).Append(left).Append(right));
    double[] ys = Cuts(rects.SelectMany(c => new[] { c.Y, c.Y + c.Height }).Append(bottom).Append(top));
    var result = new List<(int, double, double, double)>();
    for (int axis = 0; axis < 2; axis++)
    {
      var coords = axis == 0 ? xs : ys;
      var others = axis == 0 ? ys : xs;
      // Sheet edges are skipped, so only interior grid lines can yield a cut.
      for (int i = 1; i < coords.Length - 1; i++)
      {
        double? start = null;
        for (int j = 0; j < others.Length; j++)
        {
          bool boundary = false;
          // The extra final j has no cell and so closes any run still open at the far edge.
          if (j < others.Length - 1)
          {
            // Each cell on the line is tested at midpoints on both sides, and a change in Inside
            // marks it as outline.
            double mid = (others[j] + others[j + 1]) / 2;
            double before = (coords[i - 1] + coords[i]) / 2, after = (coords[i] + coords[i + 1]) / 2;
            boundary = axis == 0
              ? Inside(before, mid, rects) != Inside(after, mid, rects)
              : Inside(mid, before, rects) != Inside(mid, after, rects);
          }
          // Adjacent outline cells merge into one segment from the first cell's start to where the
          // run stops.
          if (boundary) start ??= others[j];
          else if (start is { } s) { result.Add((axis, coords[i], s, others[j])); start = null; }
        }
      }
    }
    return result;
  }

  /// <summary>
  /// Values within Eps of the last kept value are dropped, so 0, 60, 60.00000001, 100 gives 0, 60,
  /// 100.
  /// </summary>
  internal static double[] Cuts(IEnumerable<double> values) => values.Order()
    .Aggregate(new List<double>(), (c, v) => { if (c.Count == 0 || v - c[^1] > Eps) c.Add(v); return c; }).ToArray();
  /// <summary>
  /// Inclusive with Eps slack, so points on a rectangle's edge count as covered.
  /// </summary>
  private static bool Covered(double x, double y, SheetRemnantRectangle[] rects) => rects.Any(r => x >= r.X - Eps && x <= r.X + r.Width + Eps && y >= r.Y - Eps && y <= r.Y + r.Height + Eps);
  /// <summary>
  /// Strict and without slack; callers pass cell midpoints.
  /// </summary>
  private static bool Inside(double x, double y, SheetRemnantRectangle[] rects) => rects.Any(r => x > r.X && x < r.X + r.Width && y > r.Y && y < r.Y + r.Height);
}
