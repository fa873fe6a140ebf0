/*
 * Drives a fixed-order uninstall transaction for one product. Each step goes through a platform
 * object, and a result record is written out after every passed step. OwnedContract holds the
 * paths and registry keys the steps act on. Engine.Run checks the product id and mode, then shuts
 * down processes and snapshots data before anything is removed. Removal covers shortcuts, the
 * application, data in DELETE mode only, the product key and the ARP entry. Any failing step stops
 * the run, and the failure is recorded as the last entry.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace LandeNo.Uninstall;

/// <summary>
/// Paths under the current user's profile and HKCU-relative registry key names that the platform
/// steps receive for one product.
/// </summary>
public sealed record OwnedContract(string ProductId, string InstallRoot, string DataRoot, string DesktopLink, string StartLink, string ProductKey, string ArpKey, string LogRoot)
{
    public const string PlayerId = "landeno.player.v1completion";
    public string AssociationKey { get; init; } = @"Software\Classes\LandeNoPlayer.Audio";
    public string[] AssociationExtensions { get; init; } = new[] { ".wav", ".flac", ".mp3" };
    /// <summary>
    /// Resolves the folders for the current user when called, so the paths differ per user account.
    /// </summary>
    public static OwnedContract Player()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new(PlayerId, Path.Combine(local, "Programs", "LandeNoPlayer"), Path.Combine(local, "LandeNoPlayer.TelemetryIsolated15"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LandeNo Player.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LandeNo Player.lnk"),
            @"Software\LandeNo\Player", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LandeNoPlayer", Path.Combine(local, "LandeNo", "UninstallLogs", "Player"));
    }
}

public sealed record Stage(string Name, string Status, string Reason, int? HResult = null, int? Win32Error = null, string? Subcondition = null, string? RelativePath = null, string? ExceptionType = null);
public sealed record Result(string Version, string ProductId, string Mode, string Sid, OwnedContract Owned, string Registry, List<Stage> Stages, bool Success);

public static class Engine
{
    /// <summary>
    /// Every stage shares one Stages list, so each persist call writes all stages recorded so far;
    /// the returned Result has Success true only if every stage passed.
    /// </summary>
    public static Result Run(IOwnedPlatform p, OwnedContract c, string product, string mode, Action<Result> persist)
    {
        var stages = new List<Stage>();
        var r = new Result("0.1.0-candidate.1", product, mode, p.Sid, c, "HKCU / Registry64", stages, false);
        // Records PASS and persists on success; on failure records FAIL with HResult and any Win32
        // code, then rethrows so no later stage runs.
        void Ok(string name, Action action) { try { action(); stages.Add(new(name, "PASS", "Verified stage completion")); persist(r); } catch (Exception ex) { stages.Add(new(name, "FAIL", ex.GetType().Name, ex.HResult, ex is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : null)); throw; } }
        try
        {
            Ok("CONTEXT", () => { if (product != OwnedContract.PlayerId || c.ProductId != product) throw new InvalidDataException("PRODUCT_ID"); });
            Ok("DATA_CHOICE", () => { if (mode != "KEEP" && mode != "DELETE") throw new InvalidDataException("MODE"); });
            // A platform that supplies identity evidence adds its own sub-stages, and each one is
            // persisted as it is added.
            Ok("PRODUCT_IDENTITY", () => { if (p is IIdentityEvidence evidence) evidence.Validate(c, s => { stages.Add(s); persist(r); }); else p.Validate(c); });
            Ok("PROCESS_SHUTDOWN", () => p.Shutdown(c));
            Dictionary<string, string>? data = null;
            Ok("DATA_SNAPSHOT", () => data = p.SnapshotData(c));
            Ok("RUNTIME_PREFLIGHT", () => p.VerifyRuntime(c));
            Ok("SHORTCUT_CLEANUP", () => p.RemoveShortcuts(c));
            Ok("APPLICATION_CLEANUP", () => p.RemoveApplication(c));
            // In KEEP mode the skip entry is not persisted here; it is written by the next stage's
            // persist.
            if (mode == "DELETE") Ok("DATA_CLEANUP", () => p.RemoveData(c));
            else stages.Add(new("DATA_CLEANUP", "SKIPPED_WITH_REASON", "KEEP: preserve original presence and bytes; never manufacture user data"));
            Ok("REGISTRY_PRODUCT_CLEANUP", () => p.RemoveProductRegistration(c));
            Ok("ARP_CLEANUP", () => p.RemoveArp(c));
            Ok("RUNTIME_CLEANUP", () => p.VerifyRuntime(c));
            // The snapshot taken before any removal lets verification compare data afterwards;
            // DATA_SNAPSHOT always runs earlier, so data has been set.
            Ok("FINAL_VERIFICATION", () => p.Verify(c, mode, data!));
            r = r with { Success = true }; persist(r);
        }
        catch (Exception ex) { r = r with { Success = false }; stages.Add(new("TRANSACTION", "FAIL", ex.GetType().Name, ex.HResult, ex is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : null)); try { persist(r); } catch { } }
        return r;
    }
    /// <summary>
    /// Reads the whole file and returns its SHA-256 as uppercase hex.
    /// </summary>
    public static string Hash(string path) { using var f = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
}
