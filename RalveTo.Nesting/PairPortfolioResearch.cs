/*
 * Provides an opt-in research mode kept in an async-local flag, a collector that remembers the
 * narrowest and lowest pair templates worth keeping, and a probe that counts how many shapes still
 * fit beside a placed pair. Begin sets the flag for the current async flow and returns a scope
 * that puts back the earlier value. The collector is fed templates through Offer, and ExpandedPool
 * then returns the original template plus up to two of these specialists.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class PairPortfolioResearch
{
    /// <summary>
    /// Each async flow sees its own value, and tasks started inside a scope inherit it.
    /// </summary>
    private static readonly AsyncLocal<bool> Active = new();

    public static bool Enabled => Active.Value;

    public static IDisposable Begin(bool enabled = true)
    {
        // Saving the previous value lets nested scopes unwind: Begin(true) then Begin(false), once
        // disposed, leaves the flag true.
        var previous = Active.Value;
        Active.Value = enabled;
        return new Scope(() => Active.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot overwrite a value set later.
            if (disposed)
            {
                return;
            }

            disposed = true;
            restore();
        }
    }

    internal sealed class Collector
    {
        /// <summary>
        /// Each slot keeps the template with the smallest width or height, together with the input
        /// order used to break ties.
        /// </summary>
        private (PartPairTemplate Template, int Order)? narrow;
        private (PartPairTemplate Template, int Order)? low;

        public void Offer(PartPairTemplate template, int inputOrder)
        {
            // Templates with a savings ratio below 0.03 are ignored.
            if (template.SavingsRatio < 0.03)
            {
                return;
            }

            Offer(ref narrow, template, inputOrder, static template => template.CombinedWidth);
            Offer(ref low, template, inputOrder, static template => template.CombinedHeight);
        }

        private static void Offer(
            ref (PartPairTemplate Template, int Order)? slot,
            PartPairTemplate template,
            int inputOrder,
            Func<PartPairTemplate, double> dimension)
        {
            // The && binds tighter than ||. A template replaces the slot when the slot is empty or
            // its dimension is strictly smaller. Equal widths of 40 at orders 5 and 2 keep order
            // 2.
            if (slot is null ||
                dimension(template) < dimension(slot.Value.Template) ||
                dimension(template) == dimension(slot.Value.Template) &&
                    inputOrder < slot.Value.Order)
            {
                slot = (template, inputOrder);
            }
        }

        public IReadOnlyList<PartPairTemplate> ExpandedPool(PartPairTemplate original)
        {
            var pool = new List<PartPairTemplate>(3);
            if (original is not null)
            {
                pool.Add(original);
            }

            // A null original gives an empty pool, even if specialists were collected.
            if (original is null)
            {
                return pool.AsReadOnly();
            }

            foreach (var specialist in new[] { narrow, low })
            {
                // A specialist is added only if it is more than 1e-7 smaller than the original in
                // width or height. It is also skipped if its angles and offsets match a template
                // already in the pool, so one template that wins both slots is added once.
                if (specialist is not { } value ||
                    (value.Template.CombinedWidth >= original.CombinedWidth - 1e-7 &&
                     value.Template.CombinedHeight >= original.CombinedHeight - 1e-7) ||
                    pool.Any(existing => SameIdentity(existing, value.Template)))
                {
                    continue;
                }

                pool.Add(value.Template);
            }

            return pool.AsReadOnly();
        }
    }

    /// <summary>
    /// Combined size and savings are ignored here. Only angles and offsets are compared, and they
    /// must match exactly.
    /// </summary>
    internal static bool SameIdentity(PartPairTemplate left, PartPairTemplate right) => left.AngleA == right.AngleA &&
        left.AngleB == right.AngleB &&
        left.OffsetAX == right.OffsetAX &&
        left.OffsetAY == right.OffsetAY &&
        left.OffsetBX == right.OffsetBX &&
        left.OffsetBY == right.OffsetBY;

    /// <summary>
    /// Checks the first three shapes. A shape counts if any of its first 72 angles fits at one of
    /// four anchor spots without clashing.
    /// </summary>
    internal static int CountNarrowAnchors(
        SheetInstance sheet,
        PlacedPart placedA,
        PlacedPart placedB,
        IReadOnlyList<PartShape> shapes,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        // The cutting tool is applied first, so the search gap reflects it.
        settings = sheet.ApplyCuttingTool(settings);
        var gap = PolygonNestingEngine.SearchGap(settings);
        var narrow = sheet.MinX + sheet.EffectiveWidth;
        var low = sheet.MinY + sheet.EffectiveHeight;
        // The anchors lie one gap past the farthest right and top extents of the used area and of
        // both placed parts.
        var anchorX = Math.Max(sheet.UsedMaxX, Math.Max(placedA.MaxX, placedB.MaxX)) + gap;
        var anchorY = Math.Max(sheet.UsedMaxY, Math.Max(placedA.MaxY, placedB.MaxY)) + gap;
        var count = 0;

        foreach (var part in shapes.Take(3))
        {
            var found = false;
            foreach (var angle in PolygonNestingEngine.AnglesFor(part, settings).Take(72))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = Candidate.Create(part, angle);
                // The four spots are: right of the used area at the bottom and at the top edge,
                // and above it at the left and at the right edge.
                foreach (var (x, y) in new[]
                {
                    (anchorX, sheet.MinY),
                    (anchorX, low - candidate.Height),
                    (sheet.MinX, anchorY),
                    (narrow - candidate.Width, anchorY),
                })
                {
                    if (x < sheet.MinX ||
                        y < sheet.MinY ||
                        x + candidate.Width > narrow ||
                        y + candidate.Height > low ||
                        sheet.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is not null ||
                        Collision.Clash(candidate, x, y, placedA, gap, settings.AllowHoleNesting) ||
                        Collision.Clash(candidate, x, y, placedB, gap, settings.AllowHoleNesting))
                    {
                        continue;
                    }

                    found = true;
                    break;
                }

                // The angle search stops at the first fit, so each shape adds at most one and the
                // result is between 0 and 3.
                if (found)
                {
                    break;
                }
            }

            if (found)
            {
                count++;
            }
        }

        return count;
    }
}
