using System.Security.Cryptography;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Platform.Windows;

/// <summary>
/// Local data protection through Windows DPAPI, bound to the current Windows user. The entropy
/// given on Unprotect must equal the one given on Protect; otherwise, or on any DPAPI failure, the
/// result is a failure, never an exception.
/// </summary>
public sealed class WindowsDpapiProtector : ILocalDataProtector
{
    public Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy)
    {
        var plain = plaintext.ToArray();
        try
        {
            return Outcome<byte[], AppError>.Success(ProtectedData.Protect(plain, entropy.ToArray(), DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return Failure("LOCAL_DATA_PROTECT_FAILED");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> protectedData, ReadOnlySpan<byte> entropy)
    {
        try
        {
            return Outcome<byte[], AppError>.Success(ProtectedData.Unprotect(protectedData.ToArray(), entropy.ToArray(), DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return Failure("LOCAL_DATA_UNPROTECT_FAILED");
        }
    }

    private static Outcome<byte[], AppError> Failure(string message) =>
        Outcome<byte[], AppError>.Failure(new AppError(AppErrorCode.StorageUnavailable, Guid.NewGuid().ToString("N"), message));
}
