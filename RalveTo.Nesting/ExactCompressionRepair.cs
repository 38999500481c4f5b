/*
 * Defines records holding search limits and a target width, height and optional source slot.
 */
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

public sealed record CompressionRepairLimits(
    int MaximumEvaluations = 12000,
    int MaximumIterations = 96,
    int Restarts = 3);

public sealed record CompressionGoal(
    double Width,
    double Height,
    int? SourceSlot = null);
