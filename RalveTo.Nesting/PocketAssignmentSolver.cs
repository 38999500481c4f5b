namespace RalveTo.Nesting;

/// <summary>
/// Finds the maximum number of required pockets a filler can serve and, among maximum
/// sets, the minimum incremental cost.
/// </summary>
internal static class PocketAssignmentSolver
{
    /// <summary>
    /// Branch search over option exclusions. Each node re-solves the flow with its own exclusions
    /// plus all its ancestors' exclusions. Every state counts toward maxIterations, and going past
    /// the bound throws rather than returning a partial answer.
    /// </summary>
    internal static PocketAssignmentSolution SolveWithConflicts(int fillerCount,
        int pocketCount,
        IReadOnlyList<PocketAssignmentEdge> options,
        Func<IReadOnlyList<int>, IReadOnlyList<int[]>>? conflicts = null,
        int maxIterations = 10_000,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (maxIterations < 1) throw new ArgumentOutOfRangeException(nameof(maxIterations));
        // All options are validated up front. The flow graph indexes nodes by filler and pocket,
        // and negative costs would break the potential-based shortest paths.
        foreach (var option in options)
            if (option.Filler < 0 || option.Filler >= fillerCount ||
                option.Pocket < 0 || option.Pocket >= pocketCount || option.Cost < 0)
                throw new ArgumentException("Pocket assignment option is outside the model or has a negative cost.");
        var pending = new Stack<Exclusion>();
        pending.Push(new Exclusion(null, Array.Empty<int>()));
        var banned = new bool[options.Count];
        PocketAssignmentSolution? accepted = null;
        var states = 0;
        while (pending.TryPop(out var node))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (++states > maxIterations)
                throw new InvalidOperationException("A bounded pocket conflict search did not converge.");
            // The shared banned array is rebuilt for each node, because nodes are popped from
            // unrelated branches.
            Array.Clear(banned);
            for (var ancestor = node; ancestor is not null; ancestor = ancestor.Parent)
                foreach (var option in ancestor.Banned) banned[option] = true;
            var candidate = Solve(fillerCount, pocketCount, options, banned, cancellationToken);
            // Larger fill dominates any cost. Never solve optional conflicts that cannot improve.
            if (accepted is not null && (candidate.Selected.Length < accepted.Selected.Length ||
                candidate.Selected.Length == accepted.Selected.Length && candidate.Cost >= accepted.Cost)) continue;
            var unresolved = conflicts?.Invoke(candidate.Selected);
            if (unresolved is null || unresolved.Count == 0) { accepted = candidate; continue; }
            // One branch per conflict, each excluding that conflict's options. Push in reverse
            // so the first conflict is explored first.
            for (var index = unresolved.Count - 1; index >= 0; index--)
            {
                // Options already banned on this path are filtered out, so a child never repeats
                // an exclusion. If a conflict has nothing left to exclude, it could never be
                // branched away.
                var exclusions = unresolved[index].Where(option => !banned[option]).Distinct().ToArray();
                if (exclusions.Length == 0)
                    throw new InvalidOperationException("A pocket conflict could not be resolved by an exclusion.");
                // Children share their parent through the Parent link instead of copying the ban
                // list. Memory per node is only that node's own exclusions.
                pending.Push(new Exclusion(node, exclusions));
            }
        }
        // With no conflict-free candidate, an empty solution at zero cost is returned. The states
        // count is attached to the returned copy.
        return (accepted ?? new PocketAssignmentSolution(Array.Empty<int>(), 0, 0)) with { States = states };
    }

    // Successive shortest augmenting paths over reduced costs with node potentials.
    private sealed class Arc(int to, int reverse, int capacity, decimal cost, int option = -1)
    {
        public int To = to;
        public int Reverse = reverse;
        public int Capacity = capacity;
        public int Option = option;
        public decimal Cost = cost;
    }

    private sealed record Exclusion(Exclusion? Parent, int[] Banned);

    private static PocketAssignmentSolution Solve(int fillerCount,
        int pocketCount,
        IReadOnlyList<PocketAssignmentEdge> options,
        bool[] banned,
        CancellationToken cancellationToken)
    {
        // Source + fillers + pockets + sink.
        var source = fillerCount + pocketCount;
        var sink = source + 1;
        var nodeCount = sink + 1;
        var graph = Enumerable.Range(0, nodeCount).Select(_ => new List<Arc>()).ToArray();
        void AddEdge(int from, int to, decimal cost, int option = -1)
        {
            var forward = new Arc(to, graph[to].Count, 1, cost, option);
            var backward = new Arc(from, graph[from].Count, 0, -cost);
            graph[from].Add(forward); graph[to].Add(backward);
        }
        for (var filler = 0; filler < fillerCount; filler++) AddEdge(source, filler, 0);
        for (var pocket = 0; pocket < pocketCount; pocket++) AddEdge(fillerCount + pocket, sink, 0);
        // A filler needs at most one pocket, and a pocket needs at most one filler. With
        // a fixed objective (maximize filled count, then minimize cost), the only useful
        // duplicate for a filler-pocket pair is its minimum-cost option.
        var bestPerPair = new Dictionary<(int Filler, int Pocket), int>();
        for (var index = 0; index < options.Count; index++)
        {
            // The cancellation check runs once every 1024 options, which keeps the per-option cost
            // low.
            if ((index & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (banned[index]) continue;
            var option = options[index]; var key = (option.Filler, option.Pocket);
            // When costs tie, the earlier index is kept, so the pick for each pair is
            // deterministic.
            if (bestPerPair.TryGetValue(key, out var incumbent) && option.Cost >= options[incumbent].Cost) continue;
            bestPerPair[key] = index;
        }
        // Edges are added in ascending option order. This makes the arc order and tie-breaking
        // independent of dictionary enumeration.
        foreach (var index in bestPerPair.Values.Order())
        {
            var option = options[index];
            AddEdge(option.Filler, fillerCount + option.Pocket, option.Cost, index);
        }

        var potential = new decimal[nodeCount];
        var distance = new decimal[nodeCount];
        var previousNode = new int[nodeCount];
        var previousArc = new int[nodeCount];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Array.Fill(distance, decimal.MaxValue); Array.Fill(previousNode, -1); distance[source] = 0;
            var queue = new PriorityQueue<int, (decimal Distance, int Node)>();
            queue.Enqueue(source, (0m, source));
            while (queue.TryDequeue(out var current, out var state))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stale queue entries are skipped. A node can be enqueued again with a smaller
                // distance instead of having its priority decreased.
                if (state.Distance != distance[current]) continue;
                for (var arcIndex = 0; arcIndex < graph[current].Count; arcIndex++)
                {
                    var arc = graph[current][arcIndex];
                    if (arc.Capacity == 0) continue;
                    // Dijkstra runs over reduced costs, cost + potential[from] - potential[to].
                    // These stay non-negative across residual arcs, so even reverse arcs with
                    // negative raw cost cannot invalidate a settled node.
                    var reducedDistance = distance[current] + arc.Cost + potential[current] - potential[arc.To];
                    if (reducedDistance >= distance[arc.To]) continue;
                    distance[arc.To] = reducedDistance;
                    previousNode[arc.To] = current;
                    previousArc[arc.To] = arcIndex;
                    queue.Enqueue(arc.To, (reducedDistance, arc.To));
                }
            }
            // No augmenting path is left, so the flow is maximal. Each augmentation adds exactly
            // one unit along a cheapest path, so the total cost is minimal for that count.
            if (previousNode[sink] < 0) break;
            // Advancing by the reduced shortest distance preserves non-negative reduced costs
            // for every residual arc, including the reverse cost =-cost movement.
            for (var i = 0; i < nodeCount; i++) if (distance[i] != decimal.MaxValue) potential[i] += distance[i];
            for (var node = sink; node != source; node = previousNode[node])
            {
                // Every arc has capacity 1, so an augmenting path pushes exactly one unit.
                var arc = graph[previousNode[node]][previousArc[node]]; arc.Capacity--;
                graph[node][arc.Reverse].Capacity++;
            }
        }

        // A filler-to-pocket arc with zero capacity left carries flow, which means that option is
        // chosen.
        var selected = graph.Take(fillerCount).SelectMany(arcs => arcs)
            .Where(arc => arc.Option >= 0 && arc.Capacity == 0).Select(arc => arc.Option)
            .Order().ToArray();
        return new PocketAssignmentSolution(selected, selected.Sum(index => options[index].Cost), 0);
    }
}
