using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandeNo.Screenshot.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeNo.Screenshot.Tests;

public class ScrollStitcherTests
{
    /// <summary>
    /// A noise pixel for column x of page row y, so every page row is distinct.
    /// </summary>
    private static uint Noise(int x, int y) { var h = (uint)(x * 73856093 ^ y * 19349663) * 2654435761u; return (h ^ h >> 15) | 0xFF000000; }

    /// <summary>
    /// A viewport of the page scrolled by offset, with fixed header and footer bands of distinct
    /// rows.
    /// </summary>
    internal static BitmapSource Frame(int width, int height, int offset, int header = 0, int footer = 0)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            // Header and footer rows come from far away pages so they never match content rows.
            var row = y < header ? 1_000_000 + y : y >= height - footer ? 2_000_000 + y : offset + y;
            for (int x = 0; x < width; x++) BitConverter.TryWriteBytes(pixels.AsSpan((y * width + x) * 4), Noise(x, row));
        }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
    }

    [Fact]
    public void Stitches_scrolled_frames_into_one_page_keeping_header_and_footer_once()
    {
        using var stitcher = new ScrollStitcher(Frame(100, 200, 0, 20, 20));
        Assert.Equal(StitchOutcome.Added, stitcher.Append(Frame(100, 200, 60, 20, 20)));
        Assert.Equal(StitchOutcome.Unchanged, stitcher.Append(Frame(100, 200, 60, 20, 20)));
        Assert.Equal(StitchOutcome.Added, stitcher.Append(Frame(100, 200, 130, 20, 20)));
        var page = stitcher.Complete();
        // Header 20, content rows 20..330 of the page, footer 20.
        Assert.Equal(200 + 60 + 70, page.PixelHeight);
        var expected = new byte[100 * 4 * page.PixelHeight];
        var top = Frame(100, 20, 0, 20); var body = Frame(100, 290, 20);
        top.Pixels.CopyTo(expected, 0); body.Pixels.CopyTo(expected, 20 * 400);
        // The footer frame's rows are numbered from its own height, so it is rebuilt at 200.
        Frame(100, 200, 0, 0, 20).Pixels.AsSpan(180 * 400).CopyTo(expected.AsSpan(310 * 400));
        Assert.Equal(expected, page.Pixels);
    }

    [Fact]
    public void Rejects_frames_it_cannot_place()
    {
        using var stitcher = new ScrollStitcher(Frame(100, 200, 0, 0, 20));
        Assert.Equal(StitchOutcome.NoReliableOverlap, stitcher.Append(Frame(100, 180, 40)));
        // A jump past the shared rows leaves no overlap to vote on.
        Assert.Equal(StitchOutcome.NoReliableOverlap, stitcher.Append(Frame(100, 200, 5000, 0, 20)));
        Assert.Equal(StitchOutcome.Added, stitcher.Append(Frame(100, 200, 50, 0, 20)));
        // Once a footer was found, a frame without it is refused.
        Assert.Equal(StitchOutcome.NoReliableOverlap, stitcher.Append(Frame(100, 200, 100)));
        Assert.Equal(250, stitcher.Rows);
        Assert.Throws<ArgumentException>(() => new ScrollStitcher(Frame(95, 200, 0)));
    }

    [Fact]
    public void Stops_at_the_pixel_limit_without_changing_the_output()
    {
        // 4000 wide allows 6000 rows (24M pixels); each step adds 700.
        using var stitcher = new ScrollStitcher(Frame(4000, 1000, 0));
        for (int offset = 700; offset <= 4900; offset += 700) Assert.Equal(StitchOutcome.Added, stitcher.Append(Frame(4000, 1000, offset)));
        Assert.Equal(5900, stitcher.Rows);
        Assert.Equal(StitchOutcome.LimitReached, stitcher.Append(Frame(4000, 1000, 5600)));
        Assert.Equal(5900, stitcher.Rows);
    }
}

public class RegionCompositionTests
{
    private static BitmapSource Fill(int width, int height, uint color)
    {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4) BitConverter.TryWriteBytes(pixels.AsSpan(i), color);
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
    }
    private static uint At(BitmapSource bitmap, int x, int y) => BitConverter.ToUInt32(bitmap.Pixels, (y * bitmap.PixelWidth + x) * 4);

    [Fact]
    public void Composes_regions_with_gaps_in_both_layouts()
    {
        var composition = new RegionComposition();
        composition.Set(Fill(100, 50, 0xFF0000FF)); composition.Set(Fill(80, 30, 0xFF00FF00));
        var stacked = composition.Compose(false);
        Assert.Equal((124, 116), (stacked.PixelWidth, stacked.PixelHeight));
        Assert.Equal(0xFF0000FFu, At(stacked, 12, 12));
        Assert.Equal(0xFF00FF00u, At(stacked, 12, 74));
        Assert.Equal(0xFFF2F3F5u, At(stacked, 95, 74));
        composition.Move(0, 1);
        var wide = composition.Compose(true);
        Assert.Equal((216, 74), (wide.PixelWidth, wide.PixelHeight));
        Assert.Equal(0xFF00FF00u, At(wide, 12, 12));
        Assert.Equal(0xFF0000FFu, At(wide, 104, 12));
        // The shorter region leaves background below it.
        Assert.Equal(0xFFF2F3F5u, At(wide, 12, 50));
    }

    [Fact]
    public void Enforces_count_pixel_and_edge_limits_without_changing_the_list()
    {
        var composition = new RegionComposition();
        composition.Set(Fill(10, 10, 0xFF000000));
        Assert.Throws<InvalidOperationException>(() => composition.Compose(false));
        for (int i = 1; i < RegionComposition.MaxRegions; i++) composition.Set(Fill(10, 10, 0xFF000000));
        Assert.Throws<InvalidOperationException>(() => composition.Set(Fill(10, 10, 0)));
        // A replacement skips the count cap.
        composition.Set(Fill(20, 10, 0xFFFFFFFF), 0);
        Assert.Equal(20, composition[0].PixelWidth);
        composition.Clear();
        Assert.Throws<InvalidOperationException>(() => composition.Validate(4000, 4001));
        // 15,990 rows fit the pixel budget but not the 16,000 edge once gaps are added.
        Assert.Throws<InvalidOperationException>(() => composition.Validate(100, 15_990));
        composition.Set(Fill(3000, 3000, 0));
        Assert.Throws<InvalidOperationException>(() => composition.Set(Fill(3000, 3000, 0)));
        Assert.Equal(1, composition.Count);
        Assert.Throws<ArgumentException>(() => composition.Validate(10, 10, 1));
    }
}
