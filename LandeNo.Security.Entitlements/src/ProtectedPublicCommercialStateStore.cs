/*
 * Stores one PublicCommercialState as JSON, encrypted by an ILocalDataProtector under a fixed
 * entropy label. LoadAsync turns every expected failure (no file, an unreadable file, a failed
 * unprotect, bad JSON) into null, and SaveAsync turns every expected failure into false, so
 * callers never see those exceptions. The plaintext bytes are zeroed as soon as they have been
 * used.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

/// <summary>
/// Keeps the public purchase state in one file protected by the local data protector, written the
/// way <see cref="ProtectedFileEntitlementCache"/> writes its cache. A missing, unreadable or
/// foreign file loads as null.
/// </summary>
public sealed class ProtectedPublicCommercialStateStore : IPublicCommercialStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The same label must be given to Protect and Unprotect. Data protected under a different
    /// label fails to unprotect here, so it loads as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("landeno/public-commercial-state/v1");
    private readonly string _path;
    private readonly ILocalDataProtector _protector;

    public ProtectedPublicCommercialStateStore(string path, ILocalDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public async Task<PublicCommercialState?> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // An unsuccessful unprotect result gives null rather than an exception.
            var plain = _protector.Unprotect(await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false), Entropy);
            if (!plain.IsSuccess) return null;
            // The finally clause zeroes the decrypted bytes whether deserialisation succeeds or
            // throws a JsonException.
            try { return JsonSerializer.Deserialize<PublicCommercialState>(plain.Value, Json); }
            finally { CryptographicOperations.ZeroMemory(plain.Value); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    public async Task<bool> SaveAsync(PublicCommercialState state, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        // The random suffix gives each save its own temporary file, so concurrent saves do not
        // write into the same file.
        var temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(directory);
            var plain = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            var protectedBytes = _protector.Protect(plain, Entropy);
            // The plaintext is cleared before the result is checked, so it is wiped even when
            // protection fails.
            CryptographicOperations.ZeroMemory(plain);
            if (!protectedBytes.IsSuccess) return false;
            await File.WriteAllBytesAsync(temporary, protectedBytes.Value, cancellationToken).ConfigureAwait(false);
            // The data is fully written to the temporary file before this replace, so a failure
            // part way leaves the previous file in place.
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Once the move has succeeded, the temporary file no longer exists. On any failure the
            // leftover is removed, and errors from that removal are ignored.
            try { File.Delete(temporary); } catch { }
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Deleting a file that is already absent does not throw, so this is safe to call
        // repeatedly; I/O and permission errors are swallowed.
        try { File.Delete(_path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }
}
