/*
 * Runs a bounded post-pass that tries to move small parts off the highest-indexed used sheet onto
 * earlier used sheets, then tries to compress the last used sheet. A change is kept only when it
 * passes layout, safety and quality checks. Begin installs options and an observer for the current
 * async flow; the optionless Apply overload reads that context, runs the search, hands the report
 * to the observer and returns the refined result. The search keeps one mutable incumbent, current,
 * which each accepted candidate replaces, so later steps re-read sheets from it by index. Counters
 * and the last rejection reason are shared by the loop and the local Accept and Complete
 * functions.
 */
using System.Diagnostics;
using System.Globalization;
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class LocalRefinementResearch
{
    /// <summary>
    /// Holds the options and observer per async flow, so concurrent nesting runs on other flows do
    /// not see each other's settings; null means no scope is active.
    /// </summary>
    private static readonly AsyncLocal<Context?> Active = new();

    /// <summary>
    /// False both without an active scope and inside a scope whose Mode is None.
    /// </summary>
    public static bool Enabled => Active.Value?.Options is { Mode: not LocalRefinementMode.None };

    /// <summary>
    /// Scopes nest: the returned handle restores whatever context was active before, so disposing
    /// an inner scope re-enables the outer one rather than clearing it.
    /// </summary>
    public static IDisposable Begin(
        LocalRefinementOptions options,
        Action<LocalRefinementReport>? observer = null)
    {
        // Validation runs before the context is replaced, so bad options leave the previous
        // context in force.
        ValidateOptions(options);
        var previous = Active.Value;
        Active.Value = new Context(options, observer);
        return new Scope(() => Active.Value = previous);
    }

    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result result,
        NestingSettings settings,
        CancellationToken token = default)
    {
        // Without an enabled scope the incoming result object is returned unchanged and no
        // observer is called.
        if (!Enabled)
            return result;
        var active = Active.Value!;
        var refined = Apply(result, settings, active.Options, token);
        active.Observer?.Invoke(refined.Report);
        return refined.Result;
    }

    private static void ValidateOptions(LocalRefinementOptions options)
    {
        // && binds tighter than ||, so ExpandRepairBlockers is only allowed together with geometry
        // regions and the Compression flag. Any Mode bit outside the low three flags is rejected,
        // and the budgets must lie in 0..24 calls, 0..4 donor parts and 0..3 receivers.
        if (options.ExpandRepairBlockers &&
            (!options.UseGeometryRegions ||
             !options.Mode.HasFlag(LocalRefinementMode.Compression)) ||
            ((int)options.Mode & ~7) != 0 ||
            options.MaximumCalls is < 0 or > 24 ||
            options.MaximumDonorParts is < 0 or > 4 ||
            options.MaximumReceivers is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(options));
    }

    internal static LocalRefinementResult Apply(
        CoreNestingV2Result result,
        NestingSettings settings,
        LocalRefinementOptions options,
        CancellationToken token = default)
    {
        ValidateOptions(options);
        token.ThrowIfCancellationRequested();
        // This shortcut returns the caller's result untouched, with an empty report and zero
        // elapsed time; unlike the later exits it does not go through Complete, so no phase
        // breakdown is appended.
        if (options.Mode == LocalRefinementMode.None || options.MaximumCalls == 0)
            return new(
                result,
                new LocalRefinementReport(options, Array.Empty<LocalRefinementAttempt>(), 0, TimeSpan.Zero, 0, 0, 0));
        var timer = Stopwatch.StartNew();
        var attempts = new List<LocalRefinementAttempt>();
        var current = result;
        int accepted = 0;
        int qualityEvaluations = 0;
        int regionProposals = 0;
        int regionChecks = 0;
        // Last reason written by Accept; each attempt copies it when its candidate was evaluated
        // but not kept.
        string rejection = "unevaluated";
        // A pre-existing overlap or hard-window breach is outside the local
        // kernel contract and may itself be part of the incumbent. Returning the
        // original immutable result avoids amplifying an already unsafe layout or
        // mislabelling it with a newly generated clearance code.
        if (!FinalLayoutSafety.Validate(result.Sheets, settings).IsSafe)
            return Complete();

        // Keeps the used sheets sorted by descending Index, capped at MaximumReceivers + 1 by
        // dropping the lowest index. With used indices 0..3 and MaximumReceivers 2 the list
        // becomes [3, 2, 1]: sheet 3 is the donor and sheets 2 and 1 are receivers, tried in that
        // order.
        var sources = new List<SheetInstance>();
        foreach (var sheet in result.Sheets)
        {
            if (!sheet.IsUsed)
                continue;
            // Inserting before the first entry with a smaller Index keeps the list descending.
            int position = sources.FindIndex(item => item.Index < sheet.Index);
            if (position < 0)
                sources.Add(sheet);
            else
                sources.Insert(position, sheet);
            if (sources.Count > options.MaximumReceivers + 1)
                sources.RemoveAt(sources.Count - 1);
        }
        if (sources.Count == 0)
            return Complete();
        int donorIndex = sources[0].Index;
        // With geometry regions, the smallest donor parts are tried first; otherwise parts keep
        // their placement order. The list is snapshotted from the original donor, so parts moved
        // earlier are detected below by a missing slot.
        var incomingParts = options.UseGeometryRegions
            ? sources[0].Placed.OrderBy(part => part.Area)
            : sources[0].Placed.AsEnumerable();
        foreach (var incoming in incomingParts.Take(options.MaximumDonorParts).ToArray())
        foreach (int receiverIndex in sources.Skip(1).Select(sheet => sheet.Index))
        {
            token.ThrowIfCancellationRequested();
            // This break only leaves the receiver loop; once the budget is spent, every remaining
            // donor part stops at the same check straight away.
            if (attempts.Count >= options.MaximumCalls)
                break;
            // The donor is re-read from current because an accepted move replaces the sheet
            // objects; the part is located by reference, so a part already moved off the donor
            // yields slot -1 and is skipped.
            var donor = current.Sheets.Single(sheet => sheet.Index == donorIndex);
            int slot = Enumerable.Range(0, donor.Placed.Count)
                .FirstOrDefault(index => ReferenceEquals(donor.Placed[index], incoming), -1);
            // Parts with a priority group are never moved.
            if (slot < 0 || incoming.Candidate.Part.PriorityGroup.Length > 0)
                continue;

            var receiver = current.Sheets.Single(sheet => sheet.Index == receiverIndex);
            // Both the part's compatibility with the receiver and the combined size of the two
            // sheets are checked before any search is spent.
            if (!receiver.Accepts(incoming.Candidate.Part) || !HasBoundedScale(new[] { receiver, donor }))
                continue;

            // Each receiver gets at most two candidate centres, either from heuristic seeds
            // without a plan or from region plans.
            foreach ((var candidateCentre, var plan) in FeasibleCentres(receiver, incoming.Candidate.Part))
            {
                if (attempts.Count >= options.MaximumCalls)
                    break;
                // An accepted attempt for the previous centre has moved the part away, so the slot
                // is looked up again and the centre loop ends once it is gone.
                donor = current.Sheets.Single(sheet => sheet.Index == donorIndex);
                slot = Enumerable.Range(0, donor.Placed.Count)
                    .FirstOrDefault(index => ReferenceEquals(donor.Placed[index], incoming), -1);
                if (slot < 0)
                    break;
                receiver = current.Sheets.Single(sheet => sheet.Index == receiverIndex);
                // The candidate covers only the receiver and donor sheets, in that order, with no
                // unplaced list; Accept later merges its sheets back into the full result by
                // index.
                var candidateResult = Replace(current, new[] { receiver, donor });
                // Modes run in a fixed order: Contact, then Neighborhood, then Compression. Each
                // enabled mode costs one call from MaximumCalls whether or not it produces a
                // layout.
                foreach (var mode in new[]
                    {
                        LocalRefinementMode.Contact,
                        LocalRefinementMode.Neighborhood,
                        LocalRefinementMode.Compression
                    })
                {
                    if (!options.Mode.HasFlag(mode) || attempts.Count >= options.MaximumCalls)
                        continue;
                    token.ThrowIfCancellationRequested();
                    CoreNestingV2Result? refinedResult = null;
                    int evaluations = 0;
                    bool acceptedAttempt = false;
                    string attemptRejection = "unevaluated";
                    int addedSlots = 0;
                    int repairPasses = 0;
                    if (mode == LocalRefinementMode.Contact)
                    {
                        IReadOnlyList<PlacedPart> suggestions;
                        // A plan with no blockers already carries a placement seed, so the contact
                        // search is skipped and zero evaluations are recorded.
                        if (plan is { Blockers.Length: 0 })
                        {
                            suggestions = new[] { plan.Seed };
                        }
                        else
                        {
                        var contact = ContactPlacementSearch.Suggest(
                            incoming.Candidate.Part,
                            receiver,
                            settings,
                            candidateCentre,
                            new ContactPlacementLimits(
                                MaximumAngles: 4,
                                MaximumEdges: 24,
                                MaximumTrials: 1024,
                                MaximumSuggestions: 4,
                                MaximumInputEdges: 8192),
                            token);
                        evaluations = contact.Statistics.Trials;
                        suggestions = contact.Suggestions;
                        }
                        foreach (var seed in suggestions)
                        {
                            // Each seed is tried on fresh copies: the receiver with the seed
                            // added, and the donor without the moved slot. Kept placements are the
                            // same PlacedPart objects, which the slot lookup relies on.
                            var repairedReceiver = Compact(receiver, _ => true);
                            repairedReceiver.Add(seed);
                            var repairedDonor = Compact(donor, index => index != slot);
                            var candidate = candidateResult with
                            {
                                Sheets = new[] { repairedReceiver, repairedDonor }
                            };
                            // refinedResult ends as the last seed tried, so an unaccepted contact
                            // attempt is still reported as having produced a layout.
                            refinedResult = candidate;
                            if (Accept(candidateResult, candidate))
                            {
                                acceptedAttempt = true;
                                break;
                            }
                        }
                    }
                    else if (mode == LocalRefinementMode.Neighborhood)
                    {
                        var repair = NeighborhoodRepacking.Repack(
                            candidateResult,
                            settings,
                            receiverIndex,
                            slot,
                            candidateCentre,
                            new NeighborhoodRepackingLimits(
                                MaximumTrials: 24000,
                                MaximumStates: 192,
                                BeamWidth: 2,
                                MaximumNeighbors: 6,
                                TrialsPerPlacement: 320),
                            token,
                            plan?.Blockers);
                        refinedResult = repair.BestFeasible;
                        evaluations = repair.Work.Trials;
                        attemptRejection = repair.Work.Reason;
                        if (refinedResult is not null)
                            acceptedAttempt = Accept(candidateResult, refinedResult);
                    }
                    else if (options.ExpandRepairBlockers && plan is not null)
                    {
                        var repair = RepairBlockerExpansion.Repair(
                            candidateResult,
                            settings,
                            receiverIndex,
                            new CompressionGoal(receiver.EffectiveWidth, receiver.EffectiveHeight, slot),
                            plan.Region,
                            token: token);
                        refinedResult = repair.BestFeasible;
                        evaluations = repair.Evaluations;
                        attemptRejection = repair.Reason;
                        addedSlots = repair.AddedSlots.Length;
                        repairPasses = repair.Passes;
                        if (refinedResult is not null)
                            acceptedAttempt = Accept(candidateResult, refinedResult);
                    }
                    else
                    {
                        var repair = CompressionRepair.Repair(
                            candidateResult,
                            settings,
                            receiverIndex,
                            new CompressionGoal(receiver.EffectiveWidth, receiver.EffectiveHeight, slot),
                            new CompressionRepairLimits(
                                MaximumEvaluations: 2000,
                                MaximumIterations: 48,
                                Restarts: 2),
                            token,
                            plan?.Region);
                        refinedResult = repair.BestFeasible;
                        evaluations = repair.Work.Evaluations;
                        attemptRejection = repair.Work.Reason;
                        if (refinedResult is not null)
                            acceptedAttempt = Accept(candidateResult, refinedResult);
                    }

                    // Every non-null refinedResult has been through Accept, so the shared
                    // rejection holds the reason for this candidate. A null result keeps the
                    // search's own reason, or "unevaluated" when the contact search returned no
                    // suggestions.
                    if (refinedResult is not null)
                        attemptRejection = acceptedAttempt ? "accepted" : rejection;
                    attempts.Add(new LocalRefinementAttempt(
                        mode.ToString(),
                        "",
                        donorIndex,
                        receiverIndex,
                        slot,
                        evaluations,
                        refinedResult is not null,
                        acceptedAttempt,
                        attemptRejection,
                        (plan is not null ? plan.Blockers.Length + 1 : 0) + addedSlots,
                        plan?.Kind ?? "none",
                        addedSlots,
                        repairPasses));
                    // After acceptance the next centre finds the slot gone and stops, so the part
                    // moves on and is skipped for the remaining receivers.
                    if (acceptedAttempt)
                        break;
                }
            }
        }

        if (options.Mode.HasFlag(LocalRefinementMode.Compression))
        {
            // The last used sheet is taken from current, so it reflects any donor sheet emptied or
            // changed by accepted moves.
            var last = current.Sheets.Where(sheet => sheet.IsUsed).MaxBy(sheet => sheet.Index);
            if (last is not null && HasBoundedScale(new[] { last }))
                foreach (bool horizontalLimited in new[] { true, false })
                {
                    if (attempts.Count >= options.MaximumCalls)
                        break;
                    last = current.Sheets.Single(sheet => sheet.Index == last.Index);
                    var limited = Replace(current, new[] { last });
                    // One side of the goal shrinks to 85% of the used extent while the other keeps
                    // the full effective size. With MinX 0 and UsedMaxX 2000, the horizontal goal
                    // width is 1700.
                    var goal = new CompressionGoal(
                        horizontalLimited ? (last.UsedMaxX - last.MinX) * 0.85 : last.EffectiveWidth,
                        horizontalLimited ? last.EffectiveHeight : (last.UsedMaxY - last.MinY) * 0.85);
                    // A sheet with no used extent gives a zero goal and is skipped without
                    // spending a call.
                    if (goal.Width <= 0 || goal.Height <= 0)
                        continue;
                    var repair = CompressionRepair.Repair(
                        limited,
                        settings,
                        last.Index,
                        goal,
                        new CompressionRepairLimits(
                            MaximumEvaluations: 2000,
                            MaximumIterations: 48,
                            Restarts: 2),
                        token);
                    bool attemptAccepted = repair.BestFeasible is not null &&
                        Accept(limited, repair.BestFeasible);
                    // These attempts use slot -1 and the same index as donor and receiver, since
                    // no part changes sheets.
                    attempts.Add(new LocalRefinementAttempt(
                        "compression",
                        horizontalLimited ? "horizontal" : "vertical",
                        last.Index,
                        last.Index,
                        -1,
                        repair.Work.Evaluations,
                        repair.BestFeasible is not null,
                        attemptAccepted,
                        repair.BestFeasible is null ? repair.Work.Reason :
                            attemptAccepted ? "accepted" :
                            rejection,
                        0,
                        "none",
                        0,
                        0));
                }
        }
        return Complete();

        IEnumerable<(Point2D Centre, LocalRegionPlan? Plan)> FeasibleCentres(
            SheetInstance sheet,
            PartShape part)
        {
            // Without geometry regions, only the first two heuristic seeds are used and no plan is
            // attached. The iterator is lazy, so the planner runs and the counters grow only as
            // the caller enumerates.
            if (!options.UseGeometryRegions)
                foreach (var seed in Regional(sheet).Take(2))
                    yield return (seed, null);
            else
            {
                var planned = LocalRegionPlanner.Plan(
                    sheet, part, settings,
                    proposalBudget: 384,
                    maxPlans: 2,
                    token);
                regionProposals += planned.Proposals;
                regionChecks += planned.CollisionChecks;
                foreach (var plan in planned.Plans)
                    yield return (plan.Region.Focus, plan);
            }
        }

        bool Accept(
            CoreNestingV2Result before,
            CoreNestingV2Result candidate)
        {
            // The reason is set before each check, so a false return leaves rejection naming the
            // check that failed.
            rejection = "quality_evaluation_limit";
            // At most 16 candidates are evaluated per run. The counter grows before the structural
            // checks, so rejected candidates still use up the budget.
            if (qualityEvaluations >= 16)
                return false;
            qualityEvaluations++;
            rejection = "invalid_reprocessed_layout";
            Dictionary<int, SheetInstance> map = candidate.Sheets.ToDictionary(sheet => sheet.Index);
            // The candidate must contain exactly the same sheet indices as the state it was built
            // from.
            if (map.Count != before.Sheets.Count || before.Sheets.Any(sheet => !map.ContainsKey(sheet.Index)))
                return false;
            if (!NeighborhoodRepacking.Verify(before, candidate))
                return false;
            // Placements already present in the prior state are exempt. Any new placement must
            // have finite coordinates and an angle allowed for its part under these settings.
            HashSet<PlacedPart> originals = before.Sheets.SelectMany(sheet => sheet.Placed).ToHashSet();
            foreach (SheetInstance old in before.Sheets)
            {
                SheetInstance repaired = map[old.Index];
                if (!SameConfiguration(old, repaired) ||
                    repaired.Placed.Any(part => !originals.Contains(part) &&
                        (!double.IsFinite(part.MinX) || !double.IsFinite(part.MinY) || !PolygonNestingEngine.AnglesFor(part.Candidate.Part, settings).Contains(part.Candidate.AngleDegrees))))
                    return false;
            }
            if (!FinalLayoutSafety.Validate(candidate.Sheets, settings).IsSafe)
                return false;
            // Candidate sheets replace the matching sheets of the full incumbent; sheets outside
            // the candidate are kept.
            var decorated = current with
            {
                Sheets = current.Sheets.Select(sheet => map.GetValueOrDefault(sheet.Index, sheet)).ToArray(),
            };
            rejection = "candidate_not_improved";
            if (!CoreNestingV2ConstraintPolicy.CanApplyBalancing(current, decorated) ||
                !CoreNestingV2Quality.IsAcceptablePostImprovement(decorated, current))
                return false;
            // Remain material-aware: do not give up recoverable material when
            // the used-plate count is equal.
            if (decorated.UsedSheetCount == current.UsedSheetCount &&
                decorated.LargestRecoverableRemnantArea + 1e-7 <
                current.LargestRecoverableRemnantArea)
                return false;
            // Committing here is what later re-reads of donor, receiver and last sheet observe.
            current = decorated;
            accepted++;
            return true;
        }

        // Every exit after the timer starts goes through here, including the early unsafe and
        // no-source exits, so timing and the phase summary are recorded even with zero attempts.
        LocalRefinementResult Complete()
        {
            timer.Stop();
            var report = new LocalRefinementReport(
                options, attempts.ToArray(), accepted, timer.Elapsed, qualityEvaluations,
                regionProposals, regionChecks);
            // Refinement time is added to the total, engine and post-improvement durations.
            // Placement diagnostics are dropped once any move is accepted and kept otherwise.
            var final = current with
            {
                TotalElapsed = current.TotalElapsed + timer.Elapsed,
                EngineElapsed = current.EngineElapsed + timer.Elapsed,
                PostImprovementElapsed = current.PostImprovementElapsed + timer.Elapsed,
                PlacementDiagnostics = accepted > 0 ? null : current.PlacementDiagnostics,
                PostImprovementPhaseBreakdown = string.Join("; ",
                    new[]
                    {
                        current.PostImprovementPhaseBreakdown,
                        string.Format(CultureInfo.InvariantCulture,
                            "localRefinement mode={0} calls={1} accepted={2} elapsed={3:F3}s",
                            options.Mode, attempts.Count, accepted, timer.Elapsed.TotalSeconds)
                    }.Where(item => item.Length > 0)),
            };
            return new LocalRefinementResult(final, report);
        }
    }


    /// <summary>
    /// Yields the centres of up to two smallest holes (by bounds area) inside placed parts, then up
    /// to two smallest parts' centres, then the centre of the effective sheet area. Since only two
    /// are taken, a sheet with two holes only offers hole centres, while a sheet with one part and
    /// no holes offers that part's centre and the sheet centre.
    /// </summary>
    private static IEnumerable<Point2D> Regional(SheetInstance sheet)
    {
        foreach (var hole in sheet.Placed.SelectMany(part => part.Holes).OrderBy(hole =>
                     hole.Bounds.Width * hole.Bounds.Height).Take(2))
            yield return new((hole.Bounds.MinX + hole.Bounds.MaxX) / 2d,
                (hole.Bounds.MinY + hole.Bounds.MaxY) / 2d);
        foreach (var part in sheet.Placed.OrderBy(part => part.Area).Take(2))
            yield return new(part.CentreX, part.CentreY);
        yield return new(sheet.MinX + sheet.EffectiveWidth / 2d, sheet.MinY + sheet.EffectiveHeight / 2d);
    }

    /// <summary>
    /// The limits apply to the given sheets combined: at most 64 placements and 8192 outline and
    /// hole vertices in total.
    /// </summary>
    private static bool HasBoundedScale(IEnumerable<SheetInstance> sheets) =>
        sheets.Sum(sheet => sheet.Placed.Count) <= 64 &&
        sheets.Sum(sheet => sheet.Placed.Sum(part => part.Outline.Length + part.Holes.Sum(hole => hole.Points.Length))) <= 8192;

    /// <summary>
    /// Clearing the unplaced list keeps parts outside these sheets out of the local candidate.
    /// </summary>
    private static CoreNestingV2Result Replace(CoreNestingV2Result result, IReadOnlyList<SheetInstance> sheets) =>
        result with { Sheets = sheets, Unplaced = Array.Empty<PartShape>() };

    /// <summary>
    /// Re-adds the placements whose positions pass keep, in their original order, to a clone of the
    /// sheet's stock.
    /// </summary>
    private static SheetInstance Compact(SheetInstance sheet, Func<int, bool> keep)
    {
        var clean = DeferredSheetStock.Clone(sheet);
        for (int i = 0; i < sheet.Placed.Count; i++)
            if (keep(i))
                clean.Add(sheet.Placed[i]);
        return clean;
    }

    /// <summary>
    /// Compares plate geometry, margins, origin, thickness, priority, material, and stock by
    /// reference; the placed parts are not compared.
    /// </summary>
    private static bool SameConfiguration(SheetInstance left, SheetInstance right) =>
        left.Width == right.Width && left.Height == right.Height && left.MarginLeft == right.MarginLeft &&
        left.MarginRight == right.MarginRight && left.MarginTop == right.MarginTop &&
        left.MarginBottom == right.MarginBottom && left.OriginX == right.OriginX &&
        left.OriginY == right.OriginY && left.Thickness == right.Thickness && left.Priority == right.Priority &&
        left.Material == right.Material && ReferenceEquals(left.Stock, right.Stock);

    private sealed record Context(LocalRefinementOptions Options, Action<LocalRefinementReport>? Observer);

    /// <summary>
    /// Disposal is idempotent, so a second Dispose cannot restore a stale context over a newer one.
    /// </summary>
    private sealed class Scope(Action cleanup) : IDisposable
    {
        private bool disposed;
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                cleanup();
            }
        }
    }
}
