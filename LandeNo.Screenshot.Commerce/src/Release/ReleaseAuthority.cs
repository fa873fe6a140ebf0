using System.IO;

namespace LandeNo.Screenshot.Commerce.Release;

/// <summary>
/// The production payment and licensing authority a release build is bound to. This source binds
/// no entitlement key, so Enabled is false and ReleaseSession.Open refuses with
/// RELEASE_CONFIGURATION_DISABLED: the release session stays off.
/// </summary>
public static class ReleaseAuthority
{
    public static Uri? Payment => ProductionPublicEndpoints.Payment;
    public static Uri? Licensing => ProductionPublicEndpoints.Licensing;
    public static string KeyId => "";
    public static string PublicKeySpki => "";
    public static bool Enabled => KeyId.Length > 0 && PublicKeySpki.Length > 0;
}

/// <summary>
/// The stored market choice, "CN" or "OVERSEAS"; anything else reads as no choice.
/// </summary>
public static class MarketSelection
{
    public static string? Read(string path)
    {
        try { var value = File.ReadAllText(path).Trim(); return value is "CN" or "OVERSEAS" ? value : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string path, string market)
    {
        if (market is not ("CN" or "OVERSEAS")) throw new InvalidDataException("INVALID_MARKET");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target and moved over it, so a cut-off write leaves the old choice.
        File.WriteAllText(path + ".pending", market);
        File.Move(path + ".pending", path, true);
    }
}
