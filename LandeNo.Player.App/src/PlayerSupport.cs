using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WinShapes = System.Windows.Shapes;

namespace LandeNo.Player.App;

/// <summary>The user's choices, kept in preferences.json in the player's data folder.</summary>
public sealed record Preferences(string Language = "en", string Appearance = "System")
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNoPlayer.TelemetryIsolated15", "preferences.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Preferences Load(string path)
    {
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(path)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(this));
    }
}

public enum DisplayMode { Standard, Daily, Mini }

/// <summary>What DailyWindow.Refresh shows; times are seconds, texts are ready to display.</summary>
public sealed record DailyState(string Title, string Artist, string Album, string Technical, string Elapsed, string Duration, string Status,
    double Volume, bool Muted, double Position, double Total, ImageSource? Artwork, string State, bool Previous, bool Next, bool Playable);

/// <summary>English and Traditional Chinese ("zh-TW") texts; an unknown key shows as itself.</summary>
public static class Localization
{
    public static string Language { get; private set; } = "en";
    private static readonly Dictionary<string, (string En, string Zh)> Texts = new()
    {
        ["Busy"] = ("LandeNo Player is busy closing. Try again in a moment.", "LandeNo Player 正在關閉，請稍後再試。"),
        ["Play"] = ("Play", "播放"), ["Pause"] = ("Pause", "暫停"), ["Stop"] = ("Stop", "停止"),
        ["Previous"] = ("Previous", "上一首"), ["Next"] = ("Next", "下一首"),
        ["Mute"] = ("Mute", "靜音"), ["Unmute"] = ("Unmute", "取消靜音"),
        ["Open"] = ("Open files", "開啟檔案"), ["OpenFolder"] = ("Open folder", "開啟資料夾"), ["Settings"] = ("Settings", "設定"),
        ["VolumeName"] = ("Volume", "音量"), ["Position"] = ("Position", "播放位置"),
        ["VisualArea"] = ("Level meters and spectrum", "音量表與頻譜"), ["VisualHelp"] = ("Levels of the playing track", "播放中曲目的音量"),
        ["LevelBars"] = ("Level", "音量"), ["LeftChannel"] = ("Left", "左聲道"), ["RightChannel"] = ("Right", "右聲道"), ["Spectrum"] = ("Spectrum", "頻譜"),
        ["Queue"] = ("Queue", "播放佇列"), ["MoveUp"] = ("Move up", "上移"), ["MoveDown"] = ("Move down", "下移"),
        ["Remove"] = ("Remove", "移除"), ["Clear"] = ("Clear queue", "清空佇列"),
        ["Empty"] = ("Nothing loaded", "未載入"), ["Ready"] = ("Ready", "就緒"), ["Playing"] = ("Playing", "播放中"),
        ["Paused"] = ("Paused", "已暫停"), ["Ended"] = ("Ended", "已結束"), ["Faulted"] = ("Cannot play", "無法播放"),
        ["Skipped"] = ("{0} item(s) skipped", "已略過 {0} 個項目"), ["Restored"] = ("The saved track could not be played", "無法播放已儲存的曲目"),
        ["Sequential"] = ("Play in order", "依序播放"), ["RepeatQueue"] = ("Repeat queue", "重複佇列"),
        ["RepeatOne"] = ("Repeat track", "重複單曲"), ["Shuffle"] = ("Shuffle", "隨機播放"),
        ["Standard"] = ("Standard", "標準"), ["Daily"] = ("Daily", "日常"), ["Mini"] = ("Mini", "迷你"),
        ["Language"] = ("Language", "語言"), ["Appearance"] = ("Appearance", "外觀"),
        ["System"] = ("System", "跟隨系統"), ["Light"] = ("Light", "淺色"), ["Dark"] = ("Dark", "深色"),
        ["Analytics"] = ("Minimal product analytics", "最少產品分析"), ["Website"] = ("Website", "網站"),
        ["Privacy"] = ("Privacy", "隱私權"), ["Terms"] = ("Terms", "條款"), ["Contact"] = ("Contact", "聯絡我們"), ["Uninstall"] = ("Uninstall", "解除安裝"),
        ["Tracks"] = ("{0} track(s)", "{0} 首曲目"),
    };

    public static string T(string key) => Texts.TryGetValue(key, out var text) ? Language == "zh-TW" ? text.Zh : text.En : key;

    public static void Apply(string language) => Language = language == "zh-TW" ? "zh-TW" : "en";
}

