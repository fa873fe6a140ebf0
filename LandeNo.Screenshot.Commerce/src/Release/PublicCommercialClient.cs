/*
 * Runs the public purchase and licensing flow against two HTTP services: it opens signed purchase
 * sessions, creates and watches a payment order, claims or restores an entitlement with a recovery
 * code, and closes a pending order. Session, order and recovery code are kept in one persisted
 * state record that most operations load, change with record `with` copies and save back. Each
 * authenticated call signs a message tied to the session, a fresh nonce, the time and a hash of
 * its data with the device proof key. Public operations that touch that state wait on one
 * semaphore so that two calls cannot overwrite each other's saves.
 */
using System.Net;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using LandeNo.Screenshot.Commerce;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
namespace LandeNo.Screenshot.Commerce.Release;
/// <summary>
/// Takes ownership of both HttpClient instances passed to the constructor, because Dispose disposes
/// them along with the semaphore.
/// </summary>
public sealed class PublicCommercialClient : IPublicPurchaseStatusPort, IDisposable
{
    /// <summary>
    /// Web defaults camel-case the property names of typed objects and read them
    /// case-insensitively, but dictionary keys stay exactly as written; relaxed escaping leaves
    /// non-ASCII characters unescaped in the sent JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
    /// <summary>
    /// Sent in every request; order, status and claim responses are rejected unless they echo this
    /// same value.
    /// </summary>
    private const int ProtocolVersion=1;
    private readonly HttpClient _payment, _licensing; private readonly IDeviceIdentityProvider _identityProvider; private readonly IDeviceProofKeyProvider _keyProvider; private readonly IPublicCommercialStateStore _stateStore; private readonly TimeProvider _clock; private readonly PurchaseMarket _market; private readonly string _paymentPrefix; private const string LicensingPrefix="api/v1/screenshot/public";
    /// <summary>
    /// A SemaphoreSlim with one slot is used instead of lock because the guarded code awaits, and a
    /// lock body cannot contain await.
    /// </summary>
    private readonly int _expectedAmountMinor; private readonly string _expectedCurrency,_expectedProvider; private readonly SemaphoreSlim _mutex=new(1,1);
    /// <summary>
    /// The market picks the payment route prefix, and the expected amount, currency and provider
    /// are later compared with every newly created session's price.
    /// </summary>
    public PublicCommercialClient(HttpClient payment,HttpClient licensing,IDeviceIdentityProvider identityProvider,IDeviceProofKeyProvider keyProvider,IPublicCommercialStateStore stateStore,PurchaseMarket market,int expectedAmountMinor,string expectedCurrency,string expectedProvider,TimeProvider? clock=null)
    {_payment=payment;_licensing=licensing;_identityProvider=identityProvider;_keyProvider=keyProvider;_stateStore=stateStore;_market=market;_expectedAmountMinor=expectedAmountMinor;_expectedCurrency=expectedCurrency;_expectedProvider=expectedProvider;_paymentPrefix=market==PurchaseMarket.Cn?"api/v1/screenshot/cn/public":"api/v1/screenshot/overseas/public";_clock=clock??TimeProvider.System;}
    private string PaymentRoute(string suffix)=>_paymentPrefix+"/"+suffix;
    private static string LicensingRoute(string suffix)=>LicensingPrefix+"/"+suffix;
    /// <summary>
    /// Sent as the market field in requests and compared with the market reported in a session's
    /// price.
    /// </summary>
    private string MarketCode=>_market==PurchaseMarket.Cn?"CN":"OVERSEAS";
    public Task<PublicCommercialState?> LoadStateAsync(CancellationToken cancellationToken)=>_stateStore.LoadAsync(cancellationToken);
    /// <summary>
    /// These three entitlement calls differ only in the action string, which is part of the signed
    /// message, and in the licensing route.
    /// </summary>
    public async Task<LicensingResponse> ResolveTrialAsync(CancellationToken cancellationToken)=>await ResolveEntitlementAsync("resolve-trial",LicensingRoute("trials/resolve"),cancellationToken).ConfigureAwait(false);
    public async Task<LicensingResponse> RefreshEntitlementAsync(CancellationToken cancellationToken)=>await ResolveEntitlementAsync("refresh-entitlement",LicensingRoute("entitlements/refresh"),cancellationToken).ConfigureAwait(false);
    public async Task<LicensingResponse> GetEntitlementStatusAsync(CancellationToken cancellationToken)=>await ResolveEntitlementAsync("entitlement-status",LicensingRoute("entitlements/status"),cancellationToken).ConfigureAwait(false);

