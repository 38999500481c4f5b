/*
 * Proposes where one part could go on a sheet by pushing aside a few placed parts. Plan tries a
 * sampled subset of the part's legal angles. For each angle it builds poses at hole centres, the
 * four sheet corners and beside every placed part. It records which placed parts each pose clashes
 * with and wraps the seed and those blockers in a padded region from CreateRegion. Proposals are
 * ranked, and a greedy pass keeps up to maxPlans whose seeds are spread apart.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// A proposed seed placement, the indices of the placed parts it collides with and the region enclosing them.
/// </summary>
internal sealed record LocalRegionPlan(
    PlacedPart Seed,
    int[] Blockers,
    CompressionRegion Region,
    string Kind,
    double Rank);

/// <summary>
/// The selected plans together with the number of proposals and collision checks spent.
/// </summary>
internal sealed record LocalRegionPlans(
    IReadOnlyList<LocalRegionPlan> Plans,
    int Proposals,
    int CollisionChecks);

/// <summary>
/// Finds bounded move candidates for one part on an almost-full sheet.
/// </summary>
internal static class LocalRegionPlanner
{
    internal static LocalRegionPlans Plan(
        SheetInstance sheet,
        PartShape part,
        NestingSettings settings,
        int proposalBudget = 384,
        int maxPlans = 2,
        CancellationToken cancellationToken = default)
    {
        settings = sheet.ApplyCuttingTool(settings);
        // Zero budgets pass this check but return an empty result just below, together with full
        // sheets, over-dense sheets and rejected parts.
        if (proposalBudget is <0 or > 2048 || maxPlans is <0 or > 4) throw new ArgumentOutOfRangeException();
        cancellationToken.ThrowIfCancellationRequested();
        // Fixed caps keep dense sheets and parts from unbounded work.
        if (proposalBudget == 0 || maxPlans == 0 || !sheet.Accepts(part) || sheet.Placed.Count > 64 ||
            sheet.Placed.Sum(p => p.Outline.Length + p.Holes.Sum(hole => hole.Points.Length)) + part.Outline.Length + part.Holes.Sum(hole => hole.Points.Length) > 8192)
            return new([], 0, 0);

        var legal = PolygonNestingEngine.AnglesFor(part, settings);
        // Stride sampling keeps at most 24 angles: 72 legal angles give stride ceil(72/24)=3,
        // keeping indices 0, 3, …, 69; 10 angles give stride 1 and keep all.
        var angles = legal.Where((_, i) => i % Math.Max(1, (int)Math.Ceiling(legal.Length / 24.0)) == 0).Take(24).ToArray();
        var proposals = new List<LocalRegionPlan>();
        int proposed = 0, checks = 0;
        double clearance = PolygonNestingEngine.SearchGap(settings);
        var seen = new HashSet<(double Angle, double X, double Y)>();

        for (int ai = 0; ai < angles.Length; ai++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var c = Candidate.Create(part, angles[ai]);
            if (c.Width > sheet.EffectiveWidth || c.Height > sheet.EffectiveHeight) continue;
            // Each angle gets a cumulative share of the proposal budget.
            int targetForAngle = proposalBudget * (ai + 1) / angles.Length;
            var poses = new List<(double X, double Y, string Kind, int Order)>();
            void Pose(double x, double y, string kind)
            {
                // Clamping keeps the candidate's bounding box inside the effective area, so a
                // chain pose past the sheet edge is pulled back onto the sheet, usually into a
                // clash.
                x = Math.Clamp(x, sheet.MinX, sheet.MinX + sheet.EffectiveWidth - c.Width);
                y = Math.Clamp(y, sheet.MinY, sheet.MinY + sheet.EffectiveHeight - c.Height);
                poses.Add((x, y, kind, poses.Count));
            }
            if (settings.AllowHoleNesting)
                foreach (var hole in sheet.Placed.SelectMany(p => p.Holes).Take(64))
                    Pose((hole.Bounds.MinX + hole.Bounds.MaxX - c.Width) / 2, (hole.Bounds.MinY + hole.Bounds.MaxY - c.Height) / 2, "hole");
            Pose(sheet.MinX, sheet.MinY, "edge"); Pose(sheet.MinX + sheet.EffectiveWidth - c.Width, sheet.MinY, "edge");
            Pose(sheet.MinX, sheet.MinY + sheet.EffectiveHeight - c.Height, "edge"); Pose(sheet.MinX + sheet.EffectiveWidth - c.Width, sheet.MinY + sheet.EffectiveHeight - c.Height, "edge");
            foreach (var p in sheet.Placed)
            {
                Pose(p.MaxX + clearance, p.MinY, "chain"); Pose(p.MinX - c.Width - clearance, p.MinY, "chain");
                Pose(p.MinX, p.MaxY + clearance, "chain"); Pose(p.MinX, p.MinY - c.Height - clearance, "chain");
            }
            // Hole poses come first, then poses with the least bounding-box overlap.
            foreach (var pose in poses.OrderBy(p => p.Kind == "hole" ? 0 : 1).ThenBy(p => sheet.Placed.Sum(q => Overlap(p.X, p.Y, c.Width, c.Height, q))).ThenBy(p => p.Order))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Proposed is counted across all angles, so an angle that stops early or is
                // skipped leaves its share to later ones: budget 384 over 24 angles targets 16,
                // 32, 48 and so on.
                if (proposed >= targetForAngle) break;
                // Clamping can map different poses to the same point, and duplicates are skipped
                // without spending budget.
                if (!seen.Add((angles[ai], pose.X, pose.Y))) continue;
                proposed++; var placedCandidate = PlacedPart.Create(c, pose.X, pose.Y);
                var victims = new List<int>();
                for (int i = 0; i < sheet.Placed.Count; i++)
                {
                    checks++; if (Collision.Clash(c, pose.X, pose.Y, sheet.Placed[i], clearance, settings.AllowHoleNesting)) victims.Add(i);
                }
                // Poses needing more than six parts moved, or moving any part with a priority
                // group, are dropped.
                if (victims.Count > 6 || victims.Any(i => sheet.Placed[i].Candidate.Part.PriorityGroup.Length != 0)) continue;
                var region = CreateRegion(sheet, placedCandidate, victims, clearance);
                // Blocker count dominates, then total blocker area, then a 1,000,000 penalty for
                // non-hole poses, then lower Y and lower X; one blocker of area 500 in a hole at X
                // 20, Y 10 ranks 1e9+500+0.1+0.02.
                double rank = victims.Count * 1_000_000_000d + victims.Sum(i => sheet.Placed[i].Area) + (pose.Kind == "hole" ? 0 : 1_000_000) + placedCandidate.MinY * .01 + placedCandidate.MinX * .001;
                proposals.Add(new(placedCandidate, victims.ToArray(), region, pose.Kind, rank));
            }
        }
        var selected = new List<LocalRegionPlan>();
        // A plan is skipped when its seed centre lies within a third of the part's shorter side of
        // a kept seed on both axes; a 30×90 part gives 10.
        foreach (var plan in proposals.OrderBy(p => p.Rank))
            if (!selected.Any(p => Math.Abs(p.Seed.CentreX - plan.Seed.CentreX) < Math.Min(part.Width, part.Height) / 3 &&
                                   Math.Abs(p.Seed.CentreY - plan.Seed.CentreY) < Math.Min(part.Width, part.Height) / 3))
            {
                selected.Add(plan);
                if (selected.Count == maxPlans) break;
            }
        return new(selected, proposed, checks);
    }

    private static CompressionRegion CreateRegion(SheetInstance sheet, PlacedPart part, List<int> victims, double clearance)
    {
        clearance = sheet.SearchGap(clearance);
        // Padding is the larger of twice the clearance and 35% of the candidate's shorter side:
        // clearance 2 on a 40×100 candidate gives max(4, 14) = 14.
        double pad = Math.Max(2 * clearance, Math.Min(part.Candidate.Width, part.Candidate.Height) * .35);
        var parts = victims.Select(i => sheet.Placed[i]).Append(part).ToArray();
        // The padded box around the seed and blockers is clipped to the sheet's effective area.
        double minX = Math.Max(sheet.MinX, parts.Min(p => p.MinX) - pad), minY = Math.Max(sheet.MinY, parts.Min(p => p.MinY) - pad);
        double maxX = Math.Min(sheet.MinX + sheet.EffectiveWidth, parts.Max(p => p.MaxX) + pad), maxY = Math.Min(sheet.MinY + sheet.EffectiveHeight, parts.Max(p => p.MaxY) + pad);
        return new(minX, minY, maxX - minX, maxY - minY, victims.ToArray(), new(part.CentreX, part.CentreY));
    }
    /// <summary>
    /// Area of intersection of two axis-aligned boxes; each side is floored at zero, so disjoint
    /// boxes give 0.
    /// </summary>
    private static double Overlap(double x, double y, double w, double h, PlacedPart p) =>
        Math.Max(0, Math.Min(x + w, p.MaxX) - Math.Max(x, p.MinX)) * Math.Max(0, Math.Min(y + h, p.MaxY) - Math.Max(y, p.MinY));
}
