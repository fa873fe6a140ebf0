using System.IO;
using System.Text.Json;
using LandeNo.Player.Controller;

namespace LandeNo.Player.App;

/// <summary>
/// The analytics deployment, read from telemetry.deployment.json beside the app. Without that file
/// Load throws and App leaves analytics off.
/// </summary>
public sealed record TelemetryConfiguration(string Policy, string Country)
{
    public static TelemetryConfiguration Load(string path) =>
        JsonSerializer.Deserialize<TelemetryConfiguration>(File.ReadAllBytes(path)) is { Policy.Length: > 0, Country.Length: > 0 } configuration
            ? configuration
            : throw new JsonException("Incomplete telemetry deployment.");

    public ProductTelemetry Create(string root) => new(this, root);
}

/// <summary>
/// Keeps the installation id and this installation's product events locally under root
/// (installation.id, events.jsonl), one AnalyticsEvent a line. The analytics service that would
/// collect them is not part of this program.
/// </summary>
public sealed class ProductTelemetry : IAsyncDisposable
{
    private readonly TelemetryConfiguration configuration;
    private readonly string events;
    private readonly object gate = new();

    internal ProductTelemetry(TelemetryConfiguration configuration, string root)
    {
        this.configuration = configuration;
        Directory.CreateDirectory(root);
        var idFile = Path.Combine(root, "installation.id");
        if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        InstallationId = File.ReadAllText(idFile).Trim();
        events = Path.Combine(root, "events.jsonl");
    }

    public string InstallationId { get; }

    /// <summary>The first session records install_success (when the install date is known) and first_launch.</summary>
    public void StartSession(DateOnly? installed)
    {
        if (!File.Exists(events))
        {
            if (installed is not null) Record(ProductEvent.install_success);
            Record(ProductEvent.first_launch);
        }
        Record(ProductEvent.application_launch);
    }

    public void MarkUnhandledCrash() => Record(ProductEvent.crash);

    private void Record(ProductEvent productEvent)
    {
        var entry = new AnalyticsEvent(1, configuration.Policy, ReleaseIdentity.ProductId, ReleaseIdentity.PublicVersion, InstallationId,
            Guid.NewGuid().ToString("N"), DateTime.UtcNow.ToString("yyyy-MM-dd"), productEvent.ToString(), "", "windows",
            Environment.OSVersion.Version.Major.ToString(), configuration.Country);
        lock (gate) File.AppendAllText(events, JsonSerializer.Serialize(entry) + Environment.NewLine);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Removes what was collected: the event log and the installation id.</summary>
    public static void Cleanup(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var name in new[] { "events.jsonl", "installation.id" })
            File.Delete(Path.Combine(root, name));
    }
}
