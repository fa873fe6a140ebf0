/*
 * Builds an editing window around one captured bitmap. The constructor wraps the capture in an
 * ImageDocument shown by an EditorSurface, and lays out a toolbar of tool buttons and actions
 * above a scrolling surface, with a status line below. Tool buttons and image insertion both go
 * through Select, which keeps the surface's tool, its image selection and the highlighted button
 * in step. Undo, redo, copy and save all act on surface.Document, and copy and save export its
 * Flatten result. Surface errors and the copy, save and insert actions all write into the one
 * status line, and any surface change clears it.
 */
using System.IO;
using System.Windows.Automation;
using LandeNo.Foundation;
using LandeNo.Screenshot.Core;

namespace LandeNo.Screenshot.App;

/// <summary>
/// Hosts an EditorSurface for one capture: a ToolButton per tool, undo and redo, image insertion,
/// copy and save in the chosen format to the chosen folder.
/// </summary>
internal sealed class EditorWindow : Window
{
    private readonly EditorSurface surface;
    private readonly VisualPreferences preferences;
    /// <summary>
    /// The only feedback line: messages overwrite each other, and the surface's Changed event
    /// empties it again.
    /// </summary>
    private readonly TextBlock status = VisualChrome.Text("", 12, "muted");
    /// <summary>
    /// Filled by the constructor loop with one button per tool, so Select can highlight exactly the
    /// chosen one.
    /// </summary>
    private readonly Dictionary<Tool, ToolButton> tools = [];
    /// <summary>
    /// Read from the preferences on every use; only the exact value "en" picks English, and any
    /// other value, including an empty one, gives the Chinese text.
    /// </summary>
    private bool English => preferences.Language == "en";
    private string L(string zh, string en) => English ? en : zh;

