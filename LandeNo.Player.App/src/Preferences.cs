/*
 * Persists the playback session (queue, current entry, volume, mute) as JSON and draws a
 * level-meter and spectrum panel. AudioSession.Load rebuilds a session, dropping entries that fail
 * to decode, fail normalization or point at unreadable sources, and counts them in Skipped. Save
 * cleans the same fields, writes a temporary file, backs up the previous file to ".bak" and then
 * moves the new file into place. AudioVisuals takes level snapshots through Update and eases
 * meters and 24 spectrum bands toward them on a 30 Hz timer. After playback leaves "Playing" it
 * decays for at most 1.2 s and then stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using Microsoft.Win32;
using LandeNo.Player.Controller;
using LandeNo.Player.Protocol;

namespace LandeNo.Player.App;

public sealed record AudioSession(QueueEntry[] Queue, Guid? CurrentId, double Volume, bool Muted)
{
    /// <summary>
    /// Stored in the same directory as the preferences file.
    /// </summary>
    public static string FilePath => Path.Combine(Path.GetDirectoryName(Preferences.FilePath)!, "audio-session.json");
    /// <summary>
    /// Not serialized; Load sets it to entries that failed to deserialize plus those rejected by
    /// normalization or the accessibility probe.
    /// </summary>
    [JsonIgnore] public int Skipped { get; init; }
    /// <summary>
    /// Static and cleared at the start of every Load, so it only describes the most recent call;
    /// null means the file was absent or loaded.
    /// </summary>
    public static string? LastLoadNotice { get; private set; }
    public static AudioSession Capture(PlaybackCoordinator model)
        => new(model.Queue.Items.ToArray(), model.Queue.CurrentId, model.Volume, model.Muted);
    /// <summary>
    /// Returns null when the file is missing, oversized or unreadable as a whole; otherwise it
    /// recovers whatever entries survive.
    /// </summary>
    public static AudioSession? Load(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            LastLoadNotice = null;
            if (!File.Exists(path)) return null;
            // The read limit is 64 MiB, four times the 16 MiB that Save will write; the file on
            // disk is left untouched either way.
            if (new FileInfo(path).Length > 67108864L)
            {
                LastLoadNotice = "Session exceeds recovery envelope; original retained.";
                return null;
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // A missing or non-array Queue makes the whole document unreadable; the JsonException
            // is caught below and turned into the notice.
            if (!root.TryGetProperty(nameof(Queue), out var queueElement) || queueElement.ValueKind != JsonValueKind.Array)
                throw new JsonException();
            var decoded = new List<QueueEntry>();
            var skipped = 0;
            // Each element is decoded on its own so one bad entry costs only that entry; a null
            // result counts as skipped like a decode failure.
            foreach (var element in queueElement.EnumerateArray())
            {
                try
                {
                    if (JsonSerializer.Deserialize<QueueEntry>(element) is { } entry) decoded.Add(entry);
                    else skipped++;
                }
                catch (JsonException) { skipped++; }
            }
            var normalized = QueueContract.Normalize(decoded, out var rejected);
            // Caches probe results per path, ignoring case, so three entries sharing one path cost
            // a single SourceProbe.Read.
            var accessibility = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var runnable = new List<QueueEntry>();
            foreach (var entry in normalized)
            {
                // OperationCanceledException is not in the catch filter below, so cancellation
                // propagates to the caller instead of producing a notice.
                cancellationToken.ThrowIfCancellationRequested();
                if (!accessibility.TryGetValue(entry.Path, out var accessible))
                {
                    // Only these exception types mark a source inaccessible; any other exception
                    // from the probe escapes unless the outer filter matches it.
                    try { SourceProbe.Read(entry.Path); accessible = true; }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { accessible = false; }
                    accessibility[entry.Path] = accessible;
                }
                if (accessible) runnable.Add(entry); else rejected++;
            }
            normalized = runnable.ToArray();
            // The saved current id is kept only if it names a surviving entry; otherwise the first
            // entry is used, or null for an empty queue.
            var currentId = root.TryGetProperty(nameof(CurrentId), out var currentElement) &&
                currentElement.ValueKind == JsonValueKind.String && currentElement.TryGetGuid(out var savedCurrent) &&
                normalized.Any(x => x.Id == savedCurrent)
                ? savedCurrent
                : normalized.FirstOrDefault()?.Id;
            // A finite number is clamped to 0..1 (1.4 becomes 1); a missing, non-numeric or
            // infinite value falls back to 0.65.
            var volume = root.TryGetProperty(nameof(Volume), out var volumeElement) &&
                volumeElement.ValueKind == JsonValueKind.Number && volumeElement.TryGetDouble(out var savedVolume) && double.IsFinite(savedVolume)
                ? Math.Clamp(savedVolume, 0, 1)
                : 0.65;
            // Only a JSON literal true mutes; a string "true" or a number yields false.
            var muted = root.TryGetProperty(nameof(Muted), out var mutedElement) && mutedElement.ValueKind == JsonValueKind.True;
            return new AudioSession(normalized, currentId, volume, muted) { Skipped = skipped + rejected };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
        {
            LastLoadNotice = "Session document could not be read; original retained.";
            return null;
        }
    }
    public async Task Save(string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix gives each save its own temporary file beside the target, so
        // overlapping saves do not overwrite each other's partial output.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Applies the same cleanup as Load, reconciling CurrentId and volume, so a saved file
            // reloads to the same values.
            var normalized = QueueContract.Normalize(Queue, out _);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(this with
            {
                Queue = normalized,
                CurrentId = normalized.Any(x => x.Id == CurrentId) ? CurrentId : normalized.FirstOrDefault()?.Id,
                Volume = double.IsFinite(Volume) ? Math.Clamp(Volume, 0, 1) : 0.65,
            });
            // Throws before anything is written, so the existing file and its backup stay as they
            // were.
            if (bytes.Length > 16777216) throw new InvalidDataException("Session payload budget exceeded.");
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            // Checked after the write so that a cancellation before the move leaves the target
            // unchanged; the finally block removes the orphaned temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            // Any older backup is overwritten, so only one previous generation is kept.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public sealed class AudioVisuals : FrameworkElement
{
    /// <summary>
    /// The last levels received while playing; kept through Pause, cleared in other states.
    /// </summary>
    private AudioLevels? target;
    /// <summary>
    /// Time spent decaying since leaving playback; the clock gives up once it reaches 1.2 s.
    /// </summary>
    private double releaseSeconds;
    public bool IsAnimating => clock.IsEnabled;
    private readonly System.Windows.Threading.DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1.0 / 30) };
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly MeterMotion motion = new();
    /// <summary>
    /// Compared only with "Playing" and "Paused"; any other value is handled as stopped.
    /// </summary>
    private string state = "Empty";
    /// <summary>
    /// Eased height of each of the 24 bands, from 0 to 1.
    /// </summary>
    private readonly double[] spectrumMotion = new double[24];

    public AudioVisuals()
    {
        clock.Tick += (_, _) => Tick();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => UpdateClock();
    }

    /// <summary>
    /// Playing replaces the target; Paused keeps everything as is; any other state clears the
    /// target and restarts the release window only on an actual transition.
    /// </summary>
    public void Update(Snapshot snapshot)
    {
        var stateChanged = state != snapshot.State;
        state = snapshot.State;
        if (state == "Playing")
        {
            target = snapshot.Levels;
        }
        else if (state != "Paused")
        {
            target = null;
            if (stateChanged) releaseSeconds = 0;
        }
        // Refreshed on every update, so a language change takes effect with the next snapshot.
        ToolTip = Localization.T("VisualHelp");
        AutomationProperties.SetName(this, Localization.T("VisualArea"));
        UpdateClock();
        InvalidateVisual();
    }

    /// <summary>
    /// The timer runs only while visible and not minimized (or before the element is in a window),
    /// and only when playing or still releasing. Paused stops it, which freezes the meters in
    /// place.
    /// </summary>
    private void UpdateClock()
    {
        var window = Window.GetWindow(this);
        if ((window is null || (IsVisible && window.WindowState != WindowState.Minimized)) &&
            (state == "Playing" || (state != "Paused" && !motion.AtRest && releaseSeconds < 1.2)))
        {
            // Restarting here keeps idle time out of the first tick's delta.
            if (!clock.IsEnabled) elapsed.Restart();
            clock.Start();
        }
        else clock.Stop();
    }
    /// <summary>
    /// Also runs on Unloaded, returning everything to the empty state.
    /// </summary>
    public void Stop()
    {
        state = "Empty";
        clock.Stop();
        target = null;
        motion.Reset();
        Array.Clear(spectrumMotion);
        InvalidateVisual();
    }
    public static double Scale(double level) => MeterMotion.Scale(level);

    private void Tick()
    {
        // Capped at 0.1 s so a stalled dispatcher does not make the meters jump.
        var delta = Math.Min(0.1, elapsed.Elapsed.TotalSeconds);
        elapsed.Restart();
        motion.Advance(delta, state == "Playing" ? target?.Left ?? 0 : 0, state == "Playing" ? target?.Right ?? 0 : 0);
        for (var i = 0; i < 24; i++)
        {
            var desired = state == "Playing" ? Scale(target?.Spectrum?.Amplitudes[i] ?? 0) : 0;
            // Exponential easing rises with a 0.07 s time constant and falls with 0.28 s. At 1/30
            // s per tick a rising band closes about 38% of the gap and a falling one about 11%.
            spectrumMotion[i] += (desired - spectrumMotion[i]) * (1 - Math.Exp(-delta / (desired > spectrumMotion[i] ? 0.07 : 0.28)));
        }
        if (state != "Playing")
        {
            releaseSeconds += delta;
            // Once the motion is at rest or 1.2 s have passed, all values snap to zero and the
            // timer stops until the next Update.
            if (motion.AtRest || releaseSeconds >= 1.2) { motion.Reset(); Array.Clear(spectrumMotion); clock.Stop(); }
        }
        InvalidateVisual();
    }

    private Brush ThemeBrush(string key) => (Brush)FindResource("P." + key);

    protected override void OnRender(DrawingContext d)
    {
        base.OnRender(d);
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 400×120 only the base rendering happens.
        if (width < 400 || height < 120) return;

        var text = ThemeBrush("text");
        var muted = ThemeBrush("muted");
        var border = ThemeBrush("border");
        var orange = ThemeBrush("brandOrange");
        var pen = new Pen(border, 1);
        d.DrawRoundedRectangle(ThemeBrush("surface"), pen, new Rect(.5, .5, width - 1, height - 1), 8, 8);

        // A 56-pixel left column holds the L/R bars; the spectrum plot starts to its right.
        var dbWidth = 56.0;
        var divider = width / 2;
        var spectrumLeft = dbWidth;
        // The header band holding the dials is at most 94 px or half the height.
        var top = Math.Min(94, height * .5);
        Label(Localization.T("LevelBars"), dbWidth / 2, top + 3, 9, center: true);
        for (var side = 0; side < 2; side++)
        {
            // Bars are 9 px wide at x = 13 and x = 33.
            var x = 13 + side * 20;
            var barTop = top + 21;
            var barBottom = height - 20;
            var level = side == 0 ? motion.LeftBar : motion.RightBar;
            d.DrawRoundedRectangle(ThemeBrush("background"), null, new Rect(x, barTop, 9, barBottom - barTop), 3, 3);
            if (level > 0.0001)
                d.DrawRoundedRectangle(orange, null, new Rect(x, barBottom - (barBottom - barTop) * level, 9, (barBottom - barTop) * level), 3, 3);
            Label(side == 0 ? "L" : "R", x + 4.5, height - 18, 12, center: true);
        }

        d.DrawLine(pen, new Point(10, top), new Point(width - 10, top));
        d.DrawLine(pen, new Point(divider, 8), new Point(divider, top - 8));
        d.DrawLine(pen, new Point(dbWidth, top + 8), new Point(dbWidth, height - 8));
        for (var side = 0; side < 2; side++)
        {
            var cx = divider + (side == 0 ? -72 : 72);
            var cy = top - 17;
            Point DialPoint(double value, double r)
            {
                // Maps 0..1 onto a 132° arc from -156° to -24°. With WPF's downward y these angles
                // lie above the centre, so 0.5 points straight up.
                var angle = (-156 + 132 * value) * Math.PI / 180;
                return new(cx + Math.Cos(angle) * r, cy + Math.Sin(angle) * r);
            }
            var r = Math.Min(top * .5, 44);
            var labelX = side == 0 ? 30.0 : width - 30;
            Label(side == 0 ? "L" : "R", labelX, top / 2 - 19, 15, center: true, brush: orange);
            Label(Localization.T(side == 0 ? "LeftChannel" : "RightChannel"), labelX, top / 2 + 2, 10, center: true, brush: text);
            var arc = new StreamGeometry();
            using (var g = arc.Open())
            {
                g.BeginFigure(DialPoint(0, r), false, false);
                g.ArcTo(DialPoint(1, r), new(r, r), 0, false, SweepDirection.Clockwise, true, false);
            }
            arc.Freeze();
            d.DrawGeometry(null, pen, arc);
            foreach (var tick in new[] { -60, -50, -40, -30, -20, -15, -10, -5, 0 })
            {
                // Maps -60..0 dB onto 0..1, so -30 dB sits at 0.5. The major ticks, the only
                // labelled ones, are -60, -40, -20, -10 and 0.
                var value = (tick + 60) / 60.0;
                var major = tick % 20 == 0 || tick == -10;
                d.DrawLine(new(major ? text : muted, major ? 1.2 : .8), DialPoint(value, r - 7), DialPoint(value, r));
                if (major)
                {
                    var labelPoint = DialPoint(value, r + 10);
                    Label(tick == 0 ? "0" : tick.ToString(System.Globalization.CultureInfo.InvariantCulture), labelPoint.X, labelPoint.Y - 5, 9, center: true, brush: tick == 0 ? text : muted, technical: true);
                }
            }
            var needle = side == 0 ? motion.LeftNeedle : motion.RightNeedle;
            var end = DialPoint(needle, r - 4);
            // The shaft stops 10 px inside the radius; a 2 px wide triangle then runs out to r - 4
            // as the needle head.
            d.DrawLine(new(orange, 1.5), new(cx, cy), DialPoint(needle, r - 10));
            var head = new StreamGeometry();
            using (var g = head.Open())
            {
                g.BeginFigure(new(DialPoint(needle, r - 10).X - 1, DialPoint(needle, r - 10).Y), true, true);
                g.LineTo(end, true, false);
                g.LineTo(new(DialPoint(needle, r - 10).X + 1, DialPoint(needle, r - 10).Y), true, false);
            }
            head.Freeze();
            d.DrawGeometry(orange, null, head);
            d.DrawEllipse(text, null, new(cx, cy), 2.8, 2.8);
            Label("dBFS", cx, top - 17, 12, center: true, technical: true);
        }

        var left = spectrumLeft + 8;
        var dbRight = left + 36;
        var plotLeft = dbRight + 8;
        var right = width - 16;
        var plotTop = top + 25;
        var plotBottom = height - 23;
        Label(Localization.T("Spectrum"), spectrumLeft + 18, top + 3, 10, brush: text);
        var spectrum = target?.Spectrum;
        var low = spectrum?.LowHz ?? 20;
        var high = spectrum?.HighHz ?? 20000;
        foreach (var db in new[] { 0, -30, -60 })
        {
            // 0 dB lands on plotTop, -60 on plotBottom and -30 halfway.
            var y = plotBottom - ((db + 60) / 60.0) * (plotBottom - plotTop);
            d.DrawLine(pen, new Point(plotLeft, y), new Point(right, y));
            var label = new FormattedText(db.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new(TypographyAuthority.Technical, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), TypographyAuthority.Size("metadata"), muted, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            d.DrawText(label, new Point(dbRight - label.Width - 2, y - label.Height / 2));
        }
        var barW = (right - plotLeft) / 24;
        var cellH = (plotBottom - plotTop) / 12;
        for (var index = 0; index < 24; index++)
        {
            // Each band has 12 cells; the small epsilon keeps exact products such as 0.5 × 12 from
            // flooring to 5. A height of 0.25 lights 3 cells.
            var active = (int)Math.Floor(Math.Clamp(spectrumMotion[index], 0, 1) * 12 + 0.00001);
            for (var steps = 0; steps < active; steps++)
                d.DrawRectangle(orange, null, new Rect(plotLeft + index * barW + 1, plotBottom - (steps + 1) * cellH + 1, Math.Max(1, barW - 2), Math.Max(1, cellH - 1)));
        }
        foreach (var mark in new[] { 60, 250, 1000, 4000, 16000 })
        {
            if (mark > high) continue;
            // Logarithmic frequency axis: with 20 Hz to 20 kHz, 1 kHz sits at log 50 / log 1000 ≈
            // 0.57 of the plot width. Only marks above the high limit are omitted.
            var x = plotLeft + (Math.Log(mark / low) / Math.Log(high / low)) * (right - plotLeft);
            // Values of 1000 and above are shown in thousands, so 4000 reads "4k".
            Label(mark < 1000 ? mark.ToString(System.Globalization.CultureInfo.InvariantCulture) : (mark / 1000) + "k", x, plotBottom + 3, 12, center: true, technical: true);
        }
        Label("dB", spectrumLeft + 4, height - 17, 12, technical: true);
        Label("Hz", right - 18, top + 3, 12, technical: true);

        void Label(string value, double x, double y, double size = 11, bool center = false, Brush? brush = null, bool technical = false)
        {
            // The size argument only selects a style: 15 or more uses the heading size, anything
            // smaller uses metadata.
            var label = new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new(technical ? TypographyAuthority.Technical : TypographyAuthority.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), TypographyAuthority.Size(size >= 15 ? "heading" : "metadata"), brush ?? muted, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            d.DrawText(label, new Point(center ? x - label.Width / 2 : x, y));
        }
    }
}
