/*
 * Finds compact layouts for identical parts: two rotated copies packed as a pair, and four parts
 * made from two translated copies of a pair. FindBestPairing walks angle pairs and keeps the
 * offset whose joint bounding box is smallest. FindTightestPlacement finds such an offset with a
 * grid scan and then a shrinking four-way squeeze, and the four-part search works the same way.
 * Tested positions draw from a shared work budget, and cancellation throws. Results saving under
 * MinSavingsRatio of the separate boxes' area are dropped.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class PartPairing
{
    /// <summary>
    /// Smallest fraction of area a pair or four-part group must save before it is returned;
    /// anything lower yields null.
    /// </summary>
    private const double MinSavingsRatio = 0.03;
    /// <summary>
    /// Unit steps right, left, up and down, scaled by the current step during squeeze refinement.
    /// </summary>
    private static readonly (double dx, double dy)[] SqueezeMoves =
        [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>
    /// Keys compare the Outline and Holes arrays by reference, because ValueTuple uses each array's
    /// default equality, so only parts that share the same array instances count as one shape.
    /// </summary>
    public static Dictionary<(Point2D[] Outline, Hole[] Holes), PartPairTemplate> BuildTemplates(
        IReadOnlyList<PartShape> expandedParts, NestingSettings settings)
    {
        using var _ = EngineProfiler.Measure(EngineOperation.PartPairFormation);
        var templates = new Dictionary<(Point2D[] Outline, Hole[] Holes), PartPairTemplate>();
        var counts = new Dictionary<(Point2D[] Outline, Hole[] Holes), int>();
        foreach (var part in expandedParts)
        {
            var key = (part.Outline, part.Holes);
            counts.TryGetValue(key, out var count);
            counts[key] = count + 1;
        }

        // Each shape is analyzed at most once, and only if it occurs two or more times, since a
        // single part has nothing to pair with.
        var analyzed = new HashSet<(Point2D[] Outline, Hole[] Holes)>();
        foreach (var part in expandedParts)
        {
            var key = (part.Outline, part.Holes);
            if (!analyzed.Add(key) || counts[key] < 2) continue;
            var analysis = PartPreNestingAnalyzer.Analyze(part, settings);
            if (analysis.PairTemplate is not null)
                templates[key] = analysis.PairTemplate;
        }
        return templates;
    }

    public static PartPairTemplate? FindBestPairing(PartShape shape, NestingSettings settings)
        => PartPreNestingAnalyzer.Analyze(shape, settings).PairTemplate;

    internal static PartPairTemplate? FindBestPairing(
        PartShape shape,
        NestingSettings settings,
        CoreNestingV2WorkBudget? workBudget = null,
        IReadOnlyList<double>? orderedAngles = null,
        CancellationToken cancellationToken = default,
        Action? candidatePositionChecked = null,
        RotationCandidateTable? candidates = null,
        Action<long>? loanSaturationToCoordinator = null,
        bool loanAmortization = true,
        Action<PairAngleResearch.Visit>? pairVisited = null,
        PairPortfolioResearch.Collector? portfolio = null)
    {
        // A table is created, and disposed on exit, only when the caller did not pass one; a
        // caller's table is left open.
        using var candidateTable = candidates is null ? new RotationCandidateTable(shape) : null;
        candidates ??= candidateTable!;
        var angles = (orderedAngles ?? PolygonNestingEngine.AnglesFor(shape, settings)).ToArray();
        if (angles.Length == 0) return null;
        // The cache starts as a copy of the angles and gains each angle turned by 180 degrees
        // unless it is within 1e-6 of an entry already there. For angles [0, 90] it becomes [0,
        // 90, 180, 270]; for [0, 180] it stays [0, 180].
        var cache = new List<double>(angles);
        foreach (var angle in angles)
        {
            var normalized = Normalize(angle);
            var duplicate = false;
            foreach (var cached in cache)
                if (Math.Abs(cached - normalized) < 1e-6) { duplicate = true; break; }
            if (!duplicate) cache.Add(normalized);
        }
        var gap = settings.MinGap + PolygonNestingEngine.SearchSafetyMargin;
        var holeNesting = settings.AllowHoleNesting;
        // Smallest single-part bounding-box area over all angles. It is the baseline for
        // SavingsRatio: two parts in separate boxes take twice this.
        var singleArea = double.MaxValue;
        foreach (var angle in angles)
        {
            var candidate = candidates.Get(angle);
            singleArea = Math.Min(singleArea, candidate.Width * candidate.Height);
        }
        // Only reached when no angle lowered the value, for example when a candidate's area is
        // infinite.
        if (singleArea >= double.MaxValue) return null;
        PartPairTemplate? best = null;
        var bestArea = double.MaxValue;
        var bestLaneIndex = int.MaxValue;
        double? lastAngle = null;
        List<PlacedPart> fixedParts = [];
        foreach (var pair in PairAngleResearch.Pairs(shape, settings, angles, cache, candidates, cancellationToken, pairVisited is not null))
        {
            if (Cancelled(cancellationToken, workBudget)) break;
            var angleA = pair.A;
            var candA = candidates.Get(angleA);
            // The fixed list holding part A at the origin is rebuilt only when angle A changes, so
            // consecutive pairs with the same A reuse it.
            if (lastAngle != angleA)
            {
                fixedParts = [PlacedPart.Create(candA, 0, 0)];
                lastAngle = angleA;
            }
            var angleB = pair.B;
            if (Cancelled(cancellationToken, workBudget)) break;
            var candB = candidates.Get(angleB);
            // The Started counter is sampled before and after the search so the visit reports how
            // much budget this angle pair used.
            var before = workBudget?.Started ?? 0L;
            var optimized = PairAngleResultCache.Best(
                candA, candB, fixedParts, gap, holeNesting, workBudget, cancellationToken,
                candidatePositionChecked, loanSaturationToCoordinator, loanAmortization);
            pairVisited?.Invoke(new PairAngleResearch.Visit(
                angleA, angleB, pair.OriginalIndex, pair.BasePair, (workBudget?.Started ?? 0L) - before,
                workBudget?.WasDenied != true, optimized is not null));
            if (optimized is null) continue;
            // The result is B's offset from A, which sits at (0,0). The union box spans from
            // min(0, offset) to the farther right or top edge. Shifting by -minX and -minY makes
            // both template offsets non-negative.
            var offBx = optimized.Value.X;
            var offBy = optimized.Value.Y;
            var minX = Math.Min(0, offBx);
            var minY = Math.Min(0, offBy);
            var maxX = Math.Max(candA.Width, offBx + candB.Width);
            var maxY = Math.Max(candA.Height, offBy + candB.Height);
            var area = (maxX - minX) * (maxY - minY);
            // The portfolio is offered every feasible pair, not just improvements on the best so
            // far.
            if (portfolio is not null)
                portfolio.Offer(new PartPairTemplate(
                    angleA, angleB, -minX, -minY, offBx - minX, offBy - minY,
                    maxX - minX, maxY - minY, 1 - area / (2 * singleArea)), pair.OriginalIndex);
            // Ties in area go to the lower OriginalIndex, so the result does not depend on
            // visiting order. Example: single area 100, union 10x19 = 190 gives savings 1 -
            // 190/200 = 0.05, which is kept; 10x20 gives 0 and is rejected.
            if (area < bestArea || (area == bestArea && pair.OriginalIndex < bestLaneIndex))
            {
                bestArea = area;
                bestLaneIndex = pair.OriginalIndex;
                best = new PartPairTemplate(
                    angleA, angleB, -minX, -minY, offBx - minX, offBy - minY,
                    maxX - minX, maxY - minY, 1 - area / (2 * singleArea));
            }
        }
        return best is not null && best.SavingsRatio >= MinSavingsRatio ? best : null;
    }

    /// <summary>
    /// Throws if the token is cancelled; otherwise reports true once the budget has denied work,
    /// which ends the caller's loops.
    /// </summary>
    private static bool Cancelled(CancellationToken cancellationToken, CoreNestingV2WorkBudget? workBudget)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return workBudget?.WasDenied ?? false;
    }

    /// <summary>
    /// Places a second copy of the finished pair, moved by (x, y) without rotation, beside the
    /// first. It then keeps the move whose combined box is smallest.
    /// </summary>
    internal static PartFourTemplate? FindBestFourthAnglePairing(
        PartShape shape, NestingSettings settings, PartPairTemplate pair,
        CoreNestingV2WorkBudget workBudget, CancellationToken cancellationToken = default,
        Action? candidatePositionChecked = null, RotationCandidateTable? candidates = null)
    {
        var candA = candidates?.Get(pair.AngleA) ?? Candidate.Create(shape, pair.AngleA);
        var candB = candidates?.Get(pair.AngleB) ?? Candidate.Create(shape, pair.AngleB);
        var gap = settings.MinGap + PolygonNestingEngine.SearchSafetyMargin;
        var holeNesting = settings.AllowHoleNesting;
        var fixedA = PlacedPart.Create(candA, pair.OffsetAX, pair.OffsetAY);
        var fixedB = PlacedPart.Create(candB, pair.OffsetBX, pair.OffsetBY);
        var bestX = 0.0;
        var bestY = 0.0;
        var bestArea = double.PositiveInfinity;
        var bestWeightedExtent = double.PositiveInfinity;
        var found = false;

        // Each call throws on cancellation and uses one budget unit; once the budget refuses,
        // positions are skipped unevaluated. Among feasible positions, ties within 1e-7 are broken
        // by smaller area, then smaller 2*width + height (favouring narrow layouts), then smaller
        // x, then smaller y.
        void Try(double x, double y)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!workBudget.TryStart()) return;
            candidatePositionChecked?.Invoke();
            if (!TryPlace(x, y)) return;
            var area = CombinedArea(pair, x, y);
            var minX = Math.Min(0, x);
            var minY = Math.Min(0, y);
            var maxX = Math.Max(pair.CombinedWidth, x + pair.CombinedWidth);
            var maxY = Math.Max(pair.CombinedHeight, y + pair.CombinedHeight);
            var weightedExtent = (maxX - minX) * 2 + (maxY - minY);
            if (!found || area < bestArea - 1e-7 ||
                (Math.Abs(area - bestArea) <= 1e-7 &&
                 (weightedExtent < bestWeightedExtent - 1e-7 ||
                  (Math.Abs(weightedExtent - bestWeightedExtent) <= 1e-7 &&
                   (x < bestX - 1e-7 || (Math.Abs(x - bestX) <= 1e-7 && y < bestY))))))
            {
                found = true; bestX = x; bestY = y; bestArea = area; bestWeightedExtent = weightedExtent;
            }
        }

        // The four side-by-side placements, right, above, left and below with the gap, are tried
        // first so an ordinary tiling is always among the candidates.
        Try(pair.CombinedWidth + gap, 0);
        Try(0, pair.CombinedHeight + gap);
        Try(-pair.CombinedWidth - gap, 0);
        Try(0, -pair.CombinedHeight - gap);
        var minX = -(pair.CombinedWidth + gap);
        var maxX = pair.CombinedWidth + gap;
        var minY = -(pair.CombinedHeight + gap);
        var maxY = pair.CombinedHeight + gap;
        // Step is the largest of 1, the shorter pair side over 24, and each scan span over 80. For
        // a 48x30 pair with gap 2: 30/24 = 1.25, 100/80 = 1.25 and 64/80 = 0.8, so the step is
        // 1.25.
        var referenceDimension = Math.Max(1, Math.Min(pair.CombinedWidth, pair.CombinedHeight));
        var step = Math.Max(1.0, referenceDimension / 24);
        step = Math.Max(step, (maxX - minX) / 80);
        step = Math.Max(step, (maxY - minY) / 80);
        var sampleCount = 0;
        for (var y = minY; y <= maxY + 1e-9 && !Cancelled(); y += step)
        for (var x = minX; x <= maxX + 1e-9; x += step)
        {
            // Cancellation is checked every 64 samples. The break leaves only the inner row; the
            // outer loop condition then stops the scan.
            if ((++sampleCount & 63) == 0 && Cancelled()) break;
            Try(x, y);
        }
        if (!found) return null;
        // Squeeze moves start from the grid step and halve when no move lowers the area. Moves
        // taken from an updated best position build on each other, and refinement ends below 0.1
        // or on cancellation.
        var refineStep = step;
        while (refineStep >= 0.1 && !Cancelled())
        {
            var improved = false;
            foreach (var (dx, dy) in SqueezeMoves)
            {
                var before = bestArea;
                Try(bestX + dx * refineStep, bestY + dy * refineStep);
                // Only a lower area counts as improvement; a tie-break update from Try does not
                // keep the step size.
                if (bestArea < before - 1e-9) improved = true;
            }
            if (!improved) refineStep *= 0.5;
        }
        var offsetMinX = Math.Min(0, bestX);
        var offsetMinY = Math.Min(0, bestY);
        var combinedWidth = Math.Max(pair.CombinedWidth, bestX + pair.CombinedWidth) - offsetMinX;
        var combinedHeight = Math.Max(pair.CombinedHeight, bestY + pair.CombinedHeight) - offsetMinY;
        // Recovers the single-part area from the pair's ratio: s = 1 - pairArea/(2A) gives A =
        // pairArea/(2(1 - s)). For pair 10x19 with s = 0.05, A = 190/1.9 = 100, and a four-part
        // box of 19x20 then saves 1 - 380/400 = 0.05.
        var originalArea = pair.CombinedWidth * pair.CombinedHeight / Math.Max(1e-9, 2 * (1 - pair.SavingsRatio));
        var savingsRatio = 1 - combinedWidth * combinedHeight / Math.Max(1e-9, 4 * originalArea);
        // The negated comparison also rejects a NaN savings ratio.
        return !(savingsRatio >= MinSavingsRatio) ? null : new PartFourTemplate(
            pair, -offsetMinX, -offsetMinY, bestX - offsetMinX, bestY - offsetMinY,
            combinedWidth, combinedHeight, savingsRatio);

        bool Cancelled() { cancellationToken.ThrowIfCancellationRequested(); return workBudget.WasDenied; }
        // Tests the moved A and B against both fixed parts, then the moved B against the moved A.
        bool TryPlace(double x, double y)
        {
            var mirrored = (
                offsetAX: x + pair.OffsetAX,
                offsetAY: y + pair.OffsetAY,
                offsetBX: x + pair.OffsetBX,
                offsetBY: y + pair.OffsetBY);
            return !Collision.Clash(candA, mirrored.offsetAX, mirrored.offsetAY, fixedA, gap, holeNesting)
                && !Collision.Clash(candA, mirrored.offsetAX, mirrored.offsetAY, fixedB, gap, holeNesting)
                && !Collision.Clash(candB, mirrored.offsetBX, mirrored.offsetBY, fixedA, gap, holeNesting)
                && !Collision.Clash(candB, mirrored.offsetBX, mirrored.offsetBY, fixedB, gap, holeNesting)
                && !Collision.Clash(candB, mirrored.offsetBX, mirrored.offsetBY, PlacedPart.Create(candA, mirrored.offsetAX, mirrored.offsetAY), gap, holeNesting);
        }
    }

    /// <summary>
    /// Area of the box enclosing the fixed pair box and the same box moved by (x, y).
    /// </summary>
    private static double CombinedArea(PartPairTemplate pair, double x, double y)
    {
        var minX = Math.Min(0, x);
        var minY = Math.Min(0, y);
        var maxX = Math.Max(pair.CombinedWidth, x + pair.CombinedWidth);
        var maxY = Math.Max(pair.CombinedHeight, y + pair.CombinedHeight);
        return (maxX - minX) * (maxY - minY);
    }

    /// <summary>
    /// Finds the tightest second-part placement for this angle pair.
    /// </summary>
    internal static (double x, double y)? FindTightestPlacement(
        Candidate candA, Candidate candB, IReadOnlyList<PlacedPart> fixedParts,
        double gap, bool holeNesting, CoreNestingV2WorkBudget? workBudget,
        CancellationToken cancellationToken, Action? candidatePositionChecked = null,
        Func<double, double, double>? score = null)
    {
        using var _ = EngineProfiler.Measure(EngineOperation.PairDockingSearch);
        var minBx = -(candB.Width + gap);
        var maxBx = candA.Width + gap;
        var minBy = -(candB.Height + gap);
        var maxBy = candA.Height + gap;
        var referenceDimension = Math.Min(Math.Min(candA.Width, candA.Height), Math.Min(candB.Width, candB.Height));
        var step = Math.Max(0.5, referenceDimension / 40);
        step = Math.Max(step, (maxBx - minBx) / 500);
        step = Math.Max(step, (maxBy - minBy) / 500);
        (double X, double Y)? best = null;
        var bestArea = double.MaxValue;
        var sampleCount = 0;
        for (var y = minBy; y <= maxBy + 1e-9; y += step)
        for (var x = minBx; x <= maxBx + 1e-9; x += step)
        {
            if ((++sampleCount & 15) == 0) cancellationToken.ThrowIfCancellationRequested();
            // When the budget refuses, the best grid point so far is returned without the
            // PullToward refinement.
            if (workBudget is not null && !workBudget.TryStart()) return best;
            candidatePositionChecked?.Invoke();
            if (Collision.FirstBlocker(candB, x, y, fixedParts, gap, holeNesting) is not null) continue;
            var area = PairArea(candA, candB, x, y, score);
            // The strict comparison keeps the first point in scan order (lowest y, then lowest x)
            // among equal scores.
            if (area < bestArea)
            {
                bestArea = area; best = (x, y);
            }
        }
        return best is null ? null : PullToward(candA, candB, best.Value.X, best.Value.Y, fixedParts,
            gap, holeNesting, workBudget, cancellationToken, candidatePositionChecked, score);
    }

    /// <summary>
    /// Returns the caller's score of the union box width and height when one is given, otherwise
    /// its area.
    /// </summary>
    private static double PairArea(
        Candidate candA, Candidate candB, double x, double y, Func<double, double, double>? score)
    {
        var unionMinX = Math.Min(0, x);
        var unionMinY = Math.Min(0, y);
        var cw = Math.Max(candA.Width, x + candB.Width) - unionMinX;
        var ch = Math.Max(candA.Height, y + candB.Height) - unionMinY;
        return score?.Invoke(cw, ch) ?? cw * ch;
    }

    private static (double X, double Y) PullToward(
        Candidate candA, Candidate candB, double x, double y,
        IReadOnlyList<PlacedPart> fixedParts, double gap, bool holeNesting,
        CoreNestingV2WorkBudget? workBudget, CancellationToken cancellationToken,
        Action? candidatePositionChecked = null,
        Func<double, double, double>? score = null)
    {
        // Starts at half of B's larger side. Each round moves by the first collision-free step
        // that lowers the score by more than 1e-9, and later moves in the round start from there.
        // The step halves after a round with no gain, and the search stops after 60 rounds or
        // below 0.05.
        var refinementStep = Math.Max(candB.Width, candB.Height) / 2.0;
        var area = PairArea(candA, candB, x, y, score);
        for (var round = 0; round < 60 && refinementStep >= 0.05; round++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (workBudget?.WasDenied == true) break;
            var improved = false;
            foreach (var (dx, dy) in SqueezeMoves)
            {
                // A refused budget ends only the current round; the WasDenied check at the top of
                // the next round stops the loop.
                if (workBudget is not null && !workBudget.TryStart()) break;
                candidatePositionChecked?.Invoke();
                var nx = x + dx * refinementStep;
                var ny = y + dy * refinementStep;
                if (Collision.FirstBlocker(candB, nx, ny, fixedParts, gap, holeNesting) is not null)
                    continue;
                var candidateArea = PairArea(candA, candB, nx, ny, score);
                if (candidateArea < area - 1e-9) { x = nx; y = ny; area = candidateArea; improved = true; }
            }
            if (!improved) refinementStep *= 0.5;
        }
        return (x, y);
    }

    private static double Normalize(double angle)
    {
        // Turns the angle by 180 degrees and wraps it into [0, 360), fixing C#'s negative
        // remainder. Examples: 190 gives 10, and -270 gives 270.
        var value = (angle + 180) % 360;
        return value < 0 ? value + 360 : value;
    }
}

/// <summary>
/// Angles and non-negative offsets of two parts inside a combined box whose lower-left corner is
/// (0,0). SavingsRatio is 1 minus the combined area over twice the smallest single-part box.
/// </summary>
public sealed class PartPairTemplate
{
    public double AngleA { get; }
    public double AngleB { get; }
    public double OffsetAX { get; }
    public double OffsetAY { get; }
    public double OffsetBX { get; }
    public double OffsetBY { get; }
    public double CombinedWidth { get; }
    public double CombinedHeight { get; }
    public double SavingsRatio { get; }

    public PartPairTemplate(double angleA, double angleB, double offsetAX, double offsetAY, double offsetBX, double offsetBY,
        double combinedWidth, double combinedHeight, double savingsRatio)
    {
        AngleA = angleA;
        AngleB = angleB;
        OffsetAX = offsetAX;
        OffsetAY = offsetAY;
        OffsetBX = offsetBX;
        OffsetBY = offsetBY;
        CombinedWidth = combinedWidth;
        CombinedHeight = combinedHeight;
        SavingsRatio = savingsRatio;
    }
}

/// <summary>
/// Two translated copies of PairTemplate, each origin giving its pair box's lower-left corner
/// inside the combined box. SavingsRatio is measured against four separate single-part boxes.
/// </summary>
public sealed class PartFourTemplate
{
    public PartPairTemplate PairTemplate { get; }
    public double FirstPairOriginX { get; }
    public double FirstPairOriginY { get; }
    public double SecondPairOriginX { get; }
    public double SecondPairOriginY { get; }
    public double CombinedWidth { get; }
    public double CombinedHeight { get; }
    public double SavingsRatio { get; }

    public PartFourTemplate(
        PartPairTemplate pairTemplate, double firstPairOriginX, double firstPairOriginY,
        double secondPairOriginX, double secondPairOriginY, double combinedWidth,
        double combinedHeight, double savingsRatio)
    {
        PairTemplate = pairTemplate;
        FirstPairOriginX = firstPairOriginX;
        FirstPairOriginY = firstPairOriginY;
        SecondPairOriginX = secondPairOriginX;
        SecondPairOriginY = secondPairOriginY;
        CombinedWidth = combinedWidth;
        CombinedHeight = combinedHeight;
        SavingsRatio = savingsRatio;
    }
}
