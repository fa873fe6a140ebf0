/*
 * Keeps one entitlement checkpoint as a binary value under an HKCU subkey. Save serializes it to
 * JSON with web defaults, protects the bytes with the injected protector and a fixed entropy, and
 * writes them. Load reverses these steps and returns null when the value is missing, cannot be
 * unprotected or fails to parse, so a caller cannot tell absence from corruption. Save reports
 * failure as false, Delete never fails on a missing key or on access or I/O errors, and plaintext
 * buffers are zeroed after use.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Security.Contracts;

namespace LandeNo.Platform.Windows;

/// <summary>
/// Stores the local entitlement high-water mark in HKCU and protects it with the
/// existing Windows DPAPI adapter. A tamper, user reset, or local profile loss can
/// still bypass this mark; the server trusted clock remains the ultimate freshness
/// authority. The mark prevents silent rollback on the same local profile/device.
/// </summary>
public sealed class WindowsEntitlementRollbackStore : IEntitlementRollbackStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy; if this string changes, every stored value
    /// fails to unprotect and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("landeno.pdf-master/entitlement-floor/v1");
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; changing the options can
    /// change how stored JSON deserializes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private ILocalDataProtector _protector;
    private string _subKey;
    private string _valueName;

    public WindowsEntitlementRollbackStore(
        ILocalDataProtector protector,
        string subKey = "Software\\landeNo\\PDF Master\\Security",
        string valueName = "EntitlementFloorV1")
    {
        _protector = protector;
        _subKey = subKey;
        _valueName = valueName;
    }

    public Task<EntitlementRollbackCheckpoint?> LoadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // OpenSubKey returns null when the subkey is absent, and the null-conditional below
            // turns that into a null result.
            using var key = Registry.CurrentUser.OpenSubKey(_subKey, writable: false);

            // Only a byte[] value is accepted; a missing value or a value of another registry type
            // both give null.
            if (key?.GetValue(_valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not byte[] protectedBytes)
            {
                return Task.FromResult<EntitlementRollbackCheckpoint?>(null);
            }

            // A failed unprotect is reported as null, the same as no checkpoint.
            Outcome<byte[], AppError> unprotected = _protector.Unprotect(protectedBytes, Entropy);

            if (!unprotected.IsSuccess)
            {
                return Task.FromResult<EntitlementRollbackCheckpoint?>(null);
            }

            try
            {
                // JSON holding the literal null also deserializes to a null checkpoint; malformed
                // JSON throws JsonException, which the filter below catches.
                return Task.FromResult(
                    JsonSerializer.Deserialize<EntitlementRollbackCheckpoint>(unprotected.Value, Json));
            }
            finally
            {
                // The decrypted JSON is zeroed whether deserialization succeeded or threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(unprotected.Value);
            }
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or
            UnauthorizedAccessException or
            IOException or
            JsonException)
        {
            // Treat local corruption as untrusted and let the server clock decide.
            return Task.FromResult<EntitlementRollbackCheckpoint?>(null);
        }
    }

    public Task<bool> SaveAsync(EntitlementRollbackCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(checkpoint, Json);
            Outcome<byte[], AppError> protectedBytes = _protector.Protect(plain, Entropy);
            // The plaintext is zeroed before the protect result is checked, so it is cleared on
            // both outcomes.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);

            if (!protectedBytes.IsSuccess)
            {
                return Task.FromResult(false);
            }

            using RegistryKey key = Registry.CurrentUser.CreateSubKey(_subKey, writable: true);
            // The value is replaced unconditionally; this method does not compare the new
            // checkpoint with the stored one.
            key.SetValue(_valueName, protectedBytes.Value, RegistryValueKind.Binary);
            return Task.FromResult(true);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Exceptions outside these three types, such as serializer errors, propagate to the
            // caller.
            return Task.FromResult(false);
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_subKey, writable: true);
            // A missing subkey (null key) or a missing value is a no-op.
            key?.DeleteValue(_valueName, throwOnMissingValue: false);
        }
        catch (UnauthorizedAccessException)
        {
            // Deleting an optional lower bound is a best-effort cleanup.
        }
        catch (IOException)
        {
        }

        // The task always completes successfully, including after a swallowed error.
        return Task.CompletedTask;
    }
}
