/*
 * Record pairing a window handle with the clipped pixel bounds that Windows reports.
 */
namespace LandeNo.Screenshot.Core;

public sealed record VisibleWindow(nint Handle, PixelRect Bounds);
