/*
 * Derives a per-product device identifier from the Windows publisher-scoped system ID. It hashes
 * the UTF-8 product id, one zero byte and the raw ID bytes with SHA-256 and encodes the result as
 * base64url. It also reports which source supplied the ID, and zeroes the raw and combined buffers
 * after use.
 */
using System.Security.Cryptography;
using System.Text;
using LandeNo.Security.Contracts;
using WindowsSystemIdentification = global::Windows.System.Profile.SystemIdentification;
using WindowsSystemIdentificationSource = global::Windows.System.Profile.SystemIdentificationSource;
using WindowsDataReader = global::Windows.Storage.Streams.DataReader;

namespace LandeNo.Platform.Windows;

public sealed class WindowsSystemIdentificationProvider : IDeviceIdentityProvider
{
    public ValueTask<DeviceIdentity> GetAsync(string productId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var info = WindowsSystemIdentification.GetSystemIdForPublisher();
        // checked throws OverflowException if the buffer length does not fit in an int.
        byte[] hardware = new byte[checked((int)info.Id.Length)];

        using (var reader = WindowsDataReader.FromBuffer(info.Id))
        {
            reader.ReadBytes(hardware);
        }

        try
        {
            byte[] productBytes = Encoding.UTF8.GetBytes(productId);
            // The unwritten middle byte stays zero as a separator; for product "ab" and a 16-byte
            // ID, the input is 19 bytes: product at 0–1, zero at 2, ID at 3–18.
            byte[] input = new byte[productBytes.Length + 1 + hardware.Length];
            productBytes.CopyTo(input, 0);
            hardware.CopyTo(input, productBytes.Length + 1);

            byte[] hash = SHA256.HashData(input);
            CryptographicOperations.ZeroMemory(input);

            // Any source value other than these three maps to None.
            DeviceIdentitySource source = info.Source switch
            {
                WindowsSystemIdentificationSource.Tpm => DeviceIdentitySource.Tpm,
                WindowsSystemIdentificationSource.Uefi => DeviceIdentitySource.Uefi,
                WindowsSystemIdentificationSource.Registry => DeviceIdentitySource.Registry,
                _ => DeviceIdentitySource.None
            };

            // The same product on the same system ID always gives the same string, while different
            // product ids give unrelated hashes.
            return ValueTask.FromResult(new DeviceIdentity(Base64Url.Encode(hash), source));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hardware);
        }
    }
}
