/*
 * Immutable records: each host and filler index pair carries a read-only list of fits, each with
 * angles, position and pocket areas.
 */
using System.Collections.Generic;

namespace RalveTo.Nesting;

public sealed record PreparedHostFillerFit(
    FitPocketKind Kind,
    int PocketIndex,
    double HostAngleDegrees,
    double FillerAngleDegrees,
    double X,
    double Y,
    double PocketArea,
    double UnfilledPocketArea);

/// <summary>
/// Record equality compares Fits by list reference, not by its elements.
/// </summary>
public sealed record PreparedHostFillerPair(
    int HostIndex,
    int FillerIndex,
    IReadOnlyList<PreparedHostFillerFit> Fits);