/// <summary>The player's fonts and type sizes, also published as the type.* resources.</summary>
public static class TypographyAuthority
{
    public static FontFamily Ui { get; } = new("Segoe UI, Microsoft JhengHei UI");
    public static FontFamily Technical { get; } = new("Cascadia Mono, Consolas");
    private static readonly Dictionary<string, double> Sizes = new() { ["heading"] = 20, ["section"] = 16, ["body"] = 14, ["secondary"] = 13, ["metadata"] = 12 };

    public static double Size(string role) => Sizes[role];

    public static void Initialize()
    {
        var resources = Application.Current.Resources;
        resources["type.ui"] = Ui;
        resources["type.technical"] = Technical;
        foreach (var (role, size) in Sizes) resources["type." + role] = size;
    }
}

/// <summary>
/// Meter ballistics: levels map to 0..1 over -60..0 dBFS; bars rise in 0.05 s and fall in 0.3 s,
/// needles move with a 0.3 s time constant both ways.
/// </summary>
public sealed class MeterMotion
{
    public double LeftBar { get; private set; }
    public double RightBar { get; private set; }
    public double LeftNeedle { get; private set; }
    public double RightNeedle { get; private set; }
    public bool AtRest => Math.Max(Math.Max(LeftBar, RightBar), Math.Max(LeftNeedle, RightNeedle)) < 0.001;

    public static double Scale(double level) => level <= 0 ? 0 : Math.Clamp((20 * Math.Log10(level) + 60) / 60, 0, 1);

    public void Advance(double seconds, double left, double right)
    {
        static double Step(double current, double target, double seconds, double rise, double fall) =>
            current + (target - current) * (1 - Math.Exp(-seconds / (target > current ? rise : fall)));
        left = Scale(left); right = Scale(right);
        LeftBar = Step(LeftBar, left, seconds, 0.05, 0.3); RightBar = Step(RightBar, right, seconds, 0.05, 0.3);
        LeftNeedle = Step(LeftNeedle, left, seconds, 0.3, 0.3); RightNeedle = Step(RightNeedle, right, seconds, 0.3, 0.3);
    }

    public void Reset() => LeftBar = RightBar = LeftNeedle = RightNeedle = 0;
}

public static class MediaIcons
{
    public static Geometry Previous { get; } = Geometry.Parse("M2,2 L4,2 4,14 2,14 Z M14,2 L14,14 5,8 Z");
    public static Geometry Next { get; } = Geometry.Parse("M12,2 L14,2 14,14 12,14 Z M2,2 L11,8 2,14 Z");
    public static Geometry Play { get; } = Geometry.Parse("M3,1 L14,8 3,15 Z");
    public static Geometry Pause { get; } = Geometry.Parse("M3,2 L6,2 6,14 3,14 Z M10,2 L13,2 13,14 10,14 Z");
    public static Geometry Stop { get; } = Geometry.Parse("M3,3 L13,3 13,13 3,13 Z");
    public static Geometry Speaker { get; } = Geometry.Parse("M1,6 L4,6 8,2 8,14 4,10 1,10 Z M10,5 L11,4 C13,6 13,10 11,12 L10,11 C11.5,9.5 11.5,6.5 10,5 Z");
    public static Geometry Muted { get; } = Geometry.Parse("M1,6 L4,6 8,2 8,14 4,10 1,10 Z M10,6 L11,5 13,7 15,5 16,6 14,8 16,10 15,11 13,9 11,11 10,10 12,8 Z");

    /// <summary>The transport button shows what a press does: Pause while playing, else Play.</summary>
    public static Geometry ForPlaybackState(string state) => state == "Playing" ? Pause : Play;
    public static Geometry ForMuteState(bool muted) => muted ? Muted : Speaker;
}

public static class ModeVisuals
{
    /// <summary>The display-mode entry: two overlapping windows (every caller asks for the compact form).</summary>
    public static FrameworkElement Entry(bool compact)
    {
        var icon = new WinShapes.Path { Data = Geometry.Parse("M1,4 L11,4 11,12 1,12 Z M5,1 L15,1 15,9 12,9"), Width = 16, Height = 16, StrokeThickness = 1.4 };
        icon.SetResourceReference(WinShapes.Shape.StrokeProperty, "P.brandOrange");
        return icon;
    }

    /// <summary>A plain placeholder mascot (an orange disc with a note), drawn rather than loaded.</summary>
    public static ImageBrush Mascot()
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xF0, 0x6A, 0x1A)), null, new EllipseGeometry(new Point(16, 16), 16, 16)));
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse("M12,8 L22,6 22,20 A3,3 0 1 1 20,17.5 L20,10 14,11.2 14,22 A3,3 0 1 1 12,19.5 Z")));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return new ImageBrush(image) { Stretch = Stretch.Uniform };
    }
}
