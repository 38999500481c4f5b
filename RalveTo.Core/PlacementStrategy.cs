namespace RalveTo.Core;

/// <summary>
/// Determines whether duplicate parts from a multi-quantity part can
/// be placed on different sheets or must all go on the same sheet.
/// </summary>
public enum PartGroupingMode
{
    /// <summary>
    /// Default value of this enum, since it is the first member.
    /// </summary>
    PreferSameSheet,

    RequireSameSheet,

    PriorityOnly,

    RequiredOnly
}

/// <summary>
/// Placement strategies that can be applied to a part within a nesting pass.
/// </summary>
public enum PlacementStrategy
{
    /// <summary>
    /// Default strategy, since it is the first member.
    /// </summary>
    FirstFit,

    LowestPosition,

    LowestProfile,

    Compact,

    MaximizeMaterialUse,
}
