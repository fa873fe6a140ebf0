/*
 * Builds a device identity from a per-product proof key, so the identity depends on both the
 * product id and that key.
 */
namespace LandeNo.Screenshot.Commerce;

using System.Security.Cryptography;
using System.Text;


public sealed class KeySubjectProvider(LandeNo.Security.Contracts.IDeviceProofKeyProvider keys) : LandeNo.Security.Contracts.IDeviceIdentityProvider
{
    public async ValueTask<LandeNo.Security.Contracts.DeviceIdentity> GetAsync(string productId, CancellationToken token)
    {
        using var key = await keys.OpenOrCreateAsync(productId, token);
        // The subject is SHA-256 over UTF-8 "productId:thumbprint", Base64Url-encoded; replacing
        // the key changes it, and the key is disposed once this returns.
        return new(Security.Contracts.Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(productId + ":" + key.ThumbprintSha256Base64Url))), Security.Contracts.DeviceIdentitySource.OsBoundPublicKeySubject);
    }
}