    public EditorWindow(BitmapSource capture, Func<bool> imageEditingAllowed, VisualPreferences preferences)
    {
        this.preferences = preferences;
        // The permission is passed as a function rather than a bool, so it is asked again each
        // time image editing is attempted. EnglishInterface is set once here, so the surface keeps
        // the language in force when the window opened.
        surface = new EditorSurface(new ImageDocument(capture)) { EnglishInterface = English, ImageEditingAllowed = imageEditingAllowed };
        // Errors show until the next surface change, because Changed resets the text to empty.
        surface.Error += message => status.Text = message;
        surface.Changed += () => status.Text = "";
        Title = L("LandeNo 截图 · 编辑", "LandeNo Screenshot · Editor");
        var work = SystemParameters.WorkArea;
        // The width is at least 640 and otherwise the surface width plus 40, capped at the work
        // area. For example, a 500-wide surface gives 640, and a 3000-wide one on a 1920-wide work
        // area gives 1920. The height adds 140 for the toolbar and status line. Anything larger is
        // reached through the ScrollViewer.
        Width = Math.Min(work.Width, Math.Max(640, surface.Width + 40)); Height = Math.Min(work.Height, surface.Height + 140);
        ScreenshotVisuals.StyleWindow(this); ThemeAdapter.Bind(this, BackgroundProperty, "background");

        var bar = new WrapPanel { Margin = new Thickness(8) };
        (Tool Tool, string Icon, string Zh, string En)[] items =
        [
            (Tool.Arrow, "arrow", "箭头", "Arrow"), (Tool.Rectangle, "rectangle", "矩形", "Rectangle"), (Tool.Line, "line", "直线", "Line"),
            (Tool.FreeHand, "pen", "画笔", "Pen"), (Tool.Text, "text", "文字", "Text"), (Tool.Mosaic, "mosaic", "马赛克", "Mosaic"),
            (Tool.Blur, "blur", "模糊", "Blur"), (Tool.SolidCover, "cover", "遮盖", "Cover"), (Tool.Image, "image", "图片", "Image")
        ];
        foreach (var item in items)
        {
            var button = new ToolButton { Content = VisualChrome.Icon(item.Icon), Width = 40, Height = 40, Padding = new Thickness(10), ToolTip = L(item.Zh, item.En) };
            AutomationProperties.SetName(button, L(item.Zh, item.En));
            // Each iteration has its own item, so every button selects its own tool.
            button.Click += (_, _) => Select(item.Tool);
            tools[item.Tool] = button; bar.Children.Add(button);
        }
        var text = new TextBox { Width = 160, Margin = new Thickness(8, 4, 8, 4), ToolTip = L("文字工具的内容", "Text for the text tool") };
        // The surface's text value follows the box on every edit.
        text.TextChanged += (_, _) => surface.TextValue = text.Text;
        bar.Children.Add(text);
        bar.Children.Add(VisualChrome.IconButton(L("插入图片", "Insert image"), "image", InsertImage));
        // Undo and redo change the document directly, so the surface is invalidated by hand to
        // repaint.
        bar.Children.Add(VisualChrome.IconButton(L("撤销", "Undo"), "undo", () => { surface.Document.Undo(); surface.InvalidateVisual(); }));
        bar.Children.Add(VisualChrome.IconButton(L("重做", "Redo"), "redo", () => { surface.Document.Redo(); surface.InvalidateVisual(); }));
        bar.Children.Add(VisualChrome.IconButton(L("复制", "Copy"), "copy", () => { Clipboard.SetImage(surface.Document.Flatten()); status.Text = L("已复制。", "Copied."); }));
        bar.Children.Add(VisualChrome.IconButton(L("保存", "Save"), "save", Save));

        var layout = new DockPanel();
        // A DockPanel's last child fills the remaining space, so the bar and status must be added
        // before the ScrollViewer.
        DockPanel.SetDock(bar, Dock.Top); layout.Children.Add(bar);
        status.Margin = new Thickness(12, 4, 12, 8); DockPanel.SetDock(status, Dock.Bottom); layout.Children.Add(status);
        layout.Children.Add(new ScrollViewer { Content = surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;
        // Selecting here both sets the starting tool and highlights its button.
        Select(Tool.Rectangle);
    }

    private void Select(Tool tool)
    {
        surface.SelectedTool = tool;
        // Switching to any drawing tool drops the current image selection; choosing Image keeps
        // it, which InsertImage relies on.
        if (tool != Tool.Image) surface.ClearImageSelection();
        foreach (var (key, button) in tools) button.IsSelected = key == tool;
        // Focus returns to the surface, so keyboard input goes there rather than to the clicked
        // button.
        surface.Focus();
    }

    private void InsertImage()
    {
        // The permission check comes before the file dialog, so a refused user never picks a file.
        if (!surface.ImageEditingAllowed()) { status.Text = L("插入及编辑图片需要 Premium 或有效试用。", "Image editing requires Premium or an active trial."); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Failures of the four listed exception types become the status text; any other
            // exception propagates.
            var image = ImagePlacement.Create(ImagePlacement.Load(dialog.FileName), surface.Document.Width, surface.Document.Height);
            surface.Document.AddImage(image);
            // The new image is selected before Select(Tool.Image), and Select leaves an image
            // selection intact for that tool.
            surface.SelectImage(image.Id);
            Select(Tool.Image);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or NotSupportedException) { status.Text = exception.Message; }
    }

    private void Save()
    {
        // An empty SaveDirectory falls back to the user's Pictures folder.
        var folder = preferences.SaveDirectory.Length > 0 ? preferences.SaveDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // The name has a resolution of one second. A second save within the same second hits
        // FileMode.CreateNew, which throws an IOException that is shown in the status rather than
        // overwriting the first file.
        var path = Path.Combine(folder, $"LandeNo-{DateTime.Now:yyyyMMdd-HHmmss}.{preferences.Format}");
        // Only "jpg" gives JPEG, at quality 92. Any other format value is encoded as PNG, while
        // the file extension still uses that value.
        BitmapEncoder encoder = preferences.Format == "jpg" ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        BitmapSource image = surface.Document.Flatten();
        // JPEG has no alpha channel, so the picture is converted to opaque 24-bit colour first.
        if (preferences.Format == "jpg") image = new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);
        encoder.Frames.Add(BitmapFrame.Create(image));
        try
        {
            // The folder is created inside the try, so a missing or forbidden location is reported
            // in the status line.
            Directory.CreateDirectory(folder);
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) encoder.Save(stream);
            status.Text = L("已保存：", "Saved: ") + path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { status.Text = exception.Message; }
    }
}
