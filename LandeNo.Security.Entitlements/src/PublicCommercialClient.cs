/*
 * Talks to a payment service and a licensing service for one device. It opens purchase sessions by
 * signing a server challenge with the device key, creates and polls a single pending order, claims
 * and restores entitlements, and keeps the session, order and recovery code in a state store
 * between calls. Most public operations hold one semaphore, load the stored state, and ensure a
 * session with more than 30 seconds left, creating or resuming one as needed. They then send a
 * request signed over a canonical hash of its data, check the response's protocol version and
 * identifiers, and save the new state. Server error codes become PublicCommercialErrorCode values,
 * and transport failures become NetworkUnavailable.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

/// <summary>Public purchase/trial/entitlement client. Sessions are device-bound and requests are signed with the device key.</summary>
public sealed class PublicCommercialClient : IPublicPurchaseStatusPort, IDisposable
{
    /// <summary>
    /// Sent in every request body and required back on orders, statuses and claims; any other value
    /// in those responses is a ProtocolError.
    /// </summary>
    private const int ProtocolVersion = 1;
    /// <summary>
    /// Scopes the device key and identity lookups, is sent with every request, and is part of both
    /// signed byte layouts, so changing it changes every signature.
    /// </summary>
    private const string ProductId = "landeno.pdf-master";
    /// <summary>
    /// Web defaults plus relaxed escaping, which leaves non-ASCII characters unescaped;
    /// CanonicalJson uses the same encoder so the hashed bytes follow the same escaping rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpClient _payment;
    private readonly HttpClient _licensing;
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly IDeviceProofKeyProvider _keyProvider;
    private readonly IPublicCommercialStateStore _stateStore;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Admits one caller at a time, because each guarded operation loads the stored state, changes
    /// it and saves it back; overlapping calls could otherwise overwrite each other's session or
    /// order.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    public PublicCommercialClient(HttpClient payment, HttpClient licensing, IDeviceIdentityProvider identityProvider, IDeviceProofKeyProvider keyProvider, IPublicCommercialStateStore stateStore, TimeProvider? clock = null)
    {
        _payment = payment;
        _licensing = licensing;
        _identityProvider = identityProvider;
        _keyProvider = keyProvider;
        _stateStore = stateStore;
        // Without a clock the system clock is used; it drives the 30-second expiry margin, request
        // timestamps and UpdatedUtc values.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Reads the store directly without taking the mutex, so it can run while another operation is
    /// in progress.
    /// </summary>
    public Task<PublicCommercialState?> LoadStateAsync(CancellationToken cancellationToken) => _stateStore.LoadAsync(cancellationToken);

    /// <summary>
    /// The three entitlement calls share one flow and differ only in route and action label. The
    /// label is part of the signed bytes, so each route's signature covers a different string.
    /// </summary>
    public async Task<LicensingResponse> ResolveTrialAsync(CancellationToken cancellationToken) =>
        await ResolveEntitlementAsync("resolve-trial", "api/v1/public/trials/resolve", cancellationToken).ConfigureAwait(false);

    public async Task<LicensingResponse> RefreshEntitlementAsync(CancellationToken cancellationToken) =>
        await ResolveEntitlementAsync("refresh-entitlement", "api/v1/public/entitlements/refresh", cancellationToken).ConfigureAwait(false);

    public async Task<LicensingResponse> GetEntitlementStatusAsync(CancellationToken cancellationToken) =>
        await ResolveEntitlementAsync("entitlement-status", "api/v1/public/entitlements/status", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns the current pending order if the server still considers it open; otherwise starts a
    /// new order on a valid session and persists it before returning.
    /// </summary>
    public async Task<PublicOrder> CreateOrderAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A stored order keeps its session and is resumed if that session is near expiry; with
            // no order, any valid session bound to the current device key is reused or replaced.
            state = state?.Order is null
                ? await EnsureSessionAsync(cancellationToken).ConfigureAwait(false)
                : await EnsureOrderSessionAsync(state, cancellationToken).ConfigureAwait(false);
            if (state.Order is not null)
            {
                using var statusKey = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
                var current = await PostAuthenticatedAsync<PublicOrderStatus>(_payment, "api/v1/public/purchase/orders/status", "order-status", state.Session!, statusKey, new Dictionary<string, object?> { ["orderId"] = state.Order.OrderId }, cancellationToken).ConfigureAwait(false);
                // The status must echo the same order id under the same protocol version before
                // its payment state is trusted.
                if (current.ProtocolVersion != ProtocolVersion || !string.Equals(current.OrderId, state.Order.OrderId, StringComparison.Ordinal))
                {
                    throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "STATUS_ORDER_IDENTITY_INVALID");
                }

                // These four states end the order, so it is dropped and a new session is opened
                // before a new order is created. Any other state, including an unknown string,
                // returns the stored order unchanged.
                if (current.PaymentState is "Closed" or "Expired" or "Failed" or "Cancelled")
                {
                    state = await CreateFreshSessionAsync(state with { Order = null }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    return state.Order;
                }
            }

            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            var data = new Dictionary<string, object?>();
            PublicOrder order;
            // An INVALID_DEVICE_PROOF answer maps to ChallengeRejected; the request is then
            // retried exactly once on a freshly created session. Any other error, or a second
            // rejection, propagates.
            try
            {
                order = await PostAuthenticatedAsync<PublicOrder>(_payment, "api/v1/public/purchase/orders", "create-order", state.Session!, key, data, cancellationToken).ConfigureAwait(false);
            }
            catch (PublicCommercialException ex) when (ex.Code == PublicCommercialErrorCode.ChallengeRejected)
            {
                state = await CreateFreshSessionAsync(state, cancellationToken).ConfigureAwait(false);
                using var retryKey = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
                order = await PostAuthenticatedAsync<PublicOrder>(_payment, "api/v1/public/purchase/orders", "create-order", state.Session!, retryKey, data, cancellationToken).ConfigureAwait(false);
            }
            // The new order must carry a non-blank id and code URL, and exactly the amount and
            // currency of the session it was created under.
            if (order.ProtocolVersion != ProtocolVersion || string.IsNullOrWhiteSpace(order.OrderId) || order.Price.AmountFen != state.Session!.Price.AmountFen || !string.Equals(order.Price.Currency, state.Session.Price.Currency, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(order.CodeUrl))
            {
                throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "ORDER_IDENTITY_INVALID");
            }

            // Persisting the order makes later calls to this method, GetOrderStatusAsync,
            // ClaimAsync and ClosePendingOrderAsync work on it; if saving fails, the order is not
            // returned.
            state = state with { Order = order, UpdatedUtc = _clock.GetUtcNow() };
            await SaveRequiredAsync(state, cancellationToken).ConfigureAwait(false);
            return order;
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Queries the server for the stored order's status without changing the stored state; the
    /// returned status is not saved.
    /// </summary>
    public async Task<PublicOrderStatus> GetOrderStatusAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Both an order and its session are required; a missing order is reported as
            // PENDING_ORDER_NOT_FOUND rather than creating one.
            if (state?.Order is null || state.Session is null) throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "PENDING_ORDER_NOT_FOUND");
            state = await EnsureOrderSessionAsync(state, cancellationToken).ConfigureAwait(false);
            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            var status = await PostAuthenticatedAsync<PublicOrderStatus>(_payment, "api/v1/public/purchase/orders/status", "order-status", state.Session, key, new Dictionary<string, object?> { ["orderId"] = state.Order.OrderId }, cancellationToken).ConfigureAwait(false);
            if (status.ProtocolVersion != ProtocolVersion || !string.Equals(status.OrderId, state.Order.OrderId, StringComparison.Ordinal))
            {
                throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "STATUS_ORDER_IDENTITY_INVALID");
            }

            return status;
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Claims the entitlement for the stored order via the licensing service and stores the
    /// recovery code it returns. The order remains in state afterwards.
    /// </summary>
    public async Task<PublicEntitlementClaim> ClaimAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (state?.Order is null || state.Session is null) throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "PENDING_ORDER_NOT_FOUND");
            state = await EnsureOrderSessionAsync(state, cancellationToken).ConfigureAwait(false);
            var identity = await _identityProvider.GetAsync(ProductId, cancellationToken).ConfigureAwait(false);
            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            var claim = await PostAuthenticatedAsync<PublicEntitlementClaim>(_licensing, "api/v1/public/entitlements/claim", "claim-entitlement", state.Session, key,
                new Dictionary<string, object?> { ["orderId"] = state.Order.OrderId, ["productScopedSubject"] = identity.ProductScopedSubject }, cancellationToken).ConfigureAwait(false);
            // A claim is rejected unless it names the same order and includes a non-blank recovery
            // code.
            if (claim.ProtocolVersion != ProtocolVersion || !string.Equals(claim.OrderId, state.Order.OrderId, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(claim.RecoveryCode))
            {
                throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "CLAIM_ORDER_IDENTITY_INVALID");
            }

            state = state with { RecoveryCode = claim.RecoveryCode, UpdatedUtc = _clock.GetUtcNow() };
            await SaveRequiredAsync(state, cancellationToken).ConfigureAwait(false);
            return claim;
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Restores an entitlement with a recovery code using a one-off challenge signature from the
    /// licensing service instead of a purchase session; any stored session and order are kept.
    /// </summary>
    public async Task<PublicEntitlementRestore> RestoreAsync(string recoveryCode, bool recoverOrTransfer, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(recoveryCode))
        {
            // A blank or whitespace-only code fails here, before any identity or key lookup or
            // network call.
            throw new PublicCommercialException(PublicCommercialErrorCode.InvalidRecoveryCode, "RECOVERY_CODE_REQUIRED");
        }

        var identity = await _identityProvider.GetAsync(ProductId, cancellationToken).ConfigureAwait(false);
        using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
        var challenge = await PostAsync<PublicChallengeResponse>(_licensing, "api/v1/public/licensing/challenges", BaseRequest(), cancellationToken).ConfigureAwait(false);
        var bytes = ChallengeBytes(challenge, identity.ProductScopedSubject, key.PublicKeySpkiBase64Url);
        var signature = Base64Url.Encode(key.Sign(bytes));
        var data = new Dictionary<string, object?>
        { ["protocolVersion"] = ProtocolVersion, ["productId"] = ProductId, ["challengeId"] = challenge.ChallengeId, ["productScopedSubject"] = identity.ProductScopedSubject, ["devicePublicKeySpki"] = key.PublicKeySpkiBase64Url, ["challengeSignature"] = signature, ["recoveryCode"] = recoveryCode.Trim(), ["recoverOrTransfer"] = recoverOrTransfer };
        var restored = await PostAsync<PublicEntitlementRestore>(_licensing, "api/v1/public/entitlements/restore", data, cancellationToken).ConfigureAwait(false);
        // With nothing stored, a new state holding only the recovery code is created; otherwise
        // the existing state just gains the code.
        var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false) ?? new PublicCommercialState(ProtocolVersion, null, null, null, _clock.GetUtcNow(), null);
        await SaveRequiredAsync(state with { RecoveryCode = recoveryCode.Trim(), UpdatedUtc = _clock.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
        return restored;
    }

    /// <summary>
    /// Does nothing without a stored order and session. Otherwise it asks the payment service to
    /// close the order and then deletes the whole stored state, including any session and recovery
    /// code.
    /// </summary>
    public async Task ClosePendingOrderAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (state?.Order is null || state.Session is null) return;
            state = await EnsureOrderSessionAsync(state, cancellationToken).ConfigureAwait(false);
            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            await PostAuthenticatedAsync<JsonElement>(_payment, "api/v1/public/purchase/orders/close", "close-order", state.Session, key, new Dictionary<string, object?> { ["orderId"] = state.Order.OrderId }, cancellationToken).ConfigureAwait(false);
            // Deletion runs only after the close request succeeds; a failed close throws and
            // leaves the state in place.
            await _stateStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Always goes through EnsureSessionAsync, so a session is opened or renewed first if needed,
    /// and the signed data carries the device's product-scoped subject.
    /// </summary>
    private async Task<LicensingResponse> ResolveEntitlementAsync(string action, string route, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
            var identity = await _identityProvider.GetAsync(ProductId, cancellationToken).ConfigureAwait(false);
            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            return await PostAuthenticatedAsync<LicensingResponse>(_licensing, route, action, state.Session!, key,
                new Dictionary<string, object?> { ["productScopedSubject"] = identity.ProductScopedSubject }, cancellationToken).ConfigureAwait(false);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Reuses the stored session only if it expires more than 30 seconds from now. Example: a
    /// session ending 20 seconds from now fails the check and a new one is created.
    /// </summary>
    private async Task<PublicCommercialState> EnsureSessionAsync(CancellationToken cancellationToken)
    {
        var state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false) ?? new PublicCommercialState(ProtocolVersion, null, null, null, _clock.GetUtcNow(), null);
        if (state.Session is { } session && session.ExpiresUtc > _clock.GetUtcNow().AddSeconds(30))
        {
            // With an order pending, the session is kept without checking the device key, because
            // the order is tied to that session.
            if (state.Order is not null) return state;
            using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
            // Without an order, the session must have been created with the current device key; a
            // changed key thumbprint forces a fresh session.
            if (string.Equals(state.SessionDeviceThumbprintSha256Base64Url, key.ThumbprintSha256Base64Url, StringComparison.Ordinal)) return state;
        }

        return await CreateFreshSessionAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the order's session if it has more than 30 seconds left. Otherwise it opens a new
    /// session and asks the payment service to move the order onto it, proving ownership with the
    /// old session's id and token.
    /// </summary>
    private async Task<PublicCommercialState> EnsureOrderSessionAsync(PublicCommercialState state, CancellationToken cancellationToken)
    {
        if (state.Session is { } session && session.ExpiresUtc > _clock.GetUtcNow().AddSeconds(30)) return state;
        var previous = state.Session ?? throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "PURCHASE_SESSION_NOT_FOUND");
        // The new session is already saved by the time the resume request is sent.
        var fresh = await CreateFreshSessionAsync(state, cancellationToken).ConfigureAwait(false);
        using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
        await PostAuthenticatedAsync<JsonElement>(_payment, "api/v1/public/purchase/sessions/resume", "resume-order", fresh.Session!, key,
            new Dictionary<string, object?> { ["previousSessionId"] = previous.SessionId, ["previousSessionToken"] = previous.SessionToken, ["orderId"] = state.Order!.OrderId }, cancellationToken).ConfigureAwait(false);
        return fresh;
    }

    /// <summary>
    /// Opens a purchase session: fetch a challenge, sign it with the device key, exchange it for a
    /// session, check the session's product and price, and save it with the key's thumbprint. Order
    /// and recovery code carry over from the given state.
    /// </summary>
    private async Task<PublicCommercialState> CreateFreshSessionAsync(PublicCommercialState state, CancellationToken cancellationToken)
    {
        var identity = await _identityProvider.GetAsync(ProductId, cancellationToken).ConfigureAwait(false);
        using var key = await _keyProvider.OpenOrCreateAsync(ProductId, cancellationToken).ConfigureAwait(false);
        var challenge = await PostAsync<PublicChallengeResponse>(_payment, "api/v1/public/purchase/challenges", BaseRequest(), cancellationToken).ConfigureAwait(false);
        var signature = Base64Url.Encode(key.Sign(ChallengeBytes(challenge, identity.ProductScopedSubject, key.PublicKeySpkiBase64Url)));
        var data = new Dictionary<string, object?>
        { ["protocolVersion"] = ProtocolVersion, ["productId"] = ProductId, ["challengeId"] = challenge.ChallengeId, ["productScopedSubject"] = identity.ProductScopedSubject, ["devicePublicKeySpki"] = key.PublicKeySpkiBase64Url, ["challengeSignature"] = signature };
        var session = await PostAsync<PublicPurchaseSession>(_payment, "api/v1/public/purchase/sessions", data, cancellationToken).ConfigureAwait(false);
        // The session must name this product and carry exactly this amount and currency; otherwise
        // nothing is saved and a ProtocolError is thrown.
        if (session.ProductId != ProductId || session.Price.AmountFen != 1990 || session.Price.Currency != "CNY") throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "SERVER_PRICE_IDENTITY_INVALID");
        var updated = state with { Session = session, SessionDeviceThumbprintSha256Base64Url = key.ThumbprintSha256Base64Url, UpdatedUtc = _clock.GetUtcNow() };
        await SaveRequiredAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    private static Dictionary<string, object?> BaseRequest() => new() { ["protocolVersion"] = ProtocolVersion, ["productId"] = ProductId };

    /// <summary>
    /// Wraps data in the session envelope. The device signs action, session id, a fresh nonce, the
    /// timestamp and a hash of the canonical data; the session token is sent but not signed.
    /// </summary>
    private async Task<T> PostAuthenticatedAsync<T>(HttpClient client, string route, string action, PublicPurchaseSession session, IDeviceProofKey key,
        Dictionary<string, object?> data, CancellationToken cancellationToken)
    {
        // 18 fresh random bytes per request make each signed string unique even when two requests
        // share the same timestamp.
        var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(18));
        // The round-trip format is used both in the signed bytes and in the body, so the server
        // can rebuild the exact string it checks.
        var requestUtc = _clock.GetUtcNow().ToUniversalTime().ToString("O");
        var signedData = RequestBytes(action, session.SessionId, nonce, requestUtc, data);
        var request = new Dictionary<string, object?>
        { ["protocolVersion"] = ProtocolVersion, ["productId"] = ProductId, ["sessionId"] = session.SessionId, ["sessionToken"] = session.SessionToken, ["requestNonce"] = nonce, ["requestUtc"] = requestUtc, ["deviceSignature"] = Base64Url.Encode(key.Sign(signedData)), ["data"] = data };
        return await PostAsync<T>(client, route, request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts JSON and reads a typed reply. Non-success statuses become mapped
    /// PublicCommercialExceptions, and an empty or null body is a ProtocolError.
    /// </summary>
    private static async Task<T> PostAsync<T>(HttpClient client, string route, object request, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.PostAsJsonAsync(route, request, Json, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var code = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                throw new PublicCommercialException(MapError(code, response.StatusCode), code);
            }
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
                ?? throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "EMPTY_RESPONSE");
        }
        catch (PublicCommercialException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Covers failed connections, timeouts and caller cancellation, all reported as
            // NetworkUnavailable with the original exception attached.
            throw new PublicCommercialException(PublicCommercialErrorCode.NetworkUnavailable, "NETWORK_UNAVAILABLE", ex);
        }
    }

    /// <summary>
    /// Yields the body's errorCode string, or SERVER_ERROR when the body isn't JSON, isn't an
    /// object, lacks the property, or holds null or a non-string there.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json, token).ConfigureAwait(false);
            return body.TryGetProperty("errorCode", out var error) ? error.GetString() ?? "SERVER_ERROR" : "SERVER_ERROR";
        }
        catch { return "SERVER_ERROR"; }
    }

    /// <summary>
    /// Known server codes map directly. Unknown codes fall back to the HTTP status: a 503 with
    /// SERVER_ERROR gives ServiceUnavailable, while a 400 with any unknown code gives
    /// ProtocolError.
    /// </summary>
    private static PublicCommercialErrorCode MapError(string code, HttpStatusCode status) => code switch
    {
        "PAYMENT_NOT_ENABLED" => PublicCommercialErrorCode.PaymentNotEnabled,
        "INVALID_OR_EXPIRED_SESSION" or "INVALID_PREVIOUS_SESSION" => PublicCommercialErrorCode.SessionInvalid,
        "RATE_LIMITED" => PublicCommercialErrorCode.RateLimited,
        "ORDER_NOT_OWNED" => PublicCommercialErrorCode.OrderNotOwned,
        "ENTITLEMENT_NOT_ISSUED" => PublicCommercialErrorCode.NotAuthorized,
        "ACTIVATION_LIMIT_REACHED" => PublicCommercialErrorCode.ActivationLimitReached,
        "INVALID_RECOVERY_CODE" => PublicCommercialErrorCode.InvalidRecoveryCode,
        "INVALID_DEVICE_PROOF" => PublicCommercialErrorCode.ChallengeRejected,
        _ when status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout => PublicCommercialErrorCode.ServiceUnavailable,
        _ => PublicCommercialErrorCode.ProtocolError
    };

    /// <summary>
    /// Treats a false result from the store as a failure, so callers never return a result the
    /// store did not record.
    /// </summary>
    private async Task SaveRequiredAsync(PublicCommercialState state, CancellationToken cancellationToken)
    {
        if (!await _stateStore.SaveAsync(state, cancellationToken).ConfigureAwait(false))
        {
            throw new PublicCommercialException(PublicCommercialErrorCode.ProtocolError, "PROTECTED_STATE_WRITE_FAILED");
        }
    }

    /// <summary>
    /// Joins a fixed label, the challenge id and nonce, product id, subject and public key with
    /// newlines, and UTF-8 encodes them; purchase sessions and restores sign this same layout.
    /// </summary>
    internal static byte[] ChallengeBytes(PublicChallengeResponse challenge, string subject, string spki) => System.Text.Encoding.UTF8.GetBytes(string.Join('\n',
        "landeno-public-session-v1", challenge.ChallengeId, challenge.Nonce, ProductId, subject, spki));

    /// <summary>
    /// The body hash is lowercase hex of SHA-256 over the canonical data, 64 characters, so the
    /// signature covers the data without embedding it.
    /// </summary>
    internal static byte[] RequestBytes(string action, string sessionId, string nonce, string requestUtc, IReadOnlyDictionary<string, object?> data)
    {
        var canonicalData = CanonicalJson(data);
        var bodyHash = Convert.ToHexString(SHA256.HashData(canonicalData)).ToLowerInvariant();
        return System.Text.Encoding.UTF8.GetBytes(string.Join('\n', "landeno-public-request-v1", action, sessionId, nonce, requestUtc, bodyHash));
    }

    /// <summary>
    /// Serializes first to a JsonElement so every value type is reduced to plain JSON, then
    /// rewrites it with sorted keys and no whitespace.
    /// </summary>
    internal static byte[] CanonicalJson(IReadOnlyDictionary<string, object?> data)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            // The writer is disposed at the end of this block, which flushes its buffered output
            // before the stream is read.
            WriteCanonical(writer, JsonSerializer.SerializeToElement(data, Json));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Objects get their properties sorted by ordinal name at every depth, arrays keep their order,
    /// and scalars are written as they are. Example: {"b":1,"a":[true,"x"]} becomes
    /// {"a":[true,"x"],"b":1}.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Disposes both HttpClients along with the mutex, so this instance owns the clients passed to
    /// its constructor.
    /// </summary>
    public void Dispose()
    {
        _mutex.Dispose();
        _payment.Dispose();
        _licensing.Dispose();
    }
}
