/*
 * Lets the user pick a rectangle of the desktop in physical pixels, either by dragging or, in
 * window mode, by pointing at a visible window. RunRegion puts one borderless topmost overlay on
 * each monitor. Each overlay sends its mouse and key events to Begin, Move, End and Finish, which
 * update the shared Selection and repaint every overlay. Finish runs only once: it closes all
 * overlays and completes the task that RunRegion returned. Run also crops the frozen snapshot to
 * the accepted rectangle.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LandeNo.Screenshot.Core;

namespace LandeNo.Screenshot.App;

/// <summary>
/// A null snapshot gives transparent overlays over the live screen, and Run then yields null. The
/// windows list is only read in window mode.
/// </summary>
public sealed class SelectionSession(BitmapSource snapshot, PixelRect desktop, bool windowMode, IReadOnlyList<VisibleWindow> windows, Func<NativeCapture.POINT>? positionProvider = null)
{
    private readonly List<SelectionWindow> overlays = [];
    /// <summary>
    /// Only Finish completes this, with the accepted rectangle or null.
    /// </summary>
    private readonly TaskCompletionSource<PixelRect?> completion = new();
    private readonly bool windowMode = windowMode;
    private readonly Func<NativeCapture.POINT> position = positionProvider ?? PhysicalPosition;
    private NativeCapture.POINT start;
    /// <summary>
    /// done makes Finish run once, and it tells the overlay Closing handler whether a close was
    /// started by the session.
    /// </summary>
    private bool dragging, done;
    public PixelRect Selection { get; private set; }

    /// <summary>
    /// Drag-only mode with no snapshot, so only RunRegion produces a useful result.
    /// </summary>
    public SelectionSession(PixelRect desktop, Func<NativeCapture.POINT>? positionProvider = null) : this(null!, desktop, false, [], positionProvider)
    {
    }

    public async Task<BitmapSource?> Run()
    {
        var selection = await RunRegion();
        // Both null cases (cancel or no snapshot) give null; otherwise Crop uses desktop to map
        // the selection into the snapshot.
        return selection is null || snapshot is null ? null : NativeCapture.Crop(snapshot, desktop, selection.Value);
    }

    public Task<PixelRect?> RunRegion()
    {
        try
        {
            foreach (var bounds in NativeCapture.Monitors())
            {
                // Each overlay shows the part of the snapshot under its own monitor, so the frozen
                // image lines up with the screen.
                var background = snapshot is null ? null : NativeCapture.Crop(snapshot, desktop, bounds);
                var overlay = new SelectionWindow(this, bounds, background);
                overlays.Add(overlay);
                overlay.Show();
            }
            var cursor = position();
            // Focuses the overlay under the cursor so keys reach it; if there are no monitors,
            // overlays[0] throws and the catch cleans up.
            var target = overlays.FirstOrDefault(w => w.Bounds.Contains(cursor.X, cursor.Y)) ?? overlays[0];
            target.Activate();
            target.Focus();
            // An early Move lets window mode highlight the window under the cursor before the
            // mouse moves.
            Move();
        }
        catch
        {
            // Closes any overlays already shown and completes the task with null before
            // rethrowing.
            Finish(false);
            throw;
        }
        return completion.Task;
    }
    private static NativeCapture.POINT PhysicalPosition()
    {
        return NativeCapture.GetPhysicalCursorPos(out var point) ? point : throw new InvalidOperationException("无法读取鼠标位置。");
    }

    public void Begin()
    {
        start = position();
        dragging = true;
        Move();
    }

    public void Move()
    {
        var point = position();
        if (windowMode)
        {
            // The first window in list order that contains the point wins; if none does, the
            // selection is empty.
            var target = windows.FirstOrDefault(w => w.Bounds.Contains(point.X, point.Y));
            Selection = target?.Bounds ?? default;
        }
        else if (dragging)
        {
            // The drag rectangle is clipped to the desktop, so dragging past the edge can't select
            // outside the snapshot.
            Selection = PixelRect.Between(start.X, start.Y, point.X, point.Y).Intersect(desktop);
        }
        foreach (var overlay in overlays) overlay.InvalidateVisual();
    }

    public void End()
    {
        // A button-up with no matching Begin is ignored in drag mode; in window mode a single
        // click accepts.
        if (!dragging && !windowMode) return;
        Move();
        dragging = false;
        Finish(true);
    }

    public void Finish(bool accept)
    {
        if (done) return;
        done = true;
        // An empty selection gives null even when accepted, so Enter with nothing selected acts
        // like a cancel.
        var result = accept && Selection.Width > 0 && Selection.Height > 0 ? (PixelRect?)Selection : null;
        // done is already true, so the Closing handler lets these closes through.
        foreach (var overlay in overlays) overlay.Close();
        overlays.Clear();
        completion.TrySetResult(result);
    }

    private sealed class SelectionWindow : Window
    {
        private readonly SelectionSession session;
        private readonly BitmapSource? background;
        public PixelRect Bounds { get; }

        public SelectionWindow(SelectionSession session, PixelRect bounds, BitmapSource? background)
        {
            this.session = session;
            Bounds = bounds;
            this.background = background;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            AllowsTransparency = background is null;
            Background = background is null ? Brushes.Transparent : Brushes.Black;
            Cursor = Cursors.Cross;
            Title = "LandeNo 截图 · 选择";
            // -1 is HWND_TOPMOST and 0x0040 is SWP_SHOWWINDOW; the position is set in physical
            // pixels so each overlay covers its monitor exactly at any DPI.
            SourceInitialized += (_, _) => NativeCapture.SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0040);
            // Mouse capture keeps move and button-up events on this overlay while the drag goes
            // on.
            MouseLeftButtonDown += (_, e) => { CaptureMouse(); session.Begin(); e.Handled = true; };
            MouseMove += (_, _) => session.Move();
            MouseLeftButtonUp += (_, e) => { ReleaseMouseCapture(); session.End(); e.Handled = true; };
            KeyDown += (_, e) => { if (e.Key == Key.Escape) session.Finish(false); if (e.Key == Key.Enter) session.Finish(true); };
            // Any other close, such as Alt+F4, is cancelled and turned into a cancel. It is
            // deferred so that Finish, which closes every overlay, runs after this event returns.
            Closing += (_, e) => { if (!session.done) { e.Cancel = true; Dispatcher.BeginInvoke(() => session.Finish(false)); } };
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            if (background is not null)
                dc.DrawImage(background, new Rect(0, 0, ActualWidth, ActualHeight));
            // Converts physical pixels to device-independent units; for example, 1920 px shown at
            // 1280 units gives a scale of about 0.667.
            var scaleX = ActualWidth / Bounds.Width;
            var scaleY = ActualHeight / Bounds.Height;
            // Only the part of the selection on this monitor is cut out, in coordinates relative
            // to the monitor.
            var selection = session.Selection.Intersect(Bounds);
            var mask = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            var measured = selection.Width <= 0 || selection.Height <= 0
                ? Rect.Empty
                : new Rect((selection.X - Bounds.X) * scaleX, (selection.Y - Bounds.Y) * scaleY, selection.Width * scaleX, selection.Height * scaleY);
            // Dims the whole overlay except the selection hole.
            var hole = measured.IsEmpty ? (Geometry)mask : new CombinedGeometry(GeometryCombineMode.Exclude, mask, new RectangleGeometry(measured));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(135, 0, 0, 0)), null, hole);
            if (!measured.IsEmpty)
                dc.DrawRectangle(null, new Pen(Brushes.Orange, 2), measured);
            // The size shown is the full selection, not just this monitor's part.
            var text = $"{(session.windowMode ? "点击窗口可见区域 · Esc 取消" : "拖动选择，松开确认 · Enter 确认 · Esc 取消")}    {session.Selection.Width} × {session.Selection.Height} px";
            var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), 14, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The label box is capped to the window width less its 16-unit margins on each side.
            dc.DrawRectangle(Brushes.Black, null, new Rect(16, 16, Math.Min(ActualWidth - 32, label.Width + 24), 42));
            dc.DrawText(label, new Point(28, 26));
        }
    }
}
