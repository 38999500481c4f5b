/*
 * Moves unproduced order quantity into the nesting setup, then counts how many copies of each
 * loaded allocation the current sheets produce. AddRemaining validates the order book, works out
 * each selected line's remaining quantity and appends one setup row per line with an
 * OrderReference carrying a fresh allocation id. PendingProduction checks those references against
 * the book and skips allocations already recorded in batches. It then confirms each placed part
 * still matches its line's part data and sums sheet multiplicities per allocation. Both methods
 * throw while nesting is running.
 */
namespace RalveTo.UI.Orders;

using RalveTo.Core;
using RalveTo.UI.Editing;
using RalveTo.UI.Library;
using RalveTo.UI.ViewModels;

public static class OrderWork
{
    public static PartSetupItem[] AddRemaining(MainViewModel vm, OrderDocument book,
        IEnumerable<string> lineIds)
    {
        if (vm.IsNesting) throw new InvalidOperationException("Wait for nesting to finish.");
        OrderBook.Validate(book);
        var totals = OrderBook.Totals(book);
        // Remaining is the ordered quantity minus the first component of the line's totals entry,
        // or minus zero when there is no entry, so ordered 10 with 4 recorded gives 6.
        int RemainingQuantity(OrderLine line) => line.Ordered - totals.GetValueOrDefault(line.Id).Item1;
        // Repeated ids collapse into one, an id missing from the book throws, and SingleOrDefault
        // also throws if two lines share an id.
        OrderLine[] selected = lineIds.Distinct().Select(id => book.Lines.SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("The referenced order line no longer exists.")).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Select one or more order parts first.");
        // A line already present in setup is refused, so one run never holds two allocations for
        // the same line.
        if (selected.Any(line => vm.PartSetup.Any(row => row.OrderReference?.LineId == line.Id)))
            throw new InvalidOperationException("At least one selected order line is already loaded. Clear setup before adding more quantity.");
        OrderLine[] lines = selected.Where(line => RemainingQuantity(line) > 0).ToArray();
        if (lines.Length == 0) throw new InvalidOperationException("The selected order lines have already been produced in full.");
        // Summing as long keeps the existing and added quantities from overflowing before they are
        // compared with int.MaxValue.
        if (vm.PartSetup.Sum(static row => (long)row.Ordered) + lines.Sum(line => (long)RemainingQuantity(line)) > int.MaxValue)
            throw new InvalidOperationException("Too many parts: at most 2147483647 parts per run.");

        // Every shape is built before any row is added, so an exception from Shape leaves the
        // setup unchanged.
        var stagedParts = lines.Select(line =>
        {
            PartShape shape = line.Part.Shape();
            string partNumber = (line.Caption + Scanner.Separator + line.Part.Reference.PartNumber
                + Scanner.Revision + line.Part.Reference.Revision).Replace('#', '_');
            PartShape setupShape = shape.With(quantity: RemainingQuantity(line), id: partNumber);
            return (line, setupShape);
        }).ToArray();
        var added = new List<PartSetupItem>();
        foreach ((OrderLine line, PartShape shape) in stagedParts)
        {
            PartSetupItem row = vm.AddImportedPart(shape, string.Empty);
            row.LibraryReference = line.Part.Reference;
            row.OrderReference = new OrderReference(line.Id, Guid.NewGuid().ToString("N"),
                line.Customer, line.OrderNumber, line.LineNumber);
            row.Priority = (decimal)line.Priority;
            row.Plus = (decimal)line.Plus;
            row.Minus = (decimal)line.Minus;
            row.Material = line.Part.Material;
            row.Thickness = (decimal)line.Part.Thickness;
            row.GrainLocked = line.Part.GrainLocked;
            // Customer and order number are prefixed with their lengths, so customer "AB" with
            // order "1" gives "2:AB1:1:G" while customer "A" with order "B1" gives "1:A2:B1:G",
            // and the two keys stay distinct.
            row.PriorityGroup = line.Group.Length == 0 ? string.Empty
                : $"{line.Customer.Length}:{line.Customer}{line.OrderNumber.Length}:{line.OrderNumber}:{line.Group}";
            row.RequireSameSheet = line.SameSheet;
            row.GroupWasteAllowance = (decimal)line.GroupWaste;
            added.Add(row);
        }
        vm.ClosePartPreview(); vm.UpdateStats();
        return added.ToArray();
    }

