using RalveTo.UI.Orders;

namespace RalveTo.UI.ViewModels;

/// <summary>The order whose remaining quantities are loaded into the parts list, and what the nesting produces of it.</summary>
public partial class MainViewModel
{
    /// <summary>The order file the loaded lines came from; null until lines are loaded.</summary>
    internal OrderDocument? Order { get; private set; }

    /// <summary>Loads the chosen lines' remaining quantities as part rows; a refusal is shown as the notice and adds nothing.</summary>
    internal bool LoadOrderLines(OrderDocument order, IEnumerable<string> lineIds)
    {
        try { OrderWork.AddRemaining(this, order, lineIds); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { ShowOperationNotice(error.Message); return false; }
        Order = order;
        ShowOperationNotice(string.Empty);
        return true;
    }

    /// <summary>One line per loaded order line: how many the current sheets produce of the quantity loaded.</summary>
    internal string OrderProductionReport()
    {
        if (Order is null) return Texts["NoOrderLoaded"];
        Dictionary<string, int> produced;
        try { produced = OrderWork.PendingProduction(this, Order).ToDictionary(p => p.AllocationId, p => p.Produced); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { return error.Message; }
        var lines = Order.Lines.ToDictionary(line => line.Id);
        return string.Join(Environment.NewLine, PartSetup.Where(row => row.OrderReference is not null).Select(row =>
            Texts.Format("OrderProductionLine", lines[row.OrderReference!.LineId].Caption, row.OrderReference.Customer, row.OrderReference.OrderNumber,
                row.OrderReference.LineNumber, produced.GetValueOrDefault(row.OrderReference.AllocationId), row.Ordered)));
    }
}
