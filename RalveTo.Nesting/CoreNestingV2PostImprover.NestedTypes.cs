/*
 * Nested helper types for the post-improvement pass. TopLeftPackingTarget.Create derives a few
 * rectangular packing regions for one sheet, each leaving a right and a bottom reserve strip, and
 * Fits tests a candidate box against such a region. CompactPlacement.Create scores a trial
 * position by merging the candidate's box with the bounds of parts already on the sheet and
 * measuring the free margins around that extent. PackingUnit wraps either one shape or a pair
 * template with its size, and PostProposalTracker charges each started proposal to the shared work
 * budget and counts completions.
 */
using System.Text;
using RalveTo.Core;

namespace RalveTo.Nesting
{
    internal static partial class CoreNestingV2PostImprover
    {
        // Packing region anchored at the top-left of a sheet, leaving a right and a bottom strip free as a reusable remnant.
        private readonly partial record struct TopLeftPackingTarget
        {
            /// <summary>
            /// Builds up to three (right, bottom) reserve pairs, turns each into a region and keeps
            /// the feasible ones whose rounded reserves differ. It returns an empty list when
            /// either sheet side is no more than 200 plus Eps.
            /// </summary>
            public static IReadOnlyList<TopLeftPackingTarget> Create(
                SheetInstance sheet,
                double requiredArea,
                double scanStep)
            {
                var width = sheet.EffectiveWidth;
                var height = sheet.EffectiveHeight;
                var minimum = 200.0;

                if (width <= minimum + Eps || height <= minimum + Eps)
                    return Array.Empty<TopLeftPackingTarget>();

                // The clamp keeps RoundUp's divisor positive and snaps reserves to a grid no
                // coarser than 25.
                var step = Math.Clamp(scanStep, 1.0, 25.0);
                // Negative required areas count as zero. The extra 1000 only affects how reserve
                // sizes are solved, while canHost later compares against the unguarded
                // requiredArea.
                var guardedArea = Math.Max(0.0, requiredArea) + 1000.0;
                var reservePairs = new List<(double Right, double Bottom)>();

                // Each reserve is raised to at least the minimum and then rounded up to a multiple
                // of step, so 401.9 with step 25 becomes 425.
                void Add(double right, double bottom)
                {
                    right = RoundUp(Math.Max(minimum, right), step);
                    bottom = RoundUp(Math.Max(minimum, bottom), step);
                    reservePairs.Add((right, bottom));
                }

                // Solves bottom * height + r * (width - bottom) = guardedArea for r, with the
                // minimum as a floor. When width - bottom is within Eps of zero, it returns the
                // sheet height instead.
                double RightForBottom(double bottom)
                {
                    var denominator = width - bottom;
                    return denominator <= Eps
                        ? height
                        : Math.Max(minimum, (guardedArea - bottom * height) / denominator);
                }

                // Solves right * width + b * (height - right) = guardedArea for b, with the
                // minimum as a floor. When height - right is within Eps of zero, it returns the
                // sheet width instead.
                double BottomForRight(double right)
                {
                    var denominator = height - right;
                    return denominator <= Eps
                        ? width
                        : Math.Max(minimum, (guardedArea - right * width) / denominator);
                }

                // The first pair fixes the right reserve at the minimum and takes its bottom from
                // RightForBottom. The second fixes the bottom at the minimum and takes its right
                // from BottomForRight.
                Add(minimum, RightForBottom(minimum));
                Add(BottomForRight(minimum), minimum);

                // With s = sqrt(1 - guardedArea / (width * height)), the region left after right =
                // width(1 - s) and bottom = height(1 - s) has area s² * width * height, which is
                // the sheet area minus guardedArea before rounding. Example: on a 3000 × 1500
                // sheet, requiredArea 1,124,000 gives s ≈ 0.866, right ≈ 401.9 and bottom ≈ 201.0,
                // which step 25 turns into 425 and 225.
                var hyperbolicMinimumRight = Math.Sqrt(Math.Clamp(
                    1.0 - (guardedArea / Math.Max(1.0, width * height)),
                    0.0,
                    1.0));
                Add(width * (1.0 - hyperbolicMinimumRight), height * (1.0 - hyperbolicMinimumRight));

                // The region runs from the sheet's MinX to width - right in X, and from MinY +
                // bottom to MinY + height in Y. It is feasible only if both of its sides keep at
                // least the minimum and the L-shaped reserve (the full-width bottom strip plus the
                // right strip beside the region) reaches requiredArea.
                TopLeftPackingTarget Create(double right, double bottom)
                {
                    var canHost = right <= width - minimum + Eps && bottom <= height - minimum + Eps;
                    var packingX = sheet.MinX + width - right;
                    var packingY = sheet.MinY + bottom;
                    var packingArea = bottom * width + right * (height - bottom);
                    canHost = canHost && packingArea + Eps >= requiredArea;
                    return new TopLeftPackingTarget(
                        sheet.MinX,
                        packingY,
                        packingX,
                        sheet.MinY + height,
                        requiredArea,
                        canHost);
                }

                // Duplicates are keyed on the right and bottom reserves read back from each
                // region, rounded to thousandths. DistinctBy keeps the first pair in Add order.
                return reservePairs
                    .Select(pair => Create(pair.Right, pair.Bottom))
                    .Where(target => target.IsFeasible)
                    .DistinctBy(target => (
                        (long)Math.Round((sheet.MinX + width - target.MaxX) * 1000.0),
                        (long)Math.Round((target.MinY - sheet.MinY) * 1000.0)))
                    .ToArray();
            }

            /// <summary>
            /// Every edge gets an Eps tolerance, and an infeasible target rejects all positions.
            /// </summary>
            public bool Fits(Candidate candidate, double x, double y)
                => IsFeasible
                    && x >= MinX - Eps && y >= MinY - Eps
                    && x + candidate.Width <= MaxX + Eps
                    && y + candidate.Height <= MaxY + Eps;

            /// <summary>
            /// Produces text such as "TopLeftPackingTarget { MinX = …, IsFeasible = … }", with
            /// numbers formatted in the current culture.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append("TopLeftPackingTarget");
                builder.Append(" { ");
                if (PrintMembers(builder))
                    builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("MinX = ");
                builder.Append(MinX.ToString());
                builder.Append(", ");
                builder.Append("MinY = ");
                builder.Append(MinY.ToString());
                builder.Append(", ");
                builder.Append("MaxX = ");
                builder.Append(MaxX.ToString());
                builder.Append(", ");
                builder.Append("MaxY = ");
                builder.Append(MaxY.ToString());
                builder.Append(", ");
                builder.Append("RequiredArea = ");
                builder.Append(RequiredArea.ToString());
                builder.Append(", ");
                builder.Append("IsFeasible = ");
                builder.Append(IsFeasible.ToString());
                return true;
            }

