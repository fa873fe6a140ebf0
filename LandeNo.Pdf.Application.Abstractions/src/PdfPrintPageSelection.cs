/*
 * Builds validated lists of zero-based page indexes for printing, from the whole document, the
 * current page or a one-based inclusive range. The factories check their input, but the public
 * record constructor accepts any list.
 */
namespace LandeNo.Pdf.Application.Abstractions;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Zero-based pages in physical print order. Duplicates are allowed for non-collated copies.</summary>
public sealed record PdfPrintPageSelection(IReadOnlyList<int> ZeroBasedPageIndexes)
{
    public static PdfPrintPageSelection All(int pageCount) => new(ValidatePageCount(pageCount).ToArray());

    public static PdfPrintPageSelection Current(int pageCount, int currentPageIndex)
    {
        ValidatePageCount(pageCount);
        if (currentPageIndex < 0 || currentPageIndex >= pageCount) throw new ArgumentOutOfRangeException(nameof(currentPageIndex));
        return new([currentPageIndex]);
    }

    public static PdfPrintPageSelection Range(int pageCount, int oneBasedFrom, int oneBasedTo)
    {
        ValidatePageCount(pageCount);
        if (oneBasedFrom < 1 || oneBasedTo < oneBasedFrom || oneBasedTo > pageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(oneBasedFrom), "Print range must be within the document page count.");
        }
        // Turns the one-based inclusive range into zero-based indexes, so pages 3 to 5 become 2, 3
        // and 4.
        return new(Enumerable.Range(oneBasedFrom - 1, oneBasedTo - oneBasedFrom + 1).ToArray());
    }

    /// <summary>
    /// This method returns Enumerable.Range instead of yielding, so the page-count check throws as
    /// soon as it is called, not later when the result is enumerated.
    /// </summary>
    private static IEnumerable<int> ValidatePageCount(int pageCount)
    {
        if (pageCount < 1) throw new ArgumentOutOfRangeException(nameof(pageCount));
        return Enumerable.Range(0, pageCount);
    }
}
