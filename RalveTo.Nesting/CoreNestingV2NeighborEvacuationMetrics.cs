/*
 * Bundles elapsed time, search counters and accepted or budget-reached flags into an immutable
 * record with value equality.
 */
using System;

namespace RalveTo.Nesting;

public sealed record CoreNestingV2NeighborEvacuationMetrics(
	TimeSpan Elapsed,
	int Searches,
	int CandidatePositions,
	int AngleOrderings,
	int NeighbourTrials,
	int JointMovesFound,
	bool Accepted,
	bool BudgetReached,
	int LimitedSearches,
	int BeforeSheetCount);
