// Stand-ins for runs on this machine: the Windows CNG device key and DPAPI do not exist here. The
// registry's rollback floor has its stand-in in LandeNo.Security.Entitlements already (VolatileEntitlementRollbackStore).
using System.Security.Cryptography;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Security.Contracts;

namespace LandeNo.Commerce.StubServer;

/// <summary>
/// Stand-in for the CNG device proof key: one software ECDSA P-256 key per product, held in memory
/// for the provider's lifetime.
/// </summary>
public sealed class SoftwareDeviceProofKeyProvider : IDeviceProofKeyProvider
{
    private readonly Dictionary<string, ECDsa> _keys = new(StringComparer.Ordinal);

    public ValueTask<IDeviceProofKey> OpenOrCreateAsync(string productId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_keys)
        {
            if (!_keys.TryGetValue(productId, out var key)) _keys[productId] = key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return ValueTask.FromResult<IDeviceProofKey>(new SoftwareKey(key));
        }
    }

    private sealed class SoftwareKey(ECDsa key) : IDeviceProofKey
    {
        private readonly byte[] _spki = key.ExportSubjectPublicKeyInfo();
        public string ProviderClass => "software-stand-in";
        public string PublicKeySpkiBase64Url => Base64Url.Encode(_spki);
        public string ThumbprintSha256Base64Url => Base64Url.Encode(SHA256.HashData(_spki));
        public byte[] Sign(ReadOnlySpan<byte> data) => key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        public void Dispose() { }
    }
}

/// <summary>
/// Stand-in for DPAPI: AES-GCM under a random key held by this instance, with the entropy bound as
/// associated data, so other entropy or another instance's data fails to unprotect.
/// </summary>
public sealed class InMemoryDataProtector : ILocalDataProtector
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy)
    {
        var result = new byte[12 + 16 + plaintext.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(result.AsSpan(0, 12), plaintext, result.AsSpan(28), result.AsSpan(12, 16), entropy);
        return Outcome<byte[], AppError>.Success(result);
    }

    public Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> protectedData, ReadOnlySpan<byte> entropy)
    {
        try
        {
            if (protectedData.Length < 28) throw new CryptographicException("Protected data is too short.");
            var plain = new byte[protectedData.Length - 28];
            using var aes = new AesGcm(_key, 16);
            aes.Decrypt(protectedData[..12], protectedData[28..], protectedData.Slice(12, 16), plain, entropy);
            return Outcome<byte[], AppError>.Success(plain);
        }
        catch (CryptographicException)
        {
            return Outcome<byte[], AppError>.Failure(new AppError(AppErrorCode.StorageUnavailable, Guid.NewGuid().ToString("N"), "LOCAL_DATA_UNPROTECT_FAILED"));
        }
    }
}
