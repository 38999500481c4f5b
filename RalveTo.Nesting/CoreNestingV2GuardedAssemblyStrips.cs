/*
 * Tries to cut the sheet count of a finished layout that uses holes. Parts sitting inside other
 * parts' holes are bundled with their host into one rectangular wrapper per host. The wrapped
 * layout is repacked by the strip solver, and each wrapper is expanded back into its real parts.
 * The result is kept only if independent validation accepts it; otherwise the input result comes
 * back with metrics attached.
 */
using RalveTo.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RalveTo.Nesting;

internal static class CoreNestingV2GuardedAssemblyStrips
{
    /// <summary>
    /// Upper bound on placed parts for the pass to run at all; the gate in Repair rejects layouts
    /// with more.
    /// </summary>
    internal const int MaximumParts = 512;
    /// <summary>
    /// Budget shared across every sheet; when the running count passes it, Repair abandons the
    /// whole pass and returns the input unchanged.
    /// </summary>
    internal const int MaximumContainmentChecks = 4096;
    private const double Tolerance = 1e-7;

    /// <summary>
    /// Returns `before` unchanged whenever a gate, a budget or a cycle check fails, so callers can
    /// always use the returned value.
    /// </summary>
    internal static CoreNestingV2Result Repair(
        CoreNestingV2Result before,
        NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Runs only with hole nesting allowed and nothing unplaced, on 2 to 16 used sheets and 2
        // to MaximumParts placed parts.
        if (!options.UseGuardedAssemblyStrips
            || !settings.AllowHoleNesting
            || before.Unplaced.Count != 0
            || before.UsedSheetCount is < 2 or > 16
            || before.PlacedCount is < 2 or > MaximumParts)
        {
            return before;
        }

        var stopwatch = Stopwatch.StartNew();
        var sheets = before.Sheets.OrderBy(static sheet => sheet.Index).ToArray();
        var all = sheets.SelectMany(static sheet => sheet.Placed).ToArray();
        // Bails out if any part is optional or has a plus or minus tolerance, or if any sheet's
        // stock carries geometry. It also bails out if no part has holes, since then nothing can
        // be nested.
        if (all.Any(static placed => placed.Candidate.Part.IsOptional
                || placed.Candidate.Part.PlusTolerance != 0
                || placed.Candidate.Part.MinusTolerance != 0)
            || !all.Any(static placed => placed.Holes.Length != 0)
            || sheets.Any(static sheet => sheet.Stock?.Geometry is not null))
        {
            return before;
        }

        var payloads = new Dictionary<Candidate, PlacedPart[]>();
        var rewrittenSheets = new List<SheetInstance>();
        var checks = 0;
        var envelopes = 0;
        foreach (var sheet in sheets)
        {
            var placed = sheet.Placed.ToArray();
            // containing[i] holds the index of the part whose hole holds part i, or -1 when part i
            // is a top-level part.
            var containing = Enumerable.Repeat(-1, placed.Length).ToArray();
            for (var index = 0; index < placed.Length; index++)
            {
                var area = double.PositiveInfinity;
                for (var other = 0; other < placed.Length; other++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A cheap bounding-box test skips hosts that cannot enclose the part before
                    // any exact hole test is made.
                    if (other == index || placed[other].Holes.Length == 0
                        || placed[index].MinX < placed[other].MinX
                        || placed[index].MinY < placed[other].MinY
                        || placed[index].MaxX > placed[other].MaxX
                        || placed[index].MaxY > placed[other].MaxY)
                        continue;
                    foreach (var hole in placed[other].Holes)
                    {
                        if (++checks > MaximumContainmentChecks) return before;
                        var candidateArea = GeometryMath.PolygonArea(hole.Points);
                        // Only holes smaller than the best found so far are tried, so the part
                        // ends up assigned to the tightest enclosing hole.
                        if (candidateArea >= area) continue;
                        if (!HostFillerHoleReport.Contains(hole, placed[index], 0)) continue;
                        area = candidateArea;
                        containing[index] = other;
                    }
                }
            }
            var components = new Dictionary<int, List<PlacedPart>>();
            for (var index = 0; index < placed.Length; index++)
            {
                var root = index;
                // Walks up the host chain to the top-level part. A chain longer than the part
                // count can only come from a cycle, which aborts the pass.
                for (var steps = 0; containing[root] >= 0; root = containing[root])
                    if (++steps > placed.Length) return before;
                if (!components.TryGetValue(root, out var items)) components.Add(root, items = []);
                items.Add(placed[index]);
            }
            // The rewritten sheet receives only wrapper placements, one per top-level part.
            var rewritten = DeferredSheetStock.Clone(sheet);
            foreach (var component in components)
            {
                var root = placed[component.Key];
                // Only exact rectangular envelopes are accepted.
                if (!ValidEnvelope(root.Candidate))
                    return before;
                // At most 64 wrappers across all sheets; reaching that limit aborts the pass.
                if (payloads.Count >= 64) return before;
                // Counts contained fillers, not hosts; a lone part forms a wrapper but adds
                // nothing here.
                if (component.Value.Count > 1) envelopes += component.Value.Count - 1;
                var id = "__ralveto_v2_wrapper";
                // The wrapper is a plain W×H rectangle that copies the host's priority, thickness
                // and material.
                var source = RalveTo.Core.PartShape.Create(id,
                    [new Point2D(0,0),new Point2D(root.Candidate.Width,0),new Point2D(root.Candidate.Width,root.Candidate.Height),new Point2D(0,root.Candidate.Height)],
                    null, 1, null, root.Candidate.Part.Priority, true, 0, 0,
                    false, root.Candidate.Part.Thickness, $"{id}.dxf", PartGroupingMode.PreferSameSheet,
                    5, ToleranceCopyKind.None, root.Candidate.Part.Material);
                var wrapper = Candidate.Create(source, 0);
                // The host is stored first because the unwrap below uses element 0 as the
                // reference for offsets.
                payloads.Add(wrapper, [root, ..component.Value.Where(placed => !ReferenceEquals(placed, root))]);
                rewritten.Add(PlacedPart.Create(wrapper, root.MinX, root.MinY));
            }
            rewrittenSheets.Add(rewritten);
        }
        // If no sheet has any nested filler, wrapping would change nothing, so the pass stops
        // here.
        if (envelopes == 0) return before;
        var reduced = settings with { AngleStepDegrees = 0, UseImportAlignment = false, UsePartPairing = false };
        // The strip solver works on the wrapper-only sheets with a 40000 search budget. It uses
        // reduced settings without import alignment or part pairing.
        var final = CoreNestingV2AssemblyStripPacking.Solve(before with { Sheets = rewrittenSheets, UseVerifiedRemnantMetrics = false }, reduced, cancellationToken, 40000);
        CoreNestingV2Result? accepted = null;
        bool usable = false;
        // Keeps the solver's own reason for the case where it returns no sheets.
        string reason = final.Reason!;
        if (final.Sheets is not null)
        {
            accepted = before with
            {
                Sheets = final.Sheets.Select(sheet =>
                {
                    var published = DeferredSheetStock.Clone(sheet);
                    foreach (var placed in sheet.Placed)
                    {
                        // Each placement is assumed to be a wrapper from payloads. Pieces keep
                        // their offset from the host. For example, a wrapper at (100,50) whose
                        // host was at (10,20) moves a filler from (15,25) to (105,55).
                        var real = payloads[placed.Candidate];
                        var offset = real[0];
                        foreach (var piece in real)
                            published.Add(PlacedPart.Create(piece.Candidate,
                                placed.MinX + (piece.MinX - offset.MinX), placed.MinY + (piece.MinY - offset.MinY)));
                    }
                    return published;
                }).ToArray(),
            };
            cancellationToken.ThrowIfCancellationRequested();
            // Validation runs on the fully expanded layout, not on the wrapper layout the solver
            // produced.
            usable = Accepts(before, accepted, settings);
            reason = usable ? "accepted v2-cleared-master-live-layout-validated" : "rejected independent validation";
        }
        stopwatch.Stop();
        // Metrics and workload are recorded whether or not the candidate is kept. Elapsed time is
        // added to all three timing totals.
        var selected = (usable ? accepted! : before) with
        {
            GuardedAssemblyStrips = new GuardedAssemblyStripMetrics(stopwatch.Elapsed, payloads.Count, envelopes, checks,
                final.SearchNodes, usable, reason, before.UsedSheetCount, accepted?.UsedSheetCount,
                before.LargestRecoverableRemnantArea, accepted?.LargestRecoverableRemnantArea),
            Workload = before.Workload.Add(CoreNestingV2WorkUnit.GuardedStripAttempt, 1)
                .Add(CoreNestingV2WorkUnit.GuardedStripSearchNode, final.SearchNodes)
                .Add(CoreNestingV2WorkUnit.GuardedStripAccepted, usable ? 1 : 0),
            TotalElapsed = before.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = before.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = before.PostImprovementElapsed + stopwatch.Elapsed,
            // An accepted layout drops the source diagnostics; otherwise they are kept.
            PlacementDiagnostics = usable ? null : before.PlacementDiagnostics,
            PostImprovementPhaseBreakdown = string.Join(",", new[] { before.PostImprovementPhaseBreakdown,
                FormattableString.Invariant($"GuardedAssemblyStrips: {stopwatch.Elapsed.TotalSeconds:0.00}s, {reason}") }
                .Where(static value => value.Length > 0))!,
        };
        return selected;
    }

