/*
 * Immutable progress snapshot whose times are seconds since the observation's activation.
 */
namespace RalveTo.Nesting;

public sealed record NestingTimeProgress(
    double AtSeconds, string Phase, int Batches, double CompletedUnits, double MeasuredSeconds,
    double RemainingUnits, double CopySecondsRemaining, bool Finalizing = false);
