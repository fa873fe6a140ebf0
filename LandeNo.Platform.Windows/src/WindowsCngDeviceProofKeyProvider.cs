/*
 * Opens or creates a named ECDSA P-256 CNG signing key for a product, trying the platform (TPM)
 * provider first and the software key storage provider second. The key is created with no export
 * policy and signing-only usage. The returned wrapper owns the key and computes its public key
 * info and thumbprint once, in its constructor. A test helper deletes the named key from both
 * providers.
 */
using System.Security.Cryptography;
using System.Text;
using LandeNo.Security.Contracts;

namespace LandeNo.Platform.Windows;

public sealed class WindowsCngDeviceProofKeyProvider : IDeviceProofKeyProvider
{
    public ValueTask<IDeviceProofKey> OpenOrCreateAsync(string productId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The name depends only on productId, so later calls for the same product reopen the
        // existing key instead of creating a new one.
        string keyName = KeyName(productId);

        // The order matters: the software provider is reached only after the platform provider
        // throws CryptographicException, so a platform key is preferred over any software key with
        // the same name.
        foreach (CngProvider provider in new[]
        {
            CngProvider.MicrosoftPlatformCryptoProvider,
            CngProvider.MicrosoftSoftwareKeyStorageProvider
        })
        {
            // The exception filter catches failures only for the platform provider; a
            // CryptographicException from the software provider propagates to the caller.
            try
            {
                CngKey key = CngKey.Exists(keyName, provider)
                    ? CngKey.Open(keyName, provider)
                    : CngKey.Create(
                        CngAlgorithm.ECDsaP256,
                        keyName,
                        new CngKeyCreationParameters
                        {
                            Provider = provider,
                            KeyCreationOptions = CngKeyCreationOptions.None,
                            ExportPolicy = CngExportPolicies.None,
                            KeyUsage = CngKeyUsages.Signing
                        });

                return ValueTask.FromResult<IDeviceProofKey>(
                    new WindowsCngDeviceProofKey(key, provider.Provider));
            }
            catch (CryptographicException) when (provider == CngProvider.MicrosoftPlatformCryptoProvider)
            {
                // TPM can be present but unavailable or unsuitable for a given ACL/session.
                // The software KSP remains a real CNG ECDSA P-256 key, unlike a raw ECDsaCng object.
                continue;
            }
        }

        throw new CryptographicException(
            "No supported Windows CNG provider could create the device proof key.");
    }

    /// <summary>
    /// The name is the UTF-8 productId hashed with SHA-256, written as uppercase hex and cut to its
    /// first 16 characters (8 bytes), after a fixed prefix.
    /// </summary>
    private static string KeyName(string productId)
    {
        // New stable namespace; no migration or enumeration of unrelated user keys.
        return "LandeNo.PdfMaster.DeviceKey." +
               Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productId)))[..16];
    }

    /// <summary>
    /// Both providers are checked, and a CryptographicException from one is swallowed, so a failure
    /// there does not stop deletion from the other.
    /// </summary>
    internal static void DeleteForTest(string productId)
    {
        string keyName = KeyName(productId);

        foreach (CngProvider provider in new[]
        {
            CngProvider.MicrosoftPlatformCryptoProvider,
            CngProvider.MicrosoftSoftwareKeyStorageProvider
        })
        {
            try
            {
                if (CngKey.Exists(keyName, provider))
                {
                    using var key = CngKey.Open(keyName, provider);
                    key.Delete();
                }
            }
            catch (CryptographicException)
            {
                // Test cleanup is best-effort.
            }
        }
    }

    private sealed class WindowsCngDeviceProofKey : IDeviceProofKey
    {
        private readonly CngKey _key;
        /// <summary>
        /// Built over _key and disposed together with it; Sign goes through this object.
        /// </summary>
        private readonly ECDsaCng _ecdsa;

        public WindowsCngDeviceProofKey(CngKey key, string providerClass)
        {
            _key = key;
            _ecdsa = new ECDsaCng(key);
            ProviderClass = providerClass;

            // The SPKI is DER-encoded, and the thumbprint is SHA-256 over those exact bytes, so
            // both values describe the same public key.
            byte[] spki = _ecdsa.ExportSubjectPublicKeyInfo();
            PublicKeySpkiBase64Url = Base64Url.Encode(spki);
            ThumbprintSha256Base64Url = Base64Url.Encode(SHA256.HashData(spki));
        }

        public string ProviderClass { get; }
        public string PublicKeySpkiBase64Url { get; }
        public string ThumbprintSha256Base64Url { get; }

        /// <summary>
        /// Hashes data with SHA-256 and returns a DER SEQUENCE of r and s, which varies in length,
        /// rather than a fixed-size r||s value.
        /// </summary>
        public byte[] Sign(ReadOnlySpan<byte> data) =>
            _ecdsa.SignData(
                data,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);

        public void Dispose()
        {
            // The ECDsaCng wrapper is disposed before the CngKey it was built on.
            _ecdsa.Dispose();
            _key.Dispose();
        }
    }
}
