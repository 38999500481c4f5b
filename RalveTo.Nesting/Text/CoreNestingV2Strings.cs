namespace RalveTo.Nesting.Text;

/// <summary>Part ids, exception messages and phase reasons of the host-filler joint placement
/// (<see cref="CoreNestingV2HostFillerJointPlacement"/>).</summary>
internal static class CoreNestingV2Strings
{
    /// <summary>
    /// Prefix for the ids of assembly parts.
    /// </summary>
    public const string HostFillerAssemblyPrefix = "host-filler-assembly-";
    /// <summary>
    /// Joins several phase reasons into one string.
    /// </summary>
    public const string PostImprovementPhaseSeparator = ";";
    /// <summary>
    /// These three texts are exception messages, not phase reasons.
    /// </summary>
    public const string RecursiveHostFillerAssignment = "A host or filler copy was reached twice while building a host-filler assembly.";
    public const string HostFillerRotationMismatch = "A filler fit was computed for another host rotation than the one the host received.";
    public const string ExpandedAssemblyRotation = "A packed host-filler assembly was rotated; assemblies must stay unrotated.";
    /// <summary>
    /// The rejection detail is appended after the trailing colon and space.
    /// </summary>
    public const string AssemblyStripRejectedPrefix = "rejected assembly strips: ";
    public const string AcceptedAssemblyStrips = "accepted assembly strips";
    public const string AcceptedHostFillerAssembly = "accepted host-filler assembly";
    /// <summary>
    /// Every rejected reason starts with "rejected: ", so rejections can be told apart from the two
    /// accepted reasons.
    /// </summary>
    public const string RejectedAlreadyOptimal = "rejected: every smallest part already sits inside a host";
    public const string RejectedAssemblyPackFailed = "rejected: assemblies could not all be packed";
    public const string RejectedComplementNotImproved = "rejected: no more parts inside hosts";
    public const string RejectedContinuationChangedHostFiller = "rejected: the continuation moved an assembly member";
    public const string RejectedExpandedValidation = "rejected: expanded assemblies failed validation";
    public const string RejectedFinalValidation = "rejected: final validation failed";
    public const string RejectedIncompleteAssembly = "rejected: an assignment was not reached from any root host";
    public const string RejectedInvalidPlacements = "rejected: invalid placements for host-filler allocation";
    public const string RejectedNoHostFillerComplement = "rejected: no complete host-filler hole partition";
    public const string RejectedQualityGate = "rejected: quality gate";
}
