namespace RalveTo.Nesting;

/// <summary>Comparable effect of retried pocket transactions in one evaluation.</summary>
/// <param name="Allocated">Parent origins opened after any primary origin.</param>
/// <param name="Committed">Parts accepted from any origin opened after the primary attempt.</param>
/// <param name="Eligible">Started-part coordinates offered for reservation.</param>
/// <param name="AlternativeFits">Started-part reservations that satisfied geometry and clearance.</param>
/// <param name="NeighbourTransactions">Clearance-incompatible transactions-and-reoffers; not a count of parent origins.</param>
/// <param name="OriginChecks">Every child-origin finite-overlap check; a larger or lower count is not by itself better or worse.</param>
/// <param name="PreparationSeconds">Elapsed local-descriptor preparation.</param>
/// <param name="ConstructionSeconds">Elapsed construction, selection, scheduling, and reservation work.</param>
public sealed record PocketReservationMetrics(int Allocated,int Committed,int Eligible,int AlternativeFits,int NeighbourTransactions,long OriginChecks,double PreparationSeconds,double ConstructionSeconds);
