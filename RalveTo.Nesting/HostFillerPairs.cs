/*
 * Finds pairs in which a part with no holes fits inside a hole of another part, and uses them to
 * reorder parts and to suggest extra rotation angles. TryMatch is the one test: it rejects
 * ineligible pairs, then stores the result of TryMatchUncached in a bounded shared cache.
 * TryMatchUncached first tries the filler's allowed angles and then a coarse sweep of the full
 * circle, centring each rotated filler in the hole's box and checking it with FitsHole. Order and
 * FillerSequence move fillers to just after their hosts. CandidateAngles and HasPairPartner test
 * against parts already on a sheet, after the sheet's cutting tool has adjusted the settings.
 */
using System.Linq;
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class HostFillerPairs
{
    /// <summary>
    /// CandidateAngles stops after adding this many extra angles.
    /// </summary>
    private const int MaximumPairAngles = 4;
    /// <summary>
    /// CandidateAngles stops after testing this many holed hosts, so its cost stays bounded on
    /// crowded sheets.
    /// </summary>
    private const int MaximumHostScan = 64;
    private const double Eps = 1e-6;
    /// <summary>
    /// Results, including null for no fit, stay cached across nesting runs until ResetCache; the
    /// size limit comes from the pre-nesting profile policy.
    /// </summary>
    private static readonly BoundedGeometryCache<Key, Match> Cache = new(() => NestingResourcePolicy.CacheLimits.PreNestingProfiles);
    public static BoundedCacheStatistics CacheRetention => Cache.Statistics;
    public static void ResetCache() => Cache.Clear();

    /// <summary>
    /// RelativeAngleDegrees is measured against the host's own orientation.
    /// ReachableWithAllowedAngle is true when the fit was found among the filler's normally allowed
    /// angles, so no extra angle hint is needed.
    /// </summary>
    public sealed record Match(double RelativeAngleDegrees, bool ReachableWithAllowedAngle);

    /// <summary>
    /// Holds both geometry versions and shapes, plus every setting the uncached search reads, so
    /// any change among these selects a different cache entry.
    /// </summary>
    private readonly record struct Key(long Host, Point2D[] HostOutline, Hole[] HostHoles,
        long Filler, Point2D[] FillerOutline, Hole[] FillerHoles,
        double Step, double Gap, bool Symmetry, bool Alignment);

    public static Match? TryMatch(RalveTo.Core.PartShape host,
        RalveTo.Core.PartShape filler,
        RalveTo.Core.NestingSettings settings)
    {
        // Only a host with holes and a filler without holes can pair; a grain-locked filler or a
        // non-positive angle step gives null.
        if (host.Holes.Length == 0 || filler.Holes.Length != 0) return null;
        if (filler.GrainLocked || settings.AngleStepDegrees <= 0) return null;
        // A shape is never paired with another copy of its own geometry version.
        if (host.GeometryVersion == filler.GeometryVersion) return null;
        Key key = new(host.GeometryVersion, host.Outline, host.Holes, filler.GeometryVersion,
            filler.Outline, filler.Holes, settings.AngleStepDegrees,
            PolygonNestingEngine.SearchGap(settings),
            settings.UseSymmetryReduction, settings.UseImportAlignment);
        return Cache.GetOrAdd(key, _ => TryMatchUncached(host, filler, settings));
    }

    /// <summary>
    /// Keeps the input order, except that each filler whose shape fits a hole of an earlier host
    /// follows that host directly.
    /// </summary>
    internal static List<RalveTo.Core.PartShape> Order(
        IReadOnlyList<RalveTo.Core.PartShape> parts,
        RalveTo.Core.NestingSettings settings)
    {
        // Greedy: each holed host claims at most the first later unclaimed filler that matches.
        // For example, [H, A, F, G] with F and G both fitting H gives [H, F, A, G].
        var ordered = new List<RalveTo.Core.PartShape>(parts.Count);
        var taken = new bool[parts.Count];
        for (int host = 0; host < parts.Count; host++)
        {
            if (taken[host]) continue;
            taken[host] = true;
            ordered.Add(parts[host]);
            if (parts[host].Holes.Length == 0) continue;
            for (int filler = host + 1; filler < parts.Count; filler++)
            {
                if (!taken[filler] && TryMatch(parts[host], parts[filler], settings) is not null)
                {
                    taken[filler] = true;
                    ordered.Add(parts[filler]);
                    break;
                }
            }
        }
        return ordered;
    }

    private static Match? TryMatchUncached(RalveTo.Core.PartShape host,
        RalveTo.Core.PartShape filler, RalveTo.Core.NestingSettings settings)
    {
        double gap = PolygonNestingEngine.SearchGap(settings);
        // The sweep step is held between 5 and 15 degrees: a setting of 90 sweeps 24 angles (0,
        // 15, …, 345), and a setting of 2 sweeps 72.
        double angleStep = Math.Max(5.0, Math.Min(15.0, settings.AngleStepDegrees));
        foreach (Hole hole in host.Holes)
        {
            BBox bounds = hole.Bounds;
            // Quick reject before any rotation is tried. For a 30×50 filler and a gap of 2, only
            // holes whose box has a shorter side of at least 34 are tried.
            if (Math.Min(bounds.Width, bounds.Height) < Math.Min(filler.Width, filler.Height) + gap + gap)
                continue;
            double? anchored = TryTranslation(filler, settings, hole, gap);
            // The allowed angles are tried before the sweep, so a fit reachable without a hint is
            // reported that way.
            if (anchored is { } proven) return new Match(proven, true);
            // The bound just below 360 keeps the sweep from repeating 0 degrees as 360.
            for (double angle = 0; angle < 359.999999; angle += angleStep)
            {
                Candidate candidate = Candidate.Create(filler, angle);
                if (candidate.Width + gap + gap > bounds.Width + Eps ||
                    candidate.Height + gap + gap > bounds.Height + Eps) continue;
                // The offset is the hole-box centre less half the candidate size. For a hole box
                // spanning X 10 to 50 and a candidate width of 20, translationX = (60 − 20) / 2 =
                // 20.
                double translationX = (bounds.MinX + bounds.MaxX - candidate.Width) / 2;
                double translationY = (bounds.MinY + bounds.MaxY - candidate.Height) / 2;
                if (FitsHole(candidate, translationX, translationY, hole, gap)) return new Match(angle, false);
            }
        }
        return null;
    }

    private static double? TryTranslation(RalveTo.Core.PartShape filler,
        RalveTo.Core.NestingSettings settings, Hole hole, double gap)
    {
        BBox bounds = hole.Bounds;
        foreach (double angle in PolygonNestingEngine.AnglesFor(filler, settings))
        {
            Candidate candidate = Candidate.Create(filler, angle);
            if (candidate.Width + gap + gap > bounds.Width + Eps ||
                candidate.Height + gap + gap > bounds.Height + Eps) continue;
            double translationX = (bounds.MinX + bounds.MaxX - candidate.Width) / 2;
            double translationY = (bounds.MinY + bounds.MaxY - candidate.Height) / 2;
            if (FitsHole(candidate, translationX, translationY, hole, gap)) return angle;
        }
        return null;
    }

    /// <summary>
    /// Each outline vertex must lie inside the hole polygon, and the translated outline edges must
    /// not clash with the hole edges within the gap.
    /// </summary>
    private static bool FitsHole(Candidate candidate, double translationX, double translationY, Hole hole, double gap)
    {
        foreach (var point in candidate.Outline)
            if (!GeometryMath.PointInPolygon(point.X + translationX, point.Y + translationY, hole.Points))
                return false;
        return !GeometryMath.EdgesClash(candidate.OutlineEdges, translationX, translationY,
            hole.Edges, gap,
            hole.Bounds.MinX, hole.Bounds.MinY, hole.Bounds.MaxX, hole.Bounds.MaxY);
    }

    internal static IReadOnlyList<CoreNestingV2AngleChoice> CandidateAngles(
        RalveTo.Core.PartShape filler, RalveTo.Core.NestingSettings settings, SheetInstance sheet,
        IReadOnlyList<CoreNestingV2AngleChoice> baseChoices)
    {
        // Hole fits are judged with the settings adjusted by this sheet's cutting tool.
        settings = sheet.ApplyCuttingTool(settings);
        if (!RotationExperimentSwitches.HostFillerPairHints || filler.Holes.Length != 0 ||
            filler.GrainLocked || sheet.Placed.Count == 0) return Array.Empty<CoreNestingV2AngleChoice>();
        // Angles are compared as rounded thousandths of a degree, so 45.0004 and 45.0 count as the
        // same angle.
        HashSet<long> present = new(baseChoices.Select(choice => AngleKey(choice.AngleDegrees)));
        List<CoreNestingV2AngleChoice> pairs = new();
        int scanned = 0;
        foreach (PlacedPart host in sheet.Placed)
        {
            if (pairs.Count >= MaximumPairAngles || scanned >= MaximumHostScan) break;
            // Hosts for which HasEncroached is false are skipped and do not count toward the scan
            // limit.
            if (host.Holes.Length == 0 || !HasEncroached(sheet, host)) continue;
            scanned++;
            Match? match = TryMatch(host.Candidate.Part, filler, settings);
            // Only fits that need an angle outside the allowed set become hints.
            if (match is null || match.ReachableWithAllowedAngle) continue;
            // Host angle 350 plus relative angle 30 normalises to 20.
            double angle = NormaliseDegrees(host.Candidate.AngleDegrees + match.RelativeAngleDegrees);
            if (!present.Add(AngleKey(angle))) continue;
            Candidate candidate = Candidate.Create(filler, angle);
            pairs.Add(new CoreNestingV2AngleChoice(
                candidate, baseChoices.Count + pairs.Count, 0, 0, 0)
            { ExceedsSheetBounds = candidate.Width > sheet.EffectiveWidth ||
                candidate.Height > sheet.EffectiveHeight });
        }
        return pairs;
    }

    internal static bool HasPairPartner(PlacedPart part, SheetInstance sheet, RalveTo.Core.NestingSettings settings)
    {
        settings = sheet.ApplyCuttingTool(settings);
        // The part counts as a partner when its angle equals a host's hint angle within Eps,
        // compared on the circle.
        if (!RotationExperimentSwitches.HostFillerPairHints || !double.IsFinite(part.Candidate.AngleDegrees)) return false;
        foreach (PlacedPart host in sheet.Placed)
        {
            Match? match = TryMatch(host.Candidate.Part, part.Candidate.Part, settings);
            // Adding 180, normalising, then subtracting 180 gives the signed difference in [−180,
            // 180). For example, 359.9999995 against 0 gives −5e−7, which is within Eps.
            if (match is not null && !match.ReachableWithAllowedAngle &&
                Math.Abs(NormaliseDegrees(
                    NormaliseDegrees(host.Candidate.AngleDegrees + match.RelativeAngleDegrees) -
                    part.Candidate.AngleDegrees + 180.0) - 180.0) <= Eps) return true;
        }
        return false;
    }

    internal static List<RalveTo.Core.PartShape> FillerSequence(
        IReadOnlyList<RalveTo.Core.PartShape> parts, RalveTo.Core.NestingSettings settings)
    {
        List<RalveTo.Core.PartShape> ordered = new(parts.Count);
        // Fillers are queued per geometry version in input order.
        Dictionary<long, Queue<RalveTo.Core.PartShape>> fillers = new();
        foreach (RalveTo.Core.PartShape part in parts)
            if (part.Holes.Length == 0)
            {
                if (!fillers.TryGetValue(part.GeometryVersion, out Queue<RalveTo.Core.PartShape>? queue))
                    fillers[part.GeometryVersion] = queue = new Queue<RalveTo.Core.PartShape>();
                queue.Enqueue(part);
            }
        if (fillers.Count == 0) return parts.ToList();
        Dictionary<long, long> hostToFiller = new();
        HashSet<RalveTo.Core.PartShape> emitted = new(ReferenceEqualityComparer.Instance);
        foreach (RalveTo.Core.PartShape part in parts)
        {
            // Only the first host of each geometry version picks a filler version; later copies
            // reuse that choice.
            if (part.Holes.Length == 0 || hostToFiller.ContainsKey(part.GeometryVersion)) continue;
            foreach (long fillerVersion in fillers.Keys)
            {
                RalveTo.Core.PartShape fillerPart = fillers[fillerVersion].Peek();
                if (TryMatch(part, fillerPart, settings) is not null)
                { hostToFiller[part.GeometryVersion] = fillerVersion; break; }
            }
        }
        if (hostToFiller.Count == 0) return parts.ToList();
        // A host is followed by the next unused filler from its queue. For [F1, H, F2], F1 stays
        // in place, H skips F1 when dequeuing and takes F2, and F2 is skipped later, giving F1 H
        // F2.
        foreach (RalveTo.Core.PartShape part in parts)
        {
            if (emitted.Contains(part)) continue;
            ordered.Add(part);
            if (part.Holes.Length == 0) emitted.Add(part);
            if (part.Holes.Length != 0 && hostToFiller.TryGetValue(part.GeometryVersion, out long fillerVersion))
            {
                Queue<RalveTo.Core.PartShape> queue = fillers[fillerVersion];
                while (queue.Count != 0)
                {
                    RalveTo.Core.PartShape fillerPart = queue.Dequeue();
                    if (!emitted.Add(fillerPart)) continue;
                    ordered.Add(fillerPart);
                    break;
                }
            }
        }
        // If the count ever differs from the input, the input order is returned unchanged.
        return ordered.Count == parts.Count ? ordered : parts.ToList();
    }

    /// <summary>
    /// Returns true as soon as one hole has no other nearby placed part whose centre lies inside
    /// the hole polygon.
    /// </summary>
    private static bool HasEncroached(SheetInstance sheet, PlacedPart host)
    {
        foreach (Hole hole in host.Holes)
        {
            bool encroached = false;
            foreach (PlacedPart part in sheet.Nearby(hole.Bounds.MinX, hole.Bounds.MinY, hole.Bounds.MaxX, hole.Bounds.MaxY, 0))
                if (!ReferenceEquals(part, host) && GeometryMath.PointInPolygon(part.CentreX, part.CentreY, hole.Points)) { encroached = true; break; }
            if (!encroached) return true;
        }
        return false;
    }

    /// <summary>
    /// Maps any angle into [0, 360); for example, −30 gives 330 and 720 gives 0.
    /// </summary>
    private static double NormaliseDegrees(double angle) => ((angle % 360.0) + 360.0) % 360.0;
    private static long AngleKey(double angle) => (long)Math.Round(NormaliseDegrees(angle) * 1000.0);
}
