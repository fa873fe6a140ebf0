// Test stand-in: the few WPF imaging members that ScrollStitcher and RegionComposition call, over a
// plain Bgra32 byte array, because WPF does not run on Linux.
namespace System.Windows
{
    public readonly struct Int32Rect { public static Int32Rect Empty => default; }
}
namespace System.Windows.Media
{
    public sealed class PixelFormat;
    public sealed class BitmapPalette;
    public static class PixelFormats { public static PixelFormat Bgra32 { get; } = new(); }
}
namespace System.Windows.Media.Imaging
{
    public class BitmapSource
    {
        public int PixelWidth { get; protected init; }
        public int PixelHeight { get; protected init; }
        public byte[] Pixels { get; protected init; } = [];
        public static BitmapSource Create(int width, int height, double dpiX, double dpiY, PixelFormat format, BitmapPalette? palette, Array pixels, int stride) =>
            new() { PixelWidth = width, PixelHeight = height, Pixels = ((byte[])pixels)[..(stride * height)] };
        public void Freeze() { }
        public void CopyPixels(Array pixels, int stride, int offset) => CopyPixels(default, pixels, stride, offset);
        public void CopyPixels(Int32Rect area, Array pixels, int stride, int offset)
        {
            for (int y = 0; y < PixelHeight; y++) Array.Copy(Pixels, y * PixelWidth * 4, pixels, offset + y * stride, PixelWidth * 4);
        }
    }
    public sealed class FormatConvertedBitmap : BitmapSource
    {
        public FormatConvertedBitmap(BitmapSource source, PixelFormat format, BitmapPalette? palette, double alphaThreshold) { PixelWidth = source.PixelWidth; PixelHeight = source.PixelHeight; Pixels = source.Pixels; }
    }
}
namespace LandeNo.Screenshot.Core
{
    // RegionComposition.Set normalizes through ImageDocument, whose other members need WPF
    // rendering; the stand-in bitmaps are already Bgra32.
    internal static class ImageDocument { public static System.Windows.Media.Imaging.BitmapSource Normalize(System.Windows.Media.Imaging.BitmapSource bitmap) => bitmap; }
}
