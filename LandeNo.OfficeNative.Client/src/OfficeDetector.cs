/*
 * Classifies the locally installed Office build as Supported, Conditional, Unsupported or
 * NotDetected. OfficeDetector takes a snapshot from an environment probe and maps its version and
 * platform to a status and a user message. By default the probe is the registry-backed one below.
 * It reads the Click-to-Run configuration key and checks whether the Word and Excel COM ProgIDs
 * resolve. The probe can be injected, so detection can run without touching the registry.
 */
using Microsoft.Win32;
using LandeNo.OfficeNative.Contracts;

namespace LandeNo.OfficeNative.Client;

public sealed class OfficeDetector
{
    /// <summary>
    /// Only these exact builds count as Supported, and only when the platform is x64; any other
    /// 16.0.* x64 build is reported as Conditional.
    /// </summary>
    private static readonly HashSet<string> ValidatedX64Versions = new()
    {
        "16.0.20326.20144",
        "16.0.20326.20158",
        "16.0.20430.20092"
    };

    private readonly IOfficeEnvironmentProbe _probe;

    public OfficeDetector(IOfficeEnvironmentProbe? probe = null)
    {
        // Without an injected probe, every Detect call reads the live machine state again.
        _probe = probe ?? new RegistryOfficeEnvironmentProbe();
    }

    public OfficeInstallation Detect()
    {
        var snapshot = _probe.Read();
        // Availability comes only from the ProgID checks. A configuration key that holds version
        // data but has no resolvable ProgIDs still gives NotDetected.
        if (!snapshot.WordAvailable && !snapshot.ExcelAvailable)
        {
            return new OfficeInstallation(
                snapshot.ProductIds,
                snapshot.Version,
                snapshot.Architecture,
                false,
                false,
                OfficeSupportStatus.NotDetected,
                "未检测到可用的 Microsoft Office。",
                "UnknownNotReliablyQueried");
        }

        var x64 = string.Equals(
            snapshot.Architecture,
            "x64",
            StringComparison.OrdinalIgnoreCase);

        // The version match is exact and ordinal, and the platform match ignores case.
        // "16.0.20326.20144" on "x64" is Supported. "16.0.99999.1" on "X64" is Conditional. Any
        // version on "x86", or an empty version from a missing key, is Unsupported.
        var status = ValidatedX64Versions.Contains(snapshot.Version) && x64
            ? OfficeSupportStatus.Supported
            : snapshot.Version.StartsWith("16.0.", StringComparison.Ordinal) && x64
                ? OfficeSupportStatus.Conditional
                : OfficeSupportStatus.Unsupported;

        // Conditional and Unsupported share one message; only Supported gets the ready message.
        var message = status == OfficeSupportStatus.Supported
            ? "Word 和 Excel 转 PDF 已可用。"
            : "当前 Microsoft Office 版本尚未通过兼容性验证。";

        return new OfficeInstallation(
            snapshot.ProductIds,
            snapshot.Version,
            snapshot.Architecture,
            snapshot.WordAvailable,
            snapshot.ExcelAvailable,
            status,
            message,
            "UnknownNotReliablyQueried");
    }
}

internal sealed class RegistryOfficeEnvironmentProbe : IOfficeEnvironmentProbe
{
    public OfficeEnvironmentSnapshot Read()
    {
        var products = "";
        var version = "";
        var architecture = "";

        using (var configuration = Registry.LocalMachine.OpenSubKey(
                   @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
        {
            if (configuration is not null)
            {
                // A missing value comes back from GetValue as null, which becomes an empty string
                // here, so the snapshot fields are never null.
                products = Convert.ToString(configuration.GetValue("ProductReleaseIds")) ?? "";
                version = Convert.ToString(configuration.GetValue("VersionToReport")) ?? "";
                architecture = Convert.ToString(configuration.GetValue("Platform")) ?? "";
            }
        }

        return new OfficeEnvironmentSnapshot(products, version, architecture,
            Available("Word.Application"), Available("Excel.Application"));
    }

    /// <summary>
    /// Passing false makes an unregistered ProgID return null instead of throwing; this checks
    /// registration only and does not start the application.
    /// </summary>
    private static bool Available(string progId) => Type.GetTypeFromProgID(progId, false) is not null;
}
