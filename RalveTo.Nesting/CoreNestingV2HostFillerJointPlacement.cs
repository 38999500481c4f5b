/*
 * Tries to improve a finished nest by locking parts into the holes of other parts. Copies that the
 * allocator pairs as host and hole filler are fused into rigid, grain-locked assemblies. The
 * assemblies are packed by a strip solver when not every copy belongs to one, and otherwise by a
 * nested engine run plus an optional strip pass. Each packed assembly is then expanded back into
 * its member parts, and in the strip case leftover parts are nested around them. The candidate
 * must pass multiset, constraint, safety and hole-report or quality checks, and each returning
 * exit after the stopwatch starts goes through Finish, which stamps metrics, workload and timing
 * onto the returned result.
 */
using System.Diagnostics;
using RalveTo.Core;
using RalveTo.Nesting.Text;

namespace RalveTo.Nesting;

internal static class CoreNestingV2HostFillerJointPlacement
{
    /// <summary>
    /// Returns current unchanged, with no metrics, when a gate before the stopwatch fails; every
    /// later return carries host/filler metrics built by Finish. Exceptions from the assembly walk
    /// and from ExpandSheet are not caught here.
    /// </summary>
    internal static CoreNestingV2Result Improve(
        CoreNestingV2Result current,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken token,
        bool? enabledOverride = null,
        bool? enabledAt90Override = null,
        bool? assemblyStripsOverride = null)
    {
        token.ThrowIfCancellationRequested();
        // A null override leaves the lifted negation null, so the experiment switch decides; an
        // explicit true or false wins over it. The pass also needs hole nesting, an angle step in
        // (0, 90] and nothing unplaced.
        if ((!enabledOverride ?? !RotationExperimentSwitches.HostFillerJointPlacement) ||
            !settings.AllowHoleNesting ||
            settings.AngleStepDegrees <= 0 ||
            settings.AngleStepDegrees > 90 ||
            current.Unplaced.Count != 0)
        {
            return current;
        }

        // A 90-degree step needs its own opt-in, from the override or the switch.
        if (settings.AngleStepDegrees == 90 &&
            !(enabledAt90Override ?? RotationExperimentSwitches.HostFillerJointPlacementAt90Degrees))
        {
            return current;
        }

        // Exhaustive assembly lets the pass go on with a partial host/filler partition, skips the
        // already-optimal exit, and adds strip passes.
        var exhaustiveAssembly = assemblyStripsOverride ?? RotationExperimentSwitches.HostFillerAssemblyStrips;
        // Copies are collected in sheet-index order, which fixes each copy's position inside its
        // group below.
        var placed = current.Sheets
            .OrderBy(static sheet => sheet.Index)
            .SelectMany(static sheet => sheet.Placed)
            .ToArray();
        // Empty layouts, layouts over 2,000 parts, and any optional or toleranced part end the
        // pass before timing starts.
        if (placed.Length == 0 || placed.Length > 2_000 ||
            placed.Any(static part => part.Candidate.Part.IsOptional ||
                                      part.Candidate.Part.PlusTolerance != 0 ||
                                      part.Candidate.Part.MinusTolerance != 0))
        {
            return current;
        }

        var clock = Stopwatch.StartNew();
        CoreNestingV2WorkloadSnapshot extraWork = CoreNestingV2WorkloadSnapshot.Empty;
        AssemblyStripPlacementMetrics? stripMetrics = null;
        // Copies that share geometry, holes, grain lock, thickness, material, priority and
        // grouping form one group. A group's position is the PartIndex, and a copy's position
        // within it is the CopyIndex of the FitOrderCopy keys used below.
        var groups = placed
            .GroupBy(static part => (
                part.Candidate.Part.GeometryVersion,
                part.Candidate.Part.Outline,
                part.Candidate.Part.Holes,
                part.Candidate.Part.GrainLocked,
                part.Candidate.Part.Thickness,
                part.Candidate.Part.MaterialKey,
                part.Candidate.Part.Priority,
                part.Candidate.Part.PriorityGroup,
                part.Candidate.Part.GroupingMode))
            .Select(static group => group.ToArray())
            .ToArray();
        // More than 32 groups, or no group whose first copy has holes, leaves nothing to fill.
        if (groups.Length > 32 || !groups.Any(static group => group[0].Holes.Length != 0))
            return current;
        // One representative per group, with quantity set to the group's copy count, is what the
        // allocator and the hole report see.
        var representatives = groups.Select(static group =>
            group[0].Candidate.Part.With(quantity: group.Length)).ToArray();

        HostFillerAllocationResult allocation;
        try
        {
            allocation = HostFillerAllocation.Allocate(representatives, settings, token);
        }
        catch (InvalidOperationException)
        {
            // An allocation failure becomes a rejection instead of propagating.
            return Finish(current, CoreNestingV2Strings.RejectedInvalidPlacements);
        }
        // Only hole fits are kept; any other pocket kind makes the partition incomplete below.
        var assignments = allocation.Assignments.Where(static assignment => assignment.Fit.Kind == FitPocketKind.Hole).ToArray();
        var fillerIds = assignments.SelectMany(static assignment => new[] { assignment.Host, assignment.Filler }).ToHashSet();
        // Complete means every placed copy is a host or filler, no eligible copy was left out, and
        // the hole filter dropped nothing. Example: 10 copies whose 4 hole assignments cover 8
        // distinct copies is incomplete.
        var partitionIsComplete = fillerIds.Count == placed.Length &&
                                 allocation.UnassignedEligibleCopies.Count == 0 &&
                                 assignments.Length == allocation.Assignments.Count;
        if (assignments.Length == 0 || (!partitionIsComplete && !exhaustiveAssembly))
        {
            return Finish(current, CoreNestingV2Strings.RejectedNoHostFillerComplement,
                allocation.Assignments.Count, 0, 0);
        }

        // The baseline InsideSmallest on the current sheets is the figure the candidate must beat.
        var baseline = HostFillerHoleReport.Evaluate(representatives, current.Sheets, settings, token);
        if (baseline.GoalMet && !exhaustiveAssembly)
        {
            return Finish(current, CoreNestingV2Strings.RejectedAlreadyOptimal,
                allocation.Assignments.Count, baseline.InsideSmallest, baseline.InsideSmallest);
        }

        // byHost maps each host copy to its fills. Hosts that are never fillers start a tree,
        // ordered by part then copy index, so assembly numbering is deterministic.
        var byHost = assignments.GroupBy(static assignment => assignment.Host)
            .ToDictionary(static group => group.Key, static group => group.ToArray());
        var fillers = assignments.Select(static assignment => assignment.Filler).ToHashSet();
        var rootHosts = byHost.Keys
            .Where(host => !fillers.Contains(host))
            .OrderBy(static host => host.PartIndex)
            .ThenBy(static host => host.CopyIndex)
            .ToArray();
        var assemblies = new List<PartShape>(rootHosts.Length);
        // Keyed by the outline array itself, which compares by reference, so ExpandSheet finds a
        // payload only through the same instance that assembly.Outline returned here.
        var payloads = new Dictionary<Point2D[], (Point2D Origin, PlacedPart[] Members)>();
        // Shared across all trees, so a copy reached twice, within one tree or across two, throws
        // in Add.
        var visited = new HashSet<FitOrderCopy>();
        foreach (var host in rootHosts)
        {
            var members = new List<PlacedPart>();
            // The root sits at the local origin, at the angle its first fit was computed for.
            Add(host, byHost[host][0].Fit.HostAngleDegrees, 0, 0);
            var outline = GeometryMath.ConvexHull(members.SelectMany(static part => part.Outline).ToArray());
            var bounds = GeometryMath.Bounds(outline);
            // With an incomplete partition, the hull is replaced by its bounding rectangle, and
            // that is what the strip solver receives.
            if (!partitionIsComplete)
            {
                outline =
                [
                    new Point2D(bounds.MinX, bounds.MinY),
                    new Point2D(bounds.MaxX, bounds.MinY),
                    new Point2D(bounds.MaxX, bounds.MaxY),
                    new Point2D(bounds.MinX, bounds.MaxY)
                ];
            }

            // Thickness and material come from the root copy, and priority is the highest among
            // the members. The shape is grain locked, and ExpandSheet throws for any assembly
            // placed at a nonzero angle.
            var source = groups[host.PartIndex][host.CopyIndex].Candidate.Part;
            var assembly = PartShape.Create(
                $"{CoreNestingV2Strings.HostFillerAssemblyPrefix}{assemblies.Count}",
                outline,
                null,
                quantity: 1,
                priority: members.Max(static part => part.Candidate.Part.Priority),
                grainLocked: true,
                thickness: source.Thickness,
                material: source.Material);
            assemblies.Add(assembly);
            // Origin is the assembly's lower-left bounds corner in local coordinates, and
            // ExpandSheet measures member offsets from it.
            payloads.Add(assembly.Outline, (new Point2D(bounds.MinX, bounds.MinY), members.ToArray()));

            // Depth-first walk that places a copy at the given rotation and local origin, then
            // recurses into each fill with the fit offset added. Offsets therefore accumulate down
            // a chain: a host at (0,0), a filler fit at (5,3) and its own filler fit at (1,1)
            // lands at (6,4).
            void Add(FitOrderCopy node, double rotation, double originX, double originY)
            {
                token.ThrowIfCancellationRequested();
                // A repeat visit means the assignments form a cycle or share a copy, and it throws
                // rather than rejecting.
                if (!visited.Add(node))
                    throw new InvalidOperationException(CoreNestingV2Strings.RecursiveHostFillerAssignment);
                var source = groups[node.PartIndex][node.CopyIndex].Candidate.Part;
                members.Add(PlacedPart.Create(Candidate.Create(source, rotation), originX, originY));
                if (!byHost.TryGetValue(node, out var children))
                    return;
                foreach (var child in children)
                {
                    // Each fit must have been computed for the rotation this host actually has,
                    // within 1e-7 degrees.
                    if (Math.Abs(child.Fit.HostAngleDegrees - rotation) > 1e-7)
                        throw new InvalidOperationException(CoreNestingV2Strings.HostFillerRotationMismatch);
                    Add(child.Filler, child.Fit.FillerAngleDegrees,
                        originX + child.Fit.X, originY + child.Fit.Y);
                }
            }
        }

        // Copies in chains that no root reaches, such as a pure cycle, leave visited smaller than
        // fillerIds.
        if (visited.Count != fillerIds.Count)
            return Finish(current, CoreNestingV2Strings.RejectedIncompleteAssembly, allocation.Assignments.Count, baseline.InsideSmallest);

        // These are copies outside every assembly, each as a part of quantity 1; the list is empty
        // when the partition is complete.
        var fillerParts = groups.SelectMany(Primitive).ToArray();
        // Assemblies are packed with a zero angle step, with import alignment and part pairing
        // switched off.
        var frozenSettings = settings with { AngleStepDegrees = 0, UseImportAlignment = false, UsePartPairing = false };
        // The inner search configuration is fixed; only the resolved resource decision comes from
        // the caller's options.
        var innerOptions = new CoreNestingV2SearchOptions(
            false, 1, 12_345, null, false, null, 3, 1, true, false, null,
            false, false, true, false, null,
            false, false, false, false, null,
            false, null, false, false, null, false, null,
            false, false, null,
            CoreNestingV2WorkloadProfile.Balanced, 100, 100, 100, null, null,
            options.ResolvedResourceDecision,
            false, false, false,
            CoreNestingV2LocalPlacementStrategies.None,
            CoreNestingV2LocalPlacementStrategies.None,
            false, false, false, false);
        CoreNestingV2Result optimized;
        if (!partitionIsComplete)
        {
            // The strip solver places the rectangular assemblies at angle 0 against the current
            // sheets and sheet count. A null sheet set rejects with the solver's reason.
            var strip = CoreNestingV2AssemblyStripPacking.Solve(
                assemblies.Select(static assembly => Candidate.Create(assembly, 0)).ToArray(),
                current.Sheets,
                current.UsedSheetCount,
                frozenSettings,
                token);
            stripMetrics = new AssemblyStripPlacementMetrics(
                true, assemblies.Count, fillerParts.Length, strip.SearchNodes, strip.Reason);
            extraWork = extraWork
                .Add(CoreNestingV2WorkUnit.HostFillerJointAssembly, assemblies.Count)
                .Add(CoreNestingV2WorkUnit.HostFillerStripAttempt, 1)
                .Add(CoreNestingV2WorkUnit.HostFillerStripSearchNode, strip.SearchNodes);
            if (strip.Sheets == null)
                return Finish(current, CoreNestingV2Strings.AssemblyStripRejectedPrefix + strip.Reason,
                    assignments.Length, baseline.InsideSmallest);
            extraWork = extraWork.Add(CoreNestingV2WorkUnit.HostFillerStripAccepted, 1);
            optimized = current with { Sheets = strip.Sheets, UseVerifiedRemnantMetrics = false };
        }
        else
        {
        // A fresh engine nests the assemblies on clones of the current sheets, and its workload
        // replaces extraWork.
        optimized = new CoreNestingV2Engine(
            useNfpCandidateSearch: true,
            searchOptions: innerOptions)
            .Nest(assemblies, current.Sheets.Select(DeferredSheetStock.Clone).ToArray(),
                  frozenSettings, token);
            extraWork = optimized.Workload.Add(CoreNestingV2WorkUnit.HostFillerJointAssembly, assemblies.Count);
        }
        if (optimized.Unplaced.Count != 0)
            return Finish(current, CoreNestingV2Strings.RejectedAssemblyPackFailed,
                allocation.Assignments.Count, baseline.InsideSmallest);
        // Second attempt on the engine layout, kept only when the strip solver yields sheets.
        if (exhaustiveAssembly && partitionIsComplete)
        {
            var strip = CoreNestingV2AssemblyStripPacking.Solve(
                optimized, frozenSettings, token);
            stripMetrics = new AssemblyStripPlacementMetrics(
                false, assemblies.Count, 0, strip.SearchNodes, strip.Reason);
            extraWork = extraWork.Add(CoreNestingV2WorkUnit.HostFillerStripAttempt, 1)
                                 .Add(CoreNestingV2WorkUnit.HostFillerStripSearchNode,
                                      strip.SearchNodes);
            if (strip.Sheets != null)
            {
                optimized = optimized with
                {
                    Sheets = strip.Sheets,
                    UseVerifiedRemnantMetrics = false
                };
                extraWork = extraWork.Add(CoreNestingV2WorkUnit.HostFillerStripAccepted, 1);
            }
        }

        // Assemblies become their members, and the result is rebuilt from current so that only the
        // sheets differ.
        var expanded = optimized.Sheets.Select(ExpandSheet).ToArray();
        optimized = current with { Sheets = expanded, UseVerifiedRemnantMetrics = false };
        if (!partitionIsComplete)
        {
            // Before filling gaps, the expanded layout must keep every priority group complete, be
            // safe, and have each part accepted by its sheet.
            if (!CoreNestingV2ConstraintPolicy.HasEveryCompletePriorityGroup(optimized)
                || !FinalLayoutSafety.Validate(expanded, settings).IsSafe
                || expanded.Any(static sheet => sheet.Placed.Any(
                    part => !sheet.Accepts(part.Candidate.Part))))
                return Finish(current, CoreNestingV2Strings.RejectedExpandedValidation,
                    assignments.Length, baseline.InsideSmallest);
            // Leftover primitive parts are nested onto the expanded sheets using the original
            // settings.
            var continued = new CoreNestingV2Engine(useNfpCandidateSearch: true, searchOptions: innerOptions)
                .Nest(
                    fillerParts,
                    expanded,
                    settings,
                    token);
            extraWork = extraWork.Add(continued.Workload);
            // Each preplaced part must reappear on the same sheet index, with the same Candidate
            // instance and bit-identical MinX and MinY, so the continuation may only add parts
            // around the assemblies.
            if (expanded.Any(sheet => !sheet.Placed.All(preplaced =>
                    continued.Sheets.Any(final => final.Index == sheet.Index &&
                        final.Placed.Any(candidate =>
                            ReferenceEquals(preplaced.Candidate, candidate.Candidate) &&
                            BitConverter.DoubleToInt64Bits(preplaced.MinX) ==
                                BitConverter.DoubleToInt64Bits(candidate.MinX) &&
                            BitConverter.DoubleToInt64Bits(preplaced.MinY) ==
                                BitConverter.DoubleToInt64Bits(candidate.MinY))))))
            {
                return Finish(current, CoreNestingV2Strings.RejectedContinuationChangedHostFiller,
                    assignments.Length, baseline.InsideSmallest);
            }

            optimized = optimized with
            {
                Sheets = continued.Sheets,
                Unplaced = continued.Unplaced
            };
            expanded = continued.Sheets.ToArray();
        }
        // Candidate figures are recorded before the final gate, so they are reported even if it
        // rejects.
        if (stripMetrics != null)
        {
            stripMetrics = stripMetrics with
            {
                CandidateSheets = optimized.UsedSheetCount,
                CandidateUnplaced = optimized.Unplaced.Count,
                CandidateWastePercent = optimized.WastePercent,
                CandidateSafe = FinalLayoutSafety.Validate(expanded, settings).IsSafe
            };
        }
        // Final gate: the same multiset of parts as the input, balancing permitted, no more
        // recognized groups than before, and a safe layout.
        if (!CoreNestingV2FinalRemnantRefiner.SameMultiset(
                placed,
                expanded.SelectMany(static sheet => sheet.Placed).ToArray()) ||
            !CoreNestingV2ConstraintPolicy.CanApplyBalancing(current, optimized) ||
            CoreNestingV2ConstraintPolicy.CountRecognizedGroups(optimized) >
                CoreNestingV2ConstraintPolicy.CountRecognizedGroups(current) ||
            !FinalLayoutSafety.Validate(expanded, settings).IsSafe)
        {
            return Finish(current, CoreNestingV2Strings.RejectedFinalValidation,
                allocation.Assignments.Count, baseline.InsideSmallest);
        }
        // Top-left alignment runs with final remnant refinement turned off.
        optimized = CoreNestingV2TopLeftFinalizer.Align(
            optimized, settings, options with { UseFinalRemnantRefinement = false }, token);
        var optimizedReport = HostFillerHoleReport.Evaluate(representatives, optimized.Sheets, settings, token);
        if (stripMetrics != null)
        {
            stripMetrics = stripMetrics with
            {
                CandidateRemnantArea = optimized.LastRecoverableRemnantArea,
                CandidateInsideSmallest = optimizedReport.InsideSmallest
            };
        }

        if (!partitionIsComplete)
        {
            // The strip path is judged by the general quality gate rather than by the hole report.
            if (!CoreNestingV2Quality.IsAcceptablePostImprovement(optimized, current))
                return Finish(current, CoreNestingV2Strings.RejectedQualityGate,
                    assignments.Length, baseline.InsideSmallest,
                    optimizedReport.InsideSmallest);
            return Finish(optimized, CoreNestingV2Strings.AcceptedAssemblyStrips,
                assignments.Length, baseline.InsideSmallest,
                optimizedReport.InsideSmallest);
        }

        // Under exhaustive assembly, an unchanged InsideSmallest still counts as a win when fewer
        // sheets are used.
        var strictAssemblyRemnantWin = exhaustiveAssembly &&
                                       optimizedReport.InsideSmallest == baseline.InsideSmallest &&
                                       optimized.UsedSheetCount < current.UsedSheetCount;
        // Because && binds tighter than ||, the candidate is rejected when the goal is unmet, when
        // InsideSmallest did not rise and the remnant win does not hold, or when the layout is
        // unsafe.
        if (!optimizedReport.GoalMet ||
            optimizedReport.InsideSmallest <= baseline.InsideSmallest && !strictAssemblyRemnantWin ||
            !FinalLayoutSafety.Validate(optimized.Sheets, settings).IsSafe)
        {
            return Finish(current, CoreNestingV2Strings.RejectedComplementNotImproved,
                allocation.Assignments.Count, baseline.InsideSmallest, optimizedReport.InsideSmallest);
        }

        return Finish(optimized, CoreNestingV2Strings.AcceptedHostFillerAssembly,
            allocation.Assignments.Count, baseline.InsideSmallest, optimizedReport.InsideSmallest);

        // Used through the indexed SelectMany, so i is the group index; it keeps only copies that
        // no assembly walk visited.
        IEnumerable<PartShape> Primitive(PlacedPart[] parts, int i) =>
            parts.Where((_, copyIndex) => !visited.Contains(new FitOrderCopy(i, copyIndex)))
                 .Select(static part => part.Candidate.Part.With(quantity: 1));

        // Places each member at the assembly's position plus its offset from the payload origin.
        // Example: origin X of -5, member MinX of 3 and assembly MinX of 100 give 108.
        SheetInstance ExpandSheet(SheetInstance sheet)
        {
            var output = DeferredSheetStock.Clone(sheet);
            foreach (var assemblyPart in sheet.Placed)
            {
                if (Math.Abs(assemblyPart.Candidate.AngleDegrees) > 1e-7)
                    throw new InvalidOperationException(CoreNestingV2Strings.ExpandedAssemblyRotation);
                var payload = payloads[assemblyPart.Candidate.Part.Outline];
                foreach (var child in payload.Members)
                {
                    output.Add(PlacedPart.Create(child.Candidate,
                        assemblyPart.MinX + child.MinX - payload.Origin.X,
                        assemblyPart.MinY + child.MinY - payload.Origin.Y));
                }
            }
            return output;
        }

        // accepted is true only when a result other than current is passed, and every rejection
        // passes current. Elapsed time is added to current's totals. Finalization time and count
        // from the result are added, and diagnostics cleared, only on acceptance. A
        // HostFillerJoint entry with seconds, baseline, candidate and reason is appended to the
        // phase breakdown, skipping empty parts.
        CoreNestingV2Result Finish(
            CoreNestingV2Result result,
            string reason,
            int assignments = 0,
            int baselineInside = 0,
            int candidateInside = 0)
        {
            // The recorded time covers the pass from the stopwatch start up to this decision.
            clock.Stop();
            bool accepted = !ReferenceEquals(result, current);
            return result with
            {
                HostFillerJointPlacement = new HostFillerJointPlacementMetrics(
                    clock.Elapsed,
                    assignments,
                    baselineInside,
                    candidateInside,
                    accepted,
                    reason)
                {
                    Strips = stripMetrics
                },
                Workload = result.Workload.Add(extraWork)
                    .Add(CoreNestingV2WorkUnit.HostFillerJointAllocated, assignments)
                    .Add(CoreNestingV2WorkUnit.HostFillerJointAccepted, accepted ? 1 : 0),
                TotalElapsed = current.TotalElapsed + clock.Elapsed,
                EngineElapsed = current.EngineElapsed + clock.Elapsed,
                PostImprovementElapsed = current.PostImprovementElapsed + clock.Elapsed,
                TopLeftFinalizationElapsed = accepted
                    ? current.TopLeftFinalizationElapsed + result.TopLeftFinalizationElapsed
                    : current.TopLeftFinalizationElapsed,
                TopLeftAlignmentCount = accepted
                    ? current.TopLeftAlignmentCount + result.TopLeftAlignmentCount
                    : current.TopLeftAlignmentCount,
                PlacementDiagnostics = accepted ? null : current.PlacementDiagnostics,
                PostImprovementPhaseBreakdown = string.Join(
                        CoreNestingV2Strings.PostImprovementPhaseSeparator,
                        new[]
                        {
                            result.PostImprovementPhaseBreakdown,
                            FormattableString.Invariant(
                                $"HostFillerJoint,{clock.Elapsed.TotalSeconds:0.############},{baselineInside},{candidateInside},{reason}")
                        }.Where(static value => value.Length > 0))
            };
        }
    }
}
