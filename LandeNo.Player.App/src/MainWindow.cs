/*
 * Builds a WPF window entirely in code and drives a PlaybackCoordinator from it. Buttons, keys,
 * drag and drop, file dialogs and queue tools become coordinator commands that run through Do,
 * which turns a TimeoutException into a status notice and then refreshes. A 250 ms timer polls the
 * coordinator, and its Changed event posts Refresh to the dispatcher. Refresh redraws labels,
 * sliders and icons, then pushes the same state to the compact or daily window when one of them is
 * shown. The queue panel is a single control tree that moves between this window and the daily
 * window. Startup restores the saved session before polling starts and before command-line files
 * are added; closing cancels the first Close, saves and disposes, then closes again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandeNo.Player.Controller;
using LandeNo.Player.Protocol;
using WinShapes = System.Windows.Shapes;

namespace LandeNo.Player.App;

/// <summary>
/// The player's session window: it owns the PlaybackCoordinator (and through it the audio worker),
/// shows the queue, transport, seek, volume, playback mode and meters, polls the coordinator, and
/// hands the session to the compact (Mini) and Daily windows when the display mode changes.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Created once together with its own WorkerClient and kept for the window's whole life;
    /// OnClosing is the only place that disposes it.
    /// </summary>
    private readonly PlaybackCoordinator player = new(new WorkerClient());
    /// <summary>
    /// Started only in Start, after the saved session is restored, and stopped at the very
    /// beginning of OnClosing, before the coordinator is disposed.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Extended selection lets the queue tools act on several rows at once; QueueAction and Refresh
    /// both read the selection back as entry ids.
    /// </summary>
    private readonly ListBox queue = new() { SelectionMode = SelectionMode.Extended, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Holds the queue tool bar and the list together so SwitchMode can move them as one unit.
    /// </summary>
    private readonly DockPanel queuePanel = new();
    /// <summary>
    /// This window's slot for queuePanel; it is left empty while Daily mode hosts the panel.
    /// </summary>
    private readonly Border queueHome = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly AudioVisuals visuals = new() { Height = 200, Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Refresh replaces Maximum with the track duration, so slider values are seconds and can go
    /// straight to Seek.
    /// </summary>
    private readonly Slider seek = new() { Minimum = 0, Maximum = 1, SmallChange = 1, LargeChange = 10 };
    private readonly Slider volume = new() { Minimum = 0, Maximum = 1, SmallChange = .01, LargeChange = .1, Width = 140, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock title = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock technical = new(), elapsed = new() { Width = 56 }, duration = new() { Width = 56, TextAlignment = TextAlignment.Right };
    private readonly TextBlock volumeLabel = new() { Width = 46, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
    private readonly TextBlock status = new() { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Keyed by the same action strings used at creation; ApplyTexts, Refresh and the Settings tool
    /// look buttons up by these keys, so an action renamed in one list has to be renamed
    /// everywhere.
    /// </summary>
    private readonly Dictionary<string, Button> buttons = [];
    /// <summary>
    /// Tags remembered per queue entry id, so rows rebuilt by Refresh get back tags learned while
    /// that entry was playing.
    /// </summary>
    private readonly Dictionary<Guid, TrackTags> tags = [];
    private QueueRow[] rows = [];
    /// <summary>
    /// Empty at first, so the first Refresh always builds rows: even an empty queue gives the shape
    /// "|".
    /// </summary>
    private string queueShape = "";
    /// <summary>
    /// Appended to the status text; it is set by session load, restore, rejected adds, command
    /// timeouts and preference write errors.
    /// </summary>
    private string notice = "";
    private DisplayMode mode = DisplayMode.Standard;
    /// <summary>
    /// Both secondary windows are created lazily on the first switch into their mode and are kept
    /// afterwards, only shown or hidden.
    /// </summary>
    private CompactWindow? compact;
    private DailyWindow? daily;
    /// <summary>
    /// refreshing marks Refresh writing slider values so the ValueChanged handlers do not send them
    /// back as commands; seeking is true while the mouse is down on the seek slider; closeReady
    /// lets the final Close pass OnClosing.
    /// </summary>
    private bool refreshing, seeking, closeReady;

    public WinShapes.Rectangle BrandMascot { get; } = new() { Width = 32, Height = 35, Fill = ModeVisuals.Mascot(), Margin = new Thickness(0, 0, 10, 0) };
    /// <summary>
    /// True from the first close request on; OpenIncoming refuses new files from then on.
    /// </summary>
    public bool SessionClosing { get; private set; }

    public MainWindow()
    {
        Title = "LandeNo Player"; Width = 920; Height = 680; MinWidth = 640; MinHeight = 520; AllowDrop = true;
        // Must be set before the FindResource calls below, which look up the MediaButton,
        // MediaPrimary and queue styles in this dictionary.
        Resources = new ResourceDictionary { Source = new Uri("/LandeNo.Player.App;component/PlayerStyles.xaml", UriKind.Relative) };
        SetResourceReference(FontFamilyProperty, "type.ui"); SetResourceReference(FontSizeProperty, "type.body");
        SetResourceReference(ForegroundProperty, "P.text"); SetResourceReference(BackgroundProperty, "P.background");
        SourceInitialized += (_, _) => Appearance.Caption(this);

        var root = new DockPanel { Margin = new Thickness(20, 10, 20, 14) };
        Content = root;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(tools, Dock.Right); header.Children.Add(tools);
        Tool(tools, "Open", "M1,4 L6,4 8,6 17,6 17,16 1,16 Z", async () => await OpenFiles());
        Tool(tools, "OpenFolder", "M1,3 L6,3 8,5 17,5 17,16 1,16 Z M1,8 L17,8", async () => await OpenFolder());
        var display = new Button { Content = ModeVisuals.Entry(true), Style = (Style)FindResource("MediaButton") };
        display.Click += (_, _) => ShowDisplayMenu(display);
        Id(display, "DisplayMode"); tools.Children.Add(display); buttons["DisplayMode"] = display;
        // The lambda reads buttons["Settings"] at click time, by which point Tool has registered
        // the button under that key.
        Tool(tools, "Settings", "M3,4 L17,4 M3,10 L17,10 M3,16 L17,16 M7,1 L7,7 M13,7 L13,13 M7,13 L7,19", () => ShowSettings(buttons["Settings"]));
        var brand = new TextBlock { Text = "LandeNo Player", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        brand.SetResourceReference(TextBlock.ForegroundProperty, "P.brandOrange"); brand.SetResourceReference(TextBlock.FontSizeProperty, "type.section");
        header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { BrandMascot, brand } });

        var transport = new StackPanel();
        // The transport is docked to the bottom before the visuals, so the visuals sit directly
        // above it.
        DockPanel.SetDock(transport, Dock.Bottom); root.Children.Add(transport);
        title.SetResourceReference(TextBlock.FontSizeProperty, "type.heading");
        foreach (var text in new[] { technical, elapsed, duration, volumeLabel })
        {
            text.SetResourceReference(TextBlock.FontFamilyProperty, "type.technical"); text.SetResourceReference(TextBlock.FontSizeProperty, "type.metadata");
            text.SetResourceReference(TextBlock.ForegroundProperty, "P.muted");
        }
        status.SetResourceReference(TextBlock.ForegroundProperty, "P.muted");
        transport.Children.Add(title); transport.Children.Add(technical);
        var timeRow = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
        DockPanel.SetDock(elapsed, Dock.Left); DockPanel.SetDock(duration, Dock.Right);
        timeRow.Children.Add(elapsed); timeRow.Children.Add(duration); timeRow.Children.Add(seek);
        transport.Children.Add(timeRow);
        var controls = new DockPanel();
        transport.Children.Add(controls); transport.Children.Add(status);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(right, Dock.Right); controls.Children.Add(right);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(left);
        foreach (var action in new[] { "Previous", "Play", "Stop", "Next" }) Media(left, action);
        // Its icon and tooltip are filled in by UpdatePlaybackButton during every Refresh.
        var playbackMode = new Button { Style = (Style)FindResource("MediaButton") };
        playbackMode.Click += async (_, _) => await CyclePlaybackMode();
        Id(playbackMode, "PlaybackMode"); left.Children.Add(playbackMode); buttons["PlaybackMode"] = playbackMode;
        Media(right, "Mute"); right.Children.Add(volumeLabel); right.Children.Add(volume);
        Id(volume, "Volume"); Id(seek, "Position");

        queue.ItemContainerStyle = (Style)FindResource("QueueItem");
        queue.ItemTemplate = (DataTemplate)FindResource("QueueRowTemplate");
        Id(queue, "Queue");
        var queueTools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(queueTools, Dock.Top);
        // Automation ids get the "Queue" prefix, but the dictionary key is the bare action name
        // that ApplyTexts uses.
        foreach (var action in new[] { "MoveUp", "MoveDown", "Remove", "Clear" })
        {
            var button = new Button { Margin = new Thickness(0, 0, 6, 0) };
            button.Click += async (_, _) => await QueueAction(action);
            Id(button, "Queue" + action); queueTools.Children.Add(button); buttons[action] = button;
        }
        queuePanel.Children.Add(queueTools); queuePanel.Children.Add(queue);
        queueHome.Child = queuePanel;
        DockPanel.SetDock(visuals, Dock.Bottom); root.Children.Add(visuals);
        // Added last, so the DockPanel gives the queue all the space left over after header,
        // transport and visuals.
        root.Children.Add(queueHome);

        // Double-click makes the clicked row's entry the current one.
        queue.MouseDoubleClick += async (_, _) => { if (queue.SelectedItem is QueueRow row) await Do(() => player.Select(row.Id)); };
        // Delete removes every selected row; marking it handled keeps the ListBox from processing
        // the key too.
        queue.KeyDown += async (_, e) => { if (e.Key == Key.Delete) { e.Handled = true; await QueueAction("Remove"); } };
        // While the mouse is held, the ValueChanged handler sends nothing; the release sends one
        // seek with the final value instead.
        seek.PreviewMouseLeftButtonDown += (_, _) => seeking = true;
        seek.PreviewMouseLeftButtonUp += async (_, _) => { await DailySeek(seek.Value); seeking = false; };
        // Keyboard or programmatic changes seek at once, except those made by Refresh itself or
        // during a mouse drag.
        seek.ValueChanged += async (_, _) => { if (!refreshing && !seeking) await DailySeek(seek.Value); };
        volume.ValueChanged += async (_, _) => { if (!refreshing) await DailyVolume(volume.Value); };
        WireDrop(this);
        // BeginInvoke queues Refresh on this window's dispatcher, so it runs on the UI thread
        // whatever thread raises Changed.
        player.Changed += () => Dispatcher.BeginInvoke(Refresh);
        // The tick only awaits Poll; the screen changes through Changed or a later Refresh.
        poll.Tick += async (_, _) => await player.Poll();
        RoutedEventHandler? loaded = null;
        // The handler removes itself before starting, so Start runs a single time.
        loaded = async (_, _) => { Loaded -= loaded; await Start(); };
        Loaded += loaded;
        Closing += OnClosing;
        ApplyTexts();
    }

    /// <summary>Restores the saved session, then queues the files the player was started with.</summary>
    private async Task Start()
    {
        // The session file is read on a pool thread; LastLoadNotice is read only after the load
        // has finished.
        var saved = await Task.Run(() => AudioSession.Load(AudioSession.FilePath));
        notice = AudioSession.LastLoadNotice ?? "";
        if (saved is not null)
        {
            await Do(() => player.Restore(saved.Queue, saved.CurrentId, saved.Volume, saved.Muted));
            // A restore fallback message takes precedence over the skipped-entries count.
            if (player.RestoreFallback) notice = Localization.T("Restored");
            else if (saved.Skipped > 0) notice = string.Format(Localization.T("Skipped"), saved.Skipped);
        }
        poll.Start();
        // Skip(1) drops the executable path that GetCommandLineArgs puts first.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        if (arguments.Length > 0) await Add(arguments);
        Refresh();
    }

    private static void Id(DependencyObject target, string value) => AutomationProperties.SetAutomationId(target, value);

    /// <summary>
    /// Builds an outlined icon button from path geometry, with its stroke colour taken from the
    /// theme resource, and registers it under its action name.
    /// </summary>
    private void Tool(Panel panel, string action, string geometry, Action click)
    {
        var path = new WinShapes.Path { Data = Geometry.Parse(geometry), Width = 20, Height = 20, StrokeThickness = 1.4 };
        path.SetResourceReference(WinShapes.Shape.StrokeProperty, "P.text");
        var button = new Button { Content = path, Style = (Style)FindResource("MediaButton") };
        button.Click += (_, _) => click();
        Id(button, action); panel.Children.Add(button); buttons[action] = button;
    }

    private void Media(Panel panel, string action)
    {
        var path = new WinShapes.Path { Width = 16, Height = 16 };
        // The icon's fill is bound to the enclosing Button's Foreground, so the button style
        // decides its colour; Refresh sets the geometry.
        path.SetBinding(WinShapes.Shape.FillProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        var button = new Button { Content = path, Style = (Style)FindResource(action == "Play" ? "MediaPrimary" : "MediaButton") };
        button.Click += async (_, _) => await DailyAction(action);
        Id(button, action); panel.Children.Add(button); buttons[action] = button;
    }

    /// <summary>
    /// Only texts that never change with playback state are set here; transport button labels
    /// depend on state and are set in Refresh.
    /// </summary>
    private void ApplyTexts()
    {
        foreach (var action in new[] { "MoveUp", "MoveDown", "Remove", "Clear" }) buttons[action].Content = Localization.T(action);
        foreach (var action in new[] { "Open", "OpenFolder", "Settings" })
        {
            buttons[action].ToolTip = Localization.T(action);
            AutomationProperties.SetName(buttons[action], Localization.T(action));
        }
        AutomationProperties.SetName(queue, Localization.T("Queue"));
        AutomationProperties.SetName(volume, Localization.T("VolumeName"));
        AutomationProperties.SetName(seek, Localization.T("Position"));
    }

    /// <summary>
    /// Re-applies the localized static texts and then redraws everything else.
    /// </summary>
    public void RefreshPreferences()
    {
        ApplyTexts();
        Refresh();
    }

    public static string ModeText(string english, string traditionalChinese) => Localization.Language == "zh-TW" ? traditionalChinese : english;

    public string PlaybackModeLabel => Localization.T(player.PlaybackMode.ToString());

    public string ListeningDetails =>
        $"{string.Format(Localization.T("Tracks"), player.Queue.Items.Count)} · {PlaybackModeLabel} · {Localization.T("VolumeName")} {VolumePresentation.Label(player.Volume, player.Muted)}";

    /// <summary>
    /// A faulted state shows the coordinator's error in place of any notice.
    /// </summary>
    private string StatusText => player.Snapshot.State == "Faulted"
        ? $"{Localization.T("Faulted")}: {player.Snapshot.Error}"
        : Localization.T(player.Snapshot.State) + (notice.Length > 0 ? " · " + notice : "");

    /// <summary>
    /// The format is chosen from the unclamped value: 75 gives "1:15", 3725 gives "1:02:05", and -5
    /// gives "0:00", because the plain minutes format would drop the hours.
    /// </summary>
    private static string Time(double seconds) =>
        TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");

    /// <summary>A command that finds the coordinator busy for five seconds is reported, not thrown.</summary>
    private async Task Do(Func<Task> command)
    {
        // Only TimeoutException is caught; any other exception propagates, and Refresh then does
        // not run.
        try { await command(); }
        catch (TimeoutException error) { notice = error.Message; }
        Refresh();
    }

    /// <summary>Folders are expanded to their WAV files; the coordinator rejects and counts duplicates and missing files.</summary>
    private async Task Add(IEnumerable<string> paths)
    {
        // Folders and files are told apart on a pool thread; anything that is not an existing
        // folder is passed on unchanged.
        var files = await Task.Run(() => paths.SelectMany(path => Directory.Exists(path) ? FolderImport.Files(path) : [path]).ToArray());
        await Do(() => player.Add(files));
        // This replaces whatever notice was there and clears it when nothing was rejected.
        notice = player.LastRejectedCount > 0 ? string.Format(Localization.T("Skipped"), player.LastRejectedCount) : "";
        Refresh();
    }

    public async Task<bool> OpenIncoming(string[] paths)
    {
        if (SessionClosing) return false;
        // Picks the window of the current mode and brings it forward, restoring it first if
        // minimized.
        var shown = mode == DisplayMode.Mini ? compact : mode == DisplayMode.Daily ? daily : (Window?)this;
        if (shown is not null)
        {
            if (shown.WindowState == WindowState.Minimized) shown.WindowState = WindowState.Normal;
            shown.Activate();
        }
        if (paths.Length > 0) await Add(paths);
        return true;
    }

    private async Task OpenFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "WAV (*.wav)|*.wav|* (*.*)|*.*" };
        if (dialog.ShowDialog() == true) await Add(dialog.FileNames);
    }

    private async Task OpenFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog() == true) await Add([dialog.FolderName]);
    }

    /// <summary>
    /// Only drops that carry FileDrop data as a string array are queued.
    /// </summary>
    private void WireDrop(Window window) => window.Drop += async (_, e) =>
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await Add(paths);
    };

    /// <summary>
    /// Gives the daily window the same drag-and-drop handling and keyboard shortcuts as the compact
    /// handler.
    /// </summary>
    public void WireDaily(DailyWindow window)
    {
        WireDrop(window);
        window.PreviewKeyDown += CompactKey;
    }

    /// <summary>
    /// Fire-and-forget: the dialog task is not awaited.
    /// </summary>
    public void DailyOpen() => _ = OpenFiles();
    /// <summary>
    /// A null anchor makes ShowSettings open its menu at the mouse pointer.
    /// </summary>
    public void DailySettings() => ShowSettings(null);
    public Task DailySeek(double seconds) => Do(() => player.Seek(seconds));
    public Task DailyVolume(double value) => Do(() => player.SetVolume(value));
    public Task CompactAction(string action) => DailyAction(action);

    /// <summary>
    /// Mute toggles muting at the current level; an unknown action throws inside Do's lambda, and
    /// Do lets it escape because it catches only timeouts.
    /// </summary>
    public Task DailyAction(string action) => Do(() => action switch
    {
        "Previous" => player.Next(-1),
        "Next" => player.Next(1),
        "Play" => player.PlayPause(),
        "Stop" => player.Stop(),
        "Mute" => player.SetVolume(player.Volume, !player.Muted),
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    });

    /// <summary>
    /// Steps to the next underlying enum value and wraps at 4, so value 3 goes back to 0.
    /// </summary>
    public Task CyclePlaybackMode() => Do(() => player.SetPlaybackMode((PlaybackMode)(((int)player.PlaybackMode + 1) % 4)));

    /// <summary>Space plays or pauses, Left and Right seek five seconds, M mutes.</summary>
    public void CompactKey(object sender, KeyEventArgs e)
    {
        // Keys from sliders, text boxes and list items are left alone so those controls keep their
        // own arrow and space handling.
        if (e.OriginalSource is Slider or TextBox or ListBoxItem) return;
        Task? command = e.Key switch
        {
            Key.Space => DailyAction("Play"),
            Key.M => DailyAction("Mute"),
            Key.Left => DailySeek(player.Snapshot.Position - 5),
            Key.Right => DailySeek(player.Snapshot.Position + 5),
            _ => null,
        };
        // The command is not awaited; the key counts as handled only when it maps to a command.
        e.Handled = command is not null;
    }

    private async Task QueueAction(string action)
    {
        var selected = queue.SelectedItems.Cast<QueueRow>().Select(row => row.Id).ToArray();
        var items = player.Queue.Items;
        // Sorted queue positions of the selected entries that are still in the queue.
        var indexes = selected.Select(id => items.FindIndex(x => x.Id == id)).Where(i => i >= 0).Order().ToArray();
        await Do(() => action switch
        {
            "Clear" => player.Clear(),
            "Remove" => player.RemoveMany(selected),
            "MoveUp" when indexes.Length > 0 && indexes[0] > 0 => player.Reorder(selected, items[indexes[0] - 1].Id),
            "MoveDown" when indexes.Length > 0 && indexes[^1] < items.Count - 1 =>
                player.Reorder(selected, indexes[^1] + 2 < items.Count ? items[indexes[^1] + 2].Id : null),
            _ => Task.CompletedTask,
        });
    }

    /// <summary>
    /// Gives the mode button its icon and accessible name; the Path is created once and only its
    /// geometry changes later.
    /// </summary>
    public void UpdatePlaybackButton(Button button)
    {
        var data = player.PlaybackMode switch
        {
            PlaybackMode.RepeatQueue => "M2,10 L2,4 13,4 M11,2 L13,4 11,6 M14,6 L14,12 3,12 M5,10 L3,12 5,14",
            PlaybackMode.RepeatOne => "M2,10 L2,4 13,4 M11,2 L13,4 11,6 M14,6 L14,12 3,12 M5,10 L3,12 5,14 M8,6 L8,10",
            PlaybackMode.Shuffle => "M1,4 L5,4 11,12 15,12 M1,12 L5,12 11,4 15,4 M13,2 L15,4 13,6 M13,10 L15,12 13,14",
            _ => "M1,8 L14,8 M11,5 L14,8 11,11",
        };
        if (button.Content is not WinShapes.Path path)
        {
            path = new WinShapes.Path { Width = 16, Height = 16, StrokeThickness = 1.5 };
            path.SetBinding(WinShapes.Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            button.Content = path;
        }
        path.Data = Geometry.Parse(data);
        button.ToolTip = PlaybackModeLabel;
        AutomationProperties.SetName(button, PlaybackModeLabel);
    }

    /// <summary>
    /// Lists one checkable item per DisplayMode, with the current mode checked.
    /// </summary>
    public void ShowDisplayMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor };
        foreach (var target in Enum.GetValues<DisplayMode>())
        {
            var item = new MenuItem { Header = Localization.T(target.ToString()), IsCheckable = true, IsChecked = target == mode };
            item.Click += (_, _) => SwitchMode(target);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Mini shows the compact window, Daily the daily window holding the queue; the windows left
    /// are hidden, not closed, because closing either of them closes the session.
    /// </summary>
    private void SwitchMode(DisplayMode target)
    {
        // Nothing happens for the mode already active, so no window is re-shown or recreated.
        if (target == mode) return;
        mode = target;
        if (target == DisplayMode.Daily)
        {
            daily ??= new DailyWindow(this);
            // The panel is detached from its old Border before being attached to the other one,
            // since a WPF element can have only one parent.
            queueHome.Child = null; daily.QueueHost.Child = queuePanel;
        }
        else if (daily is not null)
        {
            daily.QueueHost.Child = null; queueHome.Child = queuePanel;
        }
        if (target == DisplayMode.Mini && compact is null)
        {
            compact = new CompactWindow(this);
            compact.Configure(DisplayMode.Mini);
        }
        // The branches above have created compact or daily for their own modes, so the one picked
        // here exists.
        Window shown = target == DisplayMode.Mini ? compact! : target == DisplayMode.Daily ? daily! : this;
        shown.Show();
        shown.Activate();
        // Every other existing window is hidden, including this one in Mini or Daily mode.
        foreach (var window in new Window?[] { this, compact, daily }) if (window is not null && window != shown) window.Hide();
        Refresh();
    }

    private void ShowSettings(FrameworkElement? anchor)
    {
        var app = (App)Application.Current;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = anchor is null ? System.Windows.Controls.Primitives.PlacementMode.MousePoint : System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuItem Item(string header, bool isChecked, Action click)
        {
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
            item.Click += (_, _) => click();
            return item;
        }
        // Write failures appear as a notice; other exceptions propagate.
        void Change(Preferences value)
        {
            try { app.ChangePreferences(value); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { notice = error.Message; Refresh(); }
        }
        var language = new MenuItem { Header = Localization.T("Language") };
        // English is shown as checked whenever the language is not zh-TW.
        language.Items.Add(Item("English", app.Preferences.Language != "zh-TW", () => Change(app.Preferences with { Language = "en" })));
        language.Items.Add(Item("繁體中文", app.Preferences.Language == "zh-TW", () => Change(app.Preferences with { Language = "zh-TW" })));
        var appearance = new MenuItem { Header = Localization.T("Appearance") };
        foreach (var choice in new[] { "System", "Light", "Dark" })
            appearance.Items.Add(Item(Localization.T(choice), app.Preferences.Appearance == choice, () => Change(app.Preferences with { Appearance = choice })));
        menu.Items.Add(language);
        menu.Items.Add(appearance);
        menu.Items.Add(Item(Localization.T("Analytics"), app.AnalyticsEnabled, () => app.SetAnalyticsEnabled(!app.AnalyticsEnabled)));
        menu.Items.Add(new Separator());
        // Each link item opens its address through CommercialShell.Open.
        foreach (var (key, address) in new[] { ("Website", CommercialShell.Website), ("Privacy", "https://vendor.example/privacy/"), ("Terms", "https://vendor.example/terms/"), ("Contact", "https://vendor.example/contact/") })
        {
            var link = new MenuItem { Header = Localization.T(key) };
            link.Click += (_, _) => CommercialShell.Open(address);
            menu.Items.Add(link);
        }
        // The uninstall entry appears only when CommercialShell reports an installed context.
        if (CommercialShell.IsInstalledContext())
        {
            var uninstall = new MenuItem { Header = Localization.T("Uninstall") };
            uninstall.Click += (_, _) => Uninstall();
            menu.Items.Add(uninstall);
        }
        menu.IsOpen = true;
    }

    private static void Uninstall()
    {
        // A failed lookup records the stage it stopped at; a failed launch records "launch"
        // together with the exception.
        if (!CommercialShell.TryResolveInstalledUninstaller(out var path, out var stage)) { CommercialShell.RecordUninstallFailure(stage, null); return; }
        try { Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true }); }
        catch (Win32Exception error) { CommercialShell.RecordUninstallFailure("launch", error); }
    }

    /// <summary>Rows are rebuilt only when the queue's order or current entry changes, so the selection holds between polls.</summary>
    private void Refresh()
    {
        var snapshot = player.Snapshot;
        // Tags are cached only when the snapshot's path matches the current entry's path, so tags
        // from the previous track are not attached to a newly selected entry.
        if (player.Queue.CurrentId is Guid currentId && snapshot.Tags is { } current && snapshot.Path == player.Queue.Current?.Path) tags[currentId] = current;
        // For entries a and b with b current, the shape is "a,b|b"; any reorder, add, removal or
        // change of current entry alters it.
        var shape = string.Join(",", player.Queue.Items.Select(x => x.Id)) + "|" + player.Queue.CurrentId;
        if (shape != queueShape)
        {
            // The selection is captured by id before ItemsSource is replaced, then reapplied to
            // the new rows.
            var selected = queue.SelectedItems.Cast<QueueRow>().Select(row => row.Id).ToHashSet();
            queueShape = shape;
            rows = QueueRow.From(player.Queue);
            queue.ItemsSource = rows;
            foreach (var row in rows) if (selected.Contains(row.Id)) queue.SelectedItems.Add(row);
        }
        // Existing rows get newly learned tags in place, without a rebuild.
        foreach (var row in rows) if (tags.TryGetValue(row.Id, out var known) && row.Tags != known) row.Tags = known;
        var playing = rows.FirstOrDefault(row => row.IsCurrent);
        // With no current row, the title falls back to the app's name and the artist to an empty
        // string.
        var track = playing?.Title ?? "LandeNo Player";
        var artist = playing?.Tags.Artist ?? "";
        bool playable = player.Queue.Items.Count > 0, previous = player.CanMove(-1), next = player.CanMove(1);
        title.Text = track;
        technical.Text = snapshot.Source?.Summary ?? "";
        elapsed.Text = Time(snapshot.Position);
        duration.Text = Time(snapshot.Duration);
        // Set around the slider writes so their ValueChanged handlers do not send a seek or volume
        // change.
        refreshing = true;
        try
        {
            // A zero duration leaves the range 0..1 with the slider disabled.
            seek.Maximum = Math.Max(1, snapshot.Duration);
            seek.IsEnabled = snapshot.Duration > 0;
            // While the user drags, polled positions do not move the thumb.
            if (!seeking) seek.Value = Math.Clamp(snapshot.Position, 0, seek.Maximum);
            volume.Value = player.Volume;
        }
        finally { refreshing = false; }
        volumeLabel.Text = VolumePresentation.Label(player.Volume, player.Muted);
        status.Text = StatusText;
        status.ToolTip = ListeningDetails;
        foreach (var action in new[] { "Previous", "Play", "Stop", "Next", "Mute" })
        {
            ((WinShapes.Path)buttons[action].Content).Data = action switch
            {
                "Previous" => MediaIcons.Previous,
                "Next" => MediaIcons.Next,
                "Stop" => MediaIcons.Stop,
                "Mute" => MediaIcons.ForMuteState(player.Muted),
                _ => MediaIcons.ForPlaybackState(snapshot.State),
            };
            var label = action == "Play" ? Localization.T(snapshot.State == "Playing" ? "Pause" : "Play")
                : action == "Mute" ? Localization.T(player.Muted ? "Unmute" : "Mute") : Localization.T(action);
            buttons[action].ToolTip = label;
            AutomationProperties.SetName(buttons[action], label);
        }
        buttons["Previous"].IsEnabled = previous; buttons["Next"].IsEnabled = next;
        // Play and Stop are enabled exactly when the queue has at least one entry.
        buttons["Play"].IsEnabled = buttons["Stop"].IsEnabled = playable;
        buttons["DisplayMode"].ToolTip = ModeText("Display mode", "顯示模式");
        UpdatePlaybackButton(buttons["PlaybackMode"]);
        visuals.Update(snapshot);
        var timing = $"{Time(snapshot.Position)} / {Time(snapshot.Duration)}";
        // Only the window of the current mode gets state; a hidden one catches up on the next
        // Refresh after it is shown.
        if (mode == DisplayMode.Mini) compact?.Refresh(track, artist, timing, snapshot.State, player.Muted, playable, previous, next, StatusText);
        if (mode == DisplayMode.Daily)
            daily?.Refresh(new DailyState(track, artist, playing?.Tags.Album ?? "", snapshot.Source?.Summary ?? "", Time(snapshot.Position), Time(snapshot.Duration),
                StatusText, player.Volume, player.Muted, snapshot.Position, snapshot.Duration, null, snapshot.State, previous, next, playable));
    }

    /// <summary>
    /// Closing waits for the session to be captured and saved and the worker to end, then closes
    /// for real; the compact and daily windows close with it.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Once the session is saved and closeReady is set, Close passes straight through.
        if (closeReady) return;
        e.Cancel = true;
        // Further close requests while saving are cancelled and otherwise ignored.
        if (SessionClosing) return;
        SessionClosing = true;
        poll.Stop();
        try
        {
            var (items, currentId, level, muted) = await player.CaptureForClose();
            await new AudioSession(items, currentId, level, muted).Save(AudioSession.FilePath, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException) { }
        await player.DisposeAsync();
        visuals.Stop();
        daily?.ReleaseArtwork();
        // Set before the other windows close, so any Close that reaches this window from then on
        // is let through.
        closeReady = true;
        compact?.Close();
        daily?.Close();
        // Deferred: when every step above finished at once this still runs inside Closing, where Close throws.
        _ = Dispatcher.BeginInvoke(Close);
    }
}
