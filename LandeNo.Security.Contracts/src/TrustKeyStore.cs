namespace LandeNo.Security.Contracts;

/// <summary>Returns the public keys trusted for a given verification role.</summary>
public interface ITrustKeyStore
{
    /// <summary>
    /// Returns a read-only list per role; callers should allow for an empty list.
    /// </summary>
    IReadOnlyList<TrustedPublicKey> GetKeys(TrustRole role);
}

/// <summary>
/// Roles select which key set a signature is checked against; a key from one role does not serve
/// another.
/// </summary>
public enum TrustRole
{
    License = 0,
    ProductCatalog = 1,
    UpdateManifest = 2,

    // Other names the callers use for the member above; declared after it, so License stays the
    // name that ToString gives and that signed bytes carry.
    LicenseSigning = License,
    Entitlement = License,
}
