using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LandeNo.Screenshot.App;

/// <summary>
/// Keeps the analytics choice, a random installation id and the pending queue (7 days, 128
/// events at most) in one folder. Events are recorded only while the choice is on; they leave the
/// machine only through upload, which takes the pending batch and returns true once it is sent.
/// </summary>
internal sealed class ProductAnalytics(string folder, string version, Func<IReadOnlyList<AnalyticsEvent>, bool>? upload) : IDisposable
{
    private const int MaxEvents = 128;
    private readonly object gate = new();
    private bool disposed;
    private string ChoicePath => Path.Combine(folder, "choice.json");
    private string IdentityPath => Path.Combine(folder, "installation.id");
    private string QueuePath => Path.Combine(folder, "pending.json");

    /// <summary>
    /// Null until the user has chosen.
    /// </summary>
    public bool? Choice
    {
        get
        {
            try { return JsonSerializer.Deserialize<bool>(File.ReadAllText(ChoicePath)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }
    }

    public void SetChoice(bool enabled)
    {
        lock (gate)
        {
            if (!enabled) { Disable(false); return; }
            Directory.CreateDirectory(folder);
            File.WriteAllText(ChoicePath, "true");
            if (!File.Exists(IdentityPath)) File.WriteAllText(IdentityPath, Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Removes the installation id and the queue; reset also forgets the choice, otherwise it is
    /// stored as off.
    /// </summary>
    public void Disable(bool reset)
    {
        lock (gate)
        {
            Directory.CreateDirectory(folder);
            File.Delete(IdentityPath); File.Delete(QueuePath);
            if (reset) File.Delete(ChoicePath); else File.WriteAllText(ChoicePath, "false");
        }
    }

    public void Record(AnalyticsSignal signal)
    {
        lock (gate)
        {
            if (disposed || Choice != true || !File.Exists(IdentityPath)) return;
            var now = DateTimeOffset.UtcNow; var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Only events from the last 7 days stay queued.
            var queue = Read().Where(item => DateTimeOffset.TryParse(item.day, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var seen) && now - seen < TimeSpan.FromDays(7)).ToList();
            var name = signal.ToString();
            // An active day is counted once a day.
            if (signal == AnalyticsSignal.active_day && queue.Any(item => item.@event == name && item.day == day)) return;
            string? country;
            try { country = RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch (ArgumentException) { country = null; }
            queue.Add(new AnalyticsEvent(1, "v1", "landeno.screenshot", version, File.ReadAllText(IdentityPath).Trim(), Guid.NewGuid().ToString("N"), day, name,
                ((int)signal).ToString(CultureInfo.InvariantCulture), "windows", Environment.OSVersion.Version.Major.ToString(CultureInfo.InvariantCulture), country, null));
            if (queue.Count > MaxEvents) queue.RemoveRange(0, queue.Count - MaxEvents);
            if (upload?.Invoke(queue) == true) queue.Clear();
            File.WriteAllText(QueuePath, JsonSerializer.Serialize(queue));
        }
    }

    private List<AnalyticsEvent> Read()
    {
        try { return JsonSerializer.Deserialize<List<AnalyticsEvent>>(File.ReadAllText(QueuePath)) ?? []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public void Dispose() { lock (gate) disposed = true; }
}
