/*
 * Keeps one Player instance per user session. A later launch that cannot take the named mutex
 * sends its arguments as a length-prefixed JSON array over a named pipe and exits once the running
 * instance replies with an acceptance byte. The running instance serves that pipe in a loop and
 * hands the paths to the main window. Before the main window opens, startup applies the theme,
 * asks for analytics consent once and starts telemetry only for an enabled choice.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using LandeNo.Player.Controller;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using LandeNo.Foundation;

namespace LandeNo.Player.App;

public static class AnalyticsPresentation
{
    /// <summary>
    /// True only when the value's string form is exactly "1028", so the number and the string both
    /// match and null does not.
    /// </summary>
    public static bool IsTraditional(object? saved) =>
        Convert.ToString(saved) == "1028";

    public static bool ForPreferences(Preferences preferences) =>
        preferences.Language == "zh-TW";

    public static bool TraditionalChinese =>
        ForPreferences(Preferences.Load(Preferences.FilePath));

    public static string NoticeFile(bool traditional) =>
        traditional ? "ANALYTICS_DISCLOSURE.zh-TW.txt" : "ANALYTICS_DISCLOSURE.en.txt";
}

public partial class App : Application
{
    private Mutex? instance;
    private bool ownsInstance;
    private NamedPipeServerStream? server;
    public ProductTelemetry? Analytics { get; private set; }
    public bool AnalyticsEnabled { get; private set; }
    public string AnalyticsInstallationId => Analytics?.InstallationId ?? string.Empty;

    private static string AnalyticsRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LandeNoPlayer.TelemetryIsolated15",
            "analytics");

    /// <summary>
    /// With no stored choice the consent dialog is shown and its answer is stored. If that write
    /// fails, the answer still applies to this run, but the dialog appears again at the next
    /// launch.
    /// </summary>
    private bool InitializeAnalytics()
    {
        var chosen = AnalyticsChoiceStore.Read(AnalyticsRoot);
        if (chosen is null)
        {
            var traditional = AnalyticsPresentation.ForPreferences(Preferences);
            string notice;
            try
            {
                // An IOException, including a missing notice file, falls back to a built-in notice
                // in the same language.
                notice = File.ReadAllText(Path.Combine(
                    AppContext.BaseDirectory,
                    AnalyticsPresentation.NoticeFile(traditional)));
            }
            catch (IOException)
            {
                notice = traditional
                    ? "最少產品分析是可選功能。選擇「繼續」即可啟用；選擇「取消」會保持關閉。無論是否啟用，均可使用 Player。"
                    : AnalyticsConsentWindow.FallbackNotice;
            }
            // ShowDialog gives null when the window is closed without a button and false for
            // Cancel, so only Continue makes the choice true.
            chosen = new AnalyticsConsentWindow(notice, traditional).ShowDialog() == true;
            try { AnalyticsChoiceStore.Write(AnalyticsRoot, chosen.Value); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        if (chosen == true) StartAnalytics();
        return true;
    }

    /// <summary>
    /// When telemetry already exists, only the flag is set again, so repeated enabling never adds a
    /// second crash handler. Any of the listed exceptions leaves analytics off while the app keeps
    /// running.
    /// </summary>
    private void StartAnalytics()
    {
        if (Analytics is not null)
        {
            AnalyticsEnabled = true;
            return;
        }
        try
        {
            Analytics = TelemetryConfiguration.Load(
                Path.Combine(AppContext.BaseDirectory, "telemetry.deployment.json")).Create(AnalyticsRoot);
            var installMarker = Path.Combine(AppContext.BaseDirectory, "player-install.id");
            Analytics.StartSession(File.Exists(installMarker)
                ? DateOnly.FromDateTime(File.GetLastWriteTimeUtc(installMarker))
                : null);
            // This handler is subscribed only after a successful start, and
            // SetAnalyticsEnabled(false) and OnExit remove it.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledAnalyticsException;
            AnalyticsEnabled = true;
        }
        catch (Exception error) when (
            error is IOException
            or UnauthorizedAccessException
            or JsonException
            or ArgumentException
            or FormatException)
        {
            Analytics = null;
            AnalyticsEnabled = false;
        }
    }

    private void OnUnhandledAnalyticsException(object sender, UnhandledExceptionEventArgs e) =>
        Analytics?.MarkUnhandledCrash();

    /// <summary>
    /// Enabling stores the choice first and returns without starting telemetry if that write fails.
    /// Disabling unhooks the handler and disposes telemetry synchronously.
    /// </summary>
    public void SetAnalyticsEnabled(bool enabled)
    {
        if (enabled)
        {
            try { AnalyticsChoiceStore.Write(AnalyticsRoot, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            StartAnalytics();
            return;
        }
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledAnalyticsException;
        Analytics?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Analytics = null;
        AnalyticsEnabled = false;
        try
        {
            // The disabled choice is written before collected data is removed, so a cleanup that
            // fails still leaves analytics off at the next launch.
            AnalyticsChoiceStore.Write(AnalyticsRoot, false);
            ProductTelemetry.Cleanup(AnalyticsRoot);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    public Preferences Preferences { get; private set; } = Preferences.Load(Preferences.FilePath);
    private readonly CancellationTokenSource stop = new();

    public App() => TypographyAuthority.Initialize();

    public void ChangePreferences(Preferences value)
    {
        // Saving comes first, so a Save that throws leaves the in-memory preferences and the UI
        // unchanged.
        value.Save(Preferences.FilePath);
        Preferences = value;
        Localization.Apply(value.Language);
        Appearance.Apply(value.Appearance);
        (MainWindow as MainWindow)?.RefreshPreferences();
    }

    /// <summary>
    /// SystemEvents may raise this event off the UI thread, so the re-application is posted to the
    /// dispatcher.
    /// </summary>
    private void SystemChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (Preferences.Appearance == "System")
            Dispatcher.BeginInvoke(() => Appearance.Apply("System"));
    }

    /// <summary>
    /// WaitOne(0) tries without blocking. An abandoned mutex still passes ownership to the caller,
    /// so it counts as owned.
    /// </summary>
    private bool TryOwnInstance()
    {
        try { return instance!.WaitOne(0); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Uses the first 16 hex digits of a SHA-256 of the user name plus the session id, so each user
    /// and session gets its own pipe name.
    /// </summary>
    private static string PipeName =>
        "LandeNo.Player.TelemetryIsolated15." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0, 16) + "." +
        Process.GetCurrentProcess().SessionId;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Localization.Apply(Preferences.Language);
        // Explicit shutdown keeps the app alive while the consent dialog opens and closes before
        // any main window exists. It switches to main-window close once the main window is set.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        instance = new Mutex(false, "Local\\LandeNo.Player.TelemetryIsolated15");
        ownsInstance = TryOwnInstance();
        if (!ownsInstance)
        {
            try
            {
                // Handoff: connect within 3 s, send a 4-byte length in BitConverter byte order,
                // then the JSON array, and read one byte, where 1 means accepted.
                using var client = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await client.ConnectAsync(3000);
                var payload = JsonSerializer.SerializeToUtf8Bytes(e.Args);
                if (payload.Length > 64 * 1024) throw new IOException("Too many paths for one open request.");
                using var timeout = new CancellationTokenSource(3000);
                await client.WriteAsync(BitConverter.GetBytes(payload.Length), timeout.Token);
                await client.WriteAsync(payload, timeout.Token);
                await client.FlushAsync(timeout.Token);
                var acceptance = new byte[1];
                await client.ReadExactlyAsync(acceptance, timeout.Token);
                if (acceptance[0] != 1) throw new IOException("Player is closing.");
                Shutdown();
                return;
            }
            catch
            {
                // A failed handoff, a 0 reply or a timeout polls for the mutex every 50 ms for up
                // to 12 s. If the mutex is still held, the app reports busy and exits with code 1.
                var wait = Stopwatch.StartNew();
                while ((ownsInstance = TryOwnInstance()) == false &&
                    wait.Elapsed < TimeSpan.FromSeconds(12)) await Task.Delay(50);
                if (!ownsInstance)
                {
                    MessageBox.Show(Localization.T("Busy"), "LandeNo Player");
                    Shutdown(1);
                    return;
                }
            }
        }
        Appearance.Apply(Preferences.Appearance);
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemChanged;
        if (!InitializeAnalytics())
        {
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        _ = Serve(window);
    }

    /// <summary>
    /// The pipe allows one client at a time and only the current user. Each pass creates a fresh
    /// pipe, reads the length and data within 2 s, opens the paths on the UI thread and replies 1
    /// or 0 within 1 s.
    /// </summary>
    private async Task Serve(MainWindow window)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var failed = false;
                try
                {
                    using var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    server = pipe;
                    await pipe.WaitForConnectionAsync(stop.Token);
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    deadline.CancelAfter(2000);
                    var length = new byte[4];
                    await pipe.ReadExactlyAsync(length, deadline.Token);
                    var size = BitConverter.ToInt32(length);
                    // The shortest valid payload is "[]", which is 2 bytes. A length outside the
                    // range drops the client without a reply, and continue still disposes the pipe
                    // and runs the finally.
                    if (size < 2 || size > 64 * 1024) continue;
                    var data = new byte[size];
                    await pipe.ReadExactlyAsync(data, deadline.Token);
                    var paths = JsonSerializer.Deserialize<string[]>(data) ?? [];
                    // OpenIncoming returns a task, and Unwrap waits for its bool result.
                    var accepted = await Dispatcher.InvokeAsync(() => window.OpenIncoming(paths)).Task.Unwrap();
                    using var ackDeadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    ackDeadline.CancelAfter(1000);
                    await pipe.WriteAsync(new byte[] { accepted ? (byte)1 : (byte)0 }, ackDeadline.Token);
                }
                catch (Exception error) when (
                    error is IOException or OperationCanceledException or ObjectDisposedException or JsonException)
                {
                    failed = true;
                }
                // A 100 ms pause before recreating the pipe keeps repeated errors from spinning,
                // and the pause is skipped once stopping.
                if (failed && !stop.IsCancellationRequested) await Task.Delay(100);
            }
            finally
            {
                server = null;
            }
        }
    }

    /// <summary>
    /// Cancelling stop and disposing the current pipe end Serve's loop and any pending wait. The
    /// mutex is released only when this instance owns it.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemChanged;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledAnalyticsException;
        Analytics?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        stop.Cancel();
        server?.Dispose();
        if (ownsInstance) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}

public static class Appearance
{
    public static string Resolved { get; private set; } = "Light";

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Asks DWM to draw the title bar dark only for the resolved Dark theme without high contrast.
    /// Windows without a handle yet are skipped.
    /// </summary>
    public static void Caption(Window window)
    {
        var dark = Resolved == "Dark" && !SystemParameters.HighContrast ? 1 : 0;
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle != nint.Zero) DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// "System" maps by the flag, so ("System", false) gives "Dark". Any other choice is returned
    /// unchanged.
    /// </summary>
    public static string Resolve(string choice, bool systemLight) =>
        choice == "System" ? systemLight ? "Light" : "Dark" : choice;

    public static void Apply(string choice)
    {
        var systemLight = true;
        try
        {
            using var key = Microsoft.Win32.Registry
                .CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an int 0 means dark. A missing key, a missing or non-int value, or a
            // SecurityException keeps light.
            systemLight = key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (System.Security.SecurityException) { }
        Resolved = Resolve(choice, systemLight);
        ThemeAdapter.Apply(Application.Current, Resolved.ToLowerInvariant());

        // Each colour string under themes.<lowercase theme name> in the embedded token file
        // becomes a P.-prefixed brush.
        using var source = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("LandeNo.Player.App.Resources.brand-tokens.json")!;
        using var tokens = System.Text.Json.JsonDocument.Parse(source);
        var theme = tokens.RootElement.GetProperty("themes").GetProperty(Resolved.ToLowerInvariant());
        foreach (var property in theme.EnumerateObject())
            Application.Current.Resources[$"P.{property.Name}"] =
                new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        property.Value.GetString()!));

        (string Shared, string Brand)[] mapping =
        [
            ("background", "background"), ("surface", "surface"), ("text", "text"), ("muted", "muted"), ("border", "border"),
            ("accent", "brandOrange"), ("on_accent", "textOnOrange"),
            ("selected", "selected"), ("on_selected", "onSelected"), ("hover", "hover"), ("pressed", "pressed"), ("error", "error"), ("focus", "focus"),
            ("disabled_text", "disabledText"), ("disabled_surface", "disabledSurface")
        ];
        // Each RO. entry gets the brush its P. counterpart holds now, so the high-contrast
        // replacements below change only the P. entries.
        foreach (var pair in mapping)
            Application.Current.Resources[$"RO.{pair.Shared}"] = Application.Current.Resources[$"P.{pair.Brand}"];
        if (SystemParameters.HighContrast)
        {
            foreach (var key in new[] { "background", "surface", "subtle", "hover", "pressed", "disabledSurface" })
                Application.Current.Resources[$"P.{key}"] = SystemColors.WindowBrush;
            foreach (var key in new[] { "text", "muted", "border", "controlBorder", "disabledText", "error" })
                Application.Current.Resources[$"P.{key}"] = SystemColors.WindowTextBrush;
        }
        foreach (Window window in Application.Current.Windows) Caption(window);
    }
}
