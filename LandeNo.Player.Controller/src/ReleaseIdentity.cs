/*
 * Reads release identity strings from the assembly metadata attributes of this assembly, and
 * declares the record shape of an analytics event.
 */
namespace LandeNo.Player.Controller;

using System.IO;
using System.Reflection;
using System.Text.Json;
using LandeNo.Player.Protocol;

public static class ReleaseIdentity {
	/// <summary>
	/// Single throws if the key is absent or repeated. A null value throws InvalidDataException,
	/// and each property access reads the attributes again.
	/// </summary>
	static string Required(string key) => typeof(ReleaseIdentity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == key).Value ?? throw new InvalidDataException("Missing release identity: " + key);
	public static string ProductId => Required("PlayerProductId");
	public static string PublicVersion => Required("PlayerPublicVersion");
	public static string BuildVersion => Required("PlayerBuildVersion");
	public static string ReleaseId => Required("PlayerReleaseId");
	public static string TelemetryContractVersion => Required("TelemetryContractVersion");
}
public sealed record AnalyticsEvent(int schema, string policy, string product, string version, string installation_id, string event_id, string day, string @event, string code, string platform, string os_major, string country);
