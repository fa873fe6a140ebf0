/*
 * Lays out every page of a document in one vertical strip and answers scroll questions against
 * that strip. Create sizes each page through ReaderRenderPlanner.Calculate, centres the pages
 * horizontally and stacks them top to bottom, and the instance keeps the resulting placements with
 * the total Width and Height. The query methods read those placements: they find the page under a
 * scroll offset, list the pages to render around it, and turn a scroll offset into a page-relative
 * anchor and back again, so a position can be kept across a relayout.
 */
namespace LandeNo.Pdf.Application;

public sealed class ContinuousPageLayout
{
    public const double DefaultPageGap = 20;
    public const double DefaultOuterPadding = 16;

    /// <summary>
    /// Holds one placement per page, in page order, with Top strictly increasing because Create
    /// stacks the pages; FindFirstIntersecting's binary search depends on that order.
    /// </summary>
    private readonly ContinuousPagePlacement[] _pages;

    private ContinuousPageLayout(ContinuousPagePlacement[] pages, double width, double height)
    {
        _pages = pages;
        Width = width;
        Height = height;
    }

    public IReadOnlyList<ContinuousPagePlacement> Pages => _pages;
    public double Width { get; }
    public double Height { get; }

    public static ContinuousPageLayout Create(
        int pageCount,
        IReadOnlyDictionary<int, PdfPageSize> knownPageSizes,
        double viewportWidth,
        double viewportHeight,
        ReaderZoomState zoom,
        double pageGap = DefaultPageGap,
        double outerPadding = DefaultOuterPadding)
    {
        if (pageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        }
        // Both viewport sides must be finite and larger than 32, while the gap and the padding may
        // be zero but not negative.
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 32)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportWidth));
        }
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 32)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }
        if (!double.IsFinite(pageGap) || pageGap < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageGap));
        }
        if (!double.IsFinite(outerPadding) || outerPadding < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outerPadding));
        }

        var dimensions = new (double Width, double Height)[pageCount];
        var contentWidth = 0.0;
        for (var index = 0; index < pageCount; index++)
        {
            // A page with no known size is sized as PdfPageSize.Default, so a layout can be built
            // before every page has been measured; a known size goes through Validate first.
            var pageSize = knownPageSizes.TryGetValue(index, out var known)
                ? known.Validate()
                : PdfPageSize.Default;
            var plan = ReaderRenderPlanner.Calculate(
                pageSize.WidthPoints,
                pageSize.HeightPoints,
                viewportWidth,
                viewportHeight,
                zoom);
            dimensions[index] = (plan.PixelWidth, plan.PixelHeight);
            contentWidth = Math.Max(contentWidth, plan.PixelWidth);
        }

        // The strip is at least as wide as the viewport. With viewport 800 and a widest page of
        // 600 the width stays 800, but a widest page of 900 with padding 16 gives 932.
        var width = Math.Max(viewportWidth, contentWidth + outerPadding * 2);
        var top = outerPadding;
        var built = new ContinuousPagePlacement[pageCount];
        for (var index = 0; index < pageCount; index++)
        {
            var (pageWidth, pageHeight) = dimensions[index];
            // The left edge centres the page but never comes closer to the edge than outerPadding:
            // in an 800-wide strip a 600-wide page sits at 100, and in a 932-wide strip a 900-wide
            // page sits at 16.
            built[index] = new ContinuousPagePlacement(
                index,
                Math.Max(outerPadding, (width - pageWidth) / 2),
                top,
                pageWidth,
                pageHeight);
            // The gap goes between pages and the padding goes after the last one. With padding 16,
            // gap 20 and heights 100 and 200, the tops are 16 and 136, and Height ends at 352.
            top += pageHeight + (index == pageCount - 1 ? outerPadding : pageGap);
        }
        return new ContinuousPageLayout(built, width, top);
    }

    public int FindPrimaryVisiblePage(double verticalOffset, double viewportHeight)
    {
        if (!double.IsFinite(verticalOffset) || verticalOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(verticalOffset));
        }
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }
        var bottom = verticalOffset + viewportHeight;
        // The scan starts at the first page whose bottom reaches the offset; the clamp keeps the
        // index within the array.
        var primary = Math.Clamp(FindFirstIntersecting(verticalOffset), 0, _pages.Length - 1);
        var largestIntersection = -1.0;
        for (var index = primary; index < _pages.Length; index++)
        {
            var page = _pages[index];
            // Tops only increase, so once a page starts at or below the viewport bottom, no later
            // page can be visible.
            if (page.Top >= bottom)
            {
                break;
            }
            var intersection = Math.Max(
                0,
                Math.Min(page.Top + page.Height, bottom) - Math.Max(page.Top, verticalOffset));
            // Overlap wins over position. With offset 300, height 400 and pages spanning 136–336
            // and 356–756, the overlaps are 36 and 344, so the second page is chosen; on a tie the
            // earlier page stays because the test is strict.
            if (intersection > largestIntersection)
            {
                largestIntersection = intersection;
                primary = index;
            }
        }
        return primary;
    }

    public IReadOnlyList<int> GetRenderWindow(
        double verticalOffset,
        double viewportHeight,
        int preloadPages = 1,
        int maximumPages = 5)
    {
        if (preloadPages < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(preloadPages));
        }
        if (maximumPages < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPages));
        }
        // Calling this first also validates the offset and the viewport height before they are
        // used here.
        var primary = FindPrimaryVisiblePage(verticalOffset, viewportHeight);
        var bottom = verticalOffset + viewportHeight;
        var first = FindFirstIntersecting(verticalOffset);
        var last = first;
        // The visible range runs from the first intersecting page through the last page whose top
        // is above the viewport bottom.
        while (last + 1 < _pages.Length && _pages[last + 1].Top < bottom)
        {
            last++;
        }
        // Preloading widens the range by preloadPages on each side, clipped to the document.
        first = Math.Max(0, first - preloadPages);
        last = Math.Min(_pages.Length - 1, last + preloadPages);
        // Pages nearest the primary come first, lower index first on equal distance. For range 2–5
        // with primary 4 the order is 4, 3, 5, 2, and maximumPages then cuts from the far end.
        return Enumerable
            .Range(first, last - first + 1)
            .OrderBy(index => Math.Abs(index - primary))
            .ThenBy(static index => index)
            .Take(maximumPages)
            .ToArray();
    }

    public double GetPageTop(int pageIndex)
    {
        // The unsigned cast turns a negative index into a huge value, so one comparison rejects
        // both ends.
        if ((uint)pageIndex >= (uint)_pages.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }
        return _pages[pageIndex].Top;
    }

    public ReaderViewportAnchor CaptureAnchor(double verticalOffset, double viewportHeight)
    {
        var referenceY = Math.Max(0, verticalOffset + viewportHeight / 2);
        // A 2-unit band around the viewport centre picks the page under that point; if the centre
        // falls in a gap, the next page down is returned.
        var page = FindPrimaryVisiblePage(Math.Max(0, referenceY - 1), 2);
        var placement = _pages[page];
        // The fraction is clamped, so a centre in the gap above a page records 0, its top edge.
        var pageFraction = Math.Clamp((referenceY - placement.Top) / placement.Height, 0, 1);
        return new ReaderViewportAnchor(page, pageFraction, 0.5);
    }

    public double RestoreOffset(ReaderViewportAnchor anchor, double viewportHeight)
    {
        if ((uint)anchor.PageIndex >= (uint)_pages.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(anchor));
        }
        var placement = _pages[anchor.PageIndex];
        // This reverses CaptureAnchor. For top 136, height 400, page fraction 0.75, viewport 600
        // and viewport fraction 0.5: 136 + 300 − 300 = 136.
        var desired = placement.Top
            + placement.Height * Math.Clamp(anchor.PageFraction, 0, 1)
            - viewportHeight * Math.Clamp(anchor.ViewportFraction, 0, 1);
        // The result stays inside the scrollable range, and it is 0 when the whole strip fits in
        // the viewport.
        return Math.Clamp(desired, 0, Math.Max(0, Height - viewportHeight));
    }

    private int FindFirstIntersecting(double verticalOffset)
    {
        // Binary search for the lowest page whose bottom is at or below the offset. A page ending
        // exactly at the offset counts, and when every page ends above the offset the last index
        // is returned.
        var lower = 0;
        var upper = _pages.Length - 1;
        while (lower < upper)
        {
            var middle = lower + (upper - lower) / 2;
            var page = _pages[middle];
            if (page.Top + page.Height < verticalOffset)
            {
                lower = middle + 1;
            }
            else
            {
                upper = middle;
            }
        }
        return lower;
    }
}
