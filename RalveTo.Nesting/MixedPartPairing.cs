/*
 * Searches for a tight two-part "filler" template that pairs two different but compatible parts,
 * and keeps it only when the pair uses noticeably less bounding-box area than the two parts apart.
 * The public `TryCreateBestFiller` validates its inputs, looks up a bounded cache, and otherwise
 * creates one work budget that every later step shares. It tries up to four rotation pairs,
 * ordered by how close their relative rotation is to a preferred one. For each pair, part A is
 * fixed at the origin. B is started from points sampled just off the no-fit polygon boundary and
 * then squeezed greedily, with `PartPairing.FindTightestPlacement` as the fallback. The winner
 * fits the most pair rectangles on the sheet, with smaller area breaking ties.
 */
using System.Runtime.InteropServices;

namespace RalveTo.Nesting;

/// <summary>Filler-only joint search for homogeneous two-part combinations.</summary>
internal static class MixedPartPairing
{
    /// <summary>
    /// Savings ratio is 1 minus the combined box area divided by the sum of both parts' box areas;
    /// for example boxes of 100 and 100 packed into 190 give 0.05 and pass.
    /// </summary>
    internal const double MinimumSavings = 0.03;

    private const int MaximumAnglePairs = 4;
    /// <summary>
    /// Large enough that one more whole pair rectangle on the sheet outweighs any realistic area or
    /// overflow difference in `Score`.
    /// </summary>
    private const double SheetFitWeight = 1e12;
    private const double OverflowWeight = 1000d;
    /// <summary>
    /// One budget covers every angle pair, every start sample, every squeeze step and the fallback,
    /// so later angle pairs may get little or none.
    /// </summary>
    private const int MaximumPositionsPerPair = 24_000;
    /// <summary>
    /// `OrderStarts` keeps this many best starts plus up to as many spread-out ones, so at most
    /// twice this many squeezes run per angle pair.
    /// </summary>
    private const int MaximumSqueezeStarts = 3;
    private const int MaximumSlideLevels = 60;
    private const int BoundarySamplesPerShortSide = 20;
    private const int MaximumSamplesPerEdge = 64;
    private const double MinimumSlideStep = 0.05;
    private const double Epsilon = 1e-7;

    /// <summary>
    /// Four axis and four diagonal unit vectors; `Squeeze` tries them in this order at each step
    /// size.
    /// </summary>
    private static readonly (double X, double Y)[] EscapeDirections =
    [
        (1, 0), (0, 1), (-1, 0), (0, -1),
        (Math.Sqrt(0.5), Math.Sqrt(0.5)), (-Math.Sqrt(0.5), Math.Sqrt(0.5)),
        (Math.Sqrt(0.5), -Math.Sqrt(0.5)), (-Math.Sqrt(0.5), -Math.Sqrt(0.5))
    ];

    private static readonly BoundedGeometryCache<Key, PartPairTemplate> Cache = new(
        static () => NestingResourcePolicy.CacheLimits.PreNestingProfiles);

    internal static BoundedCacheStatistics CacheRetention => Cache.Statistics;

    internal static void ClearCache()
    {
        Cache.Clear();
    }

    /// <summary>
    /// Requires different geometry, finite positive dimensions and identical scheduling, material
    /// and grain metadata. The smaller area must be at least 20% of the larger, so areas 10 and 60
    /// fail (10 &lt; 12). At least one part must fill under 90% of its bounding box, which leaves
    /// room to interlock.
    /// </summary>
    internal static bool ArePartsCompatible(RalveTo.Core.PartShape first, RalveTo.Core.PartShape second)
    {
        return !HaveSameGeometry(first, second) &&
            HasUsableDimensions(first) &&
            HasUsableDimensions(second) &&
            first.Priority == second.Priority &&
            first.IsOptional == second.IsOptional &&
            first.ToleranceCopyKind == second.ToleranceCopyKind &&
            first.GrainLocked == second.GrainLocked &&
            first.GroupingMode == second.GroupingMode &&
            string.Equals(first.PriorityGroup, second.PriorityGroup, StringComparison.OrdinalIgnoreCase) &&
            first.GroupWasteAllowancePercent == second.GroupWasteAllowancePercent &&
            RalveTo.Core.ThicknessIdentity.Matches(first.Thickness, second.Thickness) &&
            first.MaterialKey == second.MaterialKey &&
            Math.Min(first.Area, second.Area) >= Math.Max(first.Area, second.Area) * 0.2d &&
            (first.Area < first.Width * first.Height * 0.9d ||
                second.Area < second.Width * second.Height * 0.9d);
    }

