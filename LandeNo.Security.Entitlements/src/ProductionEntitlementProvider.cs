/*
 * Keeps a signed entitlement token and a rollback checkpoint in step, so that the local licence
 * state resists clock rewinds and the replay of older tokens. Online calls open the device proof
 * key, enroll the device against a fresh server challenge and send a request. Every reply, and
 * every response handed in from outside, then goes through ProcessResponseAsync. That method
 * validates the token, writes the checkpoint first and the cache second. GetCurrentAsync later
 * accepts the cached token only while the checkpoint still matches its kind, subject, sequence and
 * fingerprint.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

public sealed partial class ProductionEntitlementProvider : IEntitlementProvider, IActivationService, IDisposable
{
    /// <summary>
    /// Web defaults both parse claim payloads and serialize envelopes for Fingerprint, so changing
    /// these options changes every fingerprint and makes existing checkpoints mismatch.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILicensingApiClient _api;
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly IDeviceProofKeyProvider _keyProvider;
    private readonly IEntitlementCache _cache;
    /// <summary>
    /// Holds the checkpoint: the highest accepted sequence, its token fingerprint and the latest
    /// trusted time seen.
    /// </summary>
    private readonly IEntitlementRollbackStore _rollbackStore;
    private readonly ITrustKeyStore _keyStore;
    private readonly TimeProvider _clock;
    private readonly string _productId;
    private readonly string _expectedIssuer;
    private readonly string _requiredCapability;

    public ProductionEntitlementProvider(ILicensingApiClient api, IDeviceIdentityProvider identityProvider,
        IDeviceProofKeyProvider keyProvider, IEntitlementCache cache, ITrustKeyStore keyStore,
        IEntitlementRollbackStore rollbackStore, string applicationId = ProductionLicensingConstants.ProductId, TimeProvider? clock = null,
        string expectedIssuer = ProductionLicensingConstants.ExpectedIssuer, string requiredCapability = ProductionLicensingConstants.CommercialPdfCapability)
    {
        _api = api; _identityProvider = identityProvider; _keyProvider = keyProvider; _cache = cache; _rollbackStore = rollbackStore; _keyStore = keyStore;
        // The application id is stored as the product id used for keys, identity, challenges and
        // enrollment; a missing clock falls back to system time.
        _productId = applicationId; _clock = clock ?? TimeProvider.System;
        _expectedIssuer = expectedIssuer; _requiredCapability = requiredCapability;
    }

    public async Task<EntitlementSnapshot> GetCurrentAsync(CancellationToken cancellationToken)
    {
        // With nothing cached, the device has no licence yet and the snapshot reports that no
        // trial has started.
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (cached is null) return Snapshot(EntitlementLifecycleState.Unlicensed, null, null, _clock.GetUtcNow(), "TRIAL_NOT_STARTED");
        var floor = await _rollbackStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var claims = ParseClaims(cached.Envelope);
        // The checkpoint must describe exactly this cached token: schema 1, same kind, same
        // subject, the same sequence and the same fingerprint. A missing checkpoint or unreadable
        // claims count as a mismatch too.
        var forgedFloor = floor is null || claims is null || floor.SchemaVersion != 1
            || floor.Kind != claims.Kind || !FixedText(floor.AuthoritySubject, claims.SubjectId)
            || floor.HighestSequence != cached.Envelope.Sequence || !FixedText(floor.TokenFingerprint, Fingerprint(cached.Envelope));
        if (forgedFloor) return Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, _clock.GetUtcNow(), "ENTITLEMENT_ROLLBACK_FLOOR_MISMATCH");
        var observed = _clock.GetUtcNow();
        // The trusted time never moves backwards: it is the latest of the current clock, the
        // cache's last observation and the checkpoint's highest time.
        var trusted = Max(observed, cached.LastObservedUtc, floor!.HighestObservedUtc);
        // The stored sequence itself is passed here, where ProcessResponseAsync passes one above
        // it.
        var evaluation = await EvaluateAsync(cached.Envelope, trusted, floor.HighestSequence, cancellationToken).ConfigureAwait(false);
        // The checkpoint is written before the cache. If the cache write fails, the checkpoint is
        // still ahead, and the call reports a write failure instead of a stale time.
        if (trusted > cached.LastObservedUtc)
        {
            var updatedFloor = floor with { HighestObservedUtc = trusted };
            var persisted = await _rollbackStore.SaveAsync(updatedFloor, cancellationToken).ConfigureAwait(false);
            if (persisted) persisted = await _cache.SaveAsync(cached with { LastObservedUtc = trusted }, cancellationToken).ConfigureAwait(false);
            if (!persisted)
                return Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, trusted, "ENTITLEMENT_CLOCK_FLOOR_WRITE_FAILED");
        }
        return evaluation.Snapshot with
        {
            MaterialClockRollbackDetected = observed < Max(cached.LastObservedUtc, floor!.HighestObservedUtc).AddMinutes(-5)
        };
    }

    /// <summary>
    /// Trial and activation requests both enroll the device through a fresh challenge, inside
    /// ExecuteOnlineAsync.
    /// </summary>
    public Task<ActivationResult> StartTrialAsync(CancellationToken cancellationToken) => ExecuteOnlineAsync(async (device, token) =>
        await _api.ResolveTrialAsync(new TrialResolveRequest(2, await EnrollAsync(device, token).ConfigureAwait(false)), token).ConfigureAwait(false), cancellationToken);

    public Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken) => ExecuteOnlineAsync(async (device, token) =>
        await _api.ActivateAsync(new LicenseActivateRequest(2, await EnrollAsync(device, token).ConfigureAwait(false), request.LicenseKey, false), token).ConfigureAwait(false), cancellationToken);

    public async Task<ActivationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The current token id and sequence go to the server; with no cache or unreadable claims
        // they are null and 0.
        var claims = cached is null ? null : ParseClaims(cached.Envelope);
        return await ExecuteOnlineAsync(async (device, token) => await _api.RefreshAsync(
            new EntitlementRefreshRequest(2,
                await EnrollAsync(device, token).ConfigureAwait(false),
                claims?.TokenId, claims?.Sequence ?? 0), token).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Responses obtained by other means pass the same validation and persistence as direct online
    /// replies.
    /// </summary>
    public Task<ActivationResult> AcceptResponseAsync(LicensingResponse response, CancellationToken cancellationToken) => ProcessResponseAsync(response, cancellationToken);

    private async Task<ActivationResult> ExecuteOnlineAsync(Func<IDeviceProofKey, CancellationToken, Task<LicensingResponse>> action, CancellationToken cancellationToken)
    {
        try
        {
            // A proof key is opened or created per call and disposed when the call ends.
            using var key = await _keyProvider.OpenOrCreateAsync(_productId, cancellationToken).ConfigureAwait(false);
            var response = await action(key, cancellationToken).ConfigureAwait(false);
            return await ProcessResponseAsync(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // CancellationToken.None lets the fallback snapshot load even when the failure came
            // from cancellation.
            var current = await GetCurrentAsync(CancellationToken.None).ConfigureAwait(false);
            return new ActivationResult(exception is LicensingRateLimitException ? ActivationResultCode.RateLimited : ActivationResultCode.OfflineNoEntitlement, current, exception is LicensingRateLimitException ? "LICENSING_RATE_LIMITED" : "LICENSING_SERVICE_UNAVAILABLE");
        }
    }

    private async Task<ActivationResult> ProcessResponseAsync(LicensingResponse response, CancellationToken cancellationToken)
    {
        if (response.Entitlement is null)
        {
            // A reply without a token changes nothing locally; it reports the mapped code together
            // with the existing state.
            var code = Map(response.Code);
            var current = await GetCurrentAsync(cancellationToken).ConfigureAwait(false);
            return new ActivationResult(code, current, response.DiagnosticCode);
        }

        try
        {
            var floor = await _rollbackStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var incoming = ParseClaims(response.Entitlement);
            if (incoming is null)
                return new ActivationResult(ActivationResultCode.ValidationFailed,
                    Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, response.ServerUtc, "ENTITLEMENT_MALFORMED"),
                    "ENTITLEMENT_MALFORMED");
            // Only a token of the same kind and subject must exceed the stored sequence; stored 41
            // requires 42. Another kind or subject starts again from 1. Checked arithmetic throws
            // on overflow instead of wrapping.
            var minimumSequence = floor?.Kind == incoming.Kind && FixedText(floor.AuthoritySubject, incoming.SubjectId)
                ? checked(floor.HighestSequence + 1) : 1;
            // A missing checkpoint contributes MinValue, so only the server time and the issue
            // time decide.
            var trustedOnlineUtc = Max(response.ServerUtc, incoming.IssuedUtc, floor?.HighestObservedUtc ?? DateTimeOffset.MinValue);
            var evaluated = await EvaluateAsync(response.Entitlement, trustedOnlineUtc, minimumSequence, cancellationToken).ConfigureAwait(false);
            if (!evaluated.Valid)
                return new ActivationResult(ActivationResultCode.ValidationFailed, evaluated.Snapshot, evaluated.Snapshot.DiagnosticCode);

            // If the checkpoint is saved but the cache write below fails, the old cached token no
            // longer matches the checkpoint, and GetCurrentAsync reports IntegrityFailed.
            var nextFloor = new EntitlementRollbackCheckpoint(1, incoming.Kind, incoming.SubjectId,
                response.Entitlement.Sequence, Fingerprint(response.Entitlement), trustedOnlineUtc);
            if (!await _rollbackStore.SaveAsync(nextFloor, cancellationToken).ConfigureAwait(false))
                return new ActivationResult(ActivationResultCode.ValidationFailed,
                    Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, trustedOnlineUtc, "ENTITLEMENT_ROLLBACK_FLOOR_WRITE_FAILED"),
                    "ENTITLEMENT_ROLLBACK_FLOOR_WRITE_FAILED");
            if (!await _cache.SaveAsync(new CachedEntitlement(1, response.Entitlement, trustedOnlineUtc), cancellationToken).ConfigureAwait(false))
                return new ActivationResult(ActivationResultCode.ValidationFailed,
                    Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, trustedOnlineUtc, "ENTITLEMENT_CACHE_WRITE_FAILED"),
                    "ENTITLEMENT_CACHE_WRITE_FAILED");

            // A server Success means a new activation; any other code that carries a token counts
            // as a refresh.
            return new ActivationResult(response.Code == LicensingResultCode.Success ? ActivationResultCode.Activated : ActivationResultCode.Refreshed,
                evaluated.Snapshot, response.DiagnosticCode);
        }
        catch (IOException)
        {
            // Persistence I/O errors fall back to whatever state is still readable.
            var current = await GetCurrentAsync(CancellationToken.None).ConfigureAwait(false);
            return new ActivationResult(ActivationResultCode.ValidationFailed, current, "ENTITLEMENT_PERSISTENCE_FAILED");
        }
    }

    private async Task<DeviceEnrollment> EnrollAsync(IDeviceProofKey key, CancellationToken cancellationToken)
    {
        // Signs the canonical bytes of challenge id, nonce, product id and product-scoped subject
        // with the device key, then sends the public key, challenge id and base64url signature
        // together.
        var identity = await _identityProvider.GetAsync(_productId, cancellationToken).ConfigureAwait(false);
        var challenge = await _api.CreateChallengeAsync(new ChallengeRequest(2, _productId), cancellationToken).ConfigureAwait(false);
        var proof = LicensingProof.CanonicalBytes(challenge.ChallengeId, challenge.Nonce, _productId, identity.ProductScopedSubject);
        return new DeviceEnrollment(_productId, identity.ProductScopedSubject, key.PublicKeySpkiBase64Url,
            challenge.ChallengeId, Base64Url.Encode(key.Sign(proof)));
    }

    private EntitlementClaims? ParseClaims(EntitlementEnvelope envelope)
    {
        // The payload is base64url JSON; bad encoding or bad JSON yields null, and callers treat
        // null as malformed or mismatched.
        try { return JsonSerializer.Deserialize<EntitlementClaims>(Base64Url.Decode(envelope.PayloadBase64Url), Json); }
        catch (Exception exception) when (exception is FormatException or JsonException) { return null; }
    }

    private static EntitlementSnapshot Snapshot(EntitlementLifecycleState state, DateTimeOffset? start, DateTimeOffset? end, DateTimeOffset now, string? code)
    {
        // Remaining days apply only to active trials or licences with an end date: ceiling of the
        // days left, held to 1 through 7. Ending in 2.3 days gives 3; ending in 10 gives 7.
        var days = state is EntitlementLifecycleState.LicenseActive or EntitlementLifecycleState.TrialActive && end is not null
            ? Math.Clamp((int)Math.Ceiling((end.Value - now).TotalDays), 1, 7)
            : 0;
        // Every snapshot built here sets the rollback flag to false and the integrity flag only
        // for IntegrityFailed; GetCurrentAsync sets the rollback flag afterwards.
        return new EntitlementSnapshot(state, start, end, now, days, false, state == EntitlementLifecycleState.IntegrityFailed, code);
    }

    private static bool FixedText(string left, string right)
    {
        // Compares the UTF-8 bytes in time independent of where they differ; unequal lengths
        // return false before the byte comparison.
        var l = System.Text.Encoding.UTF8.GetBytes(left);
        var r = System.Text.Encoding.UTF8.GetBytes(right);
        return l.Length == r.Length && CryptographicOperations.FixedTimeEquals(l, r);
    }

    private static ActivationResultCode Map(LicensingResultCode code) => code switch
    {
        LicensingResultCode.ServiceUnavailable => ActivationResultCode.OfflineNoEntitlement,
        LicensingResultCode.RateLimited => ActivationResultCode.RateLimited,
        LicensingResultCode.ServerError => ActivationResultCode.ValidationFailed,
        // A response that carries no entitlement refreshed nothing, whatever its code.
        _ => ActivationResultCode.Rejected
    };

    private static string Fingerprint(EntitlementEnvelope envelope)
    {
        // The SHA-256 of the whole serialized envelope, base64url encoded; the serialized buffer
        // is zeroed once hashed.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        try { return Base64Url.Encode(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Every caller passes three values, so the sequence is never empty.
    /// </summary>
    private static DateTimeOffset Max(params DateTimeOffset[] values) => values.Max();
    /// <summary>
    /// No resource is held; the injected services are not disposed here.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Pairs the validity verdict with the snapshot to report.
    /// </summary>
    private sealed record Evaluation(bool Valid, EntitlementSnapshot Snapshot);
}

/// <summary>
/// Network guard for the public desktop product.
/// </summary>
public sealed class DisabledDirectLicensingApiClient : ILicensingApiClient
{
    /// <summary>
    /// Each call returns a faulted task carrying HttpRequestException. CreateChallengeAsync is the
    /// first call awaited, so ExecuteOnlineAsync fails there, catches the exception and reports
    /// OfflineNoEntitlement with the local state.
    /// </summary>
    private static Task<T> Disabled<T>() => Task.FromException<T>(new HttpRequestException("Direct licensing routes are disabled for the public desktop client."));
    public Task<ChallengeResponse> CreateChallengeAsync(ChallengeRequest request, CancellationToken cancellationToken) => Disabled<ChallengeResponse>();
    public Task<LicensingResponse> ResolveTrialAsync(TrialResolveRequest request, CancellationToken cancellationToken) => Disabled<LicensingResponse>();
    public Task<LicensingResponse> RefreshAsync(EntitlementRefreshRequest request, CancellationToken cancellationToken) => Disabled<LicensingResponse>();
    public Task<LicensingResponse> ActivateAsync(LicenseActivateRequest request, CancellationToken cancellationToken) => Disabled<LicensingResponse>();
    public Task<LicensingResponse> DeactivateAsync(DeviceDeactivateRequest request, CancellationToken cancellationToken) => Disabled<LicensingResponse>();
    public Task<LicensingResponse> StatusAsync(EntitlementStatusRequest request, CancellationToken cancellationToken) => Disabled<LicensingResponse>();
}
