using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandeNo.Screenshot.Core;

/// <summary>
/// One annotation: the tool, its points in document pixels and, for Text, the string.
/// </summary>
public sealed record Mark(Tool Tool, Point[] Points, string Text);

/// <summary>
/// A captured bitmap with the images placed on it and the marks drawn over them, in that order.
/// Marks form the undo history; Flatten renders everything into one frozen bitmap.
/// </summary>
public sealed class ImageDocument
{
    public const int MaxMarks = 500, MaxImages = 20;
    private readonly BitmapSource source;
    private readonly List<ImagePlacement> images = [];
    private readonly List<Mark> marks = [], undone = [];
    private BitmapSource? flattened;

    public ImageDocument(BitmapSource bitmap) { source = Normalize(bitmap); Width = source.PixelWidth; Height = source.PixelHeight; }
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<ImagePlacement> Images => images;

    public ImagePlacement? FindImage(Guid id) => images.FirstOrDefault(image => image.Id == id);
    public void AddImage(ImagePlacement image)
    {
        image.Validate();
        if (images.Count >= MaxImages) throw new InvalidOperationException($"最多插入 {MaxImages} 张图片。");
        images.Add(image); flattened = null;
    }
    public void UpdateImage(ImagePlacement image)
    {
        image.Validate();
        var index = images.FindIndex(item => item.Id == image.Id);
        if (index < 0) throw new ArgumentException("图片不存在。");
        images[index] = image; flattened = null;
    }
    public void DeleteImage(Guid id) { if (images.RemoveAll(image => image.Id == id) > 0) flattened = null; }

    public void Add(Mark mark)
    {
        if (mark.Points.Length == 0 || mark.Tool == Tool.Image || mark.Tool == Tool.Text && string.IsNullOrWhiteSpace(mark.Text))
            throw new ArgumentException("无效的标注。");
        if (marks.Count >= MaxMarks) throw new InvalidOperationException($"编辑历史最多 {MaxMarks} 步。");
        // A new mark ends the redo branch.
        marks.Add(mark); undone.Clear(); flattened = null;
    }
    public void Undo() { if (marks.Count == 0) return; undone.Add(marks[^1]); marks.RemoveAt(marks.Count - 1); flattened = null; }
    public void Redo() { if (undone.Count == 0) return; marks.Add(undone[^1]); undone.RemoveAt(undone.Count - 1); flattened = null; }

    public BitmapSource Flatten() => flattened ??= Render(null);
    /// <summary>
    /// Renders the document with one image replaced by a moved, scaled or rotated copy, unsaved.
    /// </summary>
    public BitmapSource PreviewImage(ImagePlacement preview) => Render(preview);

    private BitmapSource Render(ImagePlacement? preview)
    {
        var full = new Rect(0, 0, Width, Height);
        var current = source;
        var visual = new DrawingVisual(); var dc = visual.RenderOpen();
        dc.DrawImage(current, full);
        foreach (var image in images) (image.Id == preview?.Id ? preview : image).Draw(dc);
        foreach (var mark in marks)
        {
            if (mark.Tool is not (Tool.Mosaic or Tool.Blur)) { DrawMark(dc, mark); continue; }
            // Mosaic and blur work on the pixels drawn so far, so the picture is rendered first.
            dc.Close(); current = Snapshot(visual);
            visual = new DrawingVisual(); dc = visual.RenderOpen(); dc.DrawImage(current, full);
            Pixelate(dc, current, mark);
        }
        dc.Close();
        return Snapshot(visual);
    }

    private BitmapSource Snapshot(Visual visual)
    {
        var target = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual); target.Freeze();
        return target;
    }

    private static void Pixelate(DrawingContext dc, BitmapSource current, Mark mark)
    {
        var bounds = Bounds(mark); bounds.Intersect(new Rect(0, 0, current.PixelWidth, current.PixelHeight));
        if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return;
        var area = new Int32Rect((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
        // Shrinking by the block size and stretching back gives square blocks for mosaic with
        // nearest-neighbour scaling, and a soft blur with linear scaling.
        var block = mark.Tool == Tool.Mosaic ? 12.0 : 8.0;
        var small = new TransformedBitmap(new CroppedBitmap(current, area),
            new ScaleTransform(Math.Max(1, area.Width / block) / area.Width, Math.Max(1, area.Height / block) / area.Height));
        var group = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(group, mark.Tool == Tool.Mosaic ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
        using (var context = group.Open()) context.DrawImage(small, new Rect(area.X, area.Y, area.Width, area.Height));
        dc.DrawDrawing(group);
    }

    private static Rect Bounds(Mark mark) => new(mark.Points[0], mark.Points[^1]);

    /// <summary>
    /// Draws a mark as it is being made. Mosaic and blur show their area here; Flatten applies them
    /// to the pixels.
    /// </summary>
    public static void DrawMark(DrawingContext dc, Mark mark)
    {
        if (mark.Points.Length == 0) return;
        var brush = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)); brush.Freeze();
        var pen = new Pen(brush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; pen.Freeze();
        Point first = mark.Points[0], last = mark.Points[^1];
        switch (mark.Tool)
        {
            case Tool.Rectangle: dc.DrawRectangle(null, pen, Bounds(mark)); break;
            case Tool.Line: dc.DrawLine(pen, first, last); break;
            case Tool.Arrow:
                dc.DrawLine(pen, first, last);
                var back = first - last;
                if (back.Length < 1) break;
                back.Normalize(); back *= 16;
                foreach (var angle in new[] { 28.0, -28.0 }) dc.DrawLine(pen, last, last + Rotate(back, angle));
                break;
            case Tool.Pen:
                var geometry = new StreamGeometry();
                using (var context = geometry.Open()) { context.BeginFigure(first, false, false); context.PolyLineTo(mark.Points.Skip(1).ToArray(), true, true); }
                geometry.Freeze(); dc.DrawGeometry(null, pen, geometry); break;
            case Tool.Text:
                dc.DrawText(new FormattedText(mark.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), 20, brush, 1.0), first); break;
            case Tool.SolidCover: dc.DrawRectangle(Brushes.Black, null, Bounds(mark)); break;
            case Tool.Mosaic or Tool.Blur: dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(96, 128, 128, 128)), new Pen(Brushes.Gray, 1), Bounds(mark)); break;
        }
    }
    private static Vector Rotate(Vector value, double degrees) { var m = Matrix.Identity; m.Rotate(degrees); return m.Transform(value); }

    /// <summary>
    /// A frozen Bgra32 copy at 96 DPI, so one pixel is one device-independent unit.
    /// </summary>
    public static BitmapSource Normalize(BitmapSource bitmap)
    {
        var converted = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var stride = checked(bitmap.PixelWidth * 4); var pixels = new byte[checked(stride * bitmap.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
