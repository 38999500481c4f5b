namespace RalveTo.Licensing.Beta;

/// <summary>The beta documents, in the order of the document list of BetaLegalWindow.</summary>
public enum BetaLegalDocument
{
    TrialTerms,
    Privacy,
    QuickStart,
}

/// <summary>
/// Reads a beta document shipped with the program as a plain embedded text (Legal/*.txt), one per
/// document and language.
/// </summary>
public static class BetaLegalDocuments
{
    public static string Read(BetaLegalDocument document, bool english)
    {
        using var stream = typeof(BetaLegalDocuments).Assembly
            .GetManifestResourceStream($"Legal.{document}.{(english ? "en" : "fi")}.txt")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
