/*
 * Ties optional usage analytics to the owner window's lifetime. Start runs once per window. It
 * creates the analytics sender and a 15-minute timer that records an active-day signal. If a
 * choice is already stored, Start applies it; if not, it shows the consent dialog once the
 * application is idle. Closing the window stops the timer and drops the sender. Configure shows a
 * modal dialog whose three buttons enable, keep off, or reset the choice.
 */
using System.Windows.Controls;
using System.Windows.Threading;

namespace LandeNo.Screenshot.App;

internal static class UsageTelemetry
{
    private static readonly string Folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNo", "landeno.screenshot", "UploadAnalytics-v1");
    private static ProductAnalytics? sender;
    private static DispatcherTimer? timer;
    private static System.Windows.Window? window;

    internal static void Start(System.Windows.Window owner)
    {
        // Start does nothing more until the owner closes and sets sender back to null.
        if (sender is not null) return;
        window = owner;
        sender = new ProductAnalytics(Folder, "0.3.1-noocr.1", null);
        // After this runs, timer ticks and later Configure calls find no sender and do nothing.
        owner.Closed += (_, _) => { timer?.Stop(); sender?.Dispose(); sender = null; };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        timer.Tick += (_, _) => sender?.Record(AnalyticsSignal.active_day);
        // A null Choice means the user hasn't decided yet, so the dialog is queued at idle
        // priority and doesn't block startup.
        if (sender.Choice is bool enabled)
        {
            sender.SetChoice(enabled);
            if (enabled) { sender.Record(AnalyticsSignal.active_day); timer.Start(); }
        }
        else owner.Dispatcher.BeginInvoke(() => Configure(owner), DispatcherPriority.ApplicationIdle);
    }

    internal static void Configure(System.Windows.Window owner)
    {
        // Once the owner window has closed there is no sender, so no dialog is shown.
        if (sender is null) return;
        Window? dialog = new() { Owner = owner, Title = "Optional product analytics / 可选产品统计", Width = 600, Height = 500, MinWidth = 480, MinHeight = 430, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, ShowInTaskbar = false, FontFamily = owner.FontFamily };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "LandeNo Screenshot — optional analytics / 可选统计", FontSize = 18, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Margin = new Thickness(0, 16, 0, 16), TextWrapping = TextWrapping.Wrap, Text = "Off by default. Only after you enable it, this product sends observed installation success (when the installer confirms it), first observable launch, launch, active day and fixed health categories to LandeNo. Fields: independent random product installation/event IDs, UTC date, product/version, Windows major version and OS country/region. No screen images, audio, filenames, paths, document content, account, license/payment IDs, IP fields or cross-product identity. Pending data: 7 days/128 events; server raw retention: 90 days. Disable stops transmission and removes local identity/queue; reset clears the choice. Previously received records follow the existing data-rights process. Declining does not affect use or purchase.\n\n默认关闭。仅启用后，向Rich Orange发送由安装器确认的安装成功、首次可观察启动、启动、活跃日及固定健康类别。字段仅包括独立随机产品安装/事件标识、UTC日期、产品/版本、Windows主版本、系统国家/地区。不上传截图、音频、文件名/路径/内容，不关联账号、许可或支付身份，不增加IP字段或跨产品标识。本机待发最多7天/128条，服务端原始记录90天。关闭停止发送并删除本机标识/队列，重置清除选择；已收记录按既有数据权利流程处理。拒绝不影响使用和购买。" });
        var actions = new WrapPanel();
        // Adds a button that runs its action and then closes the dialog.
        void Apply(string text, Action apply)
        {
            var button = new System.Windows.Controls.Button { Content = text, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(10, 6, 10, 6) };
            button.Click += (_, _) => { apply(); dialog.Close(); };
            actions.Children.Add(button);
        }
        // Enabling records an active day at once and starts the periodic timer.
        Apply("Enable / 启用", () => { sender.SetChoice(true); sender.Record(AnalyticsSignal.active_day); timer?.Start(); });
        Apply("Keep off / 关闭", () => { timer?.Stop(); sender.SetChoice(false); });
        // Stops the timer before calling Disable(true).
        Apply("Reset / 重置", () => { timer?.Stop(); sender.Disable(true); });
        panel.Children.Add(actions);
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Closing the dialog without a button leaves the choice unset, so the next Start asks
        // again.
        dialog.ShowDialog();
    }
}
