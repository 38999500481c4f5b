using RalveTo.Core;

namespace RalveTo.Nesting;

// Selects a non-crossing filler set for an exact host order. A viable exact host
// may remain empty. Every empty or partially filled pocket of a chosen host is
// valid, including the area outside a concave host boundary.
public static class HostFillerAllocation {
    // Fit preparation is independent for each ordered host-filler pair. Optional
    // parts and parts without quantity are excluded here. Prepare in parallel,
    // then run the exact-cover search below serially.
    public static HostFillerAllocationResult Allocate(
        IReadOnlyList<PartShape> parts, NestingSettings settings,
        CancellationToken cancellationToken = default,
        HostFillerAllocationLimits? limits = null) {
        // Default limits, in order: max copies, max options, max search states.
        limits ??= new HostFillerAllocationLimits(2000, 100000, 10000);
        ValidatePlan(parts, limits, cancellationToken);
        var prepared = new List<PreparedHostFillerPair>();
        NestingWorkContext.PipelineMap(PartialIndices(), "host filler fit preparation",
            cancellationToken,
            pair => HostFillerFitPreparation.Find(parts[pair.Host], parts[pair.Filler],
                settings, cancellationToken),
            (pair, fits) => {
                // Find can run on several threads, so the Add happens in this callback, which
                // PipelineMap runs in order on the calling thread. Pairs with no fit are dropped
                // so they never become options.
                if (fits.Count > 0) prepared.Add(new PreparedHostFillerPair(
                    pair.Host, pair.Filler, fits));
            });
        // The whole search runs under one phase on this thread, so the result stays deterministic.
        using var parallelism = NestingWorkContext.Phase("host filler allocation");
        return Allocate(parts, settings, prepared, limits, cancellationToken);

        IEnumerable<(int Host, int Filler)> PartialIndices() {
            for (var h = 0; h < parts.Count; h++) for (var f = 0; f < parts.Count; f++) {
                cancellationToken.ThrowIfCancellationRequested();
                // This matches the copy expansion in the overload below, which gives optional
                // parts no copies.
                if ((h == f && parts[h].Quantity < 2) || parts[h].IsOptional || parts[f].IsOptional ||
                    parts[h].Quantity <= 0 || parts[f].Quantity <= 0) continue;
                yield return (h, f);
            }
        }
    }

