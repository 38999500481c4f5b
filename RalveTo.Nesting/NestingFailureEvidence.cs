namespace RalveTo.Nesting;

/// <summary>
/// Keeps the layout a failed run produced with the exception that reports the failure, so the
/// evidence reaches the operator instead of being replaced by another layout.
/// </summary>
public static class NestingFailureEvidence
{
    /// <summary>Key of the sheet copies in <see cref="Exception.Data"/>.</summary>
    public const string SheetsKey = "RalveTo.Nesting.FailureSheets";

    /// <summary>
    /// Stores copies of the sheets, so later changes to the live layout do not alter the evidence,
    /// and returns the same exception for throwing.
    /// </summary>
    public static TException Attach<TException>(TException exception, IReadOnlyList<SheetInstance> sheets)
        where TException : Exception
    {
        exception.Data[SheetsKey] = CoreNestingV2SheetSource.CopyConcreteSheets(sheets).ToArray();
        return exception;
    }
}