    internal static PartPairTemplate? TryCreateBestFiller(
        RalveTo.Core.PartShape first,
        RalveTo.Core.PartShape second,
        RalveTo.Core.NestingSettings settings,
        double sheetWidth,
        double sheetHeight,
        CancellationToken cancellationToken = default,
        bool preferPerpendicular = false)
    {
        if (!ArePartsCompatible(first, second))
        {
            return null;
        }

        // A non-finite or negative gap cannot be sampled or scored, so no template is produced.
        double gap = PolygonNestingEngine.SearchGap(settings);
        if (!double.IsFinite(gap) || gap < 0d)
        {
            return null;
        }

        if (!double.IsFinite(sheetWidth) || !double.IsFinite(sheetHeight) || sheetWidth <= 0d || sheetHeight <= 0d)
        {
            return null;
        }

        // Record struct equality compares the outline and hole arrays by reference, so a new array
        // with the same points misses the cache.
        Key key = new(
            first.GeometryVersion, first.Outline, first.Holes,
            second.GeometryVersion, second.Outline, second.Holes,
            gap, settings.AngleStepDegrees, settings.UseSymmetryReduction,
            settings.UseImportAlignment, settings.AllowHoleNesting,
            settings.AdaptiveAngleRefinement, settings.MinAngleStepDegrees,
            first.GrainLocked, second.GrainLocked,
            first.AuthorizedExtraRotationDegrees, second.AuthorizedExtraRotationDegrees,
            sheetWidth, sheetHeight, preferPerpendicular);
        if (Cache.TryGet(key, out PartPairTemplate? cached))
        {
            return cached;
        }

        // Created only on a cache miss; the same instance is passed through all angle pairs.
        CoreNestingV2WorkBudget budget = new(
            CoreNestingV2WorkUnit.PairAnalysisCandidatePosition,
            MaximumPositionsPerPair);
        PartPairTemplate? template = TryCreateBestFiller(
            first, second, settings, gap, sheetWidth, sheetHeight, budget, cancellationToken, preferPerpendicular);
        return Cache.GetOrAdd(key, template);
    }

    private static PartPairTemplate? TryCreateBestFiller(
        RalveTo.Core.PartShape first,
        RalveTo.Core.PartShape second,
        RalveTo.Core.NestingSettings settings,
        double gap,
        double sheetWidth,
        double sheetHeight,
        CoreNestingV2WorkBudget budget,
        CancellationToken cancellationToken,
        bool preferPerpendicular)
    {
        // Only rotations whose rotated box fits the sheet are tried; if either part has none, no
        // pair can fit.
        double[] anglesA = AnglesFitting(first, settings, sheetWidth, sheetHeight);
        double[] anglesB = AnglesFitting(second, settings, sheetWidth, sheetHeight);
        if (anglesA.Length == 0 || anglesB.Length == 0)
        {
            return null;
        }

        PartPairTemplate? best = null;
        double bestCount = 0d, bestArea = double.MaxValue;
        foreach ((double angleA, double angleB) in OrderedAnglePairs(first, second, settings, anglesA, anglesB, preferPerpendicular))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Once the budget refuses work, no further angle pairs are tried; the best result
            // found so far is still returned.
            if (budget.WasDenied)
            {
                break;
            }

            PartPairTemplate? candidate = TryCreateBestFiller(
                first, second, angleA, angleB, gap, settings.AllowHoleNesting,
                sheetWidth, sheetHeight, budget, cancellationToken);
            if (candidate == null)
            {
                continue;
            }

            double count = RectangleCount(
                candidate.CombinedWidth, candidate.CombinedHeight, gap, sheetWidth, sheetHeight);
            double area = candidate.CombinedWidth * candidate.CombinedHeight;
            // More pair rectangles per sheet wins; on an equal count the smaller combined area
            // wins, and on equal area the earlier angle pair stays.
            if (count > bestCount + Epsilon ||
                (Math.Abs(count - bestCount) <= Epsilon && area < bestArea - Epsilon))
            {
                bestCount = count;
                bestArea = area;
                best = candidate;
            }
        }

