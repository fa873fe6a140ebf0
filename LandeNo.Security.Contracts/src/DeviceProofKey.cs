/*
 * A provider opens or creates a device key for a product ID; the key exposes its public key and
 * thumbprint, signs data, and must be disposed.
 */
namespace LandeNo.Security.Contracts;

public interface IDeviceProofKeyProvider
{
    ValueTask<IDeviceProofKey> OpenOrCreateAsync(
        string productId,
        CancellationToken cancellationToken);
}

public interface IDeviceProofKey : IDisposable
{
    string ProviderClass { get; }

    string PublicKeySpkiBase64Url { get; }

    string ThumbprintSha256Base64Url { get; }

    byte[] Sign(ReadOnlySpan<byte> data);
}
