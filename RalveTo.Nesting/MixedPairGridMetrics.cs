/*
 * Reports a mixed pair grid attempt: acceptance, part counts, sheet counts before and after, time,
 * and outcome.
 */
namespace RalveTo.Nesting;

public sealed record MixedPairGridMetrics(bool Accepted, int RepeatedParts, int OtherParts, int BeforeSheets, int AfterSheets, double Seconds, string Outcome);
