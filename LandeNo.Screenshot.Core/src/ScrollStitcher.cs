/*
 * Builds one tall image from successive captures of the same scrolling area. Each Append hashes
 * every row and finds the fixed header and footer bands it shares with the previous frame. It
 * votes on a scroll distance using rows that occur once in each frame, confirms that distance byte
 * for byte, and appends only the newly revealed rows. Frames must come in capture order, because
 * each one is matched against the last accepted frame.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace LandeNo.Screenshot.Core;

public sealed class ScrollStitcher : IDisposable
{
    public int Rows => (int)(output.Length / stride);
    private const int MaxPixels = 24_000_000, MaxHeight = 26_000;
    private readonly int width, height, stride;
    private byte[] previous;
    private ulong[] previousRows;
    private int? footer;
    private readonly MemoryStream output = new();

    public ScrollStitcher(BitmapSource first)
    {
        width = first.PixelWidth; height = first.PixelHeight;
        if (width < 96 || height < 120 || (long)width * height > 4_000_000) throw new ArgumentException("请选择至少 96 × 120、且不超过 400 万像素的滚动区域。");
        stride = checked(width * 4); previous = Read(first); previousRows = Signatures(previous); output.Write(previous);
    }

    public StitchOutcome Append(BitmapSource frame)
    {
        if (frame.PixelWidth != width || frame.PixelHeight != height) return StitchOutcome.NoReliableOverlap;
        var pixels = Read(frame);
        if (previous.AsSpan().SequenceEqual(pixels)) return StitchOutcome.Unchanged;
        var rows = Signatures(pixels);
        var top = Stationary(previousRows, rows, false); var bottom = Stationary(previousRows, rows, true);
        // Once a footer band has been seen, a frame without one is rejected instead of stitched.
        if (footer is > 0 && bottom == 0) return StitchOutcome.NoReliableOverlap;
        var before = UniqueRows(previousRows, top, bottom); var current = UniqueRows(rows, top, bottom);
        var candidates = new Dictionary<int, (int Votes, int Min, int Max)>();
        // Example: height 600, top 50 and bottom 0 give minOverlap 150 and windowHeight 550, so
        // scrolls from 4 to 400 rows are considered.
        var minOverlap = Math.Max(40, height / 4); var windowHeight = height - top - bottom;
        foreach (var (signature, y) in current)
            if (before.TryGetValue(signature, out var old)) { var scroll = old - y; if (scroll >= 4 && scroll <= windowHeight - minOverlap) { var candidate = candidates.GetValueOrDefault(scroll, (Votes: 0, Min: y, Max: y)); candidates[scroll] = (candidate.Votes + 1, Math.Min(candidate.Min, y), Math.Max(candidate.Max, y)); } }
        int selected = 0;
        foreach (var (scroll, candidate) in candidates.OrderByDescending(item => item.Value.Votes).Take(12))
        {
            if (candidate.Votes < 6 || candidate.Max - candidate.Min < 16) continue; var visibleTail = height - bottom - scroll; int matches = 0;
            for (int y = top; y < visibleTail; y++) if (rows[y] == previousRows[y + scroll] && pixels.AsSpan(y * stride, stride).SequenceEqual(previous.AsSpan((y + scroll) * stride, stride))) matches++;
            // At least 96% of the compared rows must match, so 500 rows need 480. If a second
            // candidate also passes, the scroll is ambiguous and the frame is rejected.
            if (matches * 100 >= (visibleTail - top) * 96) { if (selected != 0) return StitchOutcome.NoReliableOverlap; selected = scroll; }
        }
        if (selected == 0) return StitchOutcome.NoReliableOverlap;
        int newHeight = Rows + selected;
        if (newHeight > MaxHeight || (long)width * newHeight > MaxPixels) return StitchOutcome.LimitReached;
        // Drops the previous footer rows, then appends everything from row height − selected −
        // bottom onward. Example: height 600, bottom 40 and selected 100 drop 40 rows and append
        // rows 460–599, a net gain of 100.
        output.SetLength(output.Length - (long)bottom * stride); output.Position = output.Length;
        output.Write(pixels.AsSpan((height - selected - bottom) * stride));
        footer = bottom; previous = pixels; previousRows = rows;
        return StitchOutcome.Added;
    }

    public BitmapSource Complete()
    {
        var result = BitmapSource.Create(width, Rows, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, output.GetBuffer(), stride);
        result.Freeze(); return result;
    }

    private byte[] Read(BitmapSource bitmap)
    {
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[stride * height]; converted.CopyPixels(pixels, stride, 0); return pixels;
    }

    private ulong[] Signatures(byte[] pixels)
    {
        // Samples about 128 columns per row: width 1000 gives step 7, which is 143 samples. The
        // hash ignores alpha and can collide, and the byte comparison in Append guards against
        // that.
        var result = new ulong[height]; var step = Math.Max(1, width / 128);
        for (int y = 0; y < height; y++)
        {
            ulong hash = 14695981039346656037UL;
            for (int x = 0; x < width; x += step)
            {
                int offset = y * stride + x * 4;
                uint value = pixels[offset] | ((uint)pixels[offset + 1] << 8) | ((uint)pixels[offset + 2] << 16);
                hash = (hash ^ value) * 1099511628211UL;
            }
            result[y] = hash;
        }
        return result;
    }

    private int Stationary(ulong[] earlier, ulong[] later, bool reverse)
    {
        var limit = Math.Min(112, height / 5); int offset = 0; HashSet<ulong> unique = [];
        for (; offset < limit; offset++)
        {
            int y = reverse ? height - offset - 1 : offset;
            if (earlier[y] != later[y]) break; unique.Add(earlier[y]);
        }
        // A band with fewer than 4 distinct row hashes, such as a plain-coloured strip, counts as
        // no band. The scan stops after min(112, height/5) rows.
        return unique.Count < 4 ? 0 : offset;
    }

    private static Dictionary<ulong, int> UniqueRows(ulong[] rows, int top, int bottom)
    {
        Dictionary<ulong, int> result = []; HashSet<ulong> repeated = [];
        // Hashes that occur more than once are removed, because they cannot place a row
        // unambiguously.
        for (int y = top; y < rows.Length - bottom; y++) if (!result.TryAdd(rows[y], y)) repeated.Add(rows[y]);
        foreach (var value in repeated) result.Remove(value); return result;
    }

    public void Dispose() => output.Dispose();
}
