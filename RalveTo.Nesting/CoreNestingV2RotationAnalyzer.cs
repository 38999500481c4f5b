/*
 * Picks the candidate rotation angles the nester tries for a part, and measures the rotation that
 * minimises the part's bounding box. Analyze looks up a bounded cache keyed on geometry and
 * rotation settings; on a miss, AnalyzeUncached starts from PolygonNestingEngine.AnglesFor and
 * either returns those base angles through Finish or adds 45° and possibly 15° scan angles,
 * deduplicated modulo the symmetry span and capped at sixteen. Both paths attach the import
 * alignment from GetImportAlignment, which has a second cache keyed on the calculation original.
 * The request and build counters are static and shared across threads, and ResetCache clears them
 * together with both caches.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class CoreNestingV2RotationAnalyzer
{
    private const int MaximumAngles = 16;
    private const double FortyFiveDegreeScanStep = 45;
    private const double FifteenDegreeScanStep = 15;
    private const double MinimumUsefulAlignmentReduction = 0.02;
    private static readonly BoundedGeometryCache<ValueTuple<long, Point2D[]>, MinimumBoundingBoxAlignment> AlignmentCache = new(static () =>
        NestingResourcePolicy.CacheLimits.RotationAnalyses);
    private static readonly BoundedGeometryCache<CacheKey, CoreNestingV2RotationAnalysis> Cache = new(static () =>
        NestingResourcePolicy.CacheLimits.RotationAnalyses);
    /// <summary>
    /// _requests counts every Analyze call and _builds counts only factory runs, both updated with
    /// Interlocked so concurrent callers are all counted.
    /// </summary>
    private static int _requests, _builds;

    internal static BoundedCacheStatistics AlignmentCacheRetention => AlignmentCache.Statistics;

    public static MinimumBoundingBoxAlignment GetImportAlignment(PartShape part) {
        // Measuring the CalculationOriginal when one exists lets a derived shape reuse its
        // original's alignment entry.
        PartShape source = part.CalculationOriginal ?? part;
        ValueTuple<long, Point2D[]> key = new(source.GeometryVersion, source.Outline);
        // The fast path avoids going through the factory when the value is cached. GetOrAdd
        // then builds it once on a miss.
        if (AlignmentCache.TryGet(key, out MinimumBoundingBoxAlignment cached)) return cached;
        return AlignmentCache.GetOrAdd(key, _ => MeasureMinimumBoundingBoxAlignment(source));
    }

    public static double ImportAlignmentOffset(PartShape part, NestingSettings settings) {
        if (!settings.UseImportAlignment || settings.AngleStepDegrees <= 0 || part.GrainLocked ||
            part.Symmetry.IsFullyRotational) return 0;
        MinimumBoundingBoxAlignment alignment = GetImportAlignment(part);
        // Any reduction above 1e-8 yields an offset, which is looser than the 2% that
        // IsImportAlignmentEligible requires, so scan angles can be shifted while
        // UsesImportAlignment reports false.
        return alignment.AreaReductionRatio > 1.0E-08 ? alignment.AngleDegrees : 0;
    }

    internal static BoundedCacheStatistics CacheRetention => Cache.Statistics;

    public static CoreNestingV2RotationAnalysis Analyze(PartShape part, NestingSettings settings) {
        Interlocked.Increment(ref _requests);
        // A change to the geometry version, the outline or any of these settings fields produces a
        // separate cache entry.
        CacheKey key = new(part.GeometryVersion, part.Outline, settings.AngleStepDegrees,
            settings.MinAngleStepDegrees, part.GrainLocked, settings.UseSymmetryReduction,
            settings.AdaptiveAngleRefinement, settings.UseImportAlignment);
        if (Cache.TryGet(key, out CoreNestingV2RotationAnalysis cached)) return cached;
        return Cache.GetOrAdd(key, _ => {
            // Counting inside the factory means cache hits never increase _builds.
            Interlocked.Increment(ref _builds);
            return AnalyzeUncached(part, settings);
        });
    }

    /// <summary>
    /// Each field is read separately, so under concurrent calls the three values are not one atomic
    /// snapshot.
    /// </summary>
    public static CoreNestingV2RotationCacheCounters CacheCounters => new(
        Volatile.Read(in _requests),
        Volatile.Read(in _builds),
        Cache.Count);

    public static void ResetCache() {
        Cache.Clear();
        AlignmentCache.Clear();
        Interlocked.Exchange(ref _requests, 0);
        Interlocked.Exchange(ref _builds, 0);
    }

    private static CoreNestingV2RotationAnalysis AnalyzeUncached(PartShape part, NestingSettings settings) {
        // The base angles are always kept, and every scan angle below is added on top of them.
        double[] baseAngles = PolygonNestingEngine.AnglesFor(part, settings);
        MinimumBoundingBoxAlignment alignment = GetImportAlignment(part);
        if (!settings.AdaptiveAngleRefinement || settings.AngleStepDegrees <= 0 || part.GrainLocked ||
            part.Symmetry.IsFullyRotational)
            return Finish(baseAngles, false, false, UnavailableReason(part, settings), part, settings, alignment);

        GeometrySignals signals = AnalyseGeometry(part);
        // Concavity at least 0.97, under 12% of the perimeter on diagonal edges and a fill of 90%
        // or more marks a box-like part. For example, a plain rectangle has ratio 0 and fill 1, so
        // it keeps only its base angles.
        bool genericCut = part.Concavity >= 0.97 && signals.DiagonalEdgeRatio < 0.12 && signals.RectangularFill >= 0.9;
        if (genericCut) return Finish(baseAngles, false, false, AppDiagnostics.RotationSkippedSimpleRectangular, part, settings, alignment);

        // With symmetry reduction off, the span is 360, so only angles a full turn apart count as
        // duplicates.
        double symmetrySpan = settings.UseSymmetryReduction ? part.Symmetry.DistinctSpanDegrees : 360;
        List<double> angles = new(baseAngles);
        // Keys are angles modulo the span in thousandths of a degree. With a 180° span, 30 and 210
        // both map to 30000, so 210 is later rejected as a duplicate.
        HashSet<long> keys = baseAngles.Select(a => Quantize(symmetrySpan > 0 ? a % symmetrySpan : a)).ToHashSet();

        void AddAngles(double addStep) {
            // A non-positive span would make the modulo below meaningless, so no angles are added.
            if (symmetrySpan <= 0) return;
            double offset = ImportAlignmentOffset(part, settings);
            // The bound just under 360 stops the loop before it adds 360, which is the same as 0.
            // With step 45 and offset 10, the candidates are 10, 55, …, 325, until the list holds
            // sixteen angles.
            for (double a = 0; a < 359.9999999 && angles.Count < MaximumAngles; a += addStep) {
                double candidate = (a + offset) % 360;
                long key = Quantize(candidate % symmetrySpan);
                if (keys.Add(key)) angles.Add(candidate);
            }
        }

        AddAngles(FortyFiveDegreeScanStep);
        // This is true only when the 45° scan contributed at least one new angle.
        bool refined = angles.Count > baseAngles.Length;

        // The 15° pass needs a minimum step of 15° or finer, plus a part that is less box-like:
        // lower concavity, many diagonal edges or a low fill.
        bool extraDense = settings.MinAngleStepDegrees <= FifteenDegreeScanStep + 1E-07 &&
            (part.Concavity < 0.82 || signals.DiagonalEdgeRatio >= 0.4 || signals.RectangularFill < 0.72);
        if (extraDense) AddAngles(FifteenDegreeScanStep);

        // The loops already stop at the cap, but if the base angles alone exceed sixteen, Take
        // drops the largest of them.
        double[] finalAngles = angles.OrderBy(a => a).Take(MaximumAngles).ToArray();
        // A new angle that is not a multiple of 45, such as 15, or 55 with an offset of 10, marks
        // the result as diagonally refined.
        bool refinedDiagonal = extraDense && finalAngles.Any(a =>
            baseAngles.All(existing => !Same(a, existing)) && Math.Abs(a / 45 - Math.Round(a / 45)) > 1E-06);
        return new CoreNestingV2RotationAnalysis(baseAngles, finalAngles, refined, refinedDiagonal, extraDense
            ? AppDiagnostics.RotationRefinedContour
            : AppDiagnostics.RotationRefinedGeneral) {
            UsesImportAlignment = IsImportAlignmentEligible(part, settings, alignment),
            ImportAlignmentAngleDegrees = alignment.AngleDegrees,
            ImportAlignmentAreaReductionRatio = alignment.AreaReductionRatio
        };
    }

    /// <summary>
    /// With no refinement, the base angles serve as both the base and the final set.
    /// </summary>
    private static CoreNestingV2RotationAnalysis Finish(double[] baseAngles, bool refined, bool refinedDiagonal,
        string reason, PartShape part, NestingSettings settings, MinimumBoundingBoxAlignment alignment) =>
        new CoreNestingV2RotationAnalysis(baseAngles, baseAngles, refined, refinedDiagonal, reason) {
            UsesImportAlignment = IsImportAlignmentEligible(part, settings, alignment),
            ImportAlignmentAngleDegrees = alignment.AngleDegrees,
            ImportAlignmentAreaReductionRatio = alignment.AreaReductionRatio
        };

    /// <summary>
    /// The alignment is reported only for a reduction of at least 2% at a non-right angle, because
    /// turning by a multiple of 90° gives the same box.
    /// </summary>
    private static bool IsImportAlignmentEligible(PartShape part, NestingSettings settings, MinimumBoundingBoxAlignment alignment) =>
        settings.AngleStepDegrees > 0 && !part.GrainLocked && !part.Symmetry.IsFullyRotational &&
            alignment.AreaReductionRatio >= MinimumUsefulAlignmentReduction &&
            !IsOrthogonalAngle(alignment.AngleDegrees);

    /// <summary>
    /// The minimum-area box shares a side with a convex hull edge, so each hull edge's angle is
    /// tried and the smallest resulting box is kept.
    /// </summary>
    private static MinimumBoundingBoxAlignment MeasureMinimumBoundingBoxAlignment(PartShape part) {
        Point2D[] hull = GeometryMath.ConvexHull(part.Outline);
        // The clamp keeps the ratio division finite for a zero-sized part.
        double currentArea = Math.Max(1E-09, part.Width * part.Height);
        double bestArea = currentArea;
        double bestLongSide = Math.Max(part.Width, part.Height);
        double bestAngle = 0;
        for (int i = 0; i < hull.Length; i++) {
            Point2D a = hull[i];
            Point2D b = hull[(i + 1) % hull.Length];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // Coincident hull points give no direction, so they are skipped.
            if (Math.Abs(dx) <= 1E-09 && Math.Abs(dy) <= 1E-09) continue;
            // Negating the edge angle turns that edge onto the x axis. Taking it modulo 90 folds
            // equivalent boxes together; for example, an edge from (0,0) to (1,1) gives -45, which
            // becomes 45.
            double angle = NormalizeDegrees(-(Math.Atan2(dy, dx) * 180 / Math.PI), 90);
            ValueTuple<double, double> vector = GeometryMath.RotationCosSin(angle);
            double cos = vector.Item1, sin = vector.Item2;
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            foreach (Point2D p in hull) {
                double x = p.X * cos - p.Y * sin;
                double y = p.X * sin + p.Y * cos;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            double width = Math.Max(0, maxX - minX);
            double height = Math.Max(0, maxY - minY);
            double area = width * height;
            double longSide = Math.Max(width, height);
            // Ties within 1e-7 fall back to the shorter long side, then to the smaller angle, so
            // the choice does not depend on where the hull starts.
            if (area < bestArea - 1E-07 ||
                (Math.Abs(area - bestArea) <= 1E-07 && longSide < bestLongSide - 1E-07) ||
                (Math.Abs(area - bestArea) <= 1E-07 && Math.Abs(longSide - bestLongSide) <= 1E-07 && angle < bestAngle)) {
                bestArea = area;
                bestLongSide = longSide;
                bestAngle = angle;
            }
        }
        // For example, if Width×Height is 200 and the best area is 100, the ratio is 0.5. It is
        // clamped at zero because no hull edge may beat the current box.
        return new MinimumBoundingBoxAlignment(bestAngle,
            Math.Max(0, (currentArea - bestArea) / currentArea));
    }

    /// <summary>
    /// The checks mirror the early-exit condition in AnalyzeUncached, and the first one that
    /// applies decides the reason.
    /// </summary>
    private static string UnavailableReason(PartShape p, NestingSettings s) {
        if (!s.AdaptiveAngleRefinement) return AppDiagnostics.RotationDisabled;
        if (s.AngleStepDegrees <= 0) return AppDiagnostics.RotationContinuous;
        if (p.GrainLocked) return AppDiagnostics.RotationLocked;
        if (p.Symmetry.IsFullyRotational) return AppDiagnostics.RotationRedundant;
        return AppDiagnostics.RotationFallback;
    }

    /// <summary>
    /// The outline is treated as closed: the walk starts with the edge from the last vertex to the
    /// first, so at least one vertex is required.
    /// </summary>
    private static GeometrySignals AnalyseGeometry(PartShape part) {
        double perimeter = 0, diagonal = 0;
        Point2D previous = part.Outline[^1];
        foreach (Point2D current in part.Outline) {
            double dx = current.X - previous.X, dy = current.Y - previous.Y;
            double edge = Math.Sqrt(dx * dx + dy * dy);
            perimeter += edge;
            // An edge counts as diagonal only when both its x and y extents exceed 1e-6.
            if (Math.Abs(dx) > 1E-06 && Math.Abs(dy) > 1E-06) diagonal += edge;
            previous = current;
        }
        double boundingArea = Math.Max(1E-09, part.Width * part.Height);
        // RectangularFill is the outline area over the Width×Height box, and DiagonalEdgeRatio is
        // zero for a zero perimeter.
        return new GeometrySignals(part.OutlineArea / boundingArea, perimeter <= 0 ? 0 : diagonal / perimeter);
    }

    private readonly record struct GeometrySignals(double RectangularFill, double DiagonalEdgeRatio);

    private readonly record struct CacheKey(long GeometryVersion, Point2D[] Outline, double BaseStep,
        double MinimumStep, bool GrainLocked, bool SymmetryReduction, bool AdaptiveEnabled,
        bool ImportAlignment) { }

    /// <summary>
    /// Same treats angles within a millionth of a degree as equal when checking whether an angle is
    /// new.
    /// </summary>
    private static bool Same(double left, double right) => Math.Abs(left - right) <= 1E-06;
    private static bool IsOrthogonalAngle(double angle) =>
        Math.Abs(angle / 90 - Math.Round(angle / 90)) <= 1E-07;
    private static double NormalizeDegrees(double angle, double period) {
        double normalized = angle % period;
        return normalized < 0 ? normalized + period : normalized;
    }
    /// <summary>
    /// Quantize rounds to thousandths of a degree, so 12.3456 becomes 12346.
    /// </summary>
    private static long Quantize(double angle) => (long)Math.Round(angle * 1000);

    public readonly record struct MinimumBoundingBoxAlignment(double AngleDegrees, double AreaReductionRatio);
}
