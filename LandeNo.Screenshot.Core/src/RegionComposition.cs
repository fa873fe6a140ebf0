/*
 * Keeps an ordered list of up to 12 captured regions and joins them into one image, either side by
 * side or stacked, with 12-pixel gaps and margins. Validate checks a planned addition or
 * replacement against the count and pixel limits. It tests the joined size for both layouts, so
 * either later Compose call fits. Set validates before storing, and Compose draws the regions in
 * list order.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace LandeNo.Screenshot.Core;

public sealed class RegionComposition
{
    public const int MaxRegions = 12;
    public const int Gap = 12;
    public const int MaxSourcePixels = 16_000_000;
    private const int MaxEdge = 16_000, MaxOutputPixels = 24_000_000;
    private readonly List<BitmapSource> regions = [];

    public int Count => regions.Count;
    public BitmapSource this[int index] => regions[index];

    public void Validate(int width, int height, int? replacement = null)
    {
        if (width <= 0 || height <= 0 || (replacement is { } r && (r < 0 || r >= Count)))
            throw new ArgumentException("无效的截图区域。");
        // The count limit applies only to additions, because a replacement leaves the count
        // unchanged.
        if (replacement is null && Count >= MaxRegions)
            throw new InvalidOperationException($"最多选择 {MaxRegions} 个区域。");
        // Builds the sizes the list would have after the change: the replaced entry is left out
        // and the new size is added.
        var sizes = regions.Where((_, i) => i != replacement).Select(bitmap => (Width: bitmap.PixelWidth, Height: bitmap.PixelHeight)).ToList();
        sizes.Add((width, height));
        if (sizes.Sum(size => (long)size.Width * size.Height) > MaxSourcePixels) throw new InvalidOperationException("所选区域合计不能超过 1,600 万像素。");
        Dimensions(sizes, true);
        Dimensions(sizes, false);
    }

    public void Set(BitmapSource bitmap, int? replacement = null)
    {
        Validate(bitmap.PixelWidth, bitmap.PixelHeight, replacement);
        var value = ImageDocument.Normalize(bitmap);
        if (replacement is { } r) regions[r] = value;
        else regions.Add(value);
    }

    public void Remove(int index) => regions.RemoveAt(index);
    public void Move(int from, int to)
    {
        if (from == to) return;
        if (from < 0 || to < 0 || from >= Count || to >= Count) throw new ArgumentOutOfRangeException(nameof(from));
        // to is the index in the final list: moving [A,B,C] from 0 to 2 gives [B,C,A].
        var value = regions[from]; regions.RemoveAt(from); regions.Insert(to, value);
    }
    public void Clear() => regions.Clear();

    public BitmapSource Compose(bool horizontal)
    {
        if (regions.Count < 2) throw new InvalidOperationException("请至少选择两个区域。");
        var (width, height) = Dimensions(regions.Select(bitmap => (bitmap.PixelWidth, bitmap.PixelHeight)).ToList(), horizontal);
        var stride = width * 4; var pixels = new byte[stride * height];
        // Fills every 32-bit pixel with one background value, which stays visible in the gaps and
        // margins.
        MemoryMarshal.Cast<byte, uint>(pixels.AsSpan()).Fill(0xFFF2F3F5);
        int x = Gap, y = Gap;
        foreach (var bitmap in regions)
        {
            // With the full output stride, each source row lands stride bytes below the one
            // before, so the region's top-left sits at (x, y). The offset counts 4 bytes per
            // pixel, as in Bgra32.
            bitmap.CopyPixels(System.Windows.Int32Rect.Empty, pixels, stride, y * stride + x * 4);
            if (horizontal) x += bitmap.PixelWidth + Gap; else y += bitmap.PixelHeight + Gap;
        }
        var result = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    private static (int Width, int Height) Dimensions(IReadOnlyList<(int Width, int Height)> sizes, bool horizontal)
    {
        // Example, horizontal, with 800×600 and 400×300: gaps (2+1)×12=36, width 800+400+36=1236,
        // height 600+2×12=624.
        long gaps = (sizes.Count + 1L) * Gap;
        long w = horizontal ? sizes.Sum(size => (long)size.Width) + gaps : sizes.Max(size => size.Width) + 2L * Gap;
        long h = horizontal ? sizes.Max(size => size.Height) + 2L * Gap : sizes.Sum(size => (long)size.Height) + gaps;
        if (w > MaxEdge || h > MaxEdge || w * h > MaxOutputPixels) throw new InvalidOperationException("组合图片不能超过 2,400 万像素或单边 16,000 px。请选择更小的区域。");
        return ((int)w, (int)h);
    }
}
