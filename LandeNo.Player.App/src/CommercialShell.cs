/*
 * Supports the player's installed copy and its compact mode. CommercialShell finds the uninstaller
 * that belongs to the running install, writes a small failure record for the uninstall path, and
 * opens a fixed set of website pages. CompactWindow is a small borderless player window that reads
 * its styles from PlayerStyles.xaml. It sends every button click to its MainWindow session, and
 * Refresh repaints it from values the session passes in. Configure must run before the window has
 * a layout, and Refresh looks buttons up by action name in the dictionaries the constructor fills.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace LandeNo.Player.App;

internal static class CommercialShell
{
    internal const string Website = "https://vendor.example/";
    /// <summary>
    /// Uses the assembly's informational version, or a dash when that attribute is absent, so the
    /// failure record always has a version field.
    /// </summary>
    internal static string Version => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "—";
    /// <summary>
    /// Returns the uninstaller only when the registry points at this running directory, the file
    /// sits directly in it, and the marker file there holds the exact expected text. The 64-bit
    /// registry view is checked first, then the 32-bit one, and the first view that passes wins;
    /// otherwise the result is null.
    /// </summary>
    internal static string? InstalledUninstaller()
    {
        var installDir = Normalize(AppContext.BaseDirectory);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var app = root.OpenSubKey("Software\\LandeNo\\Player");
            // A registered InstallDir that is missing or points at another directory makes this
            // view unusable.
            if (!SamePath(app?.GetValue("InstallDir") as string, installDir)) continue;
            using var uninstall = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LandeNoPlayer");
            // Launch the install-id-bound Player snapshot, never whatever current payload Explorer finds.
            var candidate = ExtractExecutable(uninstall?.GetValue("UninstallString") as string)
                ?? System.IO.Path.Combine(installDir, "Uninstall.exe");
            // GetDirectoryName returns no trailing separator, so the candidate is normalized the
            // same way before the comparison below.
            candidate = Normalize(candidate);
            var owner = System.IO.Path.Combine(installDir, "player-install.id");
            if (!SamePath(System.IO.Path.GetDirectoryName(candidate), installDir) || !File.Exists(candidate) || !File.Exists(owner)) continue;
            // A marker whose text differs, even with the surrounding whitespace trimmed, rejects
            // this view, and so does a read error.
            try { if (File.ReadAllText(owner).Trim() != "landeno.player.v1completion") continue; }
            catch (IOException) { continue; }
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Treats the base directory as installed only when both the marker file and the app executable
    /// are present; the marker's contents are not checked here.
    /// </summary>
    internal static bool IsInstalledContext()
    {
        var installDir = Normalize(AppContext.BaseDirectory);
        var owner = System.IO.Path.Combine(installDir, "player-install.id");
        var app = System.IO.Path.Combine(installDir, "LandeNo.Player.App.exe");
        return File.Exists(owner) && File.Exists(app);
    }

    /// <summary>
    /// Checks files only and never reads the registry. On failure, stage names the step that
    /// stopped, for example "canonical-uninstaller" when Uninstall.exe is missing from the base
    /// directory.
    /// </summary>
    internal static bool TryResolveInstalledUninstaller(out string? path, out string stage)
    {
        path = null;
        stage = "installed-context";
        if (!IsInstalledContext()) { stage = "installed-context"; return false; }
        stage = "canonical-uninstaller";
        var installDir = Normalize(AppContext.BaseDirectory);
        var candidate = Normalize(System.IO.Path.Combine(installDir, "Uninstall.exe"));
        if (!SamePath(System.IO.Path.GetDirectoryName(candidate), installDir) || !File.Exists(candidate)) return false;
        path = candidate; stage = "resolved"; return true;
    }

    /// <summary>
    /// Each call overwrites the same file, so only the most recent failure is kept, and write
    /// errors are swallowed so recording never interrupts the caller.
    /// </summary>
    internal static void RecordUninstallFailure(string stage, Exception? error)
    {
        // No install paths, arguments or personal data: coarse stage, exception type and HResult only.
        try
        {
            var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNoPlayer.TelemetryIsolated15");
            Directory.CreateDirectory(root);
            var payload = $$"""
{"stage":"{{stage}}","exception":"{{error?.GetType().Name}}","hresult":"{{error?.HResult}}","version":"{{Version}}"}
""";
            File.WriteAllText(System.IO.Path.Combine(root, "uninstall-failure.json"), payload);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Strips whitespace, then quotes, then makes the path absolute and drops trailing backslashes.
    /// For example, "\"C:\\App\\\"" becomes C:\App, which matches AppContext.BaseDirectory once its
    /// trailing separator is removed.
    /// </summary>
    private static string Normalize(string path) => System.IO.Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\');
    /// <summary>
    /// A null or blank left side never matches, and the comparison ignores case.
    /// </summary>
    private static bool SamePath(string? left, string right) => !string.IsNullOrWhiteSpace(left) && string.Equals(Normalize(left), right, StringComparison.OrdinalIgnoreCase);
    private static string? ExtractExecutable(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var text = command.Trim();
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : null;
        }
        var space = text.IndexOf(' ');
        return space > 0 ? text[..space] : text;
    }

    internal static void Open(string destination)
    {
        // Fixed, non-session content only. No query data, tokens or track metadata are sent.
        if (destination is not Website and not "https://vendor.example/privacy/" and not "https://vendor.example/terms/" and not "https://vendor.example/contact/")
            throw new ArgumentException("Destination");
        // Shell execution hands the address to the system's default handler.
        Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
    }
}

/// <summary>A true separate application window; it is not a hidden/parented sibling of the main workspace.</summary>
public sealed class CompactWindow : Window
{
    /// <summary>
    /// Owner of all playback state; this window only forwards actions to it and displays what it is
    /// given.
    /// </summary>
    private readonly MainWindow session;
    private readonly Border surface = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12) };
    private readonly Grid layout = new();
    private readonly StackPanel info = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel controls = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock title = new() { TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock artist = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock time = new();
    /// <summary>
    /// Keyed by action name, so Refresh can reach each button and play/mute icon without searching
    /// the visual tree.
    /// </summary>
    private readonly Dictionary<string, Button> buttons = [];
    private readonly Dictionary<string, Path> icons = [];
    private readonly StackPanel chrome = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    public CompactWindow(MainWindow session)
    {
        this.session = session; Title = "LandeNo Player"; Icon = session.Icon; WindowStyle = WindowStyle.None;
        AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        // The style dictionary is loaded before any FindResource call below, because the button
        // styles come from it.
        Resources = new ResourceDictionary { Source = new Uri("/LandeNo.Player.App;component/PlayerStyles.xaml", UriKind.Relative) };
        SetResourceReference(FontFamilyProperty, "type.ui"); SetResourceReference(FontSizeProperty, "type.body"); SetResourceReference(ForegroundProperty, "P.text");
        surface.SetResourceReference(Border.BorderBrushProperty, "P.border"); Content = surface;
        surface.Child = layout;
        // The brand mascot remains a recognizable app cover in compact mode.
        var cover = new Rectangle { Width = 37, Height = 40, Fill = session.BrandMascot.Fill.Clone(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        RenderOptions.SetBitmapScalingMode(cover, BitmapScalingMode.HighQuality);
        layout.Children.Add(cover);
        title.SetResourceReference(TextBlock.FontSizeProperty, "type.heading"); artist.SetResourceReference(TextBlock.FontSizeProperty, "type.metadata"); artist.SetResourceReference(TextBlock.ForegroundProperty, "P.muted");
        time.SetResourceReference(TextBlock.FontFamilyProperty, "type.technical"); time.SetResourceReference(TextBlock.FontSizeProperty, "type.metadata"); time.SetResourceReference(TextBlock.ForegroundProperty, "P.muted");
        info.Children.Add(title); info.Children.Add(artist); info.Children.Add(time); layout.Children.Add(info); layout.Children.Add(controls); layout.Children.Add(chrome);
        foreach (var action in new[] { "Previous", "Play", "Next", "Mute" })
        {
            var path = new Path { Data = action == "Previous" ? MediaIcons.Previous : action == "Next" ? MediaIcons.Next : action == "Mute" ? MediaIcons.Speaker : MediaIcons.Play, Width = 16, Height = 16 };
            // The icon's fill follows its button's Foreground, so it picks up the style's colours
            // for enabled, hover and disabled states.
            path.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            var button = new Button { Content = path, Style = (Style)FindResource(action == "Play" ? "MediaPrimary" : "MediaButton") };
            AutomationProperties.SetAutomationId(button, "Compact" + action);
            button.Click += async (_, _) => await session.CompactAction(action);
            buttons[action] = button; icons[action] = path; controls.Children.Add(button);
        }
        // This button starts without content; session.UpdatePlaybackButton fills it during each
        // Refresh.
        var playbackMode = new Button { Style = (Style)FindResource("MediaButton") };
        AutomationProperties.SetAutomationId(playbackMode, "CompactPlaybackMode");
        playbackMode.Click += async (_, _) => await session.CyclePlaybackMode();
        controls.Children.Add(playbackMode); buttons["PlaybackMode"] = playbackMode;
        AddChrome("DisplayMode", "M1,1 L15,1 15,11 1,11 Z M5,14 L11,14", () => session.ShowDisplayMenu(chrome));
        AddChrome("Minimize", "M2,8 L14,8", () => WindowState = WindowState.Minimized);
        AddChrome("Close", "M3,3 L13,13 M13,3 L3,13", () => session.Close());
        PreviewKeyDown += session.CompactKey;
        // Dragging starts only when the press did not land on or inside a button. DragMove throws
        // InvalidOperationException if the button is no longer held, and that is ignored.
        MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not Button && !HasButton(e.OriginalSource as DependencyObject)) { try { DragMove(); } catch (InvalidOperationException) { } } };
        // Closing this window on its own is cancelled and turned into closing the session, unless
        // the session is already shutting down.
        Closing += (_, e) => { if (!session.SessionClosing) { e.Cancel = true; session.Close(); } };
    }
    /// <summary>
    /// Walks visual parents up from the clicked element, so a press on a button's icon or text
    /// counts as a button press.
    /// </summary>
    private static bool HasButton(DependencyObject? node) { while (node is not null) { if (node is Button) return true; node = System.Windows.Media.VisualTreeHelper.GetParent(node); } return false; }
    /// <summary>
    /// Builds a stroke-drawn window-chrome button; its icon colour comes from a resource and is not
    /// bound to the button.
    /// </summary>
    private void AddChrome(string action, string data, Action click)
    {
        var path = new Path { Data = Geometry.Parse(data), Width = 16, Height = 16, StrokeThickness = 1.4 };
        path.SetResourceReference(Shape.StrokeProperty, "P.muted");
        var button = new Button { Content = path, Width = 28, Height = 28, MinWidth = 0, MinHeight = 0, Padding = new Thickness(4), Margin = new Thickness(2, 0, 0, 0) };
        AutomationProperties.SetAutomationId(button, "Compact" + action); button.Click += (_, _) => click();
        // The display-mode button swaps its path for ModeVisuals.Entry(true) and uses the
        // P.brandOrange border so it stands apart from minimize and close.
        if (action == "DisplayMode") { button.Content = ModeVisuals.Entry(true); button.SetResourceReference(Control.BorderBrushProperty, "P.brandOrange"); }
        chrome.Children.Add(button); buttons[action] = button;
    }
    public void Configure(DisplayMode mode)
    {
        // Only Mini mode has a layout here; any other mode throws.
        if (mode != DisplayMode.Mini) throw new ArgumentOutOfRangeException(nameof(mode));
        Width = 340; Height = 176;
        // Clearing first keeps repeated calls from piling up rows and columns.
        layout.RowDefinitions.Clear(); layout.ColumnDefinitions.Clear();
        // The 49-pixel column fits the 37-pixel cover plus its 12-pixel right margin; the text
        // takes the rest.
        foreach (var width in new[] { 49.0, 1 }) layout.ColumnDefinitions.Add(new ColumnDefinition { Width = width == 1 ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The 28-pixel top margin keeps the text below the 28-pixel chrome buttons that share this
        // cell.
        Grid.SetColumn(info, 1); Grid.SetRow(info, 0); info.Margin = new Thickness(0, 28, 0, 0);
        Grid.SetRow(controls, 1); Grid.SetColumn(controls, 0); Grid.SetColumnSpan(controls, 2); controls.HorizontalAlignment = HorizontalAlignment.Center; controls.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetColumn(chrome, 1); Grid.SetRow(chrome, 0); chrome.VerticalAlignment = VerticalAlignment.Top;
        RefreshSurface();
    }
    /// <summary>
    /// The window itself is transparent, so the theme background colour is copied with full alpha
    /// to keep the rounded surface opaque.
    /// </summary>
    private void RefreshSurface() { var color = ((SolidColorBrush)FindResource("P.background")).Color; color.A = byte.MaxValue; surface.Background = new SolidColorBrush(color); }
    public void Refresh(string track, string artistName, string timing, string state, bool muted, bool playable, bool previous, bool next, string status)
    {
        title.Text = track; title.ToolTip = track; artist.Text = artistName; artist.ToolTip = artistName; artist.Visibility = string.IsNullOrWhiteSpace(artistName) ? Visibility.Collapsed : Visibility.Visible; time.Text = timing;
        // The status tooltip appears only in the Faulted state and is cleared otherwise.
        surface.ToolTip = state == "Faulted" ? status : null;
        icons["Play"].Data = MediaIcons.ForPlaybackState(state); icons["Mute"].Data = MediaIcons.ForMuteState(muted);
        buttons["Play"].IsEnabled = playable; buttons["Previous"].IsEnabled = previous; buttons["Next"].IsEnabled = next;
        // Every button's tooltip and automation name are reset together, so screen readers and
        // hover text always match the current state.
        foreach (var (action, button) in buttons)
        {
            var label = action == "PlaybackMode" ? session.PlaybackModeLabel
                : action == "DisplayMode" ? MainWindow.ModeText("Expand / display mode", "展開 / 顯示模式")
                : action == "Close" ? MainWindow.ModeText("Close", "關閉") : action == "Minimize" ? MainWindow.ModeText("Minimize", "最小化")
                : action == "Play" ? Localization.T(state == "Playing" ? "Pause" : "Play")
                : action == "Mute" ? Localization.T(muted ? "Unmute" : "Mute") : Localization.T(action);
            button.ToolTip = label; AutomationProperties.SetName(button, label);
        }
        // Resolving the surface colour again lets a theme change since the last refresh show up.
        session.UpdatePlaybackButton(buttons["PlaybackMode"]); RefreshSurface();
    }
}
