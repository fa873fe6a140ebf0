/*
 * Plans which page thumbnails to request around the visible range and the pixel size each one is
 * rendered at. Calculate lists visible pages first, then neighbours alternating before and after,
 * and stops at a page cap. CalculatePixelSize scales a page given in points to fit the target box
 * while keeping its aspect ratio.
 */
namespace LandeNo.Pdf.Application;

public readonly record struct ThumbnailWindowItem(int PageIndex, bool IsVisible);

public static class ThumbnailWindowPlanner
{
    public const int DefaultNeighborPages = 2;
    public const int MaximumRequestedPages = 12;
    public const int TargetPixelWidth = 132;
    public const int TargetPixelHeight = 176;
    public const int MaximumCachedPages = 16;

    public static IReadOnlyList<ThumbnailWindowItem> Calculate(
        int pageCount,
        int firstVisiblePage,
        int visiblePageCount,
        int neighborPages = DefaultNeighborPages,
        int maximumPages = MaximumRequestedPages)
    {
        if (pageCount <= 0) throw new ArgumentOutOfRangeException(nameof(pageCount));
        // The unsigned cast turns a negative index into a huge value, so one comparison rejects
        // both negatives and indexes past the end.
        if ((uint)firstVisiblePage >= (uint)pageCount) throw new ArgumentOutOfRangeException(nameof(firstVisiblePage));
        if (visiblePageCount <= 0) throw new ArgumentOutOfRangeException(nameof(visiblePageCount));
        if (neighborPages < 0) throw new ArgumentOutOfRangeException(nameof(neighborPages));
        if (maximumPages <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPages));

        // Long arithmetic keeps the sum from overflowing; with 10 pages, first page 8 and 5
        // visible, the last visible page is min(9, 12) = 9.
        var lastVisiblePage = (int)Math.Min(pageCount - 1L, firstVisiblePage + visiblePageCount - 1L);
        var result = new List<ThumbnailWindowItem>(Math.Min(pageCount, maximumPages));
        for (var page = firstVisiblePage; page <= lastVisiblePage && result.Count < maximumPages; page++)
        {
            result.Add(new(page, true));
        }
        // Example: 10 pages, pages 3 and 4 visible, two neighbours and the default cap give 3, 4,
        // 2, 5, 1, 6, with only 3 and 4 marked visible.
        for (var offset = 1; offset <= neighborPages && result.Count < maximumPages; offset++)
        {
            var before = firstVisiblePage - offset;
            var after = lastVisiblePage + offset;
            // The loop condition already guarantees room for this add; the page after needs its
            // own check.
            if (before >= 0) result.Add(new(before, false));
            if (after < pageCount && result.Count < maximumPages) result.Add(new(after, false));
        }
        return result;
    }

    public static (int Width, int Height) CalculatePixelSize(double widthPoints, double heightPoints)
    {
        if (!double.IsFinite(widthPoints) || widthPoints <= 0) throw new ArgumentOutOfRangeException(nameof(widthPoints));
        if (!double.IsFinite(heightPoints) || heightPoints <= 0) throw new ArgumentOutOfRangeException(nameof(heightPoints));
        // The smaller ratio makes the page fit both limits: a 595 × 842 point page gets scale 176
        // / 842 ≈ 0.209 and becomes 124 × 176.
        var scale = Math.Min(TargetPixelWidth / widthPoints, TargetPixelHeight / heightPoints);
        // The lower bound of 1 keeps very thin pages from rounding to a zero dimension.
        return (Math.Max(1, (int)Math.Round(widthPoints * scale)), Math.Max(1, (int)Math.Round(heightPoints * scale)));
    }
}
