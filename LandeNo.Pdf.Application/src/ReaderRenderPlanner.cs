/*
 * Converts a page size in points, a viewport and a zoom state into bitmap pixel dimensions. The
 * zoom mode picks a requested scale, then a guard scale shrinks the result so the longer side
 * stays within the dimension cap and four bytes per pixel stay within the byte cap. The plan also
 * carries the zoom percent actually reached and whether the guard shrank the bitmap.
 */
namespace LandeNo.Pdf.Application;

public static class ReaderRenderPlanner
{
    public const long DefaultMaximumBitmapBytes = 96L * 1024 * 1024;
    public const int DefaultMaximumDimension = 8_192;

    /// <summary>
    /// Points are 72 per inch and pixels 96 per inch, so a 612-point-wide page is 816 pixels at
    /// 100%.
    /// </summary>
    const double DevicePixelsPerPoint = 96d / 72d;
    const double WorkspaceInset = 32d;

    public static ReaderRenderPlan Calculate(
        double widthPoints,
        double heightPoints,
        double viewportWidth,
        double viewportHeight,
        ReaderZoomState zoom,
        long maximumBitmapBytes = DefaultMaximumBitmapBytes,
        int maximumDimension = DefaultMaximumDimension)
    {
        if (!double.IsFinite(widthPoints) || widthPoints <= 0)
            throw new ArgumentOutOfRangeException(nameof(widthPoints));
        if (!double.IsFinite(heightPoints) || heightPoints <= 0)
            throw new ArgumentOutOfRangeException(nameof(heightPoints));
        // The inset is subtracted from each viewport side, so a viewport no larger than the inset
        // leaves no room and is rejected.
        if (!double.IsFinite(viewportWidth) || viewportWidth <= WorkspaceInset)
            throw new ArgumentOutOfRangeException(nameof(viewportWidth));
        if (!double.IsFinite(viewportHeight) || viewportHeight <= WorkspaceInset)
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        if (maximumBitmapBytes < 4 || maximumDimension < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumBitmapBytes));

        var unscaledWidth = widthPoints * DevicePixelsPerPoint;
        var unscaledHeight = heightPoints * DevicePixelsPerPoint;
        var availableWidth = Math.Max(1, viewportWidth - WorkspaceInset);
        var availableHeight = Math.Max(1, viewportHeight - WorkspaceInset);
        var requestedScale = zoom.Mode switch
        {
            ReaderZoomMode.FitPage => Math.Min(availableWidth / unscaledWidth, availableHeight / unscaledHeight),
            ReaderZoomMode.FitWidth => availableWidth / unscaledWidth,
            ReaderZoomMode.Custom => Math.Clamp(zoom.CustomPercent, 25d, 400d) / 100,
            _ => throw new ArgumentOutOfRangeException(nameof(zoom))
        };

        var requestedWidth = Math.Max(1, unscaledWidth * requestedScale);
        var requestedHeight = Math.Max(1, unscaledHeight * requestedScale);
        // Never above 1, so rendering is only shrunk, never enlarged; a 20000-pixel requested side
        // with an 8192 cap gives 0.4096.
        var guardScale = Math.Min(
            1,
            Math.Min(
                maximumDimension / Math.Max(requestedWidth, requestedHeight),
                Math.Sqrt(maximumBitmapBytes / (requestedWidth * requestedHeight * 4))));
        var pixelWidth = Math.Max(1, (int)Math.Floor(requestedWidth * guardScale));
        var pixelHeight = Math.Max(1, (int)Math.Floor(requestedHeight * guardScale));

        // Uses the floored pixel width, so the percent includes truncation and any guard
        // shrinking.
        var effectivePercent = 100 * pixelWidth / unscaledWidth;
        return new ReaderRenderPlan(
            pixelWidth,
            pixelHeight,
            Math.Round(effectivePercent, 1, MidpointRounding.AwayFromZero),
            guardScale < 0.9999);
    }
}
