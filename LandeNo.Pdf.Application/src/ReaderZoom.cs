namespace LandeNo.Pdf.Application;

/// <summary>
/// CustomPercent is read only in Custom mode; two states are equal when mode and percent match.
/// </summary>
public sealed record ReaderZoomState(ReaderZoomMode Mode, double CustomPercent = 100)
{
    public static ReaderZoomState Default { get; } = new(ReaderZoomMode.FitWidth);
}

/// <summary>
/// PageFraction is how far down the page the anchored point lies; ViewportFraction is where that
/// point sits in the viewport.
/// </summary>
public readonly record struct ReaderViewportAnchor(int PageIndex, double PageFraction, double ViewportFraction);

public readonly record struct ContinuousPagePlacement(int PageIndex, double Left, double Top, double Width, double Height);

public readonly record struct ReaderRenderPlan(int PixelWidth, int PixelHeight, double EffectiveZoomPercent, bool WasResourceClamped);

/// <summary>
/// Page size in PDF points; Default (US Letter) stands in for pages not yet measured.
/// </summary>
public readonly record struct PdfPageSize(double WidthPoints, double HeightPoints)
{
    public static PdfPageSize Default => new(612, 792);

    public PdfPageSize Validate()
    {
        if (!double.IsFinite(WidthPoints) || WidthPoints <= 0) throw new ArgumentOutOfRangeException(nameof(WidthPoints));
        if (!double.IsFinite(HeightPoints) || HeightPoints <= 0) throw new ArgumentOutOfRangeException(nameof(HeightPoints));
        return this;
    }
}

/// <summary>
/// Holds the reader's zoom. Zooming in or out steps from the zoom actually drawn to the next preset,
/// so leaving a fit mode continues from what the user sees.
/// </summary>
public sealed class ReaderZoomController
{
    private static readonly double[] Steps = [25, 50, 75, 100, 125, 150, 200, 300, 400];

    public ReaderZoomState State { get; private set; } = ReaderZoomState.Default;

    public ReaderZoomState ZoomIn(double effectivePercent) =>
        Set(new(ReaderZoomMode.Custom, Steps.FirstOrDefault(x => x > effectivePercent + 0.5, Steps[^1])));

    public ReaderZoomState ZoomOut(double effectivePercent) =>
        Set(new(ReaderZoomMode.Custom, Steps.LastOrDefault(x => x < effectivePercent - 0.5, Steps[0])));

    public ReaderZoomState SetFitPage() => Set(new(ReaderZoomMode.FitPage));
    public ReaderZoomState SetFitWidth() => Set(new(ReaderZoomMode.FitWidth));
    public ReaderZoomState SetActualSize() => Set(new(ReaderZoomMode.Custom, 100));
    public ReaderZoomState ResetDefault() => Set(ReaderZoomState.Default);

    private ReaderZoomState Set(ReaderZoomState state) => State = state;
}
