/*
 * Loads order lines from an order JSON file into the parts list and checks what nesting produces
 * against them. ReadOrder writes the Order text to a fresh temp directory and loads it with
 * OrderDocument.Load. Each loaded row takes its line's ordered count minus what the order's
 * batches already produced. A request that repeats an already loaded line is refused as a whole.
 * After a nesting run, PendingProduction and OrderProductionReport count the placed parts per
 * line.
 */
using Avalonia.Headless.XUnit;
using RalveTo.UI.Orders;
using RalveTo.UI.ViewModels;
using Xunit;

namespace RalveTo.Tests;

/// <summary>Loading an order's remaining quantities into the parts list and counting what the nesting produces of it.</summary>
public class OrderTests
{
    // Two lines: 10 brackets of which a batch already produced 4, and 4 plates.
    private const string Order = """
        {
          "Lines": [
            { "Id": "L1", "Customer": "Acme", "OrderNumber": "O-7", "LineNumber": 1, "Caption": "Bracket", "Ordered": 10,
              "Part": { "Reference": { "PartNumber": "B-100", "Revision": "A" }, "Material": "", "Thickness": 3, "GrainLocked": false, "Holes": [],
                        "Outline": [ { "X": 0, "Y": 0 }, { "X": 200, "Y": 0 }, { "X": 200, "Y": 100 }, { "X": 0, "Y": 100 } ] } },
            { "Id": "L2", "Customer": "Acme", "OrderNumber": "O-7", "LineNumber": 2, "Caption": "Plate", "Ordered": 4,
              "Part": { "Reference": { "PartNumber": "P-200", "Revision": "B" }, "Material": "", "Thickness": 3, "GrainLocked": false, "Holes": [],
                        "Outline": [ { "X": 0, "Y": 0 }, { "X": 400, "Y": 0 }, { "X": 400, "Y": 400 }, { "X": 0, "Y": 400 } ] } }
          ],
          "Batches": [ { "Items": [ { "AllocationId": "earlier", "LineId": "L1", "Produced": 4, "Scrapped": 0 } ] } ]
        }
        """;

    /// <summary>
    /// Each call writes to its own new temp subdirectory, so tests never share or overwrite one
    /// another's file.
    /// </summary>
    private static OrderDocument ReadOrder()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("ralveto-order-").FullName, "order.json");
        File.WriteAllText(path, Order);
        return OrderDocument.Load(path);
    }

    [AvaloniaFact]
    public void An_order_with_a_partly_produced_line_loads_the_remaining_quantities()
    {
        var model = new MainViewModel();

        // L1 ordered 10 with 4 produced in a batch, which leaves 6. L2 has no batch item, so it
        // keeps 4. Row names join caption, part number and revision, and OrderedTotal is 6 + 4 =
        // 10.
        var rows = OrderWork.AddRemaining(model, ReadOrder(), ["L1", "L2"]);

        Assert.Equal([("Bracket - B-100 rev A", 6), ("Plate - P-200 rev B", 4)], rows.Select(r => (r.Name, r.Ordered)));
        Assert.Equal(["L1", "L2"], model.PartSetup.Select(r => r.OrderReference!.LineId));
        Assert.Equal(10, model.OrderedTotal);
    }

    [AvaloniaFact]
    public void A_line_already_loaded_is_refused_and_nothing_is_added()
    {
        var model = new MainViewModel();
        var order = ReadOrder();
        Assert.True(model.LoadOrderLines(order, ["L1"]));

        // L2 is new but L1 is already loaded, so the whole call fails and L2 is not added either.
        Assert.False(model.LoadOrderLines(order, ["L2", "L1"]));

        Assert.Single(model.PartSetup);
        Assert.Contains("already loaded", model.OperationNotice);
    }

    [AvaloniaFact]
    public async Task After_nesting_each_placed_part_counts_once_per_sheet_quantity()
    {
        var model = new MainViewModel();
        var order = ReadOrder();
        Assert.True(model.LoadOrderLines(order, ["L2"]));
        // Two 400 × 400 plates fit one 1000 × 500 sheet, so the four take two identical sheets.
        model.SheetSetup[0].Width = 1000;
        model.SheetSetup[0].Height = 500;
        model.SheetSetup[0].Quantity = 5;
        // Nesting runs directly through the start handle and RenestCoreAsync, and the handle is
        // disposed when the using statement ends.
        using (var start = model.TryBeginNestingStart()!) await model.RenestCoreAsync(start.CancellationToken, null, null);
        Assert.Equal(2, model.Sheets.Sum(s => s.Multiplicity));

        // Two plates per sheet times multiplicity 2 gives 4 produced, credited to L2 under the
        // allocation id stored on the loaded row.
        var production = OrderWork.PendingProduction(model, order);

        var line = Assert.Single(production);
        Assert.Equal(("L2", model.PartSetup[0].OrderReference!.AllocationId, 4), (line.LineId, line.AllocationId, line.Produced));
        Assert.Contains("Plate · Acme O-7/2: 4 of 4 pcs", model.OrderProductionReport());
    }
}
