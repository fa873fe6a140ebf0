using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

public sealed partial class ProductionEntitlementProvider : IEntitlementProvider, IActivationService, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILicensingApiClient _api;
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly IDeviceProofKeyProvider _keyProvider;
    private readonly IEntitlementCache _cache;
    private readonly IEntitlementRollbackStore _rollbackStore;
    private readonly ITrustKeyStore _keyStore;
    private readonly TimeProvider _clock;
    private readonly string _productId;
    public ProductionEntitlementProvider(ILicensingApiClient api, IDeviceIdentityProvider identityProvider, IDeviceProofKeyProvider keyProvider, IEntitlementCache cache, ITrustKeyStore keyStore, IEntitlementRollbackStore rollbackStore, string productId = "landeno.screenshot", TimeProvider? clock = null)
    { _api = api; _identityProvider = identityProvider; _keyProvider = keyProvider; _cache = cache; _rollbackStore = rollbackStore; _keyStore = keyStore; _productId = productId; _clock = clock ?? TimeProvider.System; }

    public async Task<EntitlementSnapshot> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With no cached entitlement the trial counts as not started, and the rollback floor is
        // not consulted.
        if (cached is null) return Snapshot(EntitlementLifecycleState.TrialNotInitialized, null, null, _clock.GetUtcNow(), "TRIAL_NOT_STARTED");
        var floor = await _rollbackStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var parsed = ParseClaims(cached.Envelope);
        // The cache and the rollback floor are written as a pair. Any disagreement in kind,
        // subject, sequence or fingerprint means one store was replaced or restored on its own, so
        // the entitlement is treated as invalid.
        if (floor is null || parsed is null || floor.SchemaVersion != 1 || floor.Kind != parsed.Kind || !FixedText(floor.AuthoritySubject, parsed.SubjectId) || floor.HighestSequence != cached.Envelope.Sequence || !FixedText(floor.TokenFingerprint, Fingerprint(cached.Envelope)))
            return Snapshot(EntitlementLifecycleState.EntitlementInvalid, null, null, _clock.GetUtcNow(), "ENTITLEMENT_ROLLBACK_FLOOR_MISMATCH");
        var observed = _clock.GetUtcNow();
        // The trusted time never moves backwards. A wall clock set to an earlier time is
        // overridden by the latest time seen before.
        var trusted = Max(observed, cached.LastObservedUtc, floor.HighestObservedUtc);
        var evaluation = await EvaluateAsync(cached.Envelope, trusted, floor.HighestSequence, cancellationToken).ConfigureAwait(false);
        // Both stores are written only when the trusted time moved past what the cache recorded.
        // The floor goes first, and a failure of either write reports the entitlement as invalid.
        if (trusted > cached.LastObservedUtc)
        {
            var advanced = floor with { HighestObservedUtc = trusted };
            if (!await _rollbackStore.SaveAsync(advanced, cancellationToken).ConfigureAwait(false) || !await _cache.SaveAsync(cached with { LastObservedUtc = trusted }, cancellationToken).ConfigureAwait(false)) return Snapshot(EntitlementLifecycleState.EntitlementInvalid, null, null, trusted, "ENTITLEMENT_CLOCK_FLOOR_WRITE_FAILED");
        }
        // Clock rollback is flagged only beyond five minutes of slack. For example, with a last
        // observed time of 12:00, a clock reading 11:54 is flagged and 11:56 is not.
        return evaluation.Snapshot with { MaterialClockRollbackDetected = observed < Max(cached.LastObservedUtc, floor.HighestObservedUtc) - TimeSpan.FromMinutes(5) };
    }

    public Task<ActivationResult> StartTrialAsync(CancellationToken cancellationToken) => ExecuteOnlineAsync(async (device, token) =>
        await _api.ResolveTrialAsync(new TrialResolveRequest(2, await EnrollAsync(device, token).ConfigureAwait(false)), token).ConfigureAwait(false), cancellationToken);

    public Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken) => ExecuteOnlineAsync(async (device, token) =>
        await _api.ActivateAsync(new LicenseActivateRequest(2, await EnrollAsync(device, token).ConfigureAwait(false), request.LicenseKey, false), token).ConfigureAwait(false), cancellationToken);

    public async Task<ActivationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Without a usable cached entitlement the refresh sends no token id and sequence 0.
        var claims = cached is null ? null : ParseClaims(cached.Envelope);
        return await ExecuteOnlineAsync(async (device, token) =>
            await _api.RefreshAsync(new EntitlementRefreshRequest(2, await EnrollAsync(device, token).ConfigureAwait(false), claims?.TokenId, claims?.Sequence ?? 0), token).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    public Task<ActivationResult> AcceptResponseAsync(LicensingResponse response, CancellationToken cancellationToken) => ProcessResponseAsync(response, cancellationToken);

    private async Task<ActivationResult> ExecuteOnlineAsync(Func<IDeviceProofKey, CancellationToken, Task<LicensingResponse>> action, CancellationToken cancellationToken)
    {
        try
        {
            // The proof key lives only for one online call and is disposed after the response is
            // processed.
            using var key = await _keyProvider.OpenOrCreateAsync(_productId, cancellationToken).ConfigureAwait(false);
            var response = await action(key, cancellationToken).ConfigureAwait(false);
            return await ProcessResponseAsync(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // The snapshot is loaded without the caller's token, so a cancelled call still reports
            // the local state.
            var snapshot = await GetCurrentAsync(CancellationToken.None).ConfigureAwait(false);
            return ex is LicensingRateLimitException
                ? new ActivationResult(ActivationResultCode.RateLimited, snapshot, "LICENSING_RATE_LIMITED")
                : new ActivationResult(ActivationResultCode.NetworkUnavailable, snapshot, "LICENSING_SERVICE_UNAVAILABLE");
        }
    }

    private async Task<ActivationResult> ProcessResponseAsync(LicensingResponse response, CancellationToken cancellationToken)
    {
        if (response.Entitlement is null)
        {
            var code = Map(response.Code);
            var snapshot = await GetCurrentAsync(cancellationToken).ConfigureAwait(false);
            return new ActivationResult(code, snapshot, response.DiagnosticCode);
        }
        try
        {
            var floor = await _rollbackStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var incoming = ParseClaims(response.Entitlement);
            if (incoming is null) return new ActivationResult(ActivationResultCode.InvalidResponse, Snapshot(EntitlementLifecycleState.EntitlementInvalid, null, null, response.ServerUtc, "ENTITLEMENT_MALFORMED"), "ENTITLEMENT_MALFORMED");
            // Within the same kind and subject, a response must carry a strictly higher sequence
            // than the floor. A different kind or subject starts again at 1. The increment is
            // checked, so overflow throws instead of wrapping.
            var minimum = floor is not null && floor.Kind == incoming.Kind && FixedText(floor.AuthoritySubject, incoming.SubjectId) ? checked(floor.HighestSequence + 1) : 1;
            // With no floor, only server and issuance times count.
            var trustedOnlineUtc = Max(response.ServerUtc, incoming.IssuedUtc, floor?.HighestObservedUtc ?? DateTimeOffset.MinValue);
            var evaluated = await EvaluateAsync(response.Entitlement, trustedOnlineUtc, minimum, cancellationToken).ConfigureAwait(false);
            if (!evaluated.Valid) return new ActivationResult(ActivationResultCode.InvalidResponse, evaluated.Snapshot, evaluated.Snapshot.DiagnosticCode);
            // The floor is saved before the cache. If the cache write then fails, the two stores
            // disagree, and GetCurrentAsync reports a floor mismatch.
            var advanced = new EntitlementRollbackCheckpoint(1, incoming.Kind, incoming.SubjectId, response.Entitlement.Sequence, Fingerprint(response.Entitlement), trustedOnlineUtc);
            if (!await _rollbackStore.SaveAsync(advanced, cancellationToken).ConfigureAwait(false)) return new ActivationResult(ActivationResultCode.InvalidResponse, Snapshot(EntitlementLifecycleState.EntitlementInvalid, null, null, trustedOnlineUtc, "ENTITLEMENT_ROLLBACK_FLOOR_WRITE_FAILED"), "ENTITLEMENT_ROLLBACK_FLOOR_WRITE_FAILED");
            if (!await _cache.SaveAsync(new CachedEntitlement(1, response.Entitlement, trustedOnlineUtc), cancellationToken).ConfigureAwait(false)) return new ActivationResult(ActivationResultCode.InvalidResponse, Snapshot(EntitlementLifecycleState.EntitlementInvalid, null, null, trustedOnlineUtc, "ENTITLEMENT_CACHE_WRITE_FAILED"), "ENTITLEMENT_CACHE_WRITE_FAILED");
            // Any accepted entitlement whose response code is not Accepted is reported as
            // Refreshed.
            return new ActivationResult(response.Code == LicensingResultCode.Accepted ? ActivationResultCode.Accepted : ActivationResultCode.Refreshed, evaluated.Snapshot, response.DiagnosticCode);
        }
        catch (IOException) { var snapshot = await GetCurrentAsync(CancellationToken.None).ConfigureAwait(false); return new ActivationResult(ActivationResultCode.InvalidResponse, snapshot, "ENTITLEMENT_PERSISTENCE_FAILED"); }
    }
    private async Task<DeviceEnrollment> EnrollAsync(IDeviceProofKey key, CancellationToken cancellationToken)
    {
        var identity = await _identityProvider.GetAsync(_productId, cancellationToken).ConfigureAwait(false);
        // A fresh challenge is fetched for every enrollment, so each online call makes two service
        // requests.
        var challenge = await _api.CreateChallengeAsync(new ChallengeRequest(2, _productId), cancellationToken).ConfigureAwait(false);
        // The signature binds the challenge id, nonce, product and subject together. Changing any
        // of them needs a matching change on the verifying side.
        var signedBytes = LicensingProof.CanonicalBytes(challenge.ChallengeId, challenge.Nonce, _productId, identity.ProductScopedSubject);
        return new DeviceEnrollment(_productId, identity.ProductScopedSubject, key.PublicKeySpkiBase64Url, challenge.ChallengeId, Base64Url.Encode(key.Sign(signedBytes)));
    }

    private EntitlementClaims? ParseClaims(EntitlementEnvelope envelope)
    {
        try { return JsonSerializer.Deserialize<EntitlementClaims>(Base64Url.Decode(envelope.PayloadBase64Url), Json); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    private static EntitlementSnapshot Snapshot(EntitlementLifecycleState state, DateTimeOffset? start, DateTimeOffset? end, DateTimeOffset now, string? code)
    {
        // Days left are rounded up and held to 1..7 while a trial is active. For example, 2.3 days
        // gives 3, 0.2 gives 1, a past end also gives 1, and 10 gives 7. Every other state gives
        // 0.
        var days = (state == EntitlementLifecycleState.TrialActive || state == EntitlementLifecycleState.TrialActiveOffline) && end.HasValue ? Math.Clamp((int)Math.Ceiling((end.Value - now).TotalDays), 1, 7) : 0;
        return new EntitlementSnapshot(state, start, end, now, days, false, state == EntitlementLifecycleState.EntitlementInvalid, code);
    }
    private static bool FixedText(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left); var rightBytes = Encoding.UTF8.GetBytes(right);
        // The comparison time does not depend on where the bytes differ. Different lengths return
        // false.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private static ActivationResultCode Map(LicensingResultCode code) => code switch
    {
        LicensingResultCode.NetworkUnavailable => ActivationResultCode.NetworkUnavailable,
        LicensingResultCode.RateLimited => ActivationResultCode.RateLimited,
        LicensingResultCode.ServerError => ActivationResultCode.InvalidResponse,
        _ => ActivationResultCode.Rejected
    };
    /// <summary>
    /// The hash covers the web-default JSON of the whole envelope, so changing the serializer
    /// options changes every stored fingerprint. The serialized bytes are zeroed after hashing.
    /// </summary>
    private static string Fingerprint(EntitlementEnvelope envelope)
    { var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, Json); try { return Base64Url.Encode(SHA256.HashData(bytes)); } finally { CryptographicOperations.ZeroMemory(bytes); } }
    /// <summary>
    /// An empty argument list would throw. Every call here passes three values.
    /// </summary>
    private static DateTimeOffset Max(params DateTimeOffset[] values) => values.Max();
    private sealed record Evaluation(bool Valid, EntitlementSnapshot Snapshot);

    public void Dispose() { }
}
