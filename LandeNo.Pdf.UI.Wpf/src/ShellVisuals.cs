/*
 * Builds the WPF elements for the reader's continuous page canvas, its thumbnail list and its
 * bookmark tree. PageVisual stacks an image and a status text in one grid cell inside a border,
 * and its loading, failed and selected flags decide the text, whether it shows, the border and the
 * cursor. A click on a failed page hands its index to the retry callback. ThumbnailVisual reports
 * each click with the modifier keys held at that moment, and RenderedPageCache only carries a
 * bitmap with the zoom, effective percentage, clamp flag and rotation it was drawn for.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandeNo.Pdf.Application;

namespace LandeNo.Pdf.UI.Wpf;

/// <summary>A rendered page bitmap kept with the zoom and rotation it was drawn for.</summary>
internal sealed record RenderedPageCache(
    BitmapSource Bitmap,
    ReaderZoomState Zoom,
    double EffectiveZoomPercent,
    bool ResourceClamped,
    int Rotation);

/// <summary>A bookmark tree node that keeps the bookmark it shows.</summary>
internal sealed class BookmarkTreeItem(ShellBookmark bookmark) : TreeViewItem
{
    public ShellBookmark Bookmark { get; } = bookmark;
}

/// <summary>
/// One page on the continuous canvas: the bitmap once it arrives, a loading text before, and a
/// failure text that asks for the page again when clicked.
/// </summary>
internal sealed class PageVisual
{
    /// <summary>
    /// These brushes are static, so every PageVisual shares the same two brush instances.
    /// </summary>
    private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(232, 119, 34));
    private static readonly Brush PlainBorder = new SolidColorBrush(Color.FromRgb(200, 205, 211));
    private readonly int _pageIndex;
    /// <summary>
    /// Fill stretches any bitmap to the box size that Place sets, whatever the bitmap's pixel size
    /// is.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// The text shares the grid cell with the image, so it is drawn on top of the bitmap while it
    /// is visible.
    /// </summary>
    private readonly TextBlock _state = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
    private ShellLanguage _language;
    private bool _loading;
    private bool _failed;
    private bool _selected;

    public PageVisual(int pageIndex, ShellLanguage language, Action<int> retry)
    {
        _pageIndex = pageIndex;
        _language = language;
        var grid = new Grid();
        grid.Children.Add(_image);
        grid.Children.Add(_state);
        Element = new Border { Background = Brushes.White, BorderBrush = PlainBorder, BorderThickness = new Thickness(1), Child = grid };
        // A click does nothing unless the page is failed. The failed text stays until SetBitmap or
        // ClearBitmap resets the flag.
        Element.MouseLeftButtonUp += (_, _) =>
        {
            if (_failed)
            {
                retry(_pageIndex);
            }
        };
        // A new visual has no bitmap, so it starts in the loading state.
        SetLoading();
    }

    public Border Element { get; }

    /// <summary>
    /// This only takes effect when the border sits on a Canvas, because Left and Top are Canvas
    /// attached properties.
    /// </summary>
    public void Place(ContinuousPagePlacement placement)
    {
        Canvas.SetLeft(Element, placement.Left);
        Canvas.SetTop(Element, placement.Top);
        Element.Width = placement.Width;
        Element.Height = placement.Height;
    }

    public void SetBitmap(BitmapSource bitmap)
    {
        _image.Source = bitmap;
        _loading = false;
        _failed = false;
        UpdateState();
    }

    public void ClearBitmap()
    {
        _image.Source = null;
        _failed = false;
        SetLoading();
    }

    public void SetLoading()
    {
        // The loading text appears only while no bitmap is shown. A page that is asked for again
        // keeps its old bitmap and gets no overlay.
        _loading = _image.Source is null;
        UpdateState();
    }

    public void SetFailure()
    {
        _loading = false;
        _failed = true;
        UpdateState();
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Element.BorderBrush = selected ? SelectedBorder : PlainBorder;
        Element.BorderThickness = new Thickness(selected ? 2 : 1);
    }

    public void ApplyLanguage(ShellLanguage language)
    {
        _language = language;
        UpdateState();
    }

    /// <summary>
    /// Realized is always true for a PageVisual; only the three flags vary.
    /// </summary>
    public (bool Realized, bool Loading, bool Failed, bool Selected) GetPresentationState() =>
        (true, _loading, _failed, _selected);

    private void UpdateState()
    {
        // A failure takes precedence over loading. The page number shown to the user is one-based,
        // so index 0 reads as page 1.
        _state.Text = _failed
            ? ShellLocalization.Text(_language, $"第 {_pageIndex + 1} 页加载失败，点击重试", $"Page {_pageIndex + 1} failed to load. Click to retry")
            : ShellLocalization.Text(_language, $"正在加载第 {_pageIndex + 1} 页…", $"Loading page {_pageIndex + 1}…");
        // Once a bitmap has arrived and nothing has failed, the text is collapsed.
        _state.Visibility = _failed || _loading ? Visibility.Visible : Visibility.Collapsed;
        // A null cursor lets the border inherit the cursor of its parent.
        Element.Cursor = _failed ? Cursors.Hand : null;
    }
}

/// <summary>One entry of the page thumbnail list; a click reports the page and the held modifier keys.</summary>
internal sealed class ThumbnailVisual
{
    private static readonly Brush SelectedBackground = new SolidColorBrush(Color.FromRgb(253, 236, 222));
    private readonly int _pageIndex;
    /// <summary>
    /// Uniform keeps the page's aspect ratio inside the fixed box taken from
    /// ThumbnailWindowPlanner.
    /// </summary>
    private readonly Image _image = new() { Width = ThumbnailWindowPlanner.TargetPixelWidth, Height = ThumbnailWindowPlanner.TargetPixelHeight, Stretch = Stretch.Uniform };
    private readonly TextBlock _label = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };

    public ThumbnailVisual(int pageIndex, ShellLanguage language, Action<int, ModifierKeys> clicked)
    {
        _pageIndex = pageIndex;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new Border { Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Child = _image, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(_label);
        Element = new Border { Width = 208, Height = 206, Background = Brushes.Transparent, Child = stack, Cursor = Cursors.Hand };
        // Keyboard.Modifiers is read when the mouse button is released, not when it is pressed.
        Element.MouseLeftButtonUp += (_, _) => clicked(_pageIndex, Keyboard.Modifiers);
        // The same method later relabels the thumbnail when the language changes.
        ApplyLanguage(language);
    }

    public Border Element { get; }

    public void SetBitmap(BitmapSource bitmap) => _image.Source = bitmap;

    public void SetSelected(bool selected) => Element.Background = selected ? SelectedBackground : Brushes.Transparent;

    public void ApplyLanguage(ShellLanguage language) =>
        _label.Text = ShellLocalization.Text(language, $"第 {_pageIndex + 1} 页", $"Page {_pageIndex + 1}");
}
