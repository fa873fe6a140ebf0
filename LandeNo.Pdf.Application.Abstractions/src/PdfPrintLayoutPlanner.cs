/*
 * Plans how one PDF page is placed on a printer's printable area and how large a bitmap to render
 * for it. Page points are turned into hundredths of an inch and scaled by the chosen mode. The
 * result is centred, and then the pixel size is capped so the render stays under the dimension and
 * byte budgets.
 */
namespace LandeNo.Pdf.Application.Abstractions;

using System;

public enum PdfPrintScalingMode
{
    FitPrintableArea,
    ActualSize,
}

public sealed record PdfPrintLayout(
    double DestinationX,
    double DestinationY,
    double DestinationWidth,
    double DestinationHeight,
    int RenderPixelWidth,
    int RenderPixelHeight,
    bool IsClipped);

public static class PdfPrintLayoutPlanner
{
    public const long DefaultMaximumBitmapBytes = 256L * 1024 * 1024;
    public const int DefaultMaximumDimension = 12_000;

    public static PdfPrintLayout Calculate(
        double pageWidthPoints,
        double pageHeightPoints,
        double printableWidthHundredths,
        double printableHeightHundredths,
        double printerDpiX,
        double printerDpiY,
        PdfPrintScalingMode scaling,
        long maximumBitmapBytes = DefaultMaximumBitmapBytes,
        int maximumDimension = DefaultMaximumDimension)
    {
        ValidatePositive(pageWidthPoints, nameof(pageWidthPoints));
        ValidatePositive(pageHeightPoints, nameof(pageHeightPoints));
        ValidatePositive(printableWidthHundredths, nameof(printableWidthHundredths));
        ValidatePositive(printableHeightHundredths, nameof(printableHeightHundredths));
        ValidatePositive(printerDpiX, nameof(printerDpiX));
        ValidatePositive(printerDpiY, nameof(printerDpiY));
        if (maximumBitmapBytes < 4 || maximumDimension < 1) throw new ArgumentOutOfRangeException(nameof(maximumBitmapBytes));

        // There are 72 points to an inch, so a 612 x 792 point Letter page becomes 850 x 1100
        // hundredths.
        var fullWidthHundredths = pageWidthPoints / 72.0 * 100.0;
        var fullHeightHundredths = pageHeightPoints / 72.0 * 100.0;
        // Fit mode shrinks the page but never enlarges it. For an 800 x 1050 printable area the
        // scale is min(1, 800/850, 1050/1100) ≈ 0.941, which gives 800 x ≈1035.3.
        var scale = scaling == PdfPrintScalingMode.FitPrintableArea
            ? Math.Min(1.0, Math.Min(
                printableWidthHundredths / fullWidthHundredths,
                printableHeightHundredths / fullHeightHundredths))
            : 1.0;
        var destinationWidth = fullWidthHundredths * scale;
        var destinationHeight = fullHeightHundredths * scale;
        // In ActualSize mode the page can be larger than the printable area, so these offsets
        // become negative and the overflow is split between both sides.
        var x = (printableWidthHundredths - destinationWidth) / 2.0;
        var y = (printableHeightHundredths - destinationHeight) / 2.0;
        var requestedWidth = destinationWidth / 100.0 * printerDpiX;
        var requestedHeight = destinationHeight / 100.0 * printerDpiY;
        // The byte cap assumes 4 bytes per pixel and shrinks both axes by the square root, which
        // keeps the aspect ratio. For example, 20000 x 30000 pixels requested gives a dimension
        // factor of 0.4 and a byte factor of about 0.334, so the render is about 6688 x 10032
        // pixels.
        var limitScale = Math.Min(
            1.0,
            Math.Min(
                maximumDimension / Math.Max(requestedWidth, requestedHeight),
                Math.Sqrt(maximumBitmapBytes / (requestedWidth * requestedHeight * 4.0))));
        var pixelWidth = Math.Max(1, (int)Math.Floor(requestedWidth * limitScale));
        var pixelHeight = Math.Max(1, (int)Math.Floor(requestedHeight * limitScale));
        // The 0.01 tolerance stops rounding error in the fit scale from flagging a fitted page as
        // clipped.
        var clipped = destinationWidth > printableWidthHundredths + 0.01 || destinationHeight > printableHeightHundredths + 0.01;

        return new(x, y, destinationWidth, destinationHeight, pixelWidth, pixelHeight, clipped);
    }

    private static void ValidatePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(name);
    }
}
