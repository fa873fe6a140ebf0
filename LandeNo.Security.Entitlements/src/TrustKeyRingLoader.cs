/*
 * Reads a JSON key-ring file with web defaults, meaning camelCase and case-insensitive property
 * names. Each entry becomes a trusted license-signing public key in a static store, and one bad
 * entry rejects the whole ring.
 */
using System.Text.Json;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

/// <summary>
/// Loads the License Manager's public verifier ring. No private signing
/// material is deserialized.
/// </summary>
public static class TrustKeyRingLoader
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ITrustKeyStore LoadLicenseKeys(string path)
    {
        var document = JsonSerializer.Deserialize<KeyRingDocument>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("License public-key ring is empty.");
        // A ring must hold one to eight keys, so an empty list or nine entries throw.
        if (document.SchemaVersion != 1 || document.Keys.Count is <= 0 or > 8)
        {
            throw new InvalidDataException("License public-key ring schema/count is invalid.");
        }
        // ToArray runs every entry's check before the store is built, so no partial ring is ever
        // returned.
        return new StaticTrustKeyStore(document.Keys.Select(static x =>
        {
            if (x.KeyId.Length is < 3 or > 512 || x.Algorithm != "ES256")
            {
                throw new InvalidDataException("License public key is invalid.");
            }
            return new TrustedPublicKey(x.KeyId, TrustRole.LicenseSigning, x.Algorithm,
                Convert.FromBase64String(x.SubjectPublicKeyInfoBase64), x.NotBeforeUtc, x.NotAfterUtc);
        }).ToArray());
    }

    private sealed record KeyRingDocument(int SchemaVersion, IReadOnlyList<KeyRingEntry> Keys);
    private sealed record KeyRingEntry(
        string KeyId,
        string Algorithm,
        string SubjectPublicKeyInfoBase64,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset? NotAfterUtc);
}
