/*
 * Scores tentative placements of one part, or of a pair of parts, on a sheet and projects the
 * leftover material each would leave. Each record combines the sheet's current state (placed area,
 * used bounds, effective size inside margins) with the candidate positions. From these it derives
 * a quality score, a projected remnant strip, a useful remnant area and the waste that no remnant
 * recovers. For a sheet with nothing on it yet, the remnant figures come from a fresh copy of the
 * sheet with the candidates added, built once per record and cached. ToNewSheetSelection packs
 * these figures into a selection record.
 */
using System.Runtime.CompilerServices;
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
    private sealed partial record SheetPlacement
    {
        /// <summary>
        /// The initializer can only refer to the record's positional parameter of the same name, so
        /// the explicit property keeps the value passed at construction.
        /// </summary>
        public CoreNestingV2PlacementSource Source { get; init; } = Source;

        /// <summary>
        /// Only an unused sheet adds waste, because opening it commits the whole sheet. For
        /// example, a 1000-area sheet taking a 300-area part adds 700. On a used sheet the figure
        /// is zero, and it is clamped at zero if the part is larger than the sheet.
        /// </summary>
        public double AdditionalWasteArea => Sheet.IsUsed
            ? 0.0
            : Math.Max(0.0, Sheet.Area - Candidate.Part.Area);

        /// <summary>
        /// Rewards the gain in squared utilization and penalises growth of the used bounding box
        /// relative to the effective area.
        /// </summary>
        public double QualityScore
        {
            get
            {
                var sheetArea = Sheet.Area;
                // A sheet with no area gets negative infinity, so it compares lower than any
                // finite score.
                if (sheetArea <= 0.0)
                    return double.NegativeInfinity;

                // Squaring makes the same part area worth more on a fuller sheet. With area 100
                // and 40 placed, the existing density is 0.16. A 20-area part raises it to 0.36,
                // giving 20 points. If the extent ratio rises from 0.5 to 0.6, the penalty is 6,
                // so the score is 14.
                var existingDensity = Sheet.Utilization * Sheet.Utilization;
                var nextUtilization = (Sheet.PlacedArea + Candidate.Part.Area) / sheetArea;
                var densityGain = nextUtilization * nextUtilization - existingDensity;
                var currentExtent = Sheet.UsedExtentRatio;
                // The 1e-9 floor prevents division by zero when the effective width or height is
                // zero.
                var projectedExtent = ProjectedUsedWidth * ProjectedUsedHeight /
                                      Math.Max(1e-9, Sheet.EffectiveWidth * Sheet.EffectiveHeight);
                return 100.0 * densityGain - 60.0 * (projectedExtent - currentExtent);
            }
        }

        public double ProjectedRemnantArea => ProjectedRemnant.Width * ProjectedRemnant.Height;

        public (double Width, double Height) ProjectedRemnant
        {
            get
            {
                if (!Sheet.IsUsed)
                {
                    // An unused sheet takes its largest free rectangle from the analysed copy, so
                    // margins and the real placement are reflected.
                    var rectangle = NewSheetFreeSpace.LargestRectangle;
                    return (rectangle.Width, rectangle.Height);
                }

                // The right strip runs from the projected used right edge to the effective right
                // edge, and the top strip works the same way vertically. Both are clamped at zero.
                var rightWidth = Math.Max(0.0, Sheet.MinX + Sheet.EffectiveWidth - ProjectedMaxX);
                var topHeight = Math.Max(0.0, Sheet.MinY + Sheet.EffectiveHeight - ProjectedMaxY);
                // Keeps the strip with the larger area, and ties go to the right strip. For an
                // effective size of 100 by 50 with projected maxima of 70 and 40 from a zero
                // origin, the right strip is 1500 and the top strip is 1000, so the result is (30,
                // 50).
                return rightWidth * Sheet.EffectiveHeight >= topHeight * Sheet.EffectiveWidth
                    ? (rightWidth, Sheet.EffectiveHeight)
                    : (Sheet.EffectiveWidth, topHeight);
            }
        }

        public double ProjectedUsefulRemnantArea
        {
            get
            {
                if (!Sheet.IsUsed)
                    return NewSheetFreeSpace.BestShape.Area;

                // Both full-span strips are handed to BestUsefulRemnant, and the area of whichever
                // it returns is the result.
                var remnants = CoreNestingV2Quality.BestUsefulRemnant(
                    (Math.Max(0.0, Sheet.MinX + Sheet.EffectiveWidth - ProjectedMaxX), Sheet.EffectiveHeight),
                    (Sheet.EffectiveWidth, Math.Max(0.0, Sheet.MinY + Sheet.EffectiveHeight - ProjectedMaxY)));
                return remnants.Width * remnants.Height;
            }
        }

        /// <summary>
        /// On a used sheet this is always zero, because AdditionalWasteArea is zero there.
        /// </summary>
        public double UnrecoverableWasteArea =>
            Math.Max(0.0, AdditionalWasteArea - ProjectedUsefulRemnantArea);

        /// <summary>
        /// The source string is FutureRemnantUse when any useful remnant area is projected, and
        /// OpenedNewSheet otherwise.
        /// </summary>
        public CoreNestingV2NewSheetSelection ToNewSheetSelection(string reason) =>
            new(
                reason,
                Sheet.Index + 1,
                Sheet.Priority,
                Sheet.Thickness,
                Sheet.Width,
                Sheet.Height,
                AdditionalWasteArea,
                ProjectedRemnant,
                ProjectedUsefulRemnantArea,
                UnrecoverableWasteArea,
                ProjectedUsefulRemnantArea > 0.0
                    ? CoreNestingV2NewSheetSelectionSource.FutureRemnantUse.ToString()
                    : CoreNestingV2NewSheetSelectionSource.OpenedNewSheet.ToString());

        /// <summary>
        /// The projected right and top edges are the larger of the existing used extent and the
        /// candidate's far edge.
        /// </summary>
        private double ProjectedMaxX => Math.Max(Sheet.UsedMaxX, X + Candidate.Width);
        private double ProjectedMaxY => Math.Max(Sheet.UsedMaxY, Y + Candidate.Height);
        private double ProjectedUsedWidth => ProjectedMaxX - Sheet.MinX;
        private double ProjectedUsedHeight => ProjectedMaxY - Sheet.MinY;

        /// <summary>
        /// Built on first access and reused, so the sheet copy is only made once per record.
        /// </summary>
        private SheetFreeSpaceAnalysis NewSheetFreeSpace =>
            _newSheetFreeSpace ??= CreateNewSheetFreeSpace();

        /// <summary>
        /// Works on a new sheet with the same size, margins, tooling and stock settings, so the
        /// sheet being scored is never altered.
        /// </summary>
        private SheetFreeSpaceAnalysis CreateNewSheetFreeSpace()
        {
            var sheet = SheetInstance.CreateSingle(
                Sheet.Width,
                Sheet.Height,
                Sheet.MarginLeft,
                Sheet.MarginRight,
                Sheet.MarginBottom,
                Sheet.MarginTop,
                Sheet.Thickness,
                Sheet.Index,
                Sheet.OriginX,
                Sheet.OriginY,
                Sheet.Priority,
                Sheet.Material,
                Sheet.Stock,
                Sheet.CuttingToolDiameter,
                Sheet.CuttingGap);
            // With the part added at its proposed position, the remnant properties read below
            // describe the layout after this placement.
            sheet.Add(PlacedPart.Create(Candidate, X, Y));
            return new SheetFreeSpaceAnalysis(
                sheet.LargestRemnantRectangle,
                sheet.LargestUsefulRemnantRectangle,
                sheet.BestRemnantShape,
                sheet.BestBottomRightRemnantShape);
        }
    }

    /// <summary>
    /// Applies the same scoring and remnant projection as SheetPlacement to two candidates placed
    /// together, treating both as one combined addition.
    /// </summary>
    private sealed record SheetPairPlacement(
        SheetInstance Sheet,
        Candidate CandidateA,
        Candidate CandidateB,
        double AX,
        double AY,
        double BX,
        double BY,
        bool FromFourPartHint = false)
    {
        /// <summary>
        /// Holds the lazily built analysis for an unused sheet.
        /// </summary>
        private SheetFreeSpaceAnalysis? _newSheetFreeSpace;

        /// <summary>
        /// Both part areas are subtracted from the sheet area before clamping at zero.
        /// </summary>
        public double AdditionalWasteArea => Sheet.IsUsed
            ? 0.0
            : Math.Max(0.0, Sheet.Area - CandidateA.Part.Area - CandidateB.Part.Area);

        public double QualityScore
        {
            get
            {
                var sheetArea = Sheet.Area;
                if (sheetArea <= 0.0)
                    return double.NegativeInfinity;

                // Utilization uses both part areas, and the bounds take the furthest edge among
                // the existing use and both candidates.
                var nextUtilization = (Sheet.PlacedArea + CandidateA.Part.Area + CandidateB.Part.Area) / sheetArea;
                var maxX = Math.Max(Sheet.UsedMaxX, Math.Max(AX + CandidateA.Width, BX + CandidateB.Width));
                var maxY = Math.Max(Sheet.UsedMaxY, Math.Max(AY + CandidateA.Height, BY + CandidateB.Height));
                var projectedExtent = (maxX - Sheet.MinX) * (maxY - Sheet.MinY) /
                                       Math.Max(1e-9, Sheet.EffectiveWidth * Sheet.EffectiveHeight);
                return 100.0 * (nextUtilization * nextUtilization - Sheet.Utilization * Sheet.Utilization) -
                       60.0 * (projectedExtent - Sheet.UsedExtentRatio);
            }
        }

        /// <summary>
        /// These repeat the bound calculation inside QualityScore, so the two must be kept in step.
        /// </summary>
        private double ProjectedMaxX =>
            Math.Max(Sheet.UsedMaxX, Math.Max(AX + CandidateA.Width, BX + CandidateB.Width));

        private double ProjectedMaxY =>
            Math.Max(Sheet.UsedMaxY, Math.Max(AY + CandidateA.Height, BY + CandidateB.Height));

        /// <summary>
        /// Same strip choice as the single placement, measured against the combined projected
        /// edges.
        /// </summary>
        private (double Width, double Height) ProjectedRemnant
        {
            get
            {
                if (!Sheet.IsUsed)
                {
                    var rectangle = NewSheetFreeSpace.LargestRectangle;
                    return (rectangle.Width, rectangle.Height);
                }

                var rightWidth = Math.Max(0.0, Sheet.MinX + Sheet.EffectiveWidth - ProjectedMaxX);
                var topHeight = Math.Max(0.0, Sheet.MinY + Sheet.EffectiveHeight - ProjectedMaxY);
                return rightWidth * Sheet.EffectiveHeight >= topHeight * Sheet.EffectiveWidth
                    ? (rightWidth, Sheet.EffectiveHeight)
                    : (Sheet.EffectiveWidth, topHeight);
            }
        }

        /// <summary>
        /// Same as the single-part version, but the strip edges come from the combined bounds of
        /// both candidates.
        /// </summary>
        public double ProjectedUsefulRemnantArea
        {
            get
            {
                if (!Sheet.IsUsed)
                    return NewSheetFreeSpace.BestShape.Area;

                var remnants = CoreNestingV2Quality.BestUsefulRemnant(
                    (Math.Max(0.0, Sheet.MinX + Sheet.EffectiveWidth - ProjectedMaxX), Sheet.EffectiveHeight),
                    (Sheet.EffectiveWidth, Math.Max(0.0, Sheet.MinY + Sheet.EffectiveHeight - ProjectedMaxY)));
                return remnants.Width * remnants.Height;
            }
        }

        public double UnrecoverableWasteArea =>
            Math.Max(0.0, AdditionalWasteArea - ProjectedUsefulRemnantArea);

        public CoreNestingV2NewSheetSelection ToNewSheetSelection(string reason) =>
            new(
                reason,
                Sheet.Index + 1,
                Sheet.Priority,
                Sheet.Thickness,
                Sheet.Width,
                Sheet.Height,
                AdditionalWasteArea,
                ProjectedRemnant,
                ProjectedUsefulRemnantArea,
                UnrecoverableWasteArea,
                ProjectedUsefulRemnantArea > 0.0
                    ? CoreNestingV2NewSheetSelectionSource.FutureRemnantUse.ToString()
                    : CoreNestingV2NewSheetSelectionSource.OpenedNewSheet.ToString());

        private SheetFreeSpaceAnalysis NewSheetFreeSpace =>
            _newSheetFreeSpace ??= CreateNewSheetFreeSpace();

        /// <summary>
        /// Both candidates are added to one fresh sheet so that the analysis sees the pair's shared
        /// free space.
        /// </summary>
        private SheetFreeSpaceAnalysis CreateNewSheetFreeSpace()
        {
            var sheet = SheetInstance.CreateSingle(
                Sheet.Width,
                Sheet.Height,
                Sheet.MarginLeft,
                Sheet.MarginRight,
                Sheet.MarginBottom,
                Sheet.MarginTop,
                Sheet.Thickness,
                Sheet.Index,
                Sheet.OriginX,
                Sheet.OriginY,
                Sheet.Priority,
                Sheet.Material,
                Sheet.Stock,
                Sheet.CuttingToolDiameter,
                Sheet.CuttingGap);
            sheet.Add(PlacedPart.Create(CandidateA, AX, AY));
            sheet.Add(PlacedPart.Create(CandidateB, BX, BY));
            return new SheetFreeSpaceAnalysis(
                sheet.LargestRemnantRectangle,
                sheet.LargestUsefulRemnantRectangle,
                sheet.BestRemnantShape,
                sheet.BestBottomRightRemnantShape);
        }
    }
}
