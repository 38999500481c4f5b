/*
 * Immutable records carry part-fit permission requests, either rotating a part by an angle in
 * degrees or reporting a part that cannot be placed, grouped into two read-only lists.
 */
using System.Collections.Generic;

namespace RalveTo.UI.ViewModels;

public sealed record PartRotationPermissionRequest(
    string PartId,
    string PartCode,
    string PartName,
    double AngleDegrees);

public sealed record PartUnplaceablePermissionRequest(
    string PartId,
    string PartCode,
    string PartName);

public sealed record PartFitPermissionRequests(
    IReadOnlyList<PartRotationPermissionRequest> RotationRequests,
    IReadOnlyList<PartUnplaceablePermissionRequest> UnplaceableRequests);
