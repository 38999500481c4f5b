namespace RalveTo.UI.ViewModels;

/// <summary>One line of the usage table: a part type, what was asked and what the nesting placed.</summary>
public sealed record UsageRow(string Name, string FullName, int Quantity, string Dimensions,
    int Placed, int Remaining, string Material, string Status);
