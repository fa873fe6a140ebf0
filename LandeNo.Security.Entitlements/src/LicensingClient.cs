/*
 * Keeps licensing entitlement state and talks to the licensing service. A rollback checkpoint can
 * be held in memory for the life of one store instance. The file cache turns a CachedEntitlement
 * into JSON, protects it with a local data protector and fixed entropy, and writes it through a
 * temporary file that is then moved into place. On reading, it reverses these steps and returns
 * null for the failures it catches. The HTTP client posts each JSON request to a licensing
 * endpoint and raises a dedicated exception for rate limiting.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Security.Contracts;
using LandeNo.Security.Verification;

namespace LandeNo.Security.Entitlements;

public sealed record CachedEntitlement(int SchemaVersion, EntitlementEnvelope Envelope, DateTimeOffset LastObservedUtc);

/// <summary>
/// The checkpoint lives only in this instance's field and is lost when the instance is discarded.
/// No locking is done, so with concurrent saves the last write wins.
/// </summary>
public sealed class VolatileEntitlementRollbackStore : IEntitlementRollbackStore
{
    private EntitlementRollbackCheckpoint? _checkpoint;

    public Task<EntitlementRollbackCheckpoint?> LoadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_checkpoint);
    }

    public Task<bool> SaveAsync(
        EntitlementRollbackCheckpoint checkpoint,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _checkpoint = checkpoint;
        // Reports success every time, because assigning the field cannot fail.
        return Task.FromResult(true);
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _checkpoint = null;
        return Task.CompletedTask;
    }
}

public sealed class ProtectedFileEntitlementCache : IEntitlementCache
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Protect and Unprotect must get the same entropy. If this string changes, files already on
    /// disk no longer unprotect, and LoadAsync returns null for them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("landeno.pdf-master/entitlement-cache/v2");
    private readonly string _path;
    private readonly ILocalDataProtector _protector;

    public ProtectedFileEntitlementCache(string path, ILocalDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public async Task<CachedEntitlement?> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing file gives null, the same result as corrupt or unreadable data, so callers
            // cannot tell the two apart.
            if (!File.Exists(_path))
            {
                return null;
            }

            var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            // A failed unprotect, for example after the entropy has changed, gives null without
            // reaching the deserializer.
            var plain = _protector.Unprotect(protectedBytes, Entropy);
            if (!plain.IsSuccess)
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<CachedEntitlement>(plain.Value, Json);
            }
            finally
            {
                // Runs whether deserialization succeeds or throws, so the decrypted bytes are
                // always cleared.
                CryptographicOperations.ZeroMemory(plain.Value);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or CryptographicException)
        {
            return null;
        }
    }

    public async Task<bool> SaveAsync(CachedEntitlement entitlement, CancellationToken cancellationToken)
    {
        // Path.GetDirectoryName returns null for a root path. The save then fails before anything
        // is written.
        var directory = Path.GetDirectoryName(_path);
        if (directory is null)
        {
            return false;
        }

        // A GUID-based name placed next to the target keeps the later move in the same directory
        // and stops writers from clashing.
        var temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(directory);
            var plain = JsonSerializer.SerializeToUtf8Bytes(entitlement, Json);
            var protectedBytes = _protector.Protect(plain, Entropy);
            // Clears the plaintext straight after protecting it, before the result is checked, so
            // it is cleared on both outcomes.
            CryptographicOperations.ZeroMemory(plain);
            if (!protectedBytes.IsSuccess)
            {
                return false;
            }

            // CreateNew refuses an existing file. WriteThrough together with flushToDisk pushes
            // the bytes to storage before the move publishes them.
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(protectedBytes.Value, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // Readers see either the old cache or the complete new one, never a partly written
            // file.
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Runs on every exit. After a successful move the temporary file is gone, so this only
            // removes leftovers from a failed write. Errors are swallowed so that they do not hide
            // the save result.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Delete errors are ignored, so the file may still exist after the task completes.
    /// </summary>
    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// The endpoint paths are relative, so the injected HttpClient's BaseAddress decides which server
/// is called.
/// </summary>
public sealed class HttpLicensingApiClient : ILicensingApiClient
{
    private readonly HttpClient _client;

    public HttpLicensingApiClient(HttpClient client)
    {
        _client = client;
    }

    public Task<ChallengeResponse> CreateChallengeAsync(ChallengeRequest request, CancellationToken token)
        => PostAsync<ChallengeRequest, ChallengeResponse>("v1/challenges", request, token);

    public Task<LicensingResponse> ResolveTrialAsync(TrialResolveRequest request, CancellationToken token)
        => PostAsync<TrialResolveRequest, LicensingResponse>("v1/trials/resolve", request, token);

    public Task<LicensingResponse> RefreshAsync(EntitlementRefreshRequest request, CancellationToken token)
        => PostAsync<EntitlementRefreshRequest, LicensingResponse>("v1/entitlements/refresh", request, token);

    public Task<LicensingResponse> ActivateAsync(
        LicenseActivateRequest request,
        CancellationToken token)
        => PostAsync<LicenseActivateRequest, LicensingResponse>(
            request.RecoverOrTransfer ? "v1/licenses/recover" : "v1/licenses/activate",
            request,
            token);

    public Task<LicensingResponse> DeactivateAsync(DeviceDeactivateRequest request, CancellationToken token)
        => PostAsync<DeviceDeactivateRequest, LicensingResponse>("v1/activations/deactivate", request, token);

    public Task<LicensingResponse> StatusAsync(EntitlementStatusRequest request, CancellationToken token)
        => PostAsync<EntitlementStatusRequest, LicensingResponse>("v1/entitlements/status", request, token);

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken token)
    {
        using var response = await _client.PostAsJsonAsync(path, request, token).ConfigureAwait(false);
        // Status 429 is checked before EnsureSuccessStatusCode so that rate limiting throws its
        // own type. Other non-success codes throw a plain HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            throw new LicensingRateLimitException();
        }

        response.EnsureSuccessStatusCode();
        // A body that deserializes to null, such as JSON null, becomes an InvalidDataException
        // instead of a null result.
        return await response.Content.ReadFromJsonAsync<TResponse>(token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Licensing service returned an empty response.");
    }
}

/// <summary>
/// Because it derives from HttpRequestException, existing HTTP error handlers still catch it, and
/// its StatusCode is set to TooManyRequests.
/// </summary>
public sealed class LicensingRateLimitException : HttpRequestException
{
    public LicensingRateLimitException()
        : base("Licensing request rate limited.", null, System.Net.HttpStatusCode.TooManyRequests)
    {
    }
}