    public static OrderProduction[] PendingProduction(MainViewModel vm, OrderDocument book)
    {
        if (vm.IsNesting) throw new InvalidOperationException("Wait for nesting to finish.");
        PartSetupItem[] loaded = vm.PartSetup.Where(item => item.OrderReference is not null).ToArray();
        // Loaded allocation identities must be unique and match their order line. Placed copies
        // are found by their rows (RowOf); only loaded rows count.
        PartSetupItem? LoadedRow(EditablePart part) => vm.RowOf(part.Part) is { OrderReference: not null } row ? row : null;
        var rowIds = new HashSet<string>();
        var orderById = book.Lines.ToDictionary(line => line.Id);
        var consumed = book.Batches.SelectMany(batch => batch.Items)
            .Select(reference => reference.AllocationId).ToHashSet();
        foreach (PartSetupItem row in loaded)
        {
            OrderReference reference = row.OrderReference!;
            reference.Validate();
            // Throws if an allocation id repeats among loaded rows, or if its line is missing or
            // has a different customer, order number or line number.
            if (!rowIds.Add(reference.AllocationId)
                || !orderById.TryGetValue(reference.LineId, out OrderLine? order)
                || order.Customer != reference.Customer || order.OrderNumber != reference.OrderNumber
                || order.LineNumber != reference.LineNumber)
                throw new InvalidDataException("A loaded order identity is invalid or duplicated.");
        }

        var counts = new Dictionary<string, int>();
        // Only sheets holding at least one loaded part whose allocation is not yet in a batch are
        // accounted.
        foreach (EditableSheet sheet in vm.Sheets.Where(sheet => sheet.Parts.Any(part => LoadedRow(part) is { } row
            && !consumed.Contains(row.OrderReference!.AllocationId))))
        {
            // Problems are checked on a single-copy clone, and the sheet multiplicity then scales
            // the counts.
            EditableSheet single = sheet.CloneSingle();
            if (single.ProblemCount > 0 || sheet.Multiplicity < 1)
                throw new InvalidOperationException("Resolve sheet validation problems and enter a positive sheet quantity before accounting this result.");
            foreach (EditablePart part in single.Parts)
            {
                if (LoadedRow(part) is not { } row
                    || consumed.Contains(row.OrderReference!.AllocationId)) continue;
                OrderLine order = orderById[row.OrderReference.LineId];
                // The identity alone is not enough: after an order-file replacement a stale result
                // may retain old identifiers while the part geometry has diverged.
                LibraryPart expected = order.Part;
                // A grain-locked part may only be turned by a multiple of 180 degrees within 1e-6,
                // since IEEERemainder maps 180 to 0 but leaves 90 at ±90.
                if ((expected.GrainLocked && Math.Abs(Math.IEEERemainder(part.AngleDegrees, 180)) >= 1e-6)
                    || !MaterialIdentity.Matches(part.Part.Material, expected.Material) || Math.Abs(part.Part.Thickness - expected.Thickness) > 1e-6
                    || !part.Part.Outline.AsSpan().SequenceEqual(expected.Outline) || part.Part.Holes.Length != expected.Holes.Length
                    || part.Part.Holes.Where((hole, index) => !hole.Points.AsSpan().SequenceEqual(expected.Holes[index])).Any())
                    throw new InvalidOperationException("The loaded order identity no longer matches its exact current topology: "
                        + order.Caption);
                // Each placed copy adds the sheet multiplicity, so two copies on a sheet of
                // quantity 3 give 6; checked throws on overflow.
                counts[row.OrderReference.AllocationId] = checked(counts.GetValueOrDefault(row.OrderReference.AllocationId) + sheet.Multiplicity);
            }
        }
        // Loaded rows with no placed copies are left out, and the last field is always 0.
        return loaded.Where(row => counts.ContainsKey(row.OrderReference!.AllocationId))
            .Select(row => new OrderProduction(row.OrderReference!.AllocationId, row.OrderReference.LineId,
                counts[row.OrderReference.AllocationId], 0)).ToArray();
    }
}
