/*
 * Declares records for a named shared bitmap buffer, a render request that embeds it, and the
 * render's result layout.
 */
namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record SharedBitmapPayload(
    string MapName,
    long Capacity,
    int Width,
    int Height,
    int Stride,
    string PixelFormat);

public sealed record RenderPayload(Guid DocumentToken, int PageIndex, SharedBitmapPayload Bitmap);
/// <summary>
/// Repeats the bitmap layout fields, without map name or capacity.
/// </summary>
public sealed record RenderResultPayload(int Width, int Height, int Stride, string PixelFormat);