    public async Task<PublicOrder> CreateOrderAsync(CancellationToken cancellationToken)
    {
        // The wait comes before the try so that Release in finally only runs after the slot was
        // actually acquired.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PublicCommercialState? pending=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A stored order keeps its session through EnsureOrderSessionAsync, which resumes the
            // order on a renewed session; with no order, any valid session bound to the current
            // key is reused or a new one is made.
            PublicCommercialState state=pending?.Order is null ? await EnsureSessionAsync(cancellationToken).ConfigureAwait(false) : await EnsureOrderSessionAsync(pending,cancellationToken).ConfigureAwait(false);
            if (state.Order is not null)
            {
                using IDeviceProofKey statusKey=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
                // An order already on record is checked with the server first, so a still-live
                // order is returned again rather than a second order being created.
                PublicOrderStatus status=await PostAuthenticatedAsync<PublicOrderStatus>(_payment,PaymentRoute("purchase/orders/status"),"order-status",state.Session!,statusKey,
                    new Dictionary<string,object?>{["orderId"]=state.Order.OrderId},cancellationToken).ConfigureAwait(false);
                if (status.ProtocolVersion!=ProtocolVersion || !string.Equals(status.OrderId,state.Order.OrderId,StringComparison.Ordinal))
                    throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"STATUS_ORDER_IDENTITY_INVALID");
                // Only these five payment states count as finished; any other value, including an
                // unknown one, returns the stored order unchanged. A finished order is dropped and
                // a new session is created before ordering again.
                if (status.PaymentState is "Closed" or "Expired" or "Failed" or "Cancelled" or "Refunded")
                    state=await CreateFreshSessionAsync(state with{Order=null},cancellationToken).ConfigureAwait(false);
                else return state.Order;
            }
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            // The market and provider go in the signed data, so they are covered by the request
            // hash.
            var data=new Dictionary<string,object?>{["market"]=MarketCode,["paymentProvider"]=_expectedProvider};
            PublicOrder order;
            // If the server rejects the device proof, a brand-new session is created from a fresh
            // challenge with the current key and the create request is sent once more; a second
            // rejection propagates to the caller.
            try{order=await PostAuthenticatedAsync<PublicOrder>(_payment,PaymentRoute("purchase/orders"),"create-order",state.Session!,key,data,cancellationToken).ConfigureAwait(false);}
            catch(PublicCommercialException error) when (error.Code==PublicCommercialErrorCode.DeviceProofRejected)
            {
                state=await CreateFreshSessionAsync(state,cancellationToken).ConfigureAwait(false);
                using IDeviceProofKey statusKey=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
                order=await PostAuthenticatedAsync<PublicOrder>(_payment,PaymentRoute("purchase/orders"),"create-order",state.Session!,statusKey,data,cancellationToken).ConfigureAwait(false);
            }
            // The new order must carry the exact price, currency, market and provider of the
            // session, which were checked against the constructor values when that session was
            // created, and it must include a payment code URL.
            if (order.ProtocolVersion!=ProtocolVersion
                || string.IsNullOrWhiteSpace(order.OrderId)
                || order.Price.AmountMinor!=state.Session!.Price.AmountMinor
                || !string.Equals(order.Price.Currency,state.Session.Price.Currency,StringComparison.Ordinal)
                || !string.Equals(order.Price.Market,state.Session.Price.Market,StringComparison.Ordinal)
                || !string.Equals(order.Price.PaymentProvider,state.Session.Price.PaymentProvider,StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(order.CodeUrl))
                throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"ORDER_IDENTITY_INVALID");
            // The order is saved before it is returned, so a later status, claim or close call
            // finds it in the store.
            state=state with{Order=order,UpdatedUtc=_clock.GetUtcNow()}; await SaveRequiredAsync(state,cancellationToken).ConfigureAwait(false);
            return order;
        }
        finally{_mutex.Release();}
    }


    public async Task<PublicOrderStatus> GetOrderStatusAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PublicCommercialState? pending=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Status can only be asked for an order that this client saved earlier, together with
            // its session.
            if (pending?.Order is null||pending.Session is null) throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"PENDING_ORDER_NOT_FOUND");
            PublicCommercialState state=await EnsureOrderSessionAsync(pending,cancellationToken).ConfigureAwait(false);
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            // EnsureOrderSessionAsync may have replaced the session, so the request is signed with
            // the returned state's session and not with the loaded one.
            var status=await PostAuthenticatedAsync<PublicOrderStatus>(_payment,PaymentRoute("purchase/orders/status"),"order-status",state.Session!,key,
                new(){["orderId"]=state.Order!.OrderId},cancellationToken).ConfigureAwait(false);
            if (status.ProtocolVersion!=ProtocolVersion
                || !string.Equals(status.OrderId,state.Order.OrderId,StringComparison.Ordinal))
                throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"STATUS_ORDER_IDENTITY_INVALID");
            return status;
        }
        finally{_mutex.Release();}
    }
    public async Task<PublicEntitlementClaim> ClaimAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PublicCommercialState? pending=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (pending?.Order is null||pending.Session is null) throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"PENDING_ORDER_NOT_FOUND");
            PublicCommercialState state=await EnsureOrderSessionAsync(pending,cancellationToken).ConfigureAwait(false);
            // The product-scoped subject goes in the signed data so the claim is tied to this
            // device identity.
            var identity=await _identityProvider.GetAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            var claim=await PostAuthenticatedAsync<PublicEntitlementClaim>(_licensing,LicensingRoute("entitlements/claim"),"claim-entitlement",state.Session!,key,
                new(){["orderId"]=state.Order!.OrderId,["productScopedSubject"]=identity.ProductScopedSubject},cancellationToken).ConfigureAwait(false);
            // A claim is accepted only if it refers to the stored order and carries a non-blank
            // recovery code.
            if (claim.ProtocolVersion!=ProtocolVersion
                || !string.Equals(claim.OrderId,state.Order.OrderId,StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(claim.RecoveryCode))
                throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"CLAIM_ORDER_IDENTITY_INVALID");
            // The recovery code is stored next to the order and session; ClosePendingOrderAsync
            // deletes the whole record, recovery code included.
            state=state with{RecoveryCode=claim.RecoveryCode,UpdatedUtc=_clock.GetUtcNow()}; await SaveRequiredAsync(state,cancellationToken).ConfigureAwait(false);
            return claim;
        }
        finally{_mutex.Release();}
    }
    public async Task<PublicEntitlementRestore> RestoreAsync(string recoveryCode,bool recoverOrTransfer,CancellationToken cancellationToken)
    {
        // A blank or whitespace-only code is refused before any network call; otherwise the code
        // is trimmed both when it is sent and when it is saved.
        if(string.IsNullOrWhiteSpace(recoveryCode)) throw new PublicCommercialException(PublicCommercialErrorCode.InvalidRecoveryCode,"RECOVERY_CODE_REQUIRED");
        var identity=await _identityProvider.GetAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
        using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
        // Restore needs no purchase session: it takes a one-off challenge from the licensing
        // service and proves the key directly, in the same way session creation does.
        var challenge=await PostAsync<PublicChallengeResponse>(_licensing,LicensingRoute("licensing/challenges"),BaseRequest(),cancellationToken).ConfigureAwait(false);
        string signature=Base64Url.Encode(key.Sign(ChallengeBytes(challenge,identity.ProductScopedSubject,key.PublicKeySpkiBase64Url)));
        var request=new Dictionary<string,object?>{["protocolVersion"]=ProtocolVersion,["productId"]="landeno.screenshot",["challengeId"]=challenge.ChallengeId,["productScopedSubject"]=identity.ProductScopedSubject,["devicePublicKeySpki"]=key.PublicKeySpkiBase64Url,["challengeSignature"]=signature,["recoveryCode"]=recoveryCode.Trim(),["recoverOrTransfer"]=recoverOrTransfer,["market"]=MarketCode,["paymentProvider"]=_expectedProvider};
        var restored=await PostAsync<PublicEntitlementRestore>(_licensing,LicensingRoute("entitlements/restore"),request,cancellationToken).ConfigureAwait(false);
        // With no stored state a new record is built; only the recovery code and update time
        // change, so any session or order already stored is kept.
        var state=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false)??new PublicCommercialState(ProtocolVersion,null,null,null,_clock.GetUtcNow(),null); await SaveRequiredAsync(state with{RecoveryCode=recoveryCode.Trim(),UpdatedUtc=_clock.GetUtcNow()},cancellationToken).ConfigureAwait(false);
        return restored;
    }
    public async Task ClosePendingOrderAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Having no pending order or session is treated as nothing to close, and the call
            // returns without error.
            if(current?.Order is null||current.Session is null) return;
            var state=await EnsureOrderSessionAsync(current,cancellationToken).ConfigureAwait(false);
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            await PostAuthenticatedAsync<JsonElement>(_payment,PaymentRoute("purchase/orders/close"),"close-order",state.Session!,key,
                new(){["orderId"]=state.Order!.OrderId},cancellationToken).ConfigureAwait(false);
            // Deletion runs only after the close request succeeded; if that request throws, the
            // stored order stays.
            await _stateStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
        }
        finally{_mutex.Release();}
    }
    private async Task<LicensingResponse> ResolveEntitlementAsync(string action,string route,CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        // EnsureSessionAsync may create and save a new session, which is why this read-only
        // looking call waits on the semaphore too.
        try{var state=await EnsureSessionAsync(cancellationToken).ConfigureAwait(false); var identity=await _identityProvider.GetAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            return await PostAuthenticatedAsync<LicensingResponse>(_licensing,route,action,state.Session!,key,new(){["productScopedSubject"]=identity.ProductScopedSubject},cancellationToken).ConfigureAwait(false);}
        finally{_mutex.Release();}
    }
    /// <summary>
    /// Reuse needs a session that stays valid for more than 30 more seconds. For example, with now
    /// at T, a session expiring at T+20s fails the test because T+20s is not later than T+30s, so a
    /// fresh one is made.
    /// </summary>
    private async Task<PublicCommercialState> EnsureSessionAsync(CancellationToken cancellationToken)
    {
        var state=await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false)??new PublicCommercialState(ProtocolVersion,null,null,null,_clock.GetUtcNow(),null);
        if(state.Session is not null && state.Session.ExpiresUtc>_clock.GetUtcNow().AddSeconds(30) )
        {
            // When an order is stored the session is kept without the key thumbprint check,
            // because the order was created under that session.
            if(state.Order is not null) return state;
            using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
            // A session made with a different device key (thumbprint mismatch) would fail
            // signature checks, so it is replaced.
            if(string.Equals(state.SessionDeviceThumbprintSha256Base64Url,key.ThumbprintSha256Base64Url,StringComparison.Ordinal))
                return state;
        }
        return await CreateFreshSessionAsync(state,cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renews the session of a stored order and asks the server to move the order from the old
    /// session to the new one.
    /// </summary>
    private async Task<PublicCommercialState> EnsureOrderSessionAsync(PublicCommercialState state,CancellationToken cancellationToken)
    {
        // Uses the same 30-second margin as EnsureSessionAsync.
        if(state.Session is not null && state.Session.ExpiresUtc>_clock.GetUtcNow().AddSeconds(30))return state;
        // Renewal needs the old session's id and token for the resume call, so a missing session
        // cannot be recovered here.
        var previous=state.Session??throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"PURCHASE_SESSION_NOT_FOUND");
        var fresh=await CreateFreshSessionAsync(state,cancellationToken).ConfigureAwait(false);
        using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
        // CreateFreshSessionAsync has already saved the new session, so if this resume request
        // throws, the store holds the new session with the same order.
        await PostAuthenticatedAsync<JsonElement>(_payment,PaymentRoute("purchase/sessions/resume"),
            "resume-order",fresh.Session!,key,new(){["previousSessionId"]=previous.SessionId,["previousSessionToken"]=previous.SessionToken,["orderId"]=state.Order!.OrderId},
            cancellationToken).ConfigureAwait(false);
        return fresh;
    }
    /// <summary>
    /// Creates a session by signing a server challenge, checks its price against the constructor
    /// values, then saves it with the key thumbprint; the rest of the state, including any order,
    /// is carried over.
    /// </summary>
    private async Task<PublicCommercialState> CreateFreshSessionAsync(PublicCommercialState state,CancellationToken cancellationToken)
    {
        var identity=await _identityProvider.GetAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
        using IDeviceProofKey key=await _keyProvider.OpenOrCreateAsync("landeno.screenshot",cancellationToken).ConfigureAwait(false);
        // The challenge request is unauthenticated; its id and nonce go into the signed bytes
        // built by ChallengeBytes.
        var challenge=await PostAsync<PublicChallengeResponse>(_payment,PaymentRoute("purchase/challenges"),BaseRequest(),cancellationToken).ConfigureAwait(false);
        string signature=Base64Url.Encode(key.Sign(ChallengeBytes(challenge,identity.ProductScopedSubject,key.PublicKeySpkiBase64Url)));
        var request=new Dictionary<string,object?>{["protocolVersion"]=ProtocolVersion,["productId"]="landeno.screenshot",["challengeId"]=challenge.ChallengeId,["productScopedSubject"]=identity.ProductScopedSubject,["devicePublicKeySpki"]=key.PublicKeySpkiBase64Url,["challengeSignature"]=signature,["market"]=MarketCode,["paymentProvider"]=_expectedProvider};
        var session=await PostAsync<PublicPurchaseSession>(_payment,PaymentRoute("purchase/sessions"),request,cancellationToken).ConfigureAwait(false);
        // Any difference from the expected product, amount, currency, market or provider rejects
        // the session before it is saved.
        if(session.ProductId!="landeno.screenshot"
            || session.Price.AmountMinor!=_expectedAmountMinor
            || session.Price.Currency!=_expectedCurrency
            || session.Price.Market!=MarketCode
            || session.Price.PaymentProvider!=_expectedProvider)
            throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"SERVER_PRICE_IDENTITY_INVALID");
        // The thumbprint stored here is what EnsureSessionAsync later compares with the current
        // key.
        var updated=state with{Session=session,SessionDeviceThumbprintSha256Base64Url=key.ThumbprintSha256Base64Url,UpdatedUtc=_clock.GetUtcNow()}; await SaveRequiredAsync(updated,cancellationToken).ConfigureAwait(false);
        return updated;
    }
    /// <summary>
    /// Body for the challenge requests, which carry no session fields.
    /// </summary>
    private static Dictionary<string,object?> BaseRequest()=>new(){["protocolVersion"]=ProtocolVersion,["productId"]="landeno.screenshot"};
    /// <summary>
    /// Wraps data in the session envelope; the data travels as plain JSON, and its canonical hash
    /// is what gets signed.
    /// </summary>
    private async Task<T> PostAuthenticatedAsync<T>(HttpClient client,string route,string action,PublicPurchaseSession session,IDeviceProofKey key,Dictionary<string,object?> data,CancellationToken cancellationToken)
    {
        // 18 random bytes encode to 24 Base64Url characters without padding. The time is sent as
        // UTC in round-trip "O" format, and the same string goes into the signed bytes and the
        // body, so they match.
        var nonce=Base64Url.Encode(RandomNumberGenerator.GetBytes(18)); var utc=_clock.GetUtcNow().ToUniversalTime().ToString("O"); byte[] message=RequestBytes(action,session.SessionId,nonce,utc,data);
        var request=new Dictionary<string,object?>{["protocolVersion"]=ProtocolVersion,["productId"]="landeno.screenshot",["sessionId"]=session.SessionId,["sessionToken"]=session.SessionToken,["requestNonce"]=nonce,["requestUtc"]=utc,["deviceSignature"]=Base64Url.Encode(key.Sign(message)),["data"]=data};
        return await PostAsync<T>(client,route,request,cancellationToken).ConfigureAwait(false);
    }
    private static async Task<T> PostAsync<T>(HttpClient client,string route,object request,CancellationToken cancellationToken)
    {
        // Non-success statuses become PublicCommercialException with the mapped code, a null body
        // becomes EMPTY_RESPONSE, and HttpRequestException or TaskCanceledException, which
        // HttpClient raises for timeouts and for cancelled tokens, become NETWORK_UNAVAILABLE. A
        // JsonException from a malformed success body is in neither filter and propagates as is.
        try
        {
            using HttpResponseMessage response=await client.PostAsJsonAsync(route,request,Json,cancellationToken).ConfigureAwait(false);
            // The server's errorCode string, not the HTTP status, decides the mapped code whenever
            // it is known.
            if(!response.IsSuccessStatusCode)
            {
                string code=await ReadErrorAsync(response,cancellationToken).ConfigureAwait(false); throw new PublicCommercialException(MapError(code,response.StatusCode),code);
            }
            // A JSON null body deserializes to null for reference types and is turned into an
            // error here.
            T? result=await response.Content.ReadFromJsonAsync<T>(Json,cancellationToken).ConfigureAwait(false); return result ?? throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"EMPTY_RESPONSE");
        }
        catch(PublicCommercialException){throw;} catch(Exception ex) when (ex is HttpRequestException or TaskCanceledException){throw new PublicCommercialException(PublicCommercialErrorCode.NetworkUnavailable,"NETWORK_UNAVAILABLE",ex);}
    }
    /// <summary>
    /// Returns the errorCode string from the body, or SERVER_ERROR when the body is not JSON, the
    /// property is missing or null, or it is not a string, since GetString throws in that case and
    /// the catch handles it.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response,CancellationToken token){try{var body=await response.Content.ReadFromJsonAsync<JsonElement>(Json,token).ConfigureAwait(false);return body.TryGetProperty("errorCode",out var value)?value.GetString()??"SERVER_ERROR":"SERVER_ERROR";}catch{return "SERVER_ERROR";}}
    /// <summary>
    /// Unknown codes fall back on the status. For example, "SERVER_ERROR" with 503 gives
    /// ServerError, while the same code with 400 gives InvalidResponse.
    /// </summary>
    private static PublicCommercialErrorCode MapError(string code,HttpStatusCode status)=>code switch
    {
        "PAYMENT_NOT_ENABLED"=>PublicCommercialErrorCode.PaymentNotEnabled,
        "INVALID_OR_EXPIRED_SESSION" or "INVALID_PREVIOUS_SESSION"=>PublicCommercialErrorCode.SessionExpired,
        "RATE_LIMITED"=>PublicCommercialErrorCode.RateLimited,
        "ORDER_NOT_OWNED"=>PublicCommercialErrorCode.OrderNotOwned,
        "ENTITLEMENT_NOT_ISSUED"=>PublicCommercialErrorCode.EntitlementNotIssued,
        "ACTIVATION_LIMIT_REACHED"=>PublicCommercialErrorCode.ActivationLimitReached,
        "INVALID_RECOVERY_CODE"=>PublicCommercialErrorCode.InvalidRecoveryCode,
        "INVALID_DEVICE_PROOF"=>PublicCommercialErrorCode.DeviceProofRejected,
        _=>status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout ? PublicCommercialErrorCode.ServerError : PublicCommercialErrorCode.InvalidResponse
    };
    /// <summary>
    /// The store reports failure through its bool result, which is turned into an exception so that
    /// no caller goes on with state that was not written.
    /// </summary>
    private async Task SaveRequiredAsync(PublicCommercialState state,CancellationToken cancellationToken){if(!await _stateStore.SaveAsync(state,cancellationToken).ConfigureAwait(false))throw new PublicCommercialException(PublicCommercialErrorCode.InvalidResponse,"PROTECTED_STATE_WRITE_FAILED");}
    /// <summary>Canonical signed message. Do not include the private key, signed recovery code, or raw entitlement payload.</summary>
    public static byte[] ChallengeBytes(PublicChallengeResponse challenge,string subject,string spki)=>System.Text.Encoding.UTF8.GetBytes(
        string.Join('\n',"landeno-public-session-v1",challenge.ChallengeId,challenge.Nonce,"landeno.screenshot",subject,spki));
    /// <summary>
    /// Six lines joined by "\n": a fixed tag, action, session id, nonce, time and the SHA-256 of
    /// the canonical data as 64 lowercase hex characters; changing any field's order or format
    /// changes the signature.
    /// </summary>
    public static byte[] RequestBytes(string action,string sessionId,string nonce,string requestUtc,IReadOnlyDictionary<string,object?> data)
    {string hash=Convert.ToHexString(SHA256.HashData(CanonicalJson(data))).ToLowerInvariant(); return System.Text.Encoding.UTF8.GetBytes(string.Join('\n',"landeno-public-request-v1",action,sessionId,nonce,requestUtc,hash));}
    /// <summary>
    /// Serializes the data, then rewrites it with object keys sorted so the same dictionary always
    /// hashes the same way. For example, {"paymentProvider":p,"market":m} is written as
    /// {"market":m,"paymentProvider":p}.
    /// </summary>
    public static byte[] CanonicalJson(IReadOnlyDictionary<string,object?> data)
    {using var stream=new MemoryStream(); using(var writer=new Utf8JsonWriter(stream,new JsonWriterOptions{Indented=false,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping}))
        WriteCanonical(writer,JsonSerializer.SerializeToElement(data,Json)); return stream.ToArray();}
    /// <summary>
    /// Sorting is ordinal, so uppercase names come before lowercase ones; array items keep their
    /// order, and scalars are copied as they are.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer,JsonElement element){switch(element.ValueKind){case JsonValueKind.Object:writer.WriteStartObject();foreach(var property in element.EnumerateObject().OrderBy(x=>x.Name,StringComparer.Ordinal)){writer.WritePropertyName(property.Name);WriteCanonical(writer,property.Value);}writer.WriteEndObject();break;case JsonValueKind.Array:writer.WriteStartArray();foreach(var item in element.EnumerateArray())WriteCanonical(writer,item);writer.WriteEndArray();break;default:element.WriteTo(writer);break;}}
    /// <summary>
    /// Disposes the semaphore and both HttpClients, so the client must not be used afterwards.
    /// </summary>
    public void Dispose(){_mutex.Dispose();_payment.Dispose();_licensing.Dispose();}
}
