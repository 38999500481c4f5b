/*
 * Builds a layout by first reserving fixed host-and-filler groups on sheets and then nesting every
 * other copy around them. Nest rejects unsupported batches, collects each host/filler pair that
 * has prepared fits, and allocates assignments. For each root host it lays out the whole
 * assignment tree at fixed offsets and hands it to TryOpenPocket, trying used sheets before fresh
 * ones; the updated sheet replaces its entry in the shared deferred list. The remaining copies go
 * to the engine on those sheets. The result must still hold every reservation, pass layout safety,
 * and match the input part counts and stock before metrics are attached.
 */
using System.Diagnostics;
using System.Text.Json;
using RalveTo.Core;

namespace RalveTo.Nesting;

static class PocketReservationConstruction
{
    /// <summary>
    /// Slack allowed when comparing coordinates with sheet bounds, so a value up to 1e-7 past an
    /// edge still counts as inside.
    /// </summary>
    const double Tolerance = 1e-7;

    internal static CoreNestingV2ProductionExecution Nest(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Quantities are summed as long so large counts cannot overflow before the 256-copy check;
        // a batch with more than one distinct Priority value, or any sheet with Stock set, is also
        // refused.
        if (parts.Count > 40 || parts.Sum(static part =>(long)part.Quantity) > 256 ||
            parts.Any(static part => part.Quantity < 0 || part.IsOptional || part.PlusTolerance != 0 || part.MinusTolerance != 0 || part.PriorityGroup.Length > 0) ||
            parts.Select(static part =>part.Priority).Distinct().Count() > 1 ||
            sheets.Any(static sheet => sheet.Stock != null))
        {
            throw new NotSupportedException("Pocket-first placement requires an unconstrained same-priority non-negative batch within the measured size envelope.");
        }

        var total = Stopwatch.StartNew();
        var preparedPairs = new List<PreparedHostFillerPair>();
        // Every ordered pair is considered, including a part with itself, so a part can be both
        // host and filler of its own kind.
        for (var host = 0; host < parts.Count; host++)
        {
            for (var filler = 0; filler < parts.Count; filler++)
            {
                // A part paired with itself needs at least two copies, since one copy cannot be
                // its own filler.
                if ((host == filler && parts[host].Quantity < 2) || parts[host].Priority != parts[filler].Priority) continue;
                var fitList = HostFillerFitPreparation.Find(parts[host], parts[filler], settings, cancellationToken);
                // Pairs with no prepared fit are dropped, so the allocator only sees pairs that
                // can actually nest.
                if (fitList.Count > 0) preparedPairs.Add(new PreparedHostFillerPair(host, filler, fitList));
            }
        }
        var allocation = HostFillerAllocation.Allocate(parts, settings, preparedPairs, cancellationToken: cancellationToken);
        // Captured before any group is placed, so the later EngineElapsed covers both pocket
        // placement and the engine run.
        var reservationTime = total.Elapsed;
        // Disposed in the finally block, so it ends even when a group cannot be placed or a check
        // throws.
        var researchDisposable = PocketReservationResearch.Begin(false);
        try
        {
            // With nothing allocated there is nothing to reserve, and the original inputs go
            // unchanged to the production pipeline.
            if (allocation.Assignments.Count == 0)
            {
                var empty = CoreNestingV2ProductionPipeline.Nest(parts, sheets, settings, cancellationToken,
                    false, true, NestingPerformanceMode.Normal, CoreNestingV2LargeJobMode.Automatic, null);
                return empty;
            }
            // One single-quantity shape per copy, keyed by part and copy index; a part with
            // quantity 3 yields keys (p,0), (p,1) and (p,2).
            var copies = new Dictionary<FitOrderCopy, PartShape>();
            for (var part = 0; part < parts.Count; part++)
            {
                for (var copy = 0; copy < parts[part].Quantity; copy++) copies.Add(new FitOrderCopy(part, copy), parts[part].With(quantity: 1));
            }

            // Maps each host copy to all assignments in which it hosts a filler.
            var children = allocation.Assignments.GroupBy(static assignment =>assignment.Host)
                .ToDictionary(static group => group.Key,
                    static group => group.ToArray());
            var fillers = allocation.Assignments.Select(static assignment =>assignment.Filler)
                .ToHashSet();
            // Roots are hosts that are not fillers elsewhere, so each tree is placed once from its
            // top; ties in priority and area fall back to indices, which keeps the order
            // deterministic.
            var roots = children.Keys.Where(root => !fillers.Contains(root)).OrderByDescending(identity =>copies[identity].Priority).ThenByDescending(identity =>copies[identity].Area).ThenBy(static identity => identity.PartIndex).ThenBy(static identity =>identity.CopyIndex).ToArray();
            var deferred = DeferredSheetStock.CreateCandidates(sheets, settings);
            var pockets = new Dictionary<int, List<PlacedPart[]>>();
            var consumed = new HashSet<FitOrderCopy>();
            var budget = new Budget();
            int stockClosedGroups = 0, changedAlternatives = 0, recoveredNeighbours = 0;
            foreach (var root in roots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var identities = new List<FitOrderCopy>();
                var members = new List<PlacedPart>();
                // Places a copy, then recursively places each child at the parent's offset plus
                // the fit offset, depth first, so identities and members share one order.
                void Add(FitOrderCopy part, double angle, double x, double y)
                {
                    identities.Add(part);
                    members.Add(PlacedPart.Create(Candidate.Create(copies[part], angle), x, y));
                    if (!children.TryGetValue(part, out var childAssignments)) return;
                    foreach (var child in childAssignments)
                    {
                        // A fit's offset is valid only for the host angle it was prepared at; a
                        // mismatch would place the filler at a wrong position.
                        if (child.Fit.HostAngleDegrees != angle) throw new InvalidOperationException("The structural allocation angle differs from its prepared fit.");
                        Add(child.Filler, child.Fit.FillerAngleDegrees,
                            x + child.Fit.X, y + child.Fit.Y);
                    }
                }
                // The root sits at the origin with its first child's host angle; TryAddPocket
                // later moves the whole group as a rigid block.
                Add(root, children[root][0].Fit.HostAngleDegrees, 0, 0);
                // The allocated geometry is always the first variant, so it is tried before any
                // alternative.
                var variants = new List<Variant>{new(members.ToArray())};
                // Only a lone host with one filler gets alternatives: up to 31 other prepared fits
                // for the same part pair, flagged Alternative.
                if (identities.Count == 2)
                {
                    var edge = children[root][0];
                    // Single holds because preparedPairs has at most one entry per ordered
                    // host/filler index pair, and this pair produced the assignment.
                    var replacementFits = preparedPairs.Single(pair =>pair.HostIndex == root.PartIndex && pair.FillerIndex == edge.Filler.PartIndex)
                        .Fits.Where(fit =>fit != edge.Fit).Take(31);
                    variants.AddRange(replacementFits.Select(fit =>new Variant(
                        new[]
                        {
                            PlacedPart.Create(Candidate.Create(copies[root], fit.HostAngleDegrees), 0, 0),
                            PlacedPart.Create(Candidate.Create(copies[edge.Filler], fit.FillerAngleDegrees), fit.X, fit.Y)
                        },
                        true)));
                }
                Transaction? transaction = null;
                // The first pass tries used sheets with the run-wide budget and neighbour repair;
                // the second tries fresh sheets without repair, each under a new budget.
                foreach (var usedPreference in new[] { true, false })
                {
                    // Higher-priority sheets are tried first, then lower indices.
                    foreach (var candidateSheet in deferred.Where(sheet => sheet.IsUsed == usedPreference).OrderByDescending(static sheet => sheet.Priority).ThenBy(static sheet => sheet.Index))
                    {
                        try
                        {
                            transaction = TryOpenPocket(candidateSheet, variants,
                                pockets.GetValueOrDefault(candidateSheet.Index) ?? new(), settings, usedPreference ? budget : new Budget(),
                                cancellationToken, usedPreference);
                        }
                        catch (BudgetExhaustedException) when (usedPreference)
                        {
                            // Budget exhaustion ends the used-sheet pass only; the exception
                            // filter lets the same exception propagate from a fresh-sheet attempt.
                            break;
                        }
                        if (transaction != null) break;
                    }
                    if (transaction != null) break;
                }
                // Every allocated group must be reserved; no group is split or left to the engine.
                if (transaction == null) throw new InvalidOperationException("Pocket-first construction could not fit a required host and filler group in the available sheet inventory.");
                var sheetIndex = transaction.Sheet.Index;
                // The sheet returned by the transaction replaces the one in the deferred list, so
                // later groups see this placement; Reify then runs on the whole list after every
                // group.
                deferred[deferred.FindIndex(sheet =>sheet.Index == sheetIndex)] = transaction.Sheet;
                if (!pockets.TryGetValue(sheetIndex, out var openedPockets))
                    pockets.Add(sheetIndex, openedPockets = new());
                // When a neighbour was moved, its old placement is swapped for the new one, so
                // later repairs on this sheet use current positions.
                if (transaction.RemovedNeighbour != null)
                {
                    openedPockets.Remove(transaction.RemovedNeighbour);
                    openedPockets.Add(transaction.MovedNeighbour!);
                    recoveredNeighbours++;
                }
                openedPockets.Add(transaction.Added);
                foreach (var identity in identities) consumed.Add(identity);
                // Counts the fillers placed in this group, since identities includes the root.
                stockClosedGroups += identities.Count - 1;
                if (transaction.Alternative) changedAlternatives++;
                DeferredSheetStock.Reify(deferred);
            }

            // Copies that were not part of any reserved group.
            var remaining = copies.Where(pair => !consumed.Contains(pair.Key)).Select(static pair =>pair.Value).ToArray();
            // This same options object is returned with the execution.
            var profile = new CoreNestingV2SearchOptions(false, 1, 12345, null,
                false, null, 3, 1, true, false, null, false,
                false, true, settings.UsePartPairing, null, false, false, false, false, null, false, null,
                false, false, null, false, null,
                false, false, null,
                CoreNestingV2WorkloadProfile.Balanced, 100, 100, 100, null,
                null, null, false, false, false,
                CoreNestingV2LocalPlacementStrategies.None, CoreNestingV2LocalPlacementStrategies.None,
                false, false, false, false);
            CoreNestingV2Result result;
            // When every copy was reserved, the engine is skipped and the deferred sheets become
            // the result directly, with zero counters.
            if (remaining.Length == 0)
            {
                result = new CoreNestingV2Result(deferred,
                Array.Empty<PartShape>(), total.Elapsed, total.Elapsed, 0, 0, 0,
                new GeometryCacheProfile(default, default, default,
                    default));
            }
            else
            {
                var engine = new CoreNestingV2Engine(true, profile);
                result = engine.Nest(remaining, deferred,
                    settings, cancellationToken, false, null, false);
            }

            // Each reserved placement must appear on the result sheet with the same index, with
            // the same candidate and exactly equal MinX and MinY.
            foreach (var sheet in deferred)
            {
                foreach (var placed in sheet.Placed)
                {
                    if (!result.Sheets.Any(candidate => candidate.Index == sheet.Index && candidate.Placed.Any(item => item.Candidate == placed.Candidate && item.MinX == placed.MinX && item.MinY == placed.MinY)))
                        throw new InvalidOperationException("Pocket-first construction changed a mutable reservation after its construction geometry was checked.");
                }
            }
            var finalSafety = FinalLayoutSafety.Validate(result.Sheets, settings);
            if (!finalSafety.IsSafe ||
                !StockAndRequiredPartsAreValid(copies.Values, sheets,
                    result, settings))
                throw new InvalidOperationException("Pocket-first reservation construction discarded part identity or exceeded stock/capacity.");
            total.Stop();
            // EngineElapsed is total minus reservation time; a 5 s run with 2 s of reservation
            // reports 3 s.
            var hybrid = result with { TotalElapsed = total.Elapsed, EngineElapsed = total.Elapsed - reservationTime,
            PocketReservations = new PocketReservationMetrics(allocation.Assignments.Count, stockClosedGroups,
                allocation.EligibleFillerCount, changedAlternatives,
                recoveredNeighbours, budget.Checks,
                reservationTime.TotalSeconds, total.Elapsed.TotalSeconds - reservationTime.TotalSeconds) };
            result = hybrid;
            // Reports the reservation time and the input part count; the other counters are zero.
            var metrics = new CoreNestingV2PreprocessingMetrics(
                reservationTime, parts.Count, 0, 0, 0, 0, 0, false, 0, 0, 0);
            var execution = new CoreNestingV2ProductionExecution(result,
                metrics, profile, null);
            return execution;
        }
        finally
        {
            researchDisposable?.Dispose();
        }
    }