        // A null best makes the comparison false, so null is returned; a best below the savings
        // floor is also dropped.
        return best?.SavingsRatio >= MinimumSavings ? best : null;
    }

    private static double RectangleCount(
        double width,
        double height,
        double gap,
        double sheetWidth,
        double sheetHeight)
    {
        // Counts copies of a gapped grid, with one fewer gap than copies per axis. For a 1000x500
        // sheet, gap 10 and a 240x120 pair: floor(1010/250)=4 times floor(510/130)=3 gives 12.
        // Boxes larger than the sheet count 0.
        return !(width > sheetWidth + Epsilon) && !(height > sheetHeight + Epsilon)
            ? Math.Floor((sheetWidth + gap) / (width + gap)) *
                Math.Floor((sheetHeight + gap) / (height + gap))
            : 0d;
    }

    private static double[] AnglesFitting(
        RalveTo.Core.PartShape part,
        RalveTo.Core.NestingSettings settings,
        double width,
        double height)
    {
        return PolygonNestingEngine.AnglesFor(part, settings)
            .Where(angle =>
            {
                Candidate candidate = Candidate.Create(part, angle);
                return candidate.Width <= width + Epsilon && candidate.Height <= height + Epsilon;
            })
            .ToArray();
    }

    private static IEnumerable<(double AngleA, double AngleB)> OrderedAnglePairs(
        RalveTo.Core.PartShape first,
        RalveTo.Core.PartShape second,
        RalveTo.Core.NestingSettings settings,
        double[] anglesA,
        double[] anglesB,
        bool preferPerpendicular)
    {
        // Preferred relative rotations of B against A are opposite or equal by default, or quarter
        // turns when perpendicular is requested.
        List<double> preferred = preferPerpendicular
            ? [90d, 270d]
            : [180d, 0d];
        // Outside perpendicular mode, each part's cached self-pair template adds its own relative
        // rotation as a further preference.
        foreach (RalveTo.Core.PartShape part in preferPerpendicular ? Array.Empty<RalveTo.Core.PartShape>() : new[] { first, second })
        {
            if (!PartPreNestingAnalyzer.TryGetCachedProfile(
                part,
                settings,
                out PartPreNestingProfile? profile) || profile?.PairTemplate == null)
            {
                continue;
            }
            // Normalizing keeps the delta in [0, 360) so it can be compared with the other
            // preferred values.
            double delta = NormalizeAngle(profile.PairTemplate.AngleB - profile.PairTemplate.AngleA);
            if (!preferred.Any(angle => Math.Abs(angle - delta) < 1e-6))
            {
                preferred.Add(delta);
            }
        }
        // Every A/B combination is ranked by the angular distance of its relative rotation to the
        // nearest preferred delta; ties go to smaller A, then smaller B, and only the first four
        // are tried.
        return anglesA
            .SelectMany(
                angleA => anglesB,
                (angleA, angleB) => (A: angleA, B: angleB))
            .Select(pair => (
                Pair: pair,
                Distance: preferred.Min(preferredDelta =>
                    AngularDistance(NormalizeAngle(pair.B - pair.A), preferredDelta))))
            .OrderBy(entry => entry.Distance)
            .ThenBy(entry => entry.Pair.A)
            .ThenBy(entry => entry.Pair.B)
            .Select(entry => (entry.Pair.A, entry.Pair.B))
            .Take(MaximumAnglePairs);
    }

    private static PartPairTemplate? TryCreateBestFiller(
        RalveTo.Core.PartShape first,
        RalveTo.Core.PartShape second,
        double angleA,
        double angleB,
        double gap,
        bool holeNesting,
        double sheetWidth,
        double sheetHeight,
        CoreNestingV2WorkBudget budget,
        CancellationToken cancellationToken)
    {
        Candidate candidateA = Candidate.Create(first, angleA);
        Candidate candidateB = Candidate.Create(second, angleB);
        // A non-finite width rules out this rotation pair before any geometry work.
        if (!double.IsFinite(candidateA.Width) || !double.IsFinite(candidateB.Width))
        {
            return null;
        }

        // A stays at the origin, so the placements found are B's offset relative to A.
        List<PlacedPart> fixedA = [PlacedPart.Create(candidateA, 0d, 0d)];
        (double X, double Y)? placement = TryPlace(
            candidateA, candidateB, fixedA[0], gap, holeNesting,
            (width, height) => Score(width, height, gap, sheetWidth, sheetHeight), budget, cancellationToken) ??
            PartPairing.FindTightestPlacement(
                candidateA, candidateB, fixedA, gap, holeNesting, budget, cancellationToken,
                null,
                (width, height) => Score(width, height, gap, sheetWidth, sheetHeight));
        if (placement == null)
        {
            return null;
        }

        // When B lands left of or below A, the box is shifted. For example, A width 100 and B
        // width 60 at x=-40 give originX=-40 and width max(100,20)+40=140, with A offset 40 and B
        // at 0.
        double originX = Math.Min(0d, placement.Value.X);
        double originY = Math.Min(0d, placement.Value.Y);
        double width = Math.Max(candidateA.Width, placement.Value.X + candidateB.Width) - originX;
        double height = Math.Max(candidateA.Height, placement.Value.Y + candidateB.Height) - originY;
        // Bounding-box areas, not true areas, so the savings ratio measures box packing and turns
        // negative if the pair box is larger.
        double area = candidateA.Width * candidateA.Height + candidateB.Width * candidateB.Height;
        if (area <= 0d || width > sheetWidth + Epsilon || height > sheetHeight + Epsilon)
        {
            return null;
        }

        return new PartPairTemplate(
            angleA, angleB,
            -originX, -originY,
            placement.Value.X - originX, placement.Value.Y - originY,
            width, height,
            1d - (width * height / area));
    }

    private static (double X, double Y)? TryPlace(
        Candidate candidateA,
        Candidate candidateB,
        PlacedPart fixedA,
        double gap,
        bool holeNesting,
        Func<double, double, double> score,
        CoreNestingV2WorkBudget budget,
        CancellationToken cancellationToken)
    {
        NfpSet? noFitPolygon = NoFitPolygon.For(candidateA, candidateB);
        if (noFitPolygon == null)
        {
            return null;
        }

        // Starts sit a hair beyond the gap on both sides of each no-fit edge, so one side is
        // usually clear of A.
        double clearance = gap + 1e-6;
        List<(double Score, double X, double Y)> starts = [];
        int examined = 0;
        // Step is the larger of the gap and a twentieth of A's short side; A at 200x100 with gap 2
        // gives step 5, so a 33-long edge gets 7 samples at 8 points, each tried on both sides.
        double sampleStep = Math.Max(gap, Math.Min(candidateA.Width, candidateA.Height) /
            BoundarySamplesPerShortSide);
        foreach (NfpPiece piece in noFitPolygon.PieceSpan)
        {
            ReadOnlySpan<RalveTo.Core.Point2D> points = piece.PointSpan;
            for (int index = 0; index < points.Length; index++)
            {
                RalveTo.Core.Point2D a = points[index];
                RalveTo.Core.Point2D b = points[(index + 1) % points.Length];
                double edgeX = b.X - a.X, edgeY = b.Y - a.Y;
                double length = Math.Sqrt((edgeX * edgeX) + (edgeY * edgeY));
                if (length <= 1e-9)
                {
                    continue;
                }
                double normalX = -edgeY / length, normalY = edgeX / length;
                // Sample by actual length with a hard cap.
                int samples = Math.Clamp(
                    (int)Math.Ceiling(length / sampleStep), 1, MaximumSamplesPerEdge);
                // The loop includes both endpoints, so each vertex is sampled by its two adjacent
                // edges.
                for (int sample = 0; sample <= samples; sample++)
                {
                    double fraction = (double)sample / samples;
                    double baseX = a.X + edgeX * fraction;
                    double baseY = a.Y + edgeY * fraction;
                    TryStart(baseX + normalX * clearance, baseY + normalY * clearance);
                    TryStart(baseX - normalX * clearance, baseY - normalY * clearance);
                }
            }
        }

        // Empty when every sample clashed with A or the budget refused every sample; the caller
        // then falls back to `FindTightestPlacement`.
        if (starts.Count == 0)
        {
            return null;
        }

        (double X, double Y)? best = null;
        double bestScore = double.PositiveInfinity;
        foreach ((double _, double startX, double startY) in OrderStarts(starts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (double x, double y) = Squeeze(
                candidateB, fixedA, startX, startY,
                gap, holeNesting, ScorePosition, budget, cancellationToken);
            double candidateScore = ScorePosition(x, y);
            // The first squeeze result always replaces the infinite starting score; later ones
            // replace it only with a strictly lower score.
            if (!(candidateScore >= bestScore))
            {
                bestScore = candidateScore;
                best = (x, y);
            }
        }
        return best;

        void TryStart(double x, double y)
        {
            // Cancellation is checked every 64 samples to keep the per-sample cost low.
            if (++examined % 64 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Each sample costs one budget unit; once refused, later samples are skipped too.
            if (!budget.TryStart(1L))
            {
                return;
            }
            if (Collision.Clash(candidateB, x, y, fixedA, gap, holeNesting))
            {
                return;
            }
            starts.Add((ScorePosition(x, y), x, y));
        }

        double ScorePosition(double x, double y)
        {
            // Scores the box enclosing A at the origin and B at (x, y), extended to negative
            // coordinates when B lies left of or below A.
            double scoredX = Math.Min(0d, x);
            double scoredY = Math.Min(0d, y);
            return score(
                Math.Max(candidateA.Width, x + candidateB.Width) - scoredX,
                Math.Max(candidateA.Height, y + candidateB.Height) - scoredY);
        }
    }

    private static (double X, double Y) Squeeze(
        Candidate candidateB,
        PlacedPart fixedA,
        double x,
        double y,
        double gap,
        bool holeNesting,
        Func<double, double, double> score,
        CoreNestingV2WorkBudget budget,
        CancellationToken cancellationToken)
    {
        // Greedy pattern search that starts at half of B's longer side. Each accepted move is
        // applied at once, so later directions at that level start from the new point. With a side
        // of 40 the step starts at 20 and the ninth halving, to about 0.039, ends the search.
        double stepSize = Math.Max(candidateB.Width, candidateB.Height) / 2d;
        double currentScore = score(x, y);
        // The step guard makes MinimumSlideStep a bounded-work floor.
        for (int level = 0; level < MaximumSlideLevels && stepSize >= MinimumSlideStep; level++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool moved = false;
            foreach ((double directionX, double directionY) in EscapeDirections)
            {
                if (!budget.TryStart(1L))
                {
                    // Running out of budget returns the last accepted position, which has already
                    // passed the clash check or is the start.
                    return (x, y);
                }

                double nextX = x + directionX * stepSize;
                double nextY = y + directionY * stepSize;
                double nextScore = score(nextX, nextY);
                // A move must beat the current score by more than 1e-9 and must not clash with A
                // at the gap.
                if (!(nextScore >= currentScore - 1e-9) &&
                    !Collision.Clash(candidateB, nextX, nextY, fixedA, gap, holeNesting))
                {
                    x = nextX;
                    y = nextY;
                    currentScore = nextScore;
                    moved = true;
                }
            }
            if (!moved)
            {
                stepSize /= 2d;
            }
        }

        return (x, y);
    }

    private static IEnumerable<(double Score, double X, double Y)> OrderStarts(
        List<(double Score, double X, double Y)> starts)
    {
        // Sorting by score then coordinates makes the choice deterministic for equal scores.
        List<(double Score, double X, double Y)> ordered = starts
            .OrderBy(start => start.Score)
            .ThenBy(start => start.X)
            .ThenBy(start => start.Y)
            .ToList();
        List<(double Score, double X, double Y)> result =
            new(ordered.Take(MaximumSqueezeStarts));
        // Adds evenly spaced starts for variety. With 30 starts the step is 10, so indices 0, 10
        // and 20 are visited; index 0 is already kept, giving five starts.
        int step = Math.Max(1, ordered.Count / MaximumSqueezeStarts);
        for (int index = 0; index < ordered.Count && result.Count < MaximumSqueezeStarts * 2; index += step)
        {
            // Tuple value equality skips starts already taken from the best three.
            if (!result.Contains(ordered[index]))
            {
                result.Add(ordered[index]);
            }
        }
        return result;
    }

    private static double Score(
        double width,
        double height,
        double gap,
        double sheetWidth,
        double sheetHeight)
    {
        // Complete rectangle count is a raw-area cap. Retain the nonlinear
        // overflow because concave parts may reserve more than their true area.
        double overflow = Math.Max(0d, width - sheetWidth) * sheetHeight +
            Math.Max(0d, height - sheetHeight) * sheetWidth;
        // Lower is better. A box larger than the sheet counts 0 rectangles and pays overflow,
        // which grows with how far it sticks out, so squeezing can move an oversized position back
        // toward fitting.
        return -RectangleCount(width, height, gap, sheetWidth, sheetHeight) * SheetFitWeight +
            overflow * OverflowWeight +
            width * height;
    }

    private static double NormalizeAngle(double angle)
    {
        // Maps any angle into [0, 360); for example -90 becomes 270.
        return ((angle % 360d) + 360d) % 360d;
    }

    private static double AngularDistance(double first, double second)
    {
        // Shortest way around the circle; 350 and 10 normalize to 340, giving min(340, 20) = 20.
        double distance = Math.Abs(NormalizeAngle(first - second));
        return Math.Min(distance, 360d - distance);
    }

    private static bool HaveSameGeometry(RalveTo.Core.PartShape first, RalveTo.Core.PartShape second)
    {
        // Arrays compare by reference here, so equal point contents in separate arrays count as
        // different geometry.
        return first.GeometryVersion == second.GeometryVersion &&
            first.Outline == second.Outline &&
            first.Holes == second.Holes;
    }

    private static bool HasUsableDimensions(RalveTo.Core.PartShape part)
    {
        return double.IsFinite(part.Width) && double.IsFinite(part.Height) &&
            double.IsFinite(part.Area) &&
            part.Width > 0d && part.Height > 0d && part.Area > 0d;
    }

    /// <summary>
    /// Covers both parts' geometry, the angle and gap settings, grain and extra-rotation limits,
    /// the sheet size and the perpendicular preference, since any of these can change the template.
    /// </summary>
    private readonly record struct Key(
        long FirstGeometry,
        RalveTo.Core.Point2D[] FirstOutline,
        RalveTo.Core.Hole[] FirstHoles,
        long SecondGeometry,
        RalveTo.Core.Point2D[] SecondOutline,
        RalveTo.Core.Hole[] SecondHoles,
        double Gap,
        double AngleStep,
        bool Symmetry,
        bool Alignment,
        bool HoleNesting,
        bool AdaptiveAngles,
        double MinimumAngleStep,
        bool FirstGrainLocked,
        bool SecondGrainLocked,
        double? FirstExtraRotation,
        double? SecondExtraRotation,
        double SheetWidth,
        double SheetHeight,
        bool PreferPerpendicular);
}
