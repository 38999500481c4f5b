/*
 * Defines the limits that bound a host-filler allocation and the record its outcome is reported
 * in.
 */
namespace RalveTo.Nesting;

public sealed record HostFillerAllocationLimits(
    int MaxCopies = 2_000,
    int MaxOptions = 100_000,
    int MaxSearchStates = 10_000);

/// <summary>
/// Record equality compares the list members by reference, not by contents.
/// </summary>
public sealed record HostFillerAllocationResult(
    IReadOnlyList<AllocatedHostFiller> Assignments,
    IReadOnlyList<FitOrderCopy> UnassignedEligibleCopies,
    int EligibleFillerCount,
    decimal UnfilledAssignedPocketArea,
    int SearchStates);