    /// <summary>
    /// A rigid group layout relative to the origin; Alternative marks a replacement fit for the
    /// allocated one.
    /// </summary>
    internal sealed record Variant(PlacedPart[] Members, bool Alternative = false);
    /// <summary>
    /// Sheet is the new sheet state and Added the group's placement; RemovedNeighbour and
    /// MovedNeighbour are the old and new placements of a moved pocket and are either both null or
    /// both set.
    /// </summary>
    internal sealed record Transaction(SheetInstance Sheet, PlacedPart[] Added,
        PlacedPart[]? RemovedNeighbour, PlacedPart[]? MovedNeighbour,
        bool Alternative);

    /// <summary>
    /// Caps the placement attempts made across all groups in one run at 200,000 by default;
    /// reaching it throws instead of returning null, so an over-long search on used sheets moves
    /// the group on to fresh sheets, each tried under its own budget.
    /// </summary>
    internal sealed class Budget(long maximum = 200_000)
    {
        public long Checks { get; private set; }

        /// <summary>
        /// Charges one attempt: with the default maximum the 200,001st call throws, so Checks never
        /// exceeds the maximum.
        /// </summary>
        public void Require(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Checks >= maximum)
                throw new BudgetExhaustedException("Pocket neighbour repair exceeded its bounded geometry budget.");
            Checks++;
        }
    }

    /// <summary>
    /// A private type, so the catch in Nest only matches budget exhaustion and not other
    /// InvalidOperationExceptions.
    /// </summary>
    private sealed class BudgetExhaustedException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Tries each variant directly first. If none fits and repair is allowed, it takes the last
    /// eight pockets on the sheet, newest first. It lifts one out, places the group, and then
    /// re-places the lifted pocket anywhere that fits. The repair is accepted only if the whole
    /// sheet validates as safe.
    /// </summary>
    internal static Transaction? TryOpenPocket(SheetInstance original, IReadOnlyList<Variant> variants, IReadOnlyList<PlacedPart[]> previousPockets, NestingSettings settings, Budget budget, CancellationToken cancellationToken = default, bool repairNeighbours = true)
    {
        // Placement on this sheet uses settings adjusted for the sheet's cutting tool.
        settings = original.ApplyCuttingTool(settings);
        foreach (var variant in variants)
        {
            var direct = TryAddPocket(original, variant.Members, settings, budget, cancellationToken);
            if (direct is { } directResult) return new Transaction(directResult.Sheet, directResult.Added, null, null, variant.Alternative);
        }
        if (!repairNeighbours) return null;
        foreach (var neighbour in previousPockets.TakeLast(8).Reverse())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reference equality keeps identical-valued parts in other pockets from being left out
            // by mistake.
            var removed = neighbour.ToHashSet(ReferenceEqualityComparer.Instance);
            // A neighbour must be non-empty and still be on the sheet; otherwise the pockets list
            // no longer matches the sheet.
            if (neighbour.Length == 0 || neighbour.Any(item => !original.Placed.Contains(item)))
                throw new ArgumentException("A located pocket neighbour is invalid.");
            // base_ ends up with every placed item except the neighbour's parts.
            var base_ = DeferredSheetStock.Clone(original);
            foreach (var item in original.Placed.Where(item => !removed.Contains(item))) base_.Add(item);
            foreach (var variant in variants)
            {
                var movedBase = TryAddPocket(base_, variant.Members, settings, budget, cancellationToken);
                if (movedBase is not { } withVariant) continue;
                var repaired = TryAddPocket(withVariant.Sheet, neighbour, settings, budget, cancellationToken);
                if (repaired is { } withRepair && FinalLayoutSafety.Validate(new[] { withRepair.Sheet }, settings).IsSafe)
                    return new Transaction(withRepair.Sheet, withVariant.Added, neighbour, withRepair.Added, variant.Alternative);
            }
        }
        return null;
    }

    static (SheetInstance Sheet, PlacedPart[] Added)? TryAddPocket(SheetInstance sheet, PlacedPart[] members, NestingSettings settings, Budget budget, CancellationToken cancellationToken)
    {
        // The group is placed as one block; if the sheet refuses any member's part, the whole
        // group is rejected.
        if (members.Length == 0 || members.Any(item => !sheet.Accepts(item.Candidate.Part))) return null;
        // The group's bounding-box minimum corner is the point that is moved to each candidate x,
        // y.
        var registrationMinimumX = members.Min(static item => item.MinX);
        var registrationMinimumY = members.Min(static item => item.MinY);
        var minimumX = sheet.MinX;
        // Largest corner x that keeps the group inside the sheet: with MinX 0, width 100 and
        // members spanning 10 to 40, the span is 30 and maximumX is 70.
        var maximumX = sheet.MinX + sheet.EffectiveWidth - (members.Max(static item => item.MaxX) - registrationMinimumX);
        var minimumY = sheet.MinY;
        var maximumY = sheet.MinY + sheet.EffectiveHeight - (members.Max(static item => item.MaxY) - registrationMinimumY);
        // A group wider or taller than the usable area cannot fit anywhere.
        if (maximumX < minimumX - Tolerance ||
            maximumY < minimumY - Tolerance) return null;

        var gap = PolygonNestingEngine.SearchGap(settings);
        var marginX = new SortedSet<double> { minimumX, maximumX };
        var marginY = new SortedSet<double> { minimumY, maximumY };
        // Candidate corners put some member exactly one gap beyond an edge of an existing part;
        // only the first 128 placed parts contribute, which bounds the set size.
        foreach (var existing in sheet.Placed.Take(128))
        {
            foreach (var candidate in members)
            {
                marginX.Add(existing.MaxX + gap - (candidate.MinX - registrationMinimumX));
                marginX.Add(existing.MinX - gap - (candidate.MaxX - registrationMinimumX));
                marginY.Add(existing.MaxY + gap - (candidate.MinY - registrationMinimumY));
                marginY.Add(existing.MinY - gap - (candidate.MaxY - registrationMinimumY));
            }
        }
        (SheetInstance Sheet, PlacedPart[] Added)? Place(double x, double y)
        {
            // Each attempted position costs one budget check, whether it succeeds or not.
            budget.Require(cancellationToken);
            var translated = members.Select(item => PlacedPart.Create(item.Candidate,
                x + item.MinX - registrationMinimumX,
                y + item.MinY - registrationMinimumY)).ToArray();
            for (var index = 0; index < translated.Length; index++)
            {
                var item = translated[index];
                // Any member outside the sheet by more than Tolerance rejects the position.
                if (item.MinX < sheet.MinX - Tolerance || item.MinY < sheet.MinY - Tolerance || item.MaxX > sheet.MinX + sheet.EffectiveWidth + Tolerance || item.MaxY > sheet.MinY + sheet.EffectiveHeight + Tolerance) return null;
                // Clashes are tested both ways, against the sheet's parts and against earlier
                // members of the same group, so the group cannot overlap itself after being moved.
                foreach (var existing in sheet.Placed.Concat(translated.Take(index)))
                    if (Collision.Clash(item.Candidate, item.MinX, item.MinY, existing, gap, settings.AllowHoleNesting) ||
                        Collision.Clash(existing.Candidate, existing.MinX, existing.MinY, item, gap, settings.AllowHoleNesting)) return null;
            }
            // A new sheet is built from the old parts plus the group, so the input sheet is left
            // as it was on every path.
            var result = DeferredSheetStock.Clone(sheet);
            foreach (var placed in sheet.Placed) result.Add(placed);
            foreach (var placed in translated) result.Add(placed);
            return (result, translated);
        }
        // SortedSet gives ascending, de-duplicated values; y is the outer loop, so the lowest row
        // is tried first, and each axis is capped at 128 values.
        foreach (var y in marginY.Where(value => value >= sheet.MinY && value <= maximumY + Tolerance).Take(128))
            foreach (var x in marginX.Where(value => value >= sheet.MinX && value <= maximumX + Tolerance).Take(128))
                if (Place(x, y) is { } accepted) return accepted;

        // A fallback scan from the sheet's corner, at least 1 unit apart; a GridStep of 0.5 scans
        // at pitch 1.
        var functioningPitch = Math.Max(1d, settings.GridStep);
        for (var y = sheet.MinY; y <= maximumY + Tolerance; y += functioningPitch)
            for (var x = sheet.MinX; x <= maximumX + Tolerance; x += functioningPitch)
                if (Place(x, y) is { } placed) return placed;
        return null;
    }

    /// <summary>
    /// Two parts count as the same inventory item when these serialized fields match; quantity is
    /// not among them, so a single-quantity copy keeps its source's identity.
    /// </summary>
    internal static string GetInventoryIdentity(PartShape part) =>
        JsonSerializer.Serialize(new PocketInventoryIdentity(
            part.Id, part.GeometryVersion, part.Material, part.Thickness,
            part.Priority, part.GrainLocked, part.IsOptional,
            part.ToleranceCopyKind, part.PriorityGroup, part.GroupingMode,
            part.GroupWasteAllowancePercent),
            PocketInventoryJsonContext.Default.PocketInventoryIdentity);

    private static bool StockAndRequiredPartsAreValid(
        IEnumerable<PartShape> input,
        IReadOnlyList<SheetDefinition> sheets,
        CoreNestingV2Result result,
        NestingSettings settings)
    {
        // Required multiset of part identities from the input copies.
        var expected = input.GroupBy(GetInventoryIdentity).ToDictionary(static group => group.Key, static group =>group.Count());
        // Placed and unplaced parts together must reproduce that multiset, so no copy is lost or
        // duplicated.
        var actual = result.Sheets.SelectMany(static sheet => sheet.Placed).Select(static placed =>placed.Candidate.Part)
            .Concat(result.Unplaced).GroupBy(GetInventoryIdentity)
            .ToDictionary(static group => group.Key, static group => group.Count());
        // Equal key counts plus every expected key matching in count means the two multisets are
        // identical.
        if (expected.Count != actual.Count || !expected.All(pair => actual.GetValueOrDefault(pair.Key) == pair.Value))
            return false;
        // Every placement needs finite coordinates and an angle compatible with its part's
        // rotation rules.
        if (result.Sheets.SelectMany(static sheet => sheet.Placed).Any(placed =>
            !double.IsFinite(placed.MinX) || !double.IsFinite(placed.MinY) ||
            !CoreNestingV2ComplementaryPairs.CompatibleAngle(placed.Candidate.Part, placed.Candidate.AngleDegrees, settings)))
            return false;
        if (result.Sheets.Select(static sheet => sheet.Index).Distinct().Count() != result.Sheets.Count ||
            result.UsedSheetCount > settings.MaxSheetInstances) return false;
        // Sheet definitions that differ only in quantity are merged: two such entries with
        // quantities 2 and 3 make 5 available.
        var available = sheets
            .GroupBy(static sheet => sheet with { Quantity = 1 })
            .ToDictionary(static group => group.Key, static group =>group.Sum(static sheet => (long)sheet.Quantity));
        // Used result sheets are rebuilt as quantity-1 definitions to match those keys; each kind
        // may be used at most as often as it is available, and a kind absent from the input allows
        // zero.
        return result.Sheets.Where(static sheet => sheet.IsUsed).GroupBy(static sheet => new SheetDefinition(sheet.Width, sheet.Height, 1, sheet.Priority, sheet.Thickness, sheet.Material, sheet.Stock, sheet.CuttingToolDiameter))
            .All(group => group.LongCount() <= available.GetValueOrDefault(group.Key));
    }
}