    /// <summary>
    /// Accepts only a layout that uses fewer sheets, places everything, and does not grow used
    /// sheet area or waste beyond Tolerance. It must also hold the same multiset of parts, pass the
    /// balancing policy, not increase recognized groups, and pass final safety validation.
    /// </summary>
    internal static bool Accepts(CoreNestingV2Result before, CoreNestingV2Result after, NestingSettings settings)
    {
        if (after.UsedSheetCount >= before.UsedSheetCount || after.Unplaced.Count != 0
            || after.UsedSheetArea > before.UsedSheetArea + Tolerance
            || after.WasteArea > before.WasteArea + Tolerance) return false;
        var beforePlaced = before.Sheets.SelectMany(static sheet => sheet.Placed).ToArray();
        var afterPlaced = after.Sheets.SelectMany(static sheet => sheet.Placed).ToArray();
        if (!CoreNestingV2FinalRemnantRefiner.SameMultiset(beforePlaced, afterPlaced)
            || !CoreNestingV2ConstraintPolicy.CanApplyBalancing(before, after)
            || CoreNestingV2ConstraintPolicy.CountRecognizedGroups(after) > CoreNestingV2ConstraintPolicy.CountRecognizedGroups(before)) return false;
        return FinalLayoutSafety.Validate(after.Sheets, settings).IsSafe;
    }

    /// <summary>
    /// True only for a four-point outline with positive size where each corner of the box from
    /// (0,0) to (Width,Height) has an outline point within Tolerance on both axes.
    /// </summary>
    private static bool ValidEnvelope(Candidate candidate)
    {
        var corners = new Point2D[] { new(0, 0), new(candidate.Width, 0), new(candidate.Width, candidate.Height), new(0, candidate.Height) };
        return candidate.Outline.Length == 4 && candidate.Width > 0 && candidate.Height > 0 && corners.All(corner =>
            candidate.Outline.Any(point => Math.Abs(point.X - corner.X) <= Tolerance && Math.Abs(point.Y - corner.Y) <= Tolerance));
    }
}

/// <summary>Timing and outcome of the guarded assembly strip pass.</summary>
public sealed record GuardedAssemblyStripMetrics(TimeSpan Elapsed, int Envelopes, int ProtectedFillers,
    int ContainmentChecks, int SearchNodes, bool Accepted, string Reason,
    int BeforeSheets, int? CandidateSheets, double BeforeRemnant, double? CandidateRemnant);
