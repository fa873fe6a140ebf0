using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

/// <summary>
/// Presenter geometry for clockwise page rotation. The layout box swaps width
/// and height for odd quarter turns while preserving the displayed content's
/// physical size.
/// </summary>
public static class PageRotationGeometry
{
    /// <summary>
    /// Maps any integer, negatives included, into 0..3; for example -1 becomes 3 and 5 becomes 1.
    /// </summary>
    public static int NormalizeQuarterTurns(int quarterTurns) => ((quarterTurns % 4) + 4) % 4;

    public static PdfPageSize Apply(PdfPageSize source, int clockwiseQuarterTurns)
    {
        var size = source.Validate();
        // Odd turns swap the sides: 612x792 turned once gives 792x612.
        return NormalizeQuarterTurns(clockwiseQuarterTurns) % 2 == 0
            ? size
            : new PdfPageSize(size.HeightPoints, size.WidthPoints);
    }

    /// <summary>
    /// Presentation rotation is additive. A physically rotated page must combine
    /// its inherent PDF rotation with the selected editor turns, or a document
    /// whose pages are already /Rotate 90 would not show the requested 180°.
    /// </summary>
    public static int EffectiveDegrees(int inherentDegrees, int addedClockwiseQuarterTurns) =>
        ((inherentDegrees + (NormalizeQuarterTurns(addedClockwiseQuarterTurns) * 90)) % 360 + 360) % 360;
}
