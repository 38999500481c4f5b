/*
 * Finds where one part (the filler) can sit inside another part's (the host's) holes, or inside
 * the open notches between the host's outline and its convex hull. Prepare dedupes the parts and
 * runs Find on every ordered pair in the pipeline. Find checks each host angle and filler angle,
 * drawing host pockets and built fits from bounded shared caches. OccupiesCompatible reuses the
 * same pockets to check an existing placement. The request and build counters show how often fit
 * lookups fall back to Build.
 */
using Clipper2Lib;
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class HostFillerFitPreparation
{
    /// <summary>
    /// Each cache's capacity is the smaller of a fixed ceiling and the policy limit, and the policy
    /// limit is read through a factory rather than fixed here.
    /// </summary>
    private static readonly BoundedGeometryCache<PocketKey, IReadOnlyList<Pocket>> Pockets =
        new(() => Math.Min(512, NestingResourcePolicy.CacheLimits.PreNestingProfiles));
    private static readonly BoundedGeometryCache<ShapeKey, IReadOnlyList<Pocket>> CanonicalPockets =
        new(() => Math.Min(256, NestingResourcePolicy.CacheLimits.PreNestingProfiles));
    private static readonly BoundedGeometryCache<FitKey, IReadOnlyList<PreparedHostFillerFit>> Fits =
        new(() => Math.Min(8192, NestingResourcePolicy.CacheLimits.NoFitPolygons));
    private static long _requests;
    private static long _builds;
    public static long Requests => Interlocked.Read(ref _requests);
    public static long Builds => Interlocked.Read(ref _builds);
    public static BoundedCacheStatistics CacheRetention => Fits.Statistics;
    public static BoundedCacheStatistics PocketCacheRetention => Pockets.Statistics;
    /// <summary>
    /// Clears all three caches and zeroes both counters, so Requests and Builds afterwards count
    /// only new work.
    /// </summary>
    public static void ResetCache()
    {
        Fits.Clear(); Pockets.Clear(); CanonicalPockets.Clear();
        Interlocked.Exchange(ref _requests, 0); Interlocked.Exchange(ref _builds, 0);
    }
    /// <summary>
    /// The record key compares the outline and hole arrays by reference, so a cache hit needs the
    /// same array instances and the same GeometryVersion.
    /// </summary>
    private static ShapeKey Key(PartShape part) =>
        new(part.GeometryVersion, part.Outline, part.Holes);
    public static IReadOnlyList<PreparedHostFillerPair> Prepare(
        IReadOnlyList<PartShape> parts,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Parts with the same shape, grain lock, material and thickness collapse to their first
        // occurrence, and the results carry that occurrence's original index.
        var unique = parts.Select((p, i) => (p, i)).DistinctBy(t =>
        (Key(t.p), t.p.GrainLocked, t.p.MaterialKey, t.p.Thickness)).ToArray();
        var result = new List<PreparedHostFillerPair>();
        // Yields every ordered pair of distinct unique parts, so A-in-B and B-in-A are both tried.
        // For example, 3 unique parts give 6 pairs.
        IEnumerable<(int host, int filler)> Pairs()
        {
            for (int host = 0; host < unique.Length; host++)
                for (int filler = 0; filler < unique.Length; filler++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (host != filler) yield return (host, filler);
                }
        }
        NestingWorkContext.PipelineMap(Pairs(), "host-filler fits",
            cancellationToken, pair =>
                Find(unique[pair.host].p, unique[pair.filler].p, settings, cancellationToken),
            (pair, compatible) =>
            {
                // Pairs with no fit are dropped.
                if (compatible.Count > 0) result.Add(new PreparedHostFillerPair(
                    unique[pair.host].i, unique[pair.filler].i, compatible));
            });
        return result.AsReadOnly();
    }
    public static IReadOnlyList<PreparedHostFillerFit> Find(PartShape host, PartShape filler,
        NestingSettings settings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without hole nesting, or when material or thickness differ, no fit is possible and
        // nothing is cached or counted.
        if (!settings.AllowHoleNesting ||
            host.MaterialKey != filler.MaterialKey ||
            !ThicknessIdentity.Matches(host.Thickness, filler.Thickness))
            return Array.Empty<PreparedHostFillerFit>();
        double gap = PolygonNestingEngine.SearchGap(settings);
        if (!double.IsFinite(gap) || gap < 0)
            throw new ArgumentException("Part spacing must be finite and non-negative.");
        var fits = new List<PreparedHostFillerFit>();
        foreach (var hostAngle in PolygonNestingEngine.AnglesFor(host, settings))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hostKey = new PocketKey(Key(host), hostAngle);
            var hostCandidate = Candidate.Create(host, hostAngle);
            var hostPockets = Pockets.GetOrAdd(hostKey, _ => PocketsFor(hostCandidate));
            // A host with no holes and no notches at this angle cannot take any filler angle.
            if (hostPockets.Count == 0) continue;
            foreach (var fillerAngle in PolygonNestingEngine.AnglesFor(filler, settings))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fillerCandidate = Candidate.Create(filler, fillerAngle);
                // This is a cheap bounding-box check with a 1e-7 tolerance. It skips the filler
                // angle unless the filler's box fits inside some pocket's box.
                if (!hostPockets.Any(p =>
                    fillerCandidate.Width <= p.Shape.Bounds.Width + 1e-7 &&
                    fillerCandidate.Height <= p.Shape.Bounds.Height + 1e-7))
                    continue;
                // The gap is part of the key, so different spacing settings never share built
                // fits.
                var key = new FitKey(hostKey, Key(filler), fillerAngle, gap);
                Interlocked.Increment(ref _requests);
                if (!Fits.TryGet(key, out var compatible))
                {
                    compatible = Build(
                        hostCandidate, fillerCandidate, hostPockets,
                        gap, cancellationToken);
                    Interlocked.Increment(ref _builds);
                    // GetOrAdd keeps the entry that is already cached if another thread stored one
                    // first, so all callers see the same list.
                    compatible = Fits.GetOrAdd(key, compatible);
                }
                fits.AddRange(compatible);
            }
        }
        // Fits with the least unused pocket area come first, and the remaining keys make the order
        // repeatable.
        return fits.OrderBy(f => f.UnfilledPocketArea)
            .ThenBy(f => f.Kind).ThenBy(f => f.PocketIndex)
            .ThenBy(f => f.HostAngleDegrees).ThenBy(f => f.FillerAngleDegrees)
            .ToList().AsReadOnly();
    }
    /// <summary>
    /// Pockets are built once per shape at angle 0 and then rotated. Area, Kind and Index carry
    /// over through the with-copy because rotation does not change them.
    /// </summary>
    private static IReadOnlyList<Pocket> PocketsFor(Candidate host)
    {
        var canonical = CanonicalPockets.GetOrAdd(
            Key(host.Part), _ => BuildPockets(Candidate.Create(host.Part, 0)));
        if (host.AngleDegrees == 0) return canonical;
        var (cos, sin) = GeometryMath.RotationCosSin(host.AngleDegrees);
        var source = GeometryMath.Bounds(host.Part.Outline);
        return Array.AsReadOnly(canonical.Select(pocket =>
        {
            // Hole pockets take the candidate's own rotated hole at the same index. Each notch
            // point is rotated by the angle, shifted by the outline bounds minimum, and then
            // placed relative to the candidate's RotatedMin.
            var clone = pocket with {
                Shape = pocket.Kind == FitPocketKind.Hole ? host.Holes[pocket.Index]
                    : Hole.Create(pocket.Shape.Points.Select(point => new Point2D(
                        source.MinX + cos * point.X - sin * point.Y - host.RotatedMin.X,
                        source.MinY + sin * point.X + cos * point.Y - host.RotatedMin.Y))
                        .ToArray())
            };
            return clone;
        }).ToArray());
    }
    private static IReadOnlyList<Pocket> BuildPockets(Candidate part)
    {
        var pockets = part.Holes.Select((hole, i) => new Pocket(
            FitPocketKind.Hole, i, hole, GeometryMath.PolygonArea(hole.Points))).ToList();
        var hull = GeometryMath.ConvexHull(part.Outline);
        var hullPaths = new PathsD { ToPath(hull) };
        var outlinePaths = new PathsD { ToPath(part.Outline) };
        // The convex hull minus the outline, at 6 decimals, leaves the concave bays. A U-shaped
        // outline, for example, yields one notch between its arms, and slivers below 1e-6 area are
        // discarded.
        var notches = Clipper.Difference(hullPaths, outlinePaths, FillRule.EvenOdd, 6)
            .Where(path => path.Count >= 3 && Math.Abs(Clipper.Area(path)) > 1e-6)
            .Select(path => Hole.Create(path.Select(p => new Point2D(p.x, p.y)).ToArray()))
            .OrderBy(p => p.Bounds.MinX).ThenBy(p => p.Bounds.MinY).ToArray();
        for (int i = 0; i < notches.Length; i++)
            pockets.Add(new Pocket(FitPocketKind.OpenNotch, i, notches[i],
                GeometryMath.PolygonArea(notches[i].Points)));
        return pockets.AsReadOnly();
    }
    private static IReadOnlyList<PreparedHostFillerFit> Build(
        Candidate host, Candidate filler,
        IReadOnlyList<Pocket> pockets, double gap, CancellationToken cancellationToken)
    {
        var fits = new List<PreparedHostFillerFit>();
        // The host is placed at the origin, so the filler offsets found here are relative to the
        // host's minimum corner.
        var hostPart = PlacedPart.Create(host, 0, 0);
        foreach (var pocket in pockets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pb = pocket.Shape.Bounds;
            if (filler.Width > pb.Width + 1e-7 || filler.Height > pb.Height + 1e-7) continue;
            foreach (var (x, y) in PlacementSeeds(filler, pocket.Shape))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Inside(filler, x, y, pocket.Shape)) continue;
                // Only holes are bounded by host material, so only hole pockets need gap clearance
                // from their edges. A notch's hull side is open.
                if (pocket.Kind == FitPocketKind.Hole &&
                    GeometryMath.EdgesClash(filler.OutlineEdges, x, y,
                    pocket.Shape.Edges, gap, pb.MinX, pb.MinY, pb.MaxX, pb.MaxY)) continue;
                if (Collision.Clash(filler, x, y, hostPart, gap, allowHoleNesting: true)) continue;
                fits.Add(new PreparedHostFillerFit(pocket.Kind, pocket.Index,
                    host.AngleDegrees, filler.AngleDegrees, x, y, pocket.Area,
                    Math.Max(0, pocket.Area - filler.Part.Area)));
                // Only the first seed that passes is kept, so each pocket contributes at most one
                // fit per angle pair.
                break;
            }
        }
        return fits.AsReadOnly();
    }
    internal static bool OccupiesCompatible(
        PlacedPart host, PlacedPart filler, NestingSettings settings)
    {
        if (!settings.AllowHoleNesting ||
            host.Candidate.Part.MaterialKey != filler.Candidate.Part.MaterialKey ||
            !ThicknessIdentity.Matches(
                host.Candidate.Part.Thickness, filler.Candidate.Part.Thickness))
            return false;
        // This is the filler's offset from the host's minimum corner, which is the frame the host
        // pockets are expressed in.
        double dx = filler.MinX - host.MinX, dy = filler.MinY - host.MinY;
        double gap = PolygonNestingEngine.SearchGap(settings);
        // The filler must clear the host's material exactly as in ordinary
        // body-to-body placement. Holes and the notches between outline and
        // convex hull are open space, so a placement there is legal despite
        // the host's obstacle.
        if (Collision.Clash(filler.Candidate, filler.MinX, filler.MinY,
            host, gap, allowHoleNesting: true) ||
            Collision.Clash(host.Candidate, host.MinX, host.MinY,
            filler, gap, allowHoleNesting: true)) return false;
        // The placement is accepted as soon as any one pocket fully contains the filler and, for a
        // hole, leaves the gap.
        foreach (var pocket in PocketsFor(host.Candidate))
        {
            if (!Inside(filler.Candidate, dx, dy, pocket.Shape)) continue;
            var fb = pocket.Shape.Bounds;
            if (pocket.Kind == FitPocketKind.Hole &&
                GeometryMath.EdgesClash(filler.Candidate.OutlineEdges, dx, dy,
                    pocket.Shape.Edges, gap, fb.MinX, fb.MinY, fb.MaxX, fb.MaxY))
                continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// The filler outline is shifted by (x, y) and the pocket subtracted from it. An empty
    /// difference means the filler lies wholly within the pocket.
    /// </summary>
    private static bool Inside(Candidate candidate, double x, double y, Hole pocket)
    {
        var part = new PathsD { new PathD(candidate.Outline.Select(p => new PointD(p.X + x, p.Y + y))) };
        var opening = new PathsD { ToPath(pocket.Points) };
        return Clipper.Difference(part, opening, FillRule.EvenOdd, 6).Count == 0;
    }
    /// <summary>
    /// The centred position is tried first, then a 9-by-9 grid across the free space, giving 82
    /// seeds. For example, a pocket 10 wide with a filler 6 wide has freeW 4, so x steps by 0.5.
    /// The centre seed also recurs at grid point (4, 4).
    /// </summary>
    private static IEnumerable<(double X, double Y)> PlacementSeeds(Candidate filler, Hole pocket)
    {
        var pb = pocket.Bounds;
        double freeW = pb.Width - filler.Width, freeH = pb.Height - filler.Height;
        yield return (pb.MinX + freeW / 2, pb.MinY + freeH / 2);
        for (int yi = 0; yi <= 8; yi++) for (int xi = 0; xi <= 8; xi++)
                yield return (pb.MinX + freeW * xi / 8, pb.MinY + freeH * yi / 8);
    }
    private static PathD ToPath(Point2D[] points) => new(points.Select(p => new PointD(p.X, p.Y)));
    /// <summary>
    /// Index counts separately within each Kind.
    /// </summary>
    private sealed record Pocket(FitPocketKind Kind, int Index, Hole Shape, double Area);
    private readonly record struct ShapeKey(
        long Version, Point2D[] Outline, Hole[] Holes);
    /// <summary>
    /// Angle is the host rotation in degrees.
    /// </summary>
    private readonly record struct PocketKey(ShapeKey Host, double Angle);
    /// <summary>
    /// Angle is the filler rotation, and Gap is the spacing used when checking clearance.
    /// </summary>
    private readonly record struct FitKey(
        PocketKey Host, ShapeKey Filler, double Angle, double Gap);
}
