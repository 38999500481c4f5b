/*
 * Searches for a compacted layout of one sheet by moving its parts into a smaller goal rectangle,
 * optionally limited to a region and optionally pulling one part off the last used sheet. Repair
 * validates inputs and limits, builds the movable set and fixed neighbours, then runs restarted
 * best-improvement local search whose trial states are scored by Penalty, which sums Clash
 * conflicts over moving/moving and moving/fixed pairs. A state with zero penalty goes to Commit,
 * which rebuilds the sheets and keeps the result only if Acceptable and the quality comparisons
 * approve. The statistics counters are shared closure state mutated by the local functions, and
 * Stop packs them into every result.
 */
using Clipper2Lib;
using RalveTo.Core;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RalveTo.Nesting;

internal static partial class CompressionRepair {
    /// <summary>
    /// Eight unit offsets, four along the axes and four diagonal, scaled by the current step to
    /// form single-part and joint moves.
    /// </summary>
    private static readonly (int X, int Y)[] Directions = [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, 1), (1, -1), (-1, -1)];

    /// <summary>
    /// Clash outcome: intersected area, shortfall of the nearest edge distance below the gap, and
    /// the combined score the search minimises.
    /// </summary>
    internal readonly record struct Conflict(double OverlapArea, double GapDeficit, double Penalty);

    /// <summary>
    /// Returns all zeros when Collision.Clash reports no conflict; otherwise the score combines
    /// overlap area, the squared gap shortfall and a small term for how deeply the gap-widened
    /// bounding boxes interpenetrate, plus 1e-6 so any reported clash stays strictly positive even
    /// when the parts only touch.
    /// </summary>
    internal static Conflict Clash(PlacedPart moving, PlacedPart frozen, double gap, bool holes) {
        if(!Collision.Clash(moving.Candidate, moving.MinX, moving.MinY, frozen, gap, holes))
            return new(0, 0, 0);
        // Builds Clipper paths from the outline and, when hole nesting is on, the holes, so the
        // even-odd intersection treats holes as empty.
        PathsD Paths(PlacedPart part) {
            IEnumerable<Point2D[]> all = new[] { part.Outline }.Concat(holes ? part.Holes.Select(hole => hole.Points) : []);
            return new(all.Select(path => new PathD(path.Select(point => new PointD(point.X, point.Y)))));
        }
        IEnumerable<Edge> Edges(PlacedPart part) => part.OutlineEdges.Concat(holes ? part.Holes.SelectMany(hole => hole.Edges) : []);
        // Clipper works to six decimal places here; the absolute value makes the area independent
        // of path orientation.
        double overlap = Math.Abs(Clipper.Area(Clipper.Intersect(Paths(moving), Paths(frozen), FillRule.EvenOdd, 6)));
        // Brute-force minimum over all edge pairs, so a clashing pair with m and k edges costs m*k
        // distance checks.
        double squared = double.PositiveInfinity;
        foreach(Edge movingEdge in Edges(moving))
            foreach(Edge frozenEdge in Edges(frozen))
                squared = Math.Min(squared, GeometryMath.SegmentSegmentDistanceSquared(movingEdge.X1, movingEdge.Y1, movingEdge.X2, movingEdge.Y2, frozenEdge.X1, frozenEdge.Y1, frozenEdge.X2, frozenEdge.Y2));
        double deficit = Math.Max(0, gap - Math.Sqrt(squared));
        // Example: gap 2, moving x-range 0..10 and frozen 11..20 give an x depth of min(10+2-11,
        // 20+2-0) = 1; with a y depth of 10 the outside term is 1, and with edges 1 apart (deficit
        // 1, no overlap) the penalty is 0 + 1 + 0.001 + 0.000001 = 1.001001.
        double outside = Math.Max(0, Math.Min(
            Math.Min(moving.MaxX + gap - frozen.MinX, frozen.MaxX + gap - moving.MinX),
            Math.Min(moving.MaxY + gap - frozen.MinY, frozen.MaxY + gap - moving.MinY)));
        return new(overlap, deficit, overlap + deficit * deficit + 1e-3 * outside * outside + 1e-6);
    }

    internal static CompressionRepairResult Repair(CoreNestingV2Result baseline, NestingSettings settings, int targetIndex, CompressionGoal goal, CompressionRepairLimits? limits = null, CancellationToken token = default, CompressionRegion? region = null, FrozenRepairEvidence? repairEvidence = null) {
        // Default limits allow 12,000 penalty evaluations, 96 iterations and 3 restarts;
        // out-of-range limits or a non-positive or non-finite goal throw instead of returning a
        // result.
        limits ??= new(12_000, 96, 3);
        if(limits.MaximumEvaluations is < 0 or > 100_000 || limits.MaximumIterations is < 0 or > 512 || limits.Restarts is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(limits));
        if(!double.IsFinite(goal.Width) || !double.IsFinite(goal.Height) || goal.Width <= 0 || goal.Height <= 0) throw new ArgumentOutOfRangeException(nameof(goal));
        token.ThrowIfCancellationRequested();
        // Statistics reported through Stop; the local functions below capture and update them.
        int evaluations = 0, iterations = 0, restarts = 0, infeasible = 0, moves = 0, jointTrials = 0, jointMoves = 0, rotationTrials = 0, feasibleCount = 0, safetyRejected = 0, qualityRejected = 0;
        double initialConflict = 0, bestConflict = 0;
        bool budget = false;
        var best = baseline;
        CoreNestingV2Result? feasible = null;
        // The changed flag is a reference comparison, so it is true only once Commit has replaced
        // best with a new result.
        CompressionRepairResult Stop(string reason) => new(best, feasible, !ReferenceEquals(best, baseline), new(evaluations, iterations, restarts, infeasible, moves, jointTrials, jointMoves, rotationTrials, feasibleCount, safetyRejected, qualityRejected, initialConflict, bestConflict, budget, reason));
        // The early exits below return the unchanged baseline with a reason instead of throwing.
        if(baseline.Sheets.Count > 8 || baseline.Sheets.Sum(sheet => sheet.Placed.Count) + baseline.Unplaced.Count > 64) return Stop("input too large");
        var target = baseline.Sheets.SingleOrDefault(sheet => sheet.Index == targetIndex);
        // The goal must fit inside the target's effective size; it is anchored at the target's
        // MinX/MinY corner.
        if(target is null || !target.IsUsed || goal.Width > target.EffectiveWidth || goal.Height > target.EffectiveHeight) return Stop("invalid sheet or goal");
        if(baseline.Sheets.Any(sheet => sheet.Stock?.Geometry is not null)) return Stop("odd-stock input");
        if(baseline.Sheets.Any(sheet => new[] { sheet.MinX, sheet.MinY, sheet.EffectiveWidth, sheet.EffectiveHeight }.Any(value => !double.IsFinite(value) || Math.Abs(value) > 100_000_000))) return Stop("non-finite or extreme geometry");
        double minX = target.MinX, minY = target.MinY, width = goal.Width, height = goal.Height;
        if(region is not null) {
            // Validate the caller's region before copying it; all later checks and uses read the private copy of its moving slots.
            // The search area is the part of the goal that lies inside the region.
            if(!ValidRegion(target, region)) throw new ArgumentOutOfRangeException(nameof(region));
            region = region with { MovingSlots = [.. region.MovingSlots] };
            minX = Math.Max(target.MinX, region.MinX);
            minY = Math.Max(target.MinY, region.MinY);
            // Example: target MinX 0, goal width 500, region MinX 300 and width 400 give minX 300
            // and width min(500, 700) - 300 = 200.
            width = Math.Min(target.MinX + goal.Width, region.MinX + region.Width) - minX;
            height = Math.Min(target.MinY + goal.Height, region.MinY + region.Height) - minY;
            if(width <= 0 || height <= 0) return Stop("goal and region are disjoint");
        }
        // Without a region every target part moves and nothing is frozen; with one, the other
        // slots become fixed obstacles in slot order, kept parallel to frozenSlots.
        int[] movingSlots = region?.MovingSlots.ToArray() ?? [.. Enumerable.Range(0, target.Placed.Count)];
        var selectedSlots = movingSlots.ToHashSet();
        PlacedPart[] frozen = region is null ? [] : [.. target.Placed.Where((part, slot) => !selectedSlots.Contains(slot))];
        int[] frozenSlots = region is null ? [] : [.. Enumerable.Range(0, target.Placed.Count).Where(slot => !selectedSlots.Contains(slot))];
        double[] frozenPenalties = repairEvidence is null ? [] : new double[frozen.Length];
        double lastMovingPenalty = 0;
        List<PlacedPart> seed = [.. movingSlots.Select(slot => target.Placed[slot])];
        SheetInstance? donor = null, reducedDonor = null;
        // A cross-sheet goal takes the part at SourceSlot from the highest-index used sheet, which
        // must come after the target; that part is appended last to the movable set and a donor
        // copy without it is prepared for Commit.
        if(goal.SourceSlot is { } sourceSlot) {
            donor = baseline.Sheets.Where(sheet => sheet.IsUsed).MaxBy(sheet => sheet.Index);
            if(donor is null || donor.Index <= targetIndex || sourceSlot < 0 || sourceSlot >= donor.Placed.Count) return Stop("invalid cross-sheet donor part");
            if(!target.Accepts(donor.Placed[sourceSlot].Candidate.Part)) return Stop("donor part requirements not satisfied on target sheet");
            seed.Add(donor.Placed[sourceSlot]);
            reducedDonor = DeferredSheetStock.Clone(donor); for(int slot = 0; slot < donor.Placed.Count; slot++) if(slot != sourceSlot) reducedDonor.Add(donor.Placed[slot]);
        }
        // With a region, eleven moving slots plus one donor part reach this limit of twelve.
        if(seed.Count is < 1 or > 12) return Stop("unsupported movable set");

        if(seed.Any(part => part.Candidate.Part.PriorityGroup.Length != 0)) return Stop("source geometry invalid");
        var original = baseline.Sheets.SelectMany(sheet => sheet.Placed).ToArray();
        // Bound the vertex count of one search, then reject any original layout that already holds invalid geometry or settings.
        if(original.Sum(part => part.Outline.Length + part.Holes.Sum(hole => hole.Points.Length)) > (region is null ? 1_024 : 8_192)
            || (region is not null && seed.Sum(part => part.Outline.Length + part.Holes.Sum(hole => hole.Points.Length)) > 1_024)
            || original.Any(part => !Valid(part)) || !double.IsFinite(settings.MinGap) || settings.MinGap > 1_000_000 || !double.IsFinite(settings.AngleStepDegrees) || settings.AngleStepDegrees is < 5 or > 90)
            return Stop("unsupported shape or quality profile");
        var safety = FinalLayoutSafety.Validate(baseline.Sheets, settings);
        if(!safety.IsSafe) return Stop("original layout unsafe");
        // Allowed angles per movable part, indexed parallel to seed.
        var options = seed.Select(part => PolygonNestingEngine.AnglesFor(part.Candidate.Part, settings).Select(angle => Candidate.Create(part.Candidate.Part, angle)).ToArray()).ToArray();
        // Each part's current angle must be among its allowed angles, which lets Start keep that
        // angle when it fits.
        if(options.Any(values => values.Length > 72) || seed.Where((part, c) => options[c].All(angle => angle.AngleDegrees != part.Candidate.AngleDegrees)).Any()) return Stop("source angle outside profile");
        // Every movable part needs at least one angle that fits the search area.
        if(options.Any(all => !all.Any(angle => angle.Width <= width && angle.Height <= height))) return Stop("fixed gap/size/focus constraints not satisfied");
        double gap = PolygonNestingEngine.SearchGap(settings);
        // Only frozen parts whose gap-widened bounding box reaches the search area serve as snap
        // targets; Penalty still checks every frozen part.
        var nearby = frozen.Where(part => part.MaxX + gap >= minX && part.MaxY + gap >= minY && part.MinX - gap <= minX + width && part.MinY - gap <= minY + height).ToArray();
        int n = seed.Count;

        // Sums Clash penalties over every moving pair and every moving/frozen pair; zero means the
        // state is feasible. As side effects it stores the moving-only share in lastMovingPenalty
        // and, with evidence, each frozen part's share in frozenPenalties, so callers must read
        // those before the next call overwrites them.
        double Penalty(PlacedPart[] state) {
            token.ThrowIfCancellationRequested();
            evaluations++;
            double penalty = 0; lastMovingPenalty = 0;
            if(repairEvidence is not null) Array.Clear(frozenPenalties);
            for(int a = 0; a < state.Length; a++) {
                for(int b = a + 1; b < state.Length; b++) {
                    double overlap = Clash(state[a], state[b], gap, settings.AllowHoleNesting).Penalty;
                    penalty += overlap; lastMovingPenalty += overlap;
                }
                for(int b = 0; b < frozen.Length; b++) { double overlap = Clash(state[a], frozen[b], gap, settings.AllowHoleNesting).Penalty; penalty += overlap; if(repairEvidence is not null) frozenPenalties[b] += overlap; }
            }
            if(!double.IsFinite(penalty)) throw new InvalidOperationException("Non-finite repair penalty");
            // Counts evaluations whose state has any conflict.
            if(penalty > 0) infeasible++;
            return penalty;
        }
        // Turns a zero-penalty state into a layout, swapping in a filled clone of the target and
        // the reduced donor copy. Layouts failing Acceptable count as safety rejections; the
        // others replace feasible when better than it, and replace best only when the
        // post-improvement check passes against the current best.
        void Commit(PlacedPart[] state) {
            feasibleCount++;
            var replacement = DeferredSheetStock.Clone(target);
            // Without a region the state holds every target part, plus the donor part last when
            // there is one.
            if(region is null) foreach(var part in state) replacement.Add(part);
            else {
                // Moved parts take their original slots, fixed parts stay as they were, and a donor part is appended last.
                var returned = movingSlots.Select((slot, m) => (slot, m)).ToDictionary(item => item.slot, item => item.m);
                for(int s = 0; s < target.Placed.Count; s++) replacement.Add(returned.TryGetValue(s, out int m) ? state[m] : target.Placed[s]);
                if(donor is not null) replacement.Add(state[state.Length - 1]);
            }
            var candidate = baseline with { Sheets = baseline.Sheets.Select(sheet => ReferenceEquals(sheet, target) ? replacement : ReferenceEquals(sheet, donor) ? reducedDonor! : sheet).ToArray() };
            // The repaired layout must pass the acceptance check before its quality is compared.
            if(!Acceptable(baseline, candidate, settings, targetIndex, goal, region)) { safetyRejected++; return; }
            if(feasible is null || CoreNestingV2Quality.IsBetter(candidate, feasible)) feasible = candidate;
            if(CoreNestingV2Quality.IsAcceptablePostImprovement(candidate, best)) best = candidate;
            else qualityRejected++;
        }
        int restart = 0;
        // Prefers the part's current angle if it fits the search area, else the first fitting
        // angle; the earlier fit check guarantees one exists, so First cannot throw.
        PlacedPart? Start(PlacedPart part, int c) {
            var angle = options[c].FirstOrDefault(option => option.AngleDegrees == part.Candidate.AngleDegrees && option.Width <= width && option.Height <= height) ?? options[c].First(option => option.Width <= width && option.Height <= height);
            double x, y;
            if(region is not null) {
                // Parts beyond the moving slots start at the region's focus. Later restarts nudge the other parts along x or y,
                // alternating the direction between neighbouring parts.
                bool oversized = c >= movingSlots.Length;
                x = oversized ? region.Focus.X : part.CentreX; y = oversized ? region.Focus.Y : part.CentreY;
                // Example: a 200 by 80 area gives a nudge of 5, positive for even indices and
                // negative for odd ones; restart 0 keeps the original centres, restart 1 shifts x
                // and restart 2 shifts y.
                double nudge = Math.Min(width, height) / 16 * (c % 2 == 0 ? 1 : -1);
                if(!oversized && restart % 3 == 1) x += nudge; if(!oversized && restart % 3 == 2) y += nudge;
                return Repack(angle, x - angle.Width / 2, y - angle.Height / 2);
            }
            // Without a region each part keeps its relative position on the sheet, mapped into the
            // goal, and the donor part, whose index lies past the target's parts, starts at the
            // centre. Example: a centre at a quarter of the sheet width with goal width 400 gives
            // centre x 100, which restart 1 mirrors to 300.
            double rx = c < target.Placed.Count ? (part.CentreX - target.MinX) / target.EffectiveWidth : .5, ry = c < target.Placed.Count ? (part.CentreY - target.MinY) / target.EffectiveHeight : .5;
            if(restart % 3 == 1) rx = 1 - rx; if(restart % 3 == 2) ry = 1 - ry;
            return Repack(angle, target.MinX + rx * goal.Width - angle.Width / 2, target.MinY + ry * goal.Height - angle.Height / 2);
        }
        PlacedPart? Repack(Candidate candidate, double x, double y) {
            // A candidate larger than the search area cannot be placed; any other is clamped inside the area.
            if(candidate.Width > width || candidate.Height > height) return null;
            return PlacedPart.Create(candidate, Math.Clamp(x, minX, minX + width - candidate.Width), Math.Clamp(y, minY, minY + height - candidate.Height));
        }
        // Each restart gets a cumulative share of both budgets: 12,000 evaluations over 3 restarts
        // give stops at 4,000, 8,000 and 12,000, so budget one restart leaves unused carries into
        // the next.
        for(; restart < limits.Restarts; restart++) {
            token.ThrowIfCancellationRequested();
            if(evaluations >= limits.MaximumEvaluations || iterations >= limits.MaximumIterations) { budget = true; break; }
            restarts++;
            int stop = limits.MaximumEvaluations * (restart + 1) / limits.Restarts;
            int restartStop = limits.MaximumIterations * (restart + 1) / limits.Restarts;
            var state = seed.Select(Start).ToArray();
            // The first restart's starting conflict is reported as the initial conflict.
            double score = Penalty(state!), movingScore = lastMovingPenalty; if(restart == 0) initialConflict = bestConflict = score;
            // The step starts at a quarter of the larger search side and halves whenever no move
            // improves.
            double step = Math.Max(width, height) / 4;
            while(iterations < restartStop && evaluations < stop) {
                token.ThrowIfCancellationRequested();
                iterations++;
                bestConflict = Math.Min(bestConflict, score);
                if(score == 0) break;
                (PlacedPart?[] Next, double Score, double MovingScore, bool Joint) bestMove = (state, score, movingScore, false);
                void Try(int a, PlacedPart? candidate, int b = -1, PlacedPart? otherCandidate = null) {
                    // Skips a null candidate, a joint move with a null partner, or any trial once
                    // this restart's evaluation stop is reached.
                    if(evaluations >= stop || candidate is null || b >= 0 && otherCandidate is null) return;
                    var trial = (PlacedPart[])state.Clone(); trial[a] = candidate; if(b >= 0) { trial[b] = otherCandidate!; jointTrials++; }
                    double value = Penalty(trial);
                    // Evidence is recorded when a trial lowers the moving-only conflict but not
                    // the total, meaning fixed parts blocked that improvement; the frozen
                    // penalties passed are those of this trial.
                    if(repairEvidence is not null && lastMovingPenalty < movingScore - 1e-9 && value >= score - 1e-9)
                        repairEvidence.Add(frozenSlots, frozenPenalties, lastMovingPenalty);
                    // A move must beat the best so far by more than 1e-9, so ties never count as
                    // moves.
                    if(value < bestMove.Score - 1e-9) bestMove = (trial, value, lastMovingPenalty, b >= 0);
                }
                for(int a = 0; a < n && evaluations < stop; a++) {
                    var part = state[a]!;
                    foreach(var (dx, dy) in Directions)
                        Try(a, Repack(part.Candidate, part.MinX + dx * step, part.MinY + dy * step));
                    // Slide to the left or bottom edge of the search area.
                    Try(a, Repack(part.Candidate, minX, part.MinY));
                    Try(a, Repack(part.Candidate, part.MinX, minY));
                    // Snap against the other moving parts and the fixed parts near the search area.
                    foreach(var other in state.Where((_, c) => c != a).Concat(nearby)) {
                        // Places the part just right of, left of, above or below the other part's
                        // bounding box at the gap distance, keeping the other coordinate.
                        Try(a, Repack(part.Candidate, other!.MaxX + gap, part.MinY)); Try(a, Repack(part.Candidate, other.MinX - gap - part.Candidate.Width, part.MinY));
                        Try(a, Repack(part.Candidate, part.MinX, other.MaxY + gap)); Try(a, Repack(part.Candidate, part.MinX, other.MinY - gap - part.Candidate.Height));
                    }
                    // Rotations keep the part's centre; each one counts as a rotation trial.
                    foreach(var candidate in options[a].Where(angle => angle.AngleDegrees != part.Candidate.AngleDegrees)) {
                        if(evaluations >= stop) break; rotationTrials++;
                        Try(a, Repack(candidate, part.CentreX - candidate.Width / 2, part.CentreY - candidate.Height / 2));
                    }
                }
                // Clashing pairs of moving parts also try moving apart together, swapping places, and a few other angle pairs.
                for(int a = 0; a < n && evaluations < stop; a++) for(int b = a + 1; b < n && evaluations < stop; b++) {
                    // Joint moves are tried only for pairs that currently clash.
                    if(!Collision.Clash(state[a]!.Candidate, state[a]!.MinX, state[a]!.MinY, state[b]!, gap, settings.AllowHoleNesting)) continue;
                    foreach(var (dx, dy) in Directions) {
                        // The two parts step by the same amount in opposite directions.
                        var first = Repack(state[a]!.Candidate, state[a]!.MinX + dx * step, state[a]!.MinY + dy * step);
                        var second = Repack(state[b]!.Candidate, state[b]!.MinX - dx * step, state[b]!.MinY - dy * step);
                        Try(a, first, b, second);
                    }
                    // Swap: each part is centred where the other one was.
                    Try(a, Repack(state[a]!.Candidate, state[b]!.CentreX - state[a]!.Candidate.Width / 2, state[b]!.CentreY - state[a]!.Candidate.Height / 2), b, Repack(state[b]!.Candidate, state[a]!.CentreX - state[b]!.Candidate.Width / 2, state[a]!.CentreY - state[b]!.Candidate.Height / 2));
                    // At most three alternative angles per part, so at most nine pairs, each
                    // rotated about its own centre.
                    foreach(var first in options[a].Where(angle => angle.AngleDegrees != state[a]!.Candidate.AngleDegrees).Take(3))
                        foreach(var second in options[b].Where(angle => angle.AngleDegrees != state[b]!.Candidate.AngleDegrees).Take(3)) {
                            if(evaluations >= stop) break; rotationTrials++;
                            Try(a, Repack(first, state[a]!.CentreX - first.Width / 2, state[a]!.CentreY - first.Height / 2), b, Repack(second, state[b]!.CentreX - second.Width / 2, state[b]!.CentreY - second.Height / 2));
                        }
                }
                // Reference comparison: Next is still state when no trial improved; then the step
                // halves, and the restart ends once it falls below 0.001.
                if(bestMove.Next != state) { state = bestMove.Next; score = bestMove.Score; movingScore = bestMove.MovingScore; moves++; if(bestMove.Joint) jointMoves++; }
                else { step /= 2; if(step < .001) break; }
            }
            bestConflict = Math.Min(bestConflict, score);
            // Only a zero-conflict state is committed; a restart ending with conflict leaves no
            // result.
            if(score == 0) Commit(state!);
            if(evaluations >= stop || iterations >= restartStop) budget = true;
            if(!ReferenceEquals(best, baseline)) break; // stop at the first accepted repair
        }
        return Stop(ReferenceEquals(best, baseline) ? (feasible is null ? "no safe repair found" : "safe but not an improvement") : "repaired");
    }

    /// <summary>
    /// A repair may only move parts: every part is still placed once, each moved part lies inside
    /// the goal (clipped to the region when one is given), and the changed sheets pass the final
    /// layout safety check.
    /// </summary>
    private static bool Acceptable(CoreNestingV2Result baseline, CoreNestingV2Result candidate, NestingSettings settings, int targetIndex, CompressionGoal goal, CompressionRegion? region) {
        var before = baseline.Sheets.Single(sheet => sheet.Index == targetIndex);
        var after = candidate.Sheets.Single(sheet => sheet.Index == targetIndex);
        // Bounds are the same goal-and-region intersection that Repair searched, widened by 1e-6
        // for rounding.
        double minX = region is null ? before.MinX : Math.Max(before.MinX, region.MinX), minY = region is null ? before.MinY : Math.Max(before.MinY, region.MinY);
        double maxX = region is null ? before.MinX + goal.Width : Math.Min(before.MinX + goal.Width, region.MinX + region.Width);
        double maxY = region is null ? before.MinY + goal.Height : Math.Min(before.MinY + goal.Height, region.MinY + region.Height);
        // Parts already on the original target are exempt from the bounds check, and only sheets
        // absent from the baseline, the replaced target and donor, are validated again.
        return CoreNestingV2FinalRemnantRefiner.SameMultiset(baseline.Sheets.SelectMany(sheet => sheet.Placed).ToArray(), candidate.Sheets.SelectMany(sheet => sheet.Placed).ToArray())
            && after.Placed.Where(part => !before.Placed.Contains(part)).All(part => part.MinX >= minX - 1e-6 && part.MinY >= minY - 1e-6 && part.MaxX <= maxX + 1e-6 && part.MaxY <= maxY + 1e-6)
            && FinalLayoutSafety.Validate(candidate.Sheets.Where(sheet => !baseline.Sheets.Contains(sheet)).ToArray(), settings).IsSafe;
    }

    private static bool ValidRegion(SheetInstance target, CompressionRegion region) {
        // Slots must be distinct and index existing target parts, and with a donor the movable set
        // stays within twelve; the region's size must be positive, and its edges and focus finite
        // and within 100,000,000 in magnitude.
        return region.MovingSlots is not null && region.MovingSlots.Count <= 11 && region.MovingSlots.Distinct().Count() == region.MovingSlots.Count
            && region.MovingSlots.All(slot => slot >= 0 && slot < target.Placed.Count) && region.Width > 0 && region.Height > 0
            && new[] { region.MinX, region.MinY, region.Width, region.Height, region.MinX + region.Width, region.MinY + region.Height, region.Focus.X, region.Focus.Y }.All(value => double.IsFinite(value) && Math.Abs(value) <= 100_000_000);
    }

    /// <summary>
    /// Requires a positive candidate size, finite bounds and angle, and every outline and hole
    /// vertex finite and within 100,000,000 in magnitude.
    /// </summary>
    private static bool Valid(PlacedPart part) => part.Candidate.Width > 0 && part.Candidate.Height > 0
        && new[] { part.MinX, part.MinY, part.MaxX, part.MaxY, part.Candidate.AngleDegrees }.All(double.IsFinite) && part.Outline.Concat(part.Holes.SelectMany(hole => hole.Points)).All(point => double.IsFinite(point.X) && double.IsFinite(point.Y) && Math.Abs(point.X) <= 100_000_000 && Math.Abs(point.Y) <= 100_000_000);
}
