using System.Text.Json;
using RalveTo.UI.Library;

namespace RalveTo.UI.Orders;

/// <summary>An order file: its lines and the production batches already recorded against them.</summary>
public sealed record OrderDocument(OrderLine[] Lines, OrderBatch[] Batches)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads an order file and checks it.</summary>
    public static OrderDocument Load(string path)
    {
        var book = JsonSerializer.Deserialize<OrderDocument>(File.ReadAllBytes(path), Json)
            ?? throw new InvalidDataException("The file holds no order.");
        OrderBook.Validate(book);
        return book;
    }
}

/// <summary>
/// One order line: how many of a library part a customer's order needs, and how that part nests
/// (priority, tolerances, group).
/// </summary>
public sealed record OrderLine(string Id, string Customer, string OrderNumber, int LineNumber, string Caption, LibraryPart Part,
    int Ordered, double Priority = 500, double Plus = 0, double Minus = 0, string Group = "", bool SameSheet = false,
    double GroupWaste = 5);

/// <summary>One recorded production batch.</summary>
public sealed record OrderBatch(OrderProduction[] Items);

/// <summary>What one loaded allocation of an order line produced (and scrapped).</summary>
public sealed record OrderProduction(string AllocationId, string LineId, int Produced, int Scrapped);

/// <summary>
/// Which order line a parts-list row was loaded from: the line, this loading's own allocation id
/// and the line's customer, order and line number.
/// </summary>
public sealed record OrderReference(string LineId, string AllocationId, string Customer, string OrderNumber, int LineNumber)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(LineId) || string.IsNullOrWhiteSpace(AllocationId))
            throw new InvalidDataException("An order reference has no line or allocation id.");
    }
}

/// <summary>Checks an order document and sums the production recorded per line.</summary>
public static class OrderBook
{
    public static void Validate(OrderDocument book)
    {
        if (book.Lines is null || book.Batches is null || book.Lines.Any(line => line?.Part is null))
            throw new InvalidDataException("The order has no lines or a line has no part.");
        var ids = new HashSet<string>();
        foreach (var line in book.Lines)
            if (string.IsNullOrWhiteSpace(line.Id) || !ids.Add(line.Id) || line.Ordered < 0)
                throw new InvalidDataException($"Order line '{line.Id}' has no id, repeats one or orders a negative quantity.");
        foreach (var item in book.Batches.SelectMany(batch => batch.Items))
            if (!ids.Contains(item.LineId) || item.Produced < 0 || item.Scrapped < 0)
                throw new InvalidDataException($"A production batch refers to unknown line '{item.LineId}' or counts below zero.");
    }

    /// <summary>Produced and scrapped quantities per line id, summed over every batch.</summary>
    public static Dictionary<string, (int Produced, int Scrapped)> Totals(OrderDocument book)
    {
        var totals = new Dictionary<string, (int Produced, int Scrapped)>();
        foreach (var item in book.Batches.SelectMany(batch => batch.Items))
        {
            var (produced, scrapped) = totals.GetValueOrDefault(item.LineId);
            totals[item.LineId] = (checked(produced + item.Produced), checked(scrapped + item.Scrapped));
        }
        return totals;
    }
}