    // Exposed for deterministic allocation-engine tests. Production callers use
    // the overload above; an empty supplied cache deliberately permits no partials.
    internal static HostFillerAllocationResult Allocate(
        IReadOnlyList<PartShape> parts, NestingSettings settings,
        IReadOnlyList<PreparedHostFillerPair> prepared,
        HostFillerAllocationLimits? limits = null,
        CancellationToken cancellationToken = default) {
        limits ??= new HostFillerAllocationLimits(2000, 100000, 10000);
        ValidatePlan(parts, limits, cancellationToken);
        var copies = new List<FitOrderCopy>();
        // Each part maps to the contiguous indexes of its copies in copies, and an optional part
        // maps to an empty list.
        var kindsByPart = new List<int>[parts.Count];
        for (var i = 0; i < parts.Count; i++) {
            kindsByPart[i] = [];
            if (parts[i].IsOptional) continue;
            for (var q = 0; q < parts[i].Quantity; q++) {
                kindsByPart[i].Add(copies.Count);
                copies.Add(new FitOrderCopy(i, q));
            }
        }
        // The unmounted stock surface and each individually valid mounted pocket
        // are ordinary competing supports. Only one fit may claim a support, so an
        // empty support needs no separate host-empty edge or dummy penalty.
        var pocketIds = new Dictionary<(int Host, FitPocketKind Kind, int Index), int>();
        var options = new List<Option>();
        foreach (var pair in prepared.OrderBy(static x => x.HostIndex).ThenBy(static x => x.FillerIndex)) {
            // Sorting puts the smallest unfilled area first and fixes the option order, and
            // Distinct drops fits that are repeated.
            var fits = pair.Fits.OrderBy(static x => x.UnfilledPocketArea)
                .ThenBy(static x => x.Kind).ThenBy(static x => x.PocketIndex)
                .ThenBy(static x => x.HostAngleDegrees).ThenBy(static x => x.FillerAngleDegrees)
                .ThenBy(static x => x.X).ThenBy(static x => x.Y).Distinct().ToArray();
            foreach (var host in kindsByPart[pair.HostIndex]) {
                foreach (var filler in kindsByPart[pair.FillerIndex]) foreach (var fit in fits) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Two copies of the same part may nest in each other, but a copy can never
                    // nest in itself.
                    if (host == filler) continue;
                    if (options.Count >= limits.MaxOptions)
                        throw new InvalidOperationException("Host filler option limit exceeded.");
                    // The support is keyed per host copy, so each copy's pockets can be claimed on
                    // their own and one fit per support is allowed.
                    var supportKey = (host, fit.Kind, fit.PocketIndex);
                    if (!pocketIds.TryGetValue(supportKey, out var pocketId))
                        pocketIds.Add(supportKey, pocketId = pocketIds.Count);
                    options.Add(new Option(host, filler, pocketId, fit));
                }
            }
        }
        // The edge cost is the unfilled pocket area, so the solver prefers tighter fits.
        var edges = options.Select(static x => new PocketAssignmentEdge(
            x.Filler, x.Slot, (decimal)x.Fit.UnfilledPocketArea)).ToArray();
        var gap = PolygonNestingEngine.SearchGap(settings);
        // The cache is shared across feasibility callbacks and keyed by part and angle, because
        // every copy of a part at one angle has the same shape.
        var candidates = new Dictionary<(int Part, double Angle), Candidate>();
        var solution = PocketAssignmentSolver.SolveWithConflicts(copies.Count, pocketIds.Count, edges,
            order => {
                var orientations = new Dictionary<int, double>();
                foreach (var selected in order) {
                    var option = options[selected];
                    foreach (var (part, angle) in new[] { (option.Host, option.Fit.HostAngleDegrees),
                        (option.Filler, option.Fit.FillerAngleDegrees) }) {
                        // A copy that appears as host in one selected option and filler in another
                        // must use one angle; a second, different angle makes this selection
                        // infeasible.
                        if (orientations.TryGetValue(part, out var existing) && existing != angle) {
                            // Report every option that fixes this copy's orientation, split by
                            // whether it disagrees with the angle already selected for it.
                            var conflicting = new List<int>();
                            var placed = new List<int>();
                            for (var i = 0; i < options.Count; i++) {
                                if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                                var candidate = options[i];
                                double? candidateAngle = candidate.Host == part
                                    ? candidate.Fit.HostAngleDegrees
                                    : candidate.Filler == part ? candidate.Fit.FillerAngleDegrees : null;
                                if (candidateAngle is double value) (value == existing ? placed : conflicting).Add(i);
                            }
                            // Two groups go back to the solver: options that would disagree with
                            // the first angle chosen for this copy, and options that agree with
                            // it.
                            return [conflicting.ToArray(), placed.ToArray()];
                        }
                        orientations[part] = angle;
                    }
                }
                // Map each selected filler copy to the option that mounts it.
                var hostOrder = order.ToDictionary(i => options[i].Filler);
                foreach (var key in hostOrder.Keys) {
                    var visited = new HashSet<int>();
                    var chain = new List<int>();
                    // The walk follows filler to host links upward until it reaches a copy that is
                    // not itself mounted as a filler.
                    for (var current = key; hostOrder.TryGetValue(current, out var edge);
                        current = options[edge].Host) {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A returning host is a cycle, which is not a linear chain and has no
                        // root at which to relax an ordering constraint. Report the selected
                        // edges that form the cycle.
                        if (!visited.Add(current)) {
                            // The chain holds option indexes, so the cycle starts at the first
                            // option whose filler is the copy being revisited.
                            var loopStart = chain.FindIndex(op => options[op].Filler == current);
                            return chain.Skip(loopStart).Select(static x => new[] { x }).ToArray();
                        }
                        chain.Add(edge);
                    }
                }
                // The linked placement encodes that each host is the translation
                // anchor of its filler. A disconnected selected chain may contain a
                // pairwise collision absent from both candidates when the composite
                // is placed at origin. Evaluate the connected selected component(s)
                // directly, excluding external solid input obstacles.
                var offsets = new Dictionary<int, (int Root, double X, double Y, int[] Chain)>();
                foreach (var key in orientations.Keys) {
                    // Offsets add up along the chain, so a copy two levels deep sits at the sum of
                    // both fits. For example, fits at (5, 0) and (2, 3) put it at (7, 3) relative
                    // to the root.
                    var key2 = key; double x = 0, y = 0;
                    var chain = new List<int>();
                    while (hostOrder.TryGetValue(key2, out var edge)) {
                        var option = options[edge];
                        chain.Add(edge);
                        x += option.Fit.X; y += option.Fit.Y;
                        key2 = option.Host;
                    }
                    offsets.Add(key, (key2, x, y, chain.ToArray()));
                }
                var poses = offsets.Select(p => (p.Key, p.Value,
                    PlacedPart.Create(GetCandidate(p.Key, orientations[p.Key]),
                        p.Value.X, p.Value.Y))).ToArray();
                for (var a = 0; a < poses.Length; a++) for (var b = a + 1; b < poses.Length; b++) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Copies with different roots are positioned independently later, so only
                    // copies that share a root can collide here.
                    if (poses[a].Value.Root != poses[b].Value.Root) continue;
                    if (Collision.Clash(poses[a].Item3.Candidate, poses[a].Item3.MinX,
                        poses[a].Item3.MinY, poses[b].Item3, gap, allowHoleNesting: true) ||
                        Collision.Clash(poses[b].Item3.Candidate, poses[b].Item3.MinX,
                        poses[b].Item3.MinY, poses[a].Item3, gap, allowHoleNesting: true))
                        return [.. poses[a].Value.Chain.Except(poses[b].Value.Chain).Concat(poses[b].Value.Chain.Except(poses[a].Value.Chain))
                            .Order().ToArray().Select(static x => new[] { x })];
                }
                // Null tells the solver the selection is feasible.
                return null;
            }, limits.MaxSearchStates, cancellationToken);
        // Solver edge indexes are option indexes, in order.
        var assigned = solution.Selected.Select(i => options[i].Filler).ToHashSet();
        // This counts every filler copy that had at least one option. Those that are not assigned
        // are reported as partials.
        var additionalHosts = options.Select(x => x.Filler).Distinct().Order().ToArray();
        var hosts = Array.AsReadOnly(solution.Selected.Select(i => {
            var option = options[i];
            return new AllocatedHostFiller(copies[option.Host], copies[option.Filler], option.Fit);
        }).ToArray());
        var partials = Array.AsReadOnly(Array.FindAll(additionalHosts, i => !assigned.Contains(i))
            .Select(i => copies[i]).ToArray());
        return new HostFillerAllocationResult(
            hosts, partials, additionalHosts.Length,
            solution.Cost, solution.States);
        Candidate GetCandidate(int copyIndex, double angle) {
            var key = (copies[copyIndex].PartIndex, angle);
            if (!candidates.TryGetValue(key, out var value))
                candidates.Add(key, value = Candidate.Create(parts[key.PartIndex], angle));
            return value;
        }
    }

    private sealed record Option(int Host, int Filler, int Slot,
        PreparedHostFillerFit Fit);

    private static void ValidatePlan(IReadOnlyList<PartShape> parts,
        HostFillerAllocationLimits limits, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        if (limits.MaxCopies < 1 || limits.MaxOptions < 1 || limits.MaxSearchStates < 1)
            throw new ArgumentOutOfRangeException(nameof(limits));
        // The summed quantity is taken as long, so large quantities cannot overflow, and negative
        // quantities count as zero.
        if (parts.Count > limits.MaxCopies || parts.Sum(static x => (long)Math.Max(0, x.Quantity)) > limits.MaxCopies)
            throw new InvalidOperationException("Host filler copy limit exceeded.");
    }
}
