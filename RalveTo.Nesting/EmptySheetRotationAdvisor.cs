/*
 * Works out, for each part with positive quantity, whether it fits an empty sheet at one of its
 * allowed rotations, whether some other angle would make it fit, or whether it cannot be placed.
 * AnalyzeFit builds one sheet instance per stocked definition and filters the compatible sheets
 * for each part. It tests the allowed group angles first and calls SearchBestAngle only when none
 * of them fits. The search scores many candidate angles with OpenSheetCount, then refines around
 * the winner in tenth-degree steps. Analyze returns only the rotation advice and drops the
 * unplaceable list.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed record EmptySheetRotationAdvice(string PartId, double AngleDegrees);

public sealed record EmptySheetUnplaceablePart(string PartId);

public sealed record EmptySheetFitAnalysis(
    IReadOnlyList<EmptySheetRotationAdvice> RotationAdvice,
    IReadOnlyList<EmptySheetUnplaceablePart> UnplaceableParts);

public static class EmptySheetRotationAdvisor
{
    public static IReadOnlyList<EmptySheetRotationAdvice> Analyze(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> definitions,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        return AnalyzeFit(parts, definitions, settings, cancellationToken).RotationAdvice;
    }

    public static EmptySheetFitAnalysis AnalyzeFit(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> definitions,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        // The index passed to CreateSheet counts only definitions with positive quantity, so it
        // differs from the definition's position in the input whenever one is skipped.
        var sheets = definitions
            .Where(definition => definition.Quantity > 0)
            .Select((definition, index) => CreateSheet(definition, settings, index))
            .ToArray();
        var advice = new List<EmptySheetRotationAdvice>();
        var unplaceable = new List<EmptySheetUnplaceablePart>();

        // Parts with zero or negative quantity appear in neither result list.
        foreach (var part in parts.Where(part => part.Quantity > 0))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When no sheet accepts the part, it is reported unplaceable without trying any angle.
            var compatible = sheets.Where(sheet => sheet.Accepts(part)).ToArray();
            if (compatible.Length == 0)
            {
                unplaceable.Add(new EmptySheetUnplaceablePart(part.Id));
                continue;
            }

            // The base part can be the tightest member of an allowed group.  A single
            // group-specific angle can therefore need a stricter aggregate envelope.
            var groupAngles = CoreNestingV2RotationAnalyzer.Analyze(part, settings).AllowedAngles;
            // A fit at any allowed angle means the part gets no entry in either list.
            if (groupAngles.Any(angle => FitsEmpty(Candidate.Create(part, angle), compatible)))
            {
                continue;
            }
            // Grain-locked or fully rotational parts are not searched for another angle, so
            // failing every allowed angle makes them unplaceable.
            if (part.GrainLocked || part.Symmetry.IsFullyRotational)
            {
                unplaceable.Add(new EmptySheetUnplaceablePart(part.Id));
                continue;
            }

            // Null means no sampled angle fits any compatible sheet.
            var angle = SearchBestAngle(part, compatible, groupAngles, cancellationToken);
            if (angle is { } recommendedAngle)
                advice.Add(new EmptySheetRotationAdvice(part.Id, recommendedAngle));
            else
                unplaceable.Add(new EmptySheetUnplaceablePart(part.Id));
        }

        return new EmptySheetFitAnalysis(advice, unplaceable);
    }

    private static double? SearchBestAngle(
        PartShape part,
        IReadOnlyList<SheetInstance> sheets,
        IReadOnlyList<double> allowedGroupAngles,
        CancellationToken cancellationToken)
    {
        // Candidate orientations: every whole degree plus the angles that level
        // the convex hull's edges.
        var angleKeys = new HashSet<long>();
        var angles = new List<double>(400);
        void AddAngle(double raw)
        {
            var normalized = NormalizeAngle(raw);
            // Rounding to 1e-4 degree merges near-identical angles from different sources, so
            // 45.00001 and 45.00004 both give key 450000 and are added once.
            var key = (long)Math.Round(normalized * 10000d);
            if (angleKeys.Add(key))
                angles.Add(normalized);
        }

        for (var angle = 0; angle < 360; angle++)
            AddAngle(angle);
        var hull = GeometryMath.ConvexHull(part.Outline);
        AddStandardOrientations(hull, AddAngle);
        foreach (var sheet in sheets)
        {
            // Add the angles that align each hull edge with each edge of the stock outline.
            if (sheet.Stock?.Geometry is not { } stockGeometry)
                continue;
            var hullAngles = SampleClosedContourDirections(hull).ToArray();
            foreach (var stockAngle in SampleClosedContourDirections(stockGeometry.Outline))
            foreach (var hullAngle in hullAngles)
                AddAngle(stockAngle - hullAngle);
        }

        var bestAngle = 0d;
        var bestSections = double.PositiveInfinity;
        foreach (var angle in angles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Angles equivalent under the part's symmetry to an allowed angle are skipped, because
            // those already failed in AnalyzeFit.
            if (FitsRotationGroup(angle, allowedGroupAngles, part)) continue;
            var candidate = Candidate.Create(part, angle);
            var sections = OpenSheetCount(candidate, sheets);
            // The lower score wins, and scores within 1e-9 of each other go to the smaller angle.
            if (sections < bestSections - 1e-9 || (Math.Abs(sections - bestSections) <= 1e-9 && angle < bestAngle))
            {
                bestSections = sections;
                bestAngle = angle;
            }
        }
        // An infinite score means no sampled angle fitted any sheet.
        if (!double.IsFinite(bestSections)) return null;

        // Dense local pass around the coarse winner.
        var coarse = bestAngle;
        // Offsets run from -1.0 to +1.0 degree in 0.1 steps, with wrap-around, so a coarse 359.5
        // plus 0.7 becomes 0.2. The refinement can keep or lower the best score but never raise
        // it.
        for (var offset = -10; offset <= 10; offset++)
        {
            var angle = NormalizeAngle(coarse + offset / 10d);
            if (FitsRotationGroup(angle, allowedGroupAngles, part)) continue;
            var candidate = Candidate.Create(part, angle);
            var sections = OpenSheetCount(candidate, sheets);
            if (sections < bestSections - 1e-9 || (Math.Abs(sections - bestSections) <= 1e-9 && angle < bestAngle))
            {
                bestSections = sections;
                bestAngle = angle;
            }
        }
        return bestAngle;
    }

    /// <summary>
    /// The score is the larger of the part's width and height fractions of a sheet's effective
    /// area, taken over the best sheet. A 500×200 part on a 1000×1000 area scores max(0.5, 0.2) =
    /// 0.5. A sheet that cannot hold the part adds nothing, and the 1e-9 floor guards against zero
    /// effective size.
    /// </summary>
    private static double OpenSheetCount(Candidate candidate, IReadOnlyList<SheetInstance> sheets)
    {
        var best = double.PositiveInfinity;
        foreach (var sheet in sheets)
        {
            if (candidate.Width > sheet.EffectiveWidth + 1e-7 || candidate.Height > sheet.EffectiveHeight + 1e-7) continue;
            if (!FitsEmpty(candidate, sheet)) continue;
            var sections = Math.Max(candidate.Width / Math.Max(1e-9, sheet.EffectiveWidth),
                candidate.Height / Math.Max(1e-9, sheet.EffectiveHeight));
            best = Math.Min(best, sections);
        }
        return best;
    }

    private static bool FitsEmpty(Candidate candidate, IReadOnlyList<SheetInstance> sheets)
        => sheets.Any(sheet => candidate.Width <= sheet.EffectiveWidth + 1e-7 &&
                               candidate.Height <= sheet.EffectiveHeight + 1e-7 && FitsEmpty(candidate, sheet));

    private static bool FitsEmpty(Candidate candidate, SheetInstance sheet)
    {
        var stock = sheet.Stock?.Geometry;
        // Without stock geometry, the bounding-size check done by the caller is the whole test.
        if (stock is null) return true;
        if (NfpPlacementSearch.Search(candidate, sheet, 0d, false, true) is not null) return true;
        var stockContours = new[] { stock.Outline }.Concat(stock.Holes).ToArray();
        var partContours = new[] { candidate.Outline }.Concat(candidate.Holes.Select(hole => hole.Points)).ToArray();

        // Keep each touching comparison bounded; the surrounding search samples many rotations.
        foreach (var stockPoint in SampleEvenly(stockContours.SelectMany(contour => contour), 96))
        foreach (var partPoint in SampleEvenly(partContours.SelectMany(contour => contour), 96))
        {
            var x = sheet.OriginX + stockPoint.X - partPoint.X;
            var y = sheet.OriginY + stockPoint.Y - partPoint.Y;
            // Offsets whose bounding box leaves the effective rectangle are dropped before the
            // boundary test.
            if (x < sheet.MinX - 1e-7 || y < sheet.MinY - 1e-7 ||
                x + candidate.Width > sheet.MinX + sheet.EffectiveWidth + 1e-7 ||
                y + candidate.Height > sheet.MinY + sheet.EffectiveHeight + 1e-7) continue;
            if (sheet.FitsBoundary(candidate, x, y)) return true;
        }
        return false;
    }

    private static IEnumerable<Point2D> SampleEvenly(IEnumerable<Point2D> points, int maximum)
    {
        var all = points.ToArray();
        if (all.Length <= maximum) return all;
        // Integer division spreads the picks evenly: with 200 points, index 1 takes point 2 and
        // index 95 takes point 197.
        return Enumerable.Range(0, maximum).Select(index => all[index * all.Length / maximum]);
    }

    private static void AddStandardOrientations(Point2D[] hull, Action<double> add)
    {
        // Adding -direction makes the edge horizontal and 90 - direction makes it vertical, so an
        // edge at 30° contributes 330 and 60.
        foreach (var direction in SampleClosedContourDirections(hull))
        {
            // Level/right contacts.
            add(-direction);
            add(90 - direction);
        }
    }

    /// <summary>
    /// Includes the closing edge from the last point back to the first, skips zero-length edges,
    /// and yields Atan2 directions in degrees.
    /// </summary>
    private static IEnumerable<double> SampleClosedContourDirections(Point2D[] points)
    {
        for (var index = 0; index < points.Length; index++)
        {
            var from = points[index];
            var to = points[(index + 1) % points.Length];
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            if (Math.Abs(dx) <= 1e-9 && Math.Abs(dy) <= 1e-9) continue;
            yield return Math.Atan2(dy, dx) * 180d / Math.PI;
        }
    }

    /// <summary>
    /// Both angles are folded by the symmetry span, so with a span of 90 the angle 100 folds to 10
    /// and matches a group angle of 10 or 370. The delta-near-span test catches values that land
    /// just either side of the fold point.
    /// </summary>
    private static bool FitsRotationGroup(double angle, IReadOnlyList<double> groupAngles, PartShape part)
    {
        var span = Math.Max(1e-9, part.Symmetry.DistinctSpanDegrees);
        var folded = NormalizeAngle(angle) % span;
        return groupAngles.Any(groupAngle =>
        {
            var delta = Math.Abs(folded - NormalizeAngle(groupAngle) % span);
            return delta <= 1e-6 || Math.Abs(delta - span) <= 1e-6;
        });
    }

    /// <summary>
    /// Maps any angle into [0, 360), for example -30 to 330 and 370 to 10.
    /// </summary>
    private static double NormalizeAngle(double degrees)
    {
        var value = degrees % 360d;
        return value < 0 ? value + 360d : value;
    }

    /// <summary>
    /// Edge margins come from the settings and apply to every sheet. With a tool diameter of 6 and
    /// ToolMargin of 1, the cutting gap is 7, never below 0.01, and it is null when the sheet has
    /// no diameter.
    /// </summary>
    private static SheetInstance CreateSheet(SheetDefinition definition, NestingSettings settings, int sourceIndex)
        => SheetInstance.CreateSingle(
            definition.Width,
            definition.Height,
            settings.ResolvedLeftEdgeMargin,
            settings.ResolvedRightEdgeMargin,
            settings.ResolvedBottomEdgeMargin,
            settings.ResolvedTopEdgeMargin,
            definition.Thickness,
            sourceIndex,
            priority: definition.Priority,
            material: definition.Material,
            stock: definition.Stock,
            cuttingToolDiameter: definition.CuttingToolDiameter,
            cuttingGap: definition.CuttingToolDiameter is { } diameter ? Math.Max(0.01, diameter + settings.ToolMargin) : null);
}
