/*
 * Runs the main window of a screen capture tool. It builds a panel of capture, purchase, restore
 * and trial buttons above a status line, and sends every capture button and global hotkey to Run
 * with a kind number. Run hides the window, waits for the screen to settle, captures according to
 * the kind and opens the bitmap in an editor. The editor asks ImageEditingAllowed on each edit.
 * The status line is shared output for trial state, hotkey failures, capture errors and commerce
 * messages. Hotkeys are registered only once the window handle exists, and both hotkeys and the
 * commerce session are disposed when the window closes.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Interop;
using System.Windows.Threading;
using LandeNo.Foundation;
using LandeNo.Screenshot.Commerce;
using LandeNo.Screenshot.Core;

namespace LandeNo.Screenshot.App;

/// <summary>
/// The capture actions, settings, trial and purchase. Ctrl+Alt+2/3/4/5 start region, window,
/// scrolling and multi-region capture from anywhere.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// The trial state is kept per user under local application data, in a fixed subfolder.
    /// </summary>
    private static readonly string TrialFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNo", "Screenshot", "Trial");
    /// <summary>
    /// A null session makes Purchase and Restore report that purchasing is not configured, and
    /// leaves image editing dependent on the trial alone.
    /// </summary>
    private readonly ICommerceSession? commerce;
    private readonly LocalTrial trial = new(TrialFolder, TimeProvider.System);
    private readonly TextBlock status;
    /// <summary>
    /// The settings dialog replaces this after a successful save. L reads it on every call, so only
    /// text built afterwards uses a new language.
    /// </summary>
    private VisualPreferences preferences;
    private Hotkeys? hotkeys;
    /// <summary>
    /// Set and cleared by Run, so a hotkey or button pressed during a capture is ignored rather
    /// than starting a second one.
    /// </summary>
    private bool busy;
    private bool English => preferences.Language == "en";
    /// <summary>
    /// Returns the English text only when the language is exactly "en"; "zh-CN" or any other value
    /// gives the Chinese text.
    /// </summary>
    private string L(string zh, string en) => English ? en : zh;

    public MainWindow(VisualPreferences preferences, ICommerceSession? commerce)
    {
        this.preferences = preferences; this.commerce = commerce;
        Title = "LandeNo Screenshot"; Width = 360; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanMinimize;
        ScreenshotVisuals.StyleWindow(this);
        ThemeAdapter.Bind(this, BackgroundProperty, "background"); ThemeAdapter.Bind(this, ForegroundProperty, "text");
        var panel = new StackPanel { Margin = new Thickness(16) }; Content = panel;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var settings = SettingsButton.Create(OpenSettings, English); DockPanel.SetDock(settings, Dock.Right); header.Children.Add(settings);
        header.Children.Add(VisualChrome.Text("LandeNo Screenshot", 18, "text", true));
        panel.Children.Add(header);
        // The numbers passed to Run here match the hotkey numbers that the Hotkeys callback also
        // delivers to Run.
        panel.Children.Add(VisualChrome.Action(L("区域截图  Ctrl+Alt+2", "Region  Ctrl+Alt+2"), "region", () => Run(0), true));
        panel.Children.Add(VisualChrome.Action(L("窗口截图  Ctrl+Alt+3", "Window  Ctrl+Alt+3"), "window", () => Run(1)));
        panel.Children.Add(VisualChrome.Action(L("滚动截图  Ctrl+Alt+4", "Scrolling  Ctrl+Alt+4"), "scroll", () => Run(2)));
        panel.Children.Add(VisualChrome.Action(L("多区域截图  Ctrl+Alt+5", "Multi-region  Ctrl+Alt+5"), "multi", () => Run(3)));
        panel.Children.Add(VisualChrome.Action(L("全屏截图", "Full screen"), "screen", () => Run(4)));
        panel.Children.Add(VisualChrome.Rule());
        panel.Children.Add(VisualChrome.Action(L("购买 Premium", "Buy Premium"), "shield", Purchase));
        panel.Children.Add(VisualChrome.Action(L("恢复购买", "Restore purchase"), "check", Restore));
        // Starting the trial shows its resulting state at once, the same way the startup check on
        // the following lines does.
        panel.Children.Add(VisualChrome.Action(L("开始 7 天试用", "Start 7-day trial"), "check", () => ShowTrial(trial.Start())));
        status = VisualChrome.Text("", 12, "muted"); status.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(status);
        ShowTrial(trial.Check());
        SourceInitialized += (_, _) =>
        {
            // WindowInteropHelper.Handle is zero until the native window exists, so hotkeys cannot
            // be registered in the constructor itself.
            hotkeys = new Hotkeys(new WindowInteropHelper(this).Handle, Run);
            // A failed registration only writes this message; the buttons stay usable.
            if (!hotkeys.Enable()) status.Text = L("快捷键已被其他程序占用。", "The hotkeys are taken by another program.");
        };
        Loaded += (_, _) => UsageTelemetry.Start(this);
        // The hotkeys and the commerce session are owned by this window and released together when
        // it closes.
        Closed += (_, _) => { hotkeys?.Dispose(); commerce?.Dispose(); };
    }

    /// <summary>
    /// Image editing needs paid access from the production session or an active local trial; the
    /// editor asks on every edit. A lab session's paid access never opens it.
    /// </summary>
    private bool ImageEditingAllowed() => commerce is { IsProduction: true } && commerce.HasPaidAccess() || trial.Check().Status == TrialStatus.Active;

    /// <summary>
    /// Any other status, such as a trial that has not started, clears the status line.
    /// </summary>
    private void ShowTrial(TrialAccess access) => status.Text = access.Status switch
    {
        TrialStatus.Active => L($"试用有效期至 {access.ExpiresUtc:yyyy-MM-dd}。", $"Trial active until {access.ExpiresUtc:yyyy-MM-dd}."),
        TrialStatus.Expired => L("试用已结束。", "The trial has ended."),
        TrialStatus.ClockError => L("系统时间早于上次使用时间，试用暂不可用。", "The clock is behind the last use; the trial is unavailable."),
        TrialStatus.Unavailable => L("无法读取试用状态。", "The trial state cannot be read."),
        _ => ""
    };

    /// <summary>
    /// 0 region, 1 window, 2 scrolling, 3 multi-region (the hotkey numbers), 4 full screen.
    /// </summary>
    private async void Run(int kind)
    {
        // A second request while busy returns silently instead of queuing.
        if (busy) return;
        busy = true;
        try
        {
            // The window leaves the screen before the desktop is captured.
            Hide(); await Settle();
            // Kinds 0 and 1 share Select; any number other than 0 to 3 captures the whole desktop,
            // so 4 and unknown values both give a full-screen shot.
            var bitmap = kind switch { 0 => await Select(false), 1 => await Select(true), 2 => await Scrolling(), 3 => await MultiRegion(), _ => NativeCapture.Capture(NativeCapture.DesktopBounds()) };
            // A null bitmap, from a cancelled selection, opens nothing. The method group is passed
            // rather than its result, so a later purchase or trial expiry takes effect on the next
            // edit.
            if (bitmap is not null) new EditorWindow(bitmap, ImageEditingAllowed, preferences).Show();
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            // Only these three exception types are reported in the status line; other types are
            // not caught here.
            status.Text = exception.Message;
        }
        finally { Show(); busy = false; }
    }

    /// <summary>
    /// Lets windows just hidden or closed leave the composed screen before it is captured.
    /// </summary>
    private static async Task Settle() { await Task.Delay(200); NativeCapture.DwmFlush(); }

    /// <summary>
    /// The desktop is captured before the selection session starts, so the user selects on a frozen
    /// image.
    /// </summary>
    private Task<BitmapSource?> Select(bool windowMode)
    {
        var desktop = NativeCapture.DesktopBounds();
        // Window mode passes this window's handle to NativeCapture.Windows; region mode passes an
        // empty list.
        var windows = windowMode ? NativeCapture.Windows(new WindowInteropHelper(this).Handle) : [];
        return new SelectionSession(NativeCapture.Capture(desktop), desktop, windowMode, windows).Run();
    }

    /// <summary>
    /// The user scrolls the selected area; each new frame is stitched on until Finish or the
    /// stitcher's limit.
    /// </summary>
    private async Task<BitmapSource?> Scrolling()
    {
        // Cancelling the region selection returns null before anything is captured.
        if (await new SelectionSession(NativeCapture.DesktopBounds()).RunRegion() is not { } region) return null;
        // Waits again so the selection overlay has left the screen before the first frame is
        // taken.
        await Settle();
        // The first frame is the base the stitcher appends to; using disposes the stitcher after
        // Complete has produced the image.
        using var stitcher = new ScrollStitcher(NativeCapture.Capture(region));
        // Finish, closing the control window and reaching the stitcher's limit all complete this.
        // TrySetResult makes any later completion a no-op.
        var done = new TaskCompletionSource();
        var progress = VisualChrome.Text(L("请滚动所选区域的内容。", "Scroll the selected content."));
        var panel = new StackPanel { Margin = new Thickness(16), Width = 260 };
        panel.Children.Add(progress);
        panel.Children.Add(VisualChrome.Action(L("完成", "Finish"), "check", () => done.TrySetResult(), true));
        var work = SystemParameters.WorkArea;
        // Placed 320 px left of and 180 px above the work area's bottom-right corner; a 1920 by
        // 1040 work area gives Left 1600 and Top 860.
        var control = new Window { Title = L("滚动截图", "Scrolling capture"), Content = panel, Topmost = true, ShowInTaskbar = false, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, Left = work.Right - 320, Top = work.Bottom - 180 };
        ScreenshotVisuals.StyleWindow(control); ThemeAdapter.Bind(control, BackgroundProperty, "background");
        control.Closed += (_, _) => done.TrySetResult();
        // Every 400 ms a fresh frame of the same region is appended, and the row count and outcome
        // are shown.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) =>
        {
            var outcome = stitcher.Append(NativeCapture.Capture(region));
            progress.Text = $"{stitcher.Rows} px · {outcome}";
            if (outcome == StitchOutcome.LimitReached) done.TrySetResult();
        };
        control.Show(); timer.Start();
        await done.Task;
        // The timer stops first so no frame is appended after the wait ends. Close raises Closed,
        // whose TrySetResult then does nothing.
        timer.Stop(); control.Close();
        return stitcher.Complete();
    }

    /// <summary>
    /// Regions are selected one after another until Esc; two or more are composed into one image.
    /// </summary>
    private async Task<BitmapSource?> MultiRegion()
    {
        var composition = new RegionComposition();
        // Selection repeats until MaxRegions is reached, the user cancels or Set rejects a part.
        while (composition.Count < RegionComposition.MaxRegions)
        {
            var desktop = NativeCapture.DesktopBounds();
            // Each pass recaptures the desktop so the new selection sees the current screen.
            var part = await new SelectionSession(NativeCapture.Capture(desktop), desktop, false, []).Run();
            if (part is null) break;
            await Settle();
            try { composition.Set(part); }
            catch (InvalidOperationException exception) { MessageBox.Show(exception.Message, Title); break; }
        }
        // No region gives null, and a single region is returned as is without asking for a layout.
        if (composition.Count < 2) return composition.Count == 1 ? composition[0] : null;
        // Yes places the regions side by side; any other answer stacks them.
        var horizontal = MessageBox.Show(L("横向排列？（否：纵向排列）", "Place the regions side by side? (No: stacked)"), Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        return composition.Compose(horizontal);
    }

    private void OpenSettings()
    {
        // Each combo box offers only the fixed values listed and starts on the current preference.
        ComboBox Choice(string current, params string[] values) => new ComboBox { ItemsSource = values, SelectedItem = current };
        var language = Choice(preferences.Language, "zh-CN", "en");
        var theme = Choice(preferences.Theme, "light", "dark");
        var format = Choice(preferences.Format, "png", "jpg");
        var folder = new TextBox { Text = preferences.SaveDirectory };
        var message = VisualChrome.Text("", 12, "error");
        var dialog = new Window { Owner = this, Title = L("设置", "Settings"), Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        ScreenshotVisuals.StyleWindow(dialog); ThemeAdapter.Bind(dialog, BackgroundProperty, "background");
        var panel = new StackPanel { Margin = new Thickness(20) }; dialog.Content = panel;
        // Each label is added directly above its control, in this order.
        foreach (var (label, control) in new (string, FrameworkElement)[] { (L("语言（重启后生效）", "Language (after restart)"), language), (L("主题", "Theme"), theme), (L("保存格式", "Format"), format), (L("保存文件夹（空：图片文件夹）", "Save folder (empty: Pictures)"), folder) })
        { panel.Children.Add(VisualChrome.Text(label, 12, "muted")); panel.Children.Add(control); }
        panel.Children.Add(VisualChrome.Action(L("选择文件夹…", "Choose folder…"), "save", () =>
        {
            var picker = new Microsoft.Win32.OpenFolderDialog();
            if (picker.ShowDialog(dialog) == true) folder.Text = picker.FolderName;
        }));
        panel.Children.Add(VisualChrome.Action(L("产品统计…", "Product analytics…"), "help", () => UsageTelemetry.Configure(dialog)));
        panel.Children.Add(VisualChrome.Action(L("保存", "Save"), "check", () =>
        {
            try
            {
                // The folder text is trimmed, so a blank entry is stored as empty, which the label
                // describes as the Pictures folder.
                var next = new VisualPreferences((string)language.SelectedItem, (string)theme.SelectedItem, folder.Text.Trim(), (string)format.SelectedItem);
                VisualPreferences.Save(next);
                // Preferences change only after VisualPreferences.Save has returned. A failure
                // shows its message and leaves the dialog open with the old values in effect.
                preferences = next;
                // The theme applies immediately, unlike the language.
                ScreenshotVisuals.Apply(Application.Current, next.Theme);
                dialog.Close();
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { message.Text = exception.Message; }
        }, true));
        panel.Children.Add(message);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The order is created first and payment is then checked, and both results go to the checkout
    /// window.
    /// </summary>
    private async void Purchase()
    {
        if (commerce is null) { status.Text = L("此版本未配置购买服务。", "Purchase is not configured in this build."); return; }
        try
        {
            var order = await commerce.BeginAsync(CancellationToken.None);
            var step = await commerce.CheckPaymentAsync(CancellationToken.None);
            // The QR checkout window is for the production session; the lab session reports its
            // simulated order in the status line.
            if (commerce.IsProduction) new NativePurchaseWindow(this, commerce, order, English, step).ShowDialog();
            // ShowDialog blocks until the checkout window closes, so this shows the session's
            // final message; a lab session shows it straight away.
            status.Text = commerce.LastMessage;
        }
        catch (Exception exception) when (exception is HttpRequestException or LandeNo.Security.Contracts.PublicCommercialException or InvalidDataException or InvalidOperationException or IOException or TaskCanceledException)
        {
            status.Text = exception.Message;
        }
    }

    /// <summary>
    /// Restore reports the same missing-service message as Purchase and catches the same exception
    /// types.
    /// </summary>
    private async void Restore()
    {
        if (commerce is null) { status.Text = L("此版本未配置购买服务。", "Purchase is not configured in this build."); return; }
        try { await commerce.RecoverAsync(CancellationToken.None); status.Text = commerce.LastMessage; }
        catch (Exception exception) when (exception is HttpRequestException or LandeNo.Security.Contracts.PublicCommercialException or InvalidDataException or InvalidOperationException or IOException or TaskCanceledException)
        {
            status.Text = exception.Message;
        }
    }
}
