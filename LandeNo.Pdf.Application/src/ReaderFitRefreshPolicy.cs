/*
 * A viewport resize needs a re-render only for a shown page under fit-width or fit-page zoom.
 */
namespace LandeNo.Pdf.Application;

public static class ReaderFitRefreshPolicy
{
    public static bool ShouldRefreshAfterViewportResize(
        ReaderZoomState zoom,
        bool hasRenderedPage) =>
        hasRenderedPage && zoom.Mode is ReaderZoomMode.FitWidth or ReaderZoomMode.FitPage;
}
