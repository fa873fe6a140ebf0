using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

/// <summary>Sequence counts the output files from 1; page indices are zero-based.</summary>
public sealed record PdfSplitPart(int Sequence, IReadOnlyList<int> ZeroBasedPageIndices);

public sealed record PdfSplitPlan(PdfSplitMode Mode, IReadOnlyList<PdfSplitPart> Parts);

/// <summary>
/// Turns the split dialog's choices into output parts. The English messages are matched by the
/// dialog to show its translations, so they must stay worded as they are.
/// </summary>
public static class PdfSplitPlanner
{
    private static readonly char[] Separators = ['\r', '\n', ',', ';', '，', '；'];

    /// <summary>One-based ranges such as "1-5; 6-10" or "7", one part per range, in the order given.</summary>
    public static Outcome<PdfSplitPlan, AppError> ByPageRanges(int pageCount, string? text)
    {
        if (pageCount < 1) return Fail("The PDF page count is invalid.");
        var tokens = (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return Fail("Enter at least one page range.");
        var used = new HashSet<int>();
        var parts = new List<PdfSplitPart>();
        foreach (var token in tokens)
        {
            var bounds = token.Split('-', StringSplitOptions.TrimEntries);
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out var from) || !int.TryParse(bounds[^1], out var to) || from > to)
                return Fail($"Invalid page range: {token}");
            if (from < 1 || to > pageCount)
                return Fail($"Page range {token} is outside the document's {pageCount} pages.");
            var pages = Enumerable.Range(from - 1, to - from + 1).ToArray();
            if (!pages.All(used.Add)) return Fail("Page ranges must not overlap.");
            parts.Add(new(parts.Count + 1, pages));
        }
        return Outcome<PdfSplitPlan, AppError>.Success(new(PdfSplitMode.PageRanges, parts));
    }

    /// <summary>Consecutive parts of pagesPerPart pages; the last part holds what remains.</summary>
    public static Outcome<PdfSplitPlan, AppError> EveryNPages(int pageCount, int pagesPerPart)
    {
        if (pageCount < 1) return Fail("The PDF page count is invalid.");
        if (pagesPerPart < 1) return Fail("Pages per file must be greater than zero.");
        var parts = Enumerable.Range(0, pageCount).Chunk(pagesPerPart).Select((pages, index) => new PdfSplitPart(index + 1, pages)).ToArray();
        return Outcome<PdfSplitPlan, AppError>.Success(new(PdfSplitMode.FixedPageCount, parts));
    }

    public static Outcome<PdfSplitPlan, AppError> OnePagePerFile(int pageCount)
    {
        if (pageCount < 1) return Fail("The PDF page count is invalid.");
        var parts = Enumerable.Range(0, pageCount).Select(index => new PdfSplitPart(index + 1, [index])).ToArray();
        return Outcome<PdfSplitPlan, AppError>.Success(new(PdfSplitMode.OnePageEach, parts));
    }

    private static Outcome<PdfSplitPlan, AppError> Fail(string message) =>
        Outcome<PdfSplitPlan, AppError>.Failure(new(AppErrorCode.InvalidRequest, Guid.NewGuid().ToString("N"), message));
}
