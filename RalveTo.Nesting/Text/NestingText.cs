namespace RalveTo.Nesting.Text;

/// <summary>Stage names, parameter names and messages of the pattern batch route
/// (<see cref="PatternBatchResearch"/>). Format texts name their arguments in the comment.</summary>
internal static class NestingText
{
    /// <summary>
    /// Stage and scope names are short identifiers, not sentences.
    /// </summary>
    internal static string BatchScope() => "pattern batch";
    internal static string TimeChannel() => "pattern";
    internal static string FallbackStage() => "Fallback";
    internal static string SeedRoundStage() => "SeedRound";
    internal static string ReplayStage() => "pattern-replay";
    internal static string TailStage() => "Tail";
    internal static string RenumberStage() => "Renumber";
    internal static string DefaultPriorityGroup() => "";
    internal static string InstanceSeparator() => vj.avp.nh();
    internal static string SentenceEnd() => ".";

    internal static string InvalidOptions() => "options";
    internal static string SeedBudgetParameter() => "budget";
    internal static string AreasParameter() => "areas";
    /// <summary>
    /// Argument messages are full sentences that end with a period.
    /// </summary>
    internal static string AreaCountMismatch() => "There must be one area for each quantity.";
    internal static string RepetitionArguments() => "Remaining quantities and pattern counts must have the same length, and no value may be negative.";
    internal static string RepetitionUnavailable() => "The remaining quantities do not allow that many repetitions.";

    /// <summary>
    /// Reasons the pattern route declines a job. They start in lower case and have no final stop,
    /// so they can be embedded in a longer sentence.
    /// </summary>
    internal static string TooFewParts() => "the job is no larger than one seed";
    internal static string SeedIncomplete() => "a seed did not place all of its parts";
    internal static string NoPatterns() => "a seed gave no sheet pattern";
    internal static string RoundsIncomplete() => "the seed rounds left more than one seed of parts";
    internal static string PartCountUnsupported() => "no parts, or more copies than the pattern route can count";
    internal static string QuantityUnsupported() => "a part has no positive quantity";
    internal static string StockUnsupported() => "the pattern route needs exactly one rectangular stock sheet";
    internal static string PartOptionsUnsupported() => "tolerances, optional parts and priority groups are not supported by the pattern route";
    internal static string PriorityUnsupported() => "the parts have different priorities";
    internal static string SheetRejectsPart() => "the stock sheet does not accept every part";

    internal static string SheetsInvalid() => "The pattern layout uses more sheets than allowed or repeats a sheet index.";
    internal static string ReplaySheetUsed() => "A pattern was replayed onto a sheet that is already used.";
    internal static string TooManyInstances() => "A part is placed more often than its quantity.";
    internal static string PatternUnsafe() => "A replayed pattern failed the final layout safety check: ";
    internal static string LayoutUnsafe() => "The pattern layout failed the final layout safety check: ";
    /// <summary>
    /// Leading and trailing spaces are part of these fragments, which follow counts and are
    /// concatenated in order.
    /// </summary>
    internal static string EdgeViolations() => " part collision(s), ";
    internal static string PatternMaterialViolations() => " edge violation(s), material violations: ";
    internal static string LayoutMaterialViolations() => " edge violation(s), material violations: ";
    internal static string LayoutUnsafeEnd() => ". ";
    /// <summary>
    /// Combined as: "No safe position was found on sheet " + sheet + " for part " + part id.
    /// </summary>
    internal static string RelocationFailed() => "No safe position was found on sheet ";
    internal static string RelocationPart() => " for part ";
    internal static string RelocationUnsafe() => "The relocated pattern is unsafe on sheet ";
    internal static string UnknownOutline() => "A placed part belongs to no part row: ";
    internal static string SheetRejectsPlacedPart() => "The sheet does not accept the placed part ";
    /// <summary>
    /// Combined as: "Part row " + row + " expected " + expected + " copies but holds " + actual.
    /// </summary>
    internal static string CountMismatch() => "Part row ";
    internal static string CountExpected() => " expected ";
    internal static string CountActual() => " copies but holds ";

    /// <summary>Arguments: part id, angle, angle step, import alignment offset.</summary>
    internal static string UnsupportedAngle() => "Part {0} is placed at {1}°, which the angle step {2}° from the alignment offset {3}° does not allow.";

    /// <summary>Arguments: sheet index, origin X, origin Y, gap.</summary>
    internal static string UnsafeSheetHeader() => "Sheet {0} at ({1}, {2}) with gap {3}";
    internal static string UnsafeSinglePart() => ": unsafe part ";
    internal static string UnsafePair() => ": colliding parts ";
    internal static string PairSeparator() => " and ";
    internal static string NoUnsafeSheet() => "No single sheet is unsafe.";

    /// <summary>Arguments: part id, angle, MinX, MinY, MaxX, MaxY.</summary>
    internal static string PlacementDescription() => "{0} at {1}° ({2}, {3})–({4}, {5})";
}
