/*
 * Describes a leftover region of a sheet as either one rectangle or an L built from two rectangles
 * that overlap or share an edge, and scores that region against the sheet. Rectangle and Combine
 * are the factories; when the input is unsuitable they return Empty instead of throwing, so
 * callers check IsUseful. The instance methods then measure the shape: how much of the sheetMinY
 * edge and the right edge it covers, whether it holds the corner where those edges meet, and how
 * much of a given rectangle it overlaps. Every coordinate comparison allows a tolerance of Eps.
 */
using System;

namespace RalveTo.Nesting
{
    /// <summary>
    /// Second is used only when Kind is LShape; Area counts the overlap of First and Second once.
    /// </summary>
    public readonly record struct SheetRemnantShape(
        SheetRemnantShapeKind Kind,
        SheetRemnantRectangle First,
        SheetRemnantRectangle Second,
        double Area,
        double MinimumArmWidth)
    {
        /// <summary>
        /// Tolerance for all edge, corner and containment tests, so floating-point rounding does
        /// not split shapes that touch.
        /// </summary>
        private const double Eps = 1e-7;

        public static SheetRemnantShape Empty { get; } = new(
            SheetRemnantShapeKind.None,
            default,
            default,
            0,
            0);

        /// <summary>
        /// A rectangle that is not IsUseful gives Empty. Otherwise MinimumArmWidth is the shorter
        /// side of the rectangle.
        /// </summary>
        public static SheetRemnantShape Rectangle(SheetRemnantRectangle rectangle)
        {
            if (!rectangle.IsUseful)
                return Empty;

            return new SheetRemnantShape(
                SheetRemnantShapeKind.Rectangle,
                rectangle,
                default,
                rectangle.Area,
                Math.Min(rectangle.Width, rectangle.Height));
        }

        public static SheetRemnantShape Combine(SheetRemnantRectangle first, SheetRemnantRectangle second)
        {
            return Combine(first, second, requireThreeCoveredCorners: true);
        }

        /// <summary>
        /// When requireThreeCoveredCorners is false, the L-corner test is skipped. Such a union can
        /// still be any non-rectangular outline of two rectangles, for example a cross.
        /// </summary>
        internal static SheetRemnantShape Combine(
            SheetRemnantRectangle first,
            SheetRemnantRectangle second,
            bool requireThreeCoveredCorners)
        {
            double intersectionWidth = Math.Max(0, Math.Min(first.X + first.Width, second.X + second.Width) - Math.Max(first.X, second.X));
            double intersectionHeight = Math.Max(0, Math.Min(first.Y + first.Height, second.Y + second.Height) - Math.Max(first.Y, second.Y));
            double intersectionArea = intersectionWidth * intersectionHeight;
            // Two rectangles that touch side by side, with zero-area overlap but a shared vertical
            // extent, still count as joined.
            bool edgeJoinsVertically = intersectionHeight > Eps
                && (Math.Abs(first.X + first.Width - second.X) <= Eps || Math.Abs(second.X + second.Width - first.X) <= Eps);
            bool edgeJoinsHorizontally = intersectionWidth > Eps
                && (Math.Abs(first.Y + first.Height - second.Y) <= Eps || Math.Abs(second.Y + second.Height - first.Y) <= Eps);

            if (intersectionArea <= Eps && !edgeJoinsVertically && !edgeJoinsHorizontally)
                return Empty;

            // If one rectangle contains the other, the union is only the larger rectangle, so
            // there is no L.
            if (IsContained(first, second) || IsContained(second, first))
                return Empty;

            double minX = Math.Min(first.X, second.X);
            double minY = Math.Min(first.Y, second.Y);
            double maxX = Math.Max(first.X + first.Width, second.X + second.Width);
            double maxY = Math.Max(first.Y + first.Height, second.Y + second.Height);
            double totalArea = first.Area + second.Area - intersectionArea;

            // If the union fills its bounding box exactly, it is a plain rectangle and not an L.
            if (Math.Abs(totalArea - (maxX - minX) * (maxY - minY)) <= Eps)
                return Empty;
            // An L covers exactly three corners of its bounding box. Example: (0,0,1000,300) with
            // (0,0,300,800) gives a 1000x800 box, and its corners (0,0), (0,800) and (1000,0) are
            // covered while (1000,800) is not.
            if (requireThreeCoveredCorners
                && (EitherContainsPoint(first, second, minX, minY) ? 1 : 0)
                    + (EitherContainsPoint(first, second, minX, maxY) ? 1 : 0)
                    + (EitherContainsPoint(first, second, maxX, minY) ? 1 : 0)
                    + (EitherContainsPoint(first, second, maxX, maxY) ? 1 : 0) != 3)
                return Empty;

            // Continuing that example, minimumArm = min(300, 300) = 300, which passes the 200
            // limit, and the area is 300000 + 240000 - 90000 = 450000.
            double minimumArm = Math.Min(
                Math.Min(first.Width, first.Height),
                Math.Min(second.Width, second.Height));
            if (minimumArm < 200)
                return Empty;

            return new SheetRemnantShape(
                SheetRemnantShapeKind.LShape,
                first,
                second,
                totalArea,
                minimumArm);
        }

        /// <summary>
        /// Kind None, or an area of zero or less, marks a shape that the factories rejected.
        /// </summary>
        public bool IsUseful => Kind != SheetRemnantShapeKind.None && Area > 0;

        /// <summary>
        /// Adds 10 when the shape touches the sheetMinY edge, 10 when it touches the right edge and
        /// 20 when it holds their shared corner. It then adds the fraction of each edge that it
        /// covers. If both rectangles lie within the sheet, the fractions add up to at most 2, so
        /// they only separate shapes with the same flag score. Example: on a 3000x1500 sheet at
        /// (0,0), a rectangle at (2000,0) of size 1000x500 scores 40 + 1000/3000 + 500/1500 ≈
        /// 40.67.
        /// </summary>
        public double BottomRightEdgePreference(double sheetMinX, double sheetMinY, double sheetWidth, double sheetHeight)
        {
            if (!IsUseful || sheetWidth <= Eps || sheetHeight <= Eps)
                return 0;

            double sheetMaxX = sheetMinX + sheetWidth;
            bool firstOnBottom = Math.Abs(First.Y - sheetMinY) <= Eps;
            bool secondOnBottom = Kind == SheetRemnantShapeKind.LShape && Math.Abs(Second.Y - sheetMinY) <= Eps;
            bool firstOnRight = Math.Abs(First.X + First.Width - sheetMaxX) <= Eps;
            bool secondOnRight = Kind == SheetRemnantShapeKind.LShape && Math.Abs(Second.X + Second.Width - sheetMaxX) <= Eps;
            (double Start, double End)? firstBottomCoverage = firstOnBottom ? (First.X, First.X + First.Width) : null;
            (double Start, double End)? secondBottomCoverage = secondOnBottom ? (Second.X, Second.X + Second.Width) : null;
            double bottomCoverage = UnionLength(firstBottomCoverage, secondBottomCoverage);
            (double Start, double End)? firstRightCoverage = firstOnRight ? (First.Y, First.Y + First.Height) : null;
            (double Start, double End)? secondRightCoverage = secondOnRight ? (Second.Y, Second.Y + Second.Height) : null;
            double rightCoverage = UnionLength(firstRightCoverage, secondRightCoverage);
            bool containsCorner = ContainsBottomRightCorner(sheetMinX, sheetMinY, sheetWidth);

            return (bottomCoverage > Eps ? 10 : 0)
                + (rightCoverage > Eps ? 10 : 0)
                + (containsCorner ? 20 : 0)
                + bottomCoverage / sheetWidth
                + rightCoverage / sheetHeight;
        }

        /// <summary>
        /// Tests the point (sheetMinX + sheetWidth, sheetMinY); Second counts only when the shape
        /// is an L.
        /// </summary>
        public bool ContainsBottomRightCorner(double sheetMinX, double sheetMinY, double sheetWidth)
        {
            if (!IsUseful || sheetWidth <= Eps)
                return false;

            double sheetMaxX = sheetMinX + sheetWidth;
            return ContainsPoint(First, sheetMaxX, sheetMinY)
                || (Kind == SheetRemnantShapeKind.LShape && ContainsPoint(Second, sheetMaxX, sheetMinY));
        }

        /// <summary>
        /// The bounds are inclusive and widened by Eps, so a corner that lies exactly on an edge
        /// counts as inside. Rectangles with area at most Eps never contain a point.
        /// </summary>
        private static bool ContainsPoint(SheetRemnantRectangle rectangle, double x, double y)
        {
            return rectangle.Area > Eps
                && x >= rectangle.X - Eps && x <= rectangle.X + rectangle.Width + Eps
                && y >= rectangle.Y - Eps && y <= rectangle.Y + rectangle.Height + Eps;
        }

        /// <summary>
        /// Uses inclusion-exclusion: overlap with First plus overlap with Second minus overlap with
        /// their shared part. This keeps the region where the arms meet from being counted twice.
        /// </summary>
        public double OverlapArea(double x, double y, double width, double height)
        {
            if (!IsUseful || width <= 0 || height <= 0)
                return 0;

            double firstArea = RectangleIntersectionArea(First, x, y, width, height);
            if (Kind != SheetRemnantShapeKind.LShape)
                return firstArea;

            double secondArea = RectangleIntersectionArea(Second, x, y, width, height);
            var intersection = IntersectRectangles(First, Second);
            double intersectionArea = RectangleIntersectionArea(intersection, x, y, width, height);
            // Clamps at zero so that rounding in the subtraction cannot give a negative area.
            return Math.Max(0, firstArea + secondArea - intersectionArea);
        }

        private static bool IsContained(SheetRemnantRectangle outer, SheetRemnantRectangle inner)
        {
            return inner.X >= outer.X - Eps
                && inner.Y >= outer.Y - Eps
                && inner.X + inner.Width <= outer.X + outer.Width + Eps
                && inner.Y + inner.Height <= outer.Y + outer.Height + Eps;
        }

        private static double RectangleIntersectionArea(
            SheetRemnantRectangle rectangle,
            double x,
            double y,
            double width,
            double height)
        {
            if (rectangle.Area <= Eps)
                return 0;

            double intersectionWidth = Math.Max(0, Math.Min(rectangle.X + rectangle.Width, x + width) - Math.Max(rectangle.X, x));
            double intersectionHeight = Math.Max(0, Math.Min(rectangle.Y + rectangle.Height, y + height) - Math.Max(rectangle.Y, y));
            return intersectionWidth * intersectionHeight;
        }

        /// <summary>
        /// Returns default when the two rectangles do not overlap by more than Eps in both
        /// directions. The result takes its SheetNumber from first.
        /// </summary>
        private static SheetRemnantRectangle IntersectRectangles(
            SheetRemnantRectangle first,
            SheetRemnantRectangle second)
        {
            double x = Math.Max(first.X, second.X);
            double y = Math.Max(first.Y, second.Y);
            double right = Math.Min(first.X + first.Width, second.X + second.Width);
            double bottom = Math.Min(first.Y + first.Height, second.Y + second.Height);

            return right > x + Eps && bottom > y + Eps
                ? new SheetRemnantRectangle(x, y, right - x, bottom - y, first.SheetNumber)
                : default;
        }

        private static bool EitherContainsPoint(SheetRemnantRectangle first, SheetRemnantRectangle second, double x, double y)
        {
            return ContainsPoint(first, x, y) || ContainsPoint(second, x, y);
        }

        /// <summary>
        /// A missing interval adds nothing, so two nulls give 0. Example: (0,1000) and (800,1500)
        /// give 1000 + 700 - 200 = 1500, and intervals that do not meet give the sum of their
        /// lengths.
        /// </summary>
        internal static double UnionLength((double Start, double End)? first, (double Start, double End)? second)
        {
            if (first == null)
                return second == null ? 0 : second.Value.End - second.Value.Start;
            if (second == null)
                return first.Value.End - first.Value.Start;

            double firstLength = first.Value.End - first.Value.Start;
            double secondLength = second.Value.End - second.Value.Start;
            double overlap = Math.Max(
                0,
                Math.Min(first.Value.End, second.Value.End) - Math.Max(first.Value.Start, second.Value.Start));
            return firstLength + secondLength - overlap;
        }
    }
}