            /// <summary>
            /// The hash covers all six members, matching Equals, so equal targets hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return ((((EqualityComparer<double>.Default.GetHashCode(MinX) * -1521134295
                    + EqualityComparer<double>.Default.GetHashCode(MinY)) * -1521134295
                    + EqualityComparer<double>.Default.GetHashCode(MaxX)) * -1521134295
                    + EqualityComparer<double>.Default.GetHashCode(MaxY)) * -1521134295
                    + EqualityComparer<double>.Default.GetHashCode(RequiredArea)) * -1521134295
                    + EqualityComparer<bool>.Default.GetHashCode(IsFeasible);
            }

            /// <summary>
            /// Doubles are compared exactly, with no Eps, so regions that differ by a tiny rounding
            /// amount are unequal. The default double comparer treats NaN as equal to NaN.
            /// </summary>
            public bool Equals(TopLeftPackingTarget other)
            {
                return EqualityComparer<double>.Default.Equals(MinX, other.MinX)
                    && EqualityComparer<double>.Default.Equals(MinY, other.MinY)
                    && EqualityComparer<double>.Default.Equals(MaxX, other.MaxX)
                    && EqualityComparer<double>.Default.Equals(MaxY, other.MaxY)
                    && EqualityComparer<double>.Default.Equals(RequiredArea, other.RequiredArea)
                    && EqualityComparer<bool>.Default.Equals(IsFeasible, other.IsFeasible);
            }

            /// <summary>
            /// Members come out in the same order that Create passes them to the constructor.
            /// </summary>
            public void Deconstruct(out double MinX, out double MinY, out double MaxX, out double MaxY, out double RequiredArea, out bool IsFeasible)
            {
                MinX = this.MinX;
                MinY = this.MinY;
                MaxX = this.MaxX;
                MaxY = this.MaxY;
                RequiredArea = this.RequiredArea;
                IsFeasible = this.IsFeasible;
            }

            /// <summary>
            /// A negative value yields 0. The step must be positive, which Create guarantees by
            /// clamping.
            /// </summary>
            internal static double RoundUp(double value, double step)
            {
                return Math.Ceiling(Math.Max(0.0, value) / step) * step;
            }
        }

        // Immutable projection of a part onto its host sheet.
        private sealed record Placement(
            SheetInstance Sheet,
            Candidate Candidate,
            double X,
            double Y);

        // Individually placeable unit used internally only: actual shape or pair template.
        private sealed record PackingUnit(
            PartShape First,
            PartShape? Second,
            PartPairTemplate? PairTemplate,
            double Width,
            double Height)
        {
            public double FootprintArea => Width * Height;
            public double LongestSide => Math.Max(Width, Height);
            /// <summary>
            /// Dividing by at least 1e-9 keeps a degenerate side from producing infinity, and a 400
            /// × 100 unit gives 4.
            /// </summary>
            public double AspectRatio => LongestSide / Math.Max(1e-9, Math.Min(Width, Height));

            public static PackingUnit Single(PartShape shape)
                => new(shape, null, null, shape.Width, shape.Height);

            /// <summary>
            /// The size comes from the template's combined dimensions rather than from the two
            /// shapes, so the footprint reflects the template's arrangement.
            /// </summary>
            public static PackingUnit Pair(PartShape first, PartShape second, PartPairTemplate template)
                => new(first, second, template, template.CombinedWidth, template.CombinedHeight);
        }

        // Counts started and completed proposals against the shared work budget.
        private sealed class PostProposalTracker
        {
            private readonly CoreNestingV2WorkBudget _workBudget;
            private int _started;
            private int _completed;

            public PostProposalTracker(CoreNestingV2WorkBudget workBudget)
            {
                _workBudget = workBudget;
            }

            /// <summary>
            /// Once a refused TryStart sets it, it is never cleared.
            /// </summary>
            public bool WorkBudgetReached { get; private set; }
            /// <summary>
            /// The snapshot is built fresh from the current counters on each read.
            /// </summary>
            public CoreNestingV2WorkloadSnapshot Workload =>
                CoreNestingV2WorkloadSnapshot.Create(
                    (CoreNestingV2WorkUnit.PostImprovementProposalStarted, _started),
                    (CoreNestingV2WorkUnit.PostImprovementProposalCompleted, _completed));

            /// <summary>
            /// Requests one unit from the shared budget. A refusal marks the budget as reached and
            /// leaves the started count unchanged.
            /// </summary>
            public bool TryStart()
            {
                if (!_workBudget.TryStart(1))
                {
                    WorkBudgetReached = true;
                    return false;
                }

                _started++;
                return true;
            }

            /// <summary>
            /// Nothing checks for a matching successful TryStart, so callers must keep the two
            /// calls paired.
            /// </summary>
            public void Complete()
            {
                _completed++;
            }
        }

        // Metrics of a trial position for a candidate on a sheet.
        private sealed partial record CompactPlacement(
            SheetInstance Sheet,
            Candidate Candidate,
            double X,
            double Y,
            double ProjectedUsefulStripArea,
            double ProjectedPreferredStripArea,
            double ProjectedUsedExtentArea,
            double ProjectedLongestSpan,
            double ContactLength,
            double SelfNestingAffinity,
            double ProjectedRecoverableArea,
            double ProjectedMinimumArm,
            SheetRemnantShapeKind ProjectedRemnantKind,
            double ProjectedBottomRightRecoverableArea,
            double ProjectedBottomRightEdgePreference)
        {
            // Ranking measures of the compact search: part area over the used extent, contact
            // over the candidate's box perimeter, the extent's long and short sides, and the
            // useful free strip as a share of the sheet.
            public double AreaRatio => Candidate.Part.Area / Math.Max(Eps, ProjectedUsedExtentArea);
            public double ContactRatio => ContactLength / Math.Max(Eps, 2.0 * (Candidate.Width + Candidate.Height));
            public double MaximumExtent => ProjectedLongestSpan;
            /// <summary>
            /// The used extent is a rectangle, so its area divided by its longer side gives the
            /// shorter side, for example 500,000 / 1000 = 500.
            /// </summary>
            public double MinimumExtent => ProjectedUsedExtentArea / Math.Max(Eps, ProjectedLongestSpan);
            /// <summary>
            /// On an empty 3000 × 1500 sheet with a 3,000,000 strip, this gives about 0.67.
            /// </summary>
            public double FreeAreaRatio => ProjectedUsefulStripArea / Math.Max(Eps, Sheet.EffectiveWidth * Sheet.EffectiveHeight);

            /// <summary>
            /// The gap to each sheet edge counts only when it is at least 200, and then as a band
            /// spanning the whole sheet. Example: an unused 3000 × 1500 sheet at the origin with a
            /// 1000 × 500 candidate at (0, 0) gives an extent of 500,000, a longest span of 1000,
            /// free right 2000 and free bottom 1000. Both strips are then 3,000,000, and so are the
            /// useful and preferred areas.
            /// </summary>
            public static CompactPlacement Create(
                SheetInstance sheet,
                Candidate candidate,
                double x,
                double y)
            {
                // On an unused sheet the candidate's own box stands in for the placed parts, so
                // the extent is just the candidate.
                var usedMinimumX = sheet.IsUsed ? sheet.Placed.Min(static part => part.MinX) : x;
                var usedMinimumY = sheet.IsUsed ? sheet.Placed.Min(static part => part.MinY) : y;
                // The far edges of placed parts come from their MinX and MinY plus their
                // candidate's width and height.
                var usedMaximumX = sheet.IsUsed ? sheet.Placed.Max(static part => part.MinX + part.Candidate.Width) : x + candidate.Width;
                var usedMaximumY = sheet.IsUsed ? sheet.Placed.Max(static part => part.MinY + part.Candidate.Height) : y + candidate.Height;
                var sheetMinX = Math.Min(usedMinimumX, x);
                var sheetMinY = Math.Min(usedMinimumY, y);
                var sheetMaxX = Math.Max(usedMaximumX, x + candidate.Width);
                var sheetMaxY = Math.Max(usedMaximumY, y + candidate.Height);
                var sheetWidth = Math.Max(0.0, sheetMaxX - sheetMinX);
                var sheetHeight = Math.Max(0.0, sheetMaxY - sheetMinY);
                var freeRight = Math.Max(0.0, sheet.MinX + sheet.EffectiveWidth - sheetMaxX);
                var freeLeft = Math.Max(0.0, sheetMinX - sheet.MinX);
                var freeBottom = Math.Max(0.0, sheet.MinY + sheet.EffectiveHeight - sheetMaxY);
                var freeTop = Math.Max(0.0, sheetMinY - sheet.MinY);
                var rightStrip = freeRight >= 200.0
                    ? freeRight * sheet.EffectiveHeight
                    : 0.0;
                var topStrip = freeTop >= 200.0
                    ? freeTop * sheet.EffectiveWidth
                    : 0.0;
                var bottomStrip = freeBottom >= 200.0
                    ? freeBottom * sheet.EffectiveWidth
                    : 0.0;
                var leftStrip = freeLeft >= 200.0
                    ? freeLeft * sheet.EffectiveHeight
                    : 0.0;
                var contact = ComputeContactLength(sheet, candidate, x, y);
                var exposure = ContactExposure(sheet, candidate, x, y);
                // When both the right and top strips exist, the corner freeRight × freeTop lies in
                // both and is subtracted once.
                var recoverable = rightStrip + topStrip - (rightStrip > 0.0 && topStrip > 0.0 ? freeRight * freeTop : 0.0);
                // Positional order sets the fields. The largest strip goes to
                // ProjectedUsefulStripArea, the right-plus-top area to
                // ProjectedPreferredStripArea, and ContactExposure's result to
                // SelfNestingAffinity. The recoverable, arm, remnant-kind and bottom-right fields
                // start at zero or None.
                return new CompactPlacement(
                    sheet,
                    candidate,
                    x,
                    y,
                    Math.Max(Math.Max(rightStrip, topStrip), Math.Max(bottomStrip, leftStrip)),
                    recoverable,
                    Math.Max(0.0, sheetWidth) * Math.Max(0.0, sheetHeight),
                    Math.Max(sheetWidth, sheetHeight),
                    contact,
                    exposure,
                    0.0,
                    0.0,
                    SheetRemnantShapeKind.None,
                    0.0,
                    0.0);
            }
        }
    }
}
