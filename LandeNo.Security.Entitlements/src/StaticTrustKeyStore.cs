/*
 * Serves trusted public keys from a list fixed at construction, filtered by role on each request.
 */
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

public sealed class StaticTrustKeyStore : ITrustKeyStore
{
    private readonly IReadOnlyList<TrustedPublicKey> _keys;
    public StaticTrustKeyStore(IReadOnlyList<TrustedPublicKey> keys) => _keys = keys;
    /// <summary>
    /// Builds a new array on every call; a role with no keys yields an empty array.
    /// </summary>
    public IReadOnlyList<TrustedPublicKey> GetKeys(TrustRole role) => _keys.Where(x => x.Role == role).ToArray();
}
