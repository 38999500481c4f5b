using System;
using System.Collections.Generic;
using System.Linq;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Caches the first sheet selected for each strict priority group during one sequential nest run.
/// Soft groups keep their same-sheet preference and may continue onto a second sheet.
/// </summary>
sealed class CoreNestingV2ConstraintSession
{
    private readonly bool _preferSoftGrouping;

    /// <summary>
    /// Group names compare case-insensitively here and in ContainsGroup, so "A" and "a" count as
    /// the same group.
    /// </summary>
    private readonly Dictionary<string, int> _requiredGroupSheets =
        new(StringComparer.OrdinalIgnoreCase);

    public CoreNestingV2ConstraintSession(
        bool preferSoftGrouping,
        IReadOnlyList<SheetInstance>? initialSheets = null)
    {
        _preferSoftGrouping = preferSoftGrouping;
        if (initialSheets is null)
        {
            return;
        }

        foreach (SheetInstance sheet in initialSheets)
        {
            foreach (PlacedPart placed in sheet.Placed)
            {
                // Seeding from sheets placed earlier pins each strict group to the sheet that
                // already holds it, so a resumed run cannot start the group elsewhere.
                Record(placed.Candidate.Part, sheet);
            }
        }
    }

    /// <summary>
    /// Used sheets that accept the part, ordered by index. A strict group that already has a
    /// sheet is limited to that sheet; a soft group, when preferred, tries sheets that already
    /// hold its group before the remaining used sheets.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SheetInstance>> SelectExistingSheetTiers(
        PartShape part,
        IReadOnlyList<SheetInstance> existingSheets)
    {
        SheetInstance[] usable = existingSheets
            .Where(sheet => sheet.IsUsed && sheet.Accepts(part))
            .OrderBy(sheet => sheet.Index)
            .ToArray();

        if (part.PriorityGroup.Length == 0)
        {
            return [usable];
        }

        if (part.GroupingMode == PartGroupingMode.RequireSameSheet &&
            _requiredGroupSheets.TryGetValue(part.PriorityGroup, out int requiredSheet))
        {
            // When the pinned sheet no longer accepts the part, this tier is empty, and
            // SelectEmptySheets also refuses a new sheet, so the part stays unplaced rather than
            // splitting its group.
            return [usable.Where(sheet => sheet.Index == requiredSheet).ToArray()];
        }

        if (!_preferSoftGrouping || part.GroupingMode != PartGroupingMode.PreferSameSheet)
        {
            return [usable];
        }

        SheetInstance[] preferred = usable
            .Where(sheet => ContainsGroup(sheet, part.PriorityGroup))
            .ToArray();
        if (preferred.Length == 0)
        {
            return [usable];
        }

        SheetInstance[] fallback = usable
            .Where(sheet => !ContainsGroup(sheet, part.PriorityGroup))
            .ToArray();
        // Tiers are tried in order, so the group's own sheets come first; the fallback tier still
        // lets a soft group spill onto other used sheets.
        return fallback.Length == 0
            ? [preferred]
            : [preferred, fallback];
    }

    /// <summary>Never select empty sheets for optional or strict-group leftovers.</summary>
    public IReadOnlyList<SheetInstance> SelectEmptySheets(
        PartShape part,
        IReadOnlyList<SheetInstance> emptySheets)
    {
        if (part.IsOptional)
        {
            return [];
        }

        // Only the first placement of a strict group may open an empty sheet; after Record pins
        // it, leftovers of that group never start another sheet.
        if (part.PriorityGroup.Length > 0 &&
            part.GroupingMode == PartGroupingMode.RequireSameSheet &&
            _requiredGroupSheets.ContainsKey(part.PriorityGroup))
        {
            return [];
        }

        return [.. emptySheets
            .Where(sheet => !sheet.IsUsed && sheet.Accepts(part))
            .OrderBy(sheet => sheet.Index)];
    }

    public void Record(PartShape part, SheetInstance sheet)
    {
        if (part.PriorityGroup.Length > 0 && part.GroupingMode == PartGroupingMode.RequireSameSheet)
        {
            // TryAdd keeps the first recorded sheet, so later placements on other sheets never
            // move the group's pin.
            _requiredGroupSheets.TryAdd(part.PriorityGroup, sheet.Index);
        }
    }

    private static bool ContainsGroup(SheetInstance sheet, string groupName) =>
        sheet.Placed.Any(placed => string.Equals(
            placed.Candidate.Part.PriorityGroup,
            groupName,
            StringComparison.OrdinalIgnoreCase));
}
