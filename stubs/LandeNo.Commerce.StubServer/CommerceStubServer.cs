// Stand-in for the payment and licensing services, for runs and tests on this machine. It binds a
// loopback address only and serves the routes that both PublicCommercialClients and
// HttpLicensingApiClient call. Billing answers unpaid: sessions and orders are made for real
// (device proof and request signatures are checked), but no order is ever paid. Licensing always
// refuses. It holds no signing key and never issues an entitlement.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LandeNo.Security.Contracts;

namespace LandeNo.Commerce.StubServer;

public sealed class CommerceStubServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(15);

    // Payment route prefix -> product and the price the product's client expects.
    private static readonly Dictionary<string, (string Product, PublicPrice Price)> Payment = new()
    {
        ["api/v1"] = ("landeno.pdf-master", new PublicPrice(1990, "CNY", "¥19.90")),
        ["api/v1/screenshot/cn"] = ("landeno.screenshot", new PublicPrice(990, "CNY", "¥9.90", "CN", "wechat-pay")),
        ["api/v1/screenshot/overseas"] = ("landeno.screenshot", new PublicPrice(199, "USD", "$1.99", "OVERSEAS", "paypal")),
    };

    private static readonly Dictionary<string, string> Actions = new()
    {
        ["purchase/orders"] = "create-order", ["purchase/orders/status"] = "order-status", ["purchase/orders/close"] = "close-order",
        ["purchase/sessions/resume"] = "resume-order", ["entitlements/claim"] = "claim-entitlement", ["trials/resolve"] = "resolve-trial",
        ["entitlements/refresh"] = "refresh-entitlement", ["entitlements/status"] = "entitlement-status",
    };

    private sealed record Challenge(string Nonce, string ProductId, DateTimeOffset ExpiresUtc);
    private sealed record Session(PublicPurchaseSession Public, string DeviceSpki);
    private sealed record Order(PublicOrder Public, string SessionId, string PaymentState);

    private readonly ConcurrentDictionary<string, Challenge> _challenges = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, Order> _orders = new();
    private readonly ConcurrentDictionary<string, bool> _nonces = new();
    private readonly WebApplication _app;

    private CommerceStubServer(WebApplication app) => _app = app;

    public Uri Address { get; private set; } = null!;

    public static async Task<CommerceStubServer> StartAsync(string url, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(url);
        if (!IPAddress.TryParse(uri.Host, out var ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("The commerce stub server binds a loopback address only.", nameof(url));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(uri.GetLeftPart(UriPartial.Authority));
        var app = builder.Build();
        var server = new CommerceStubServer(app);
        app.MapPost("/{**route}", (string route, JsonElement body) => server.Handle(route.Trim('/'), body));
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        server.Address = new Uri(app.Urls.First().TrimEnd('/') + "/");
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync().ConfigureAwait(false);

    private IResult Handle(string route, JsonElement body)
    {
        var now = DateTimeOffset.UtcNow;
        // The direct licensing API (HttpLicensingApiClient): challenges, then refusals.
        if (route.StartsWith("v1/", StringComparison.Ordinal))
        {
            if (route == "v1/challenges")
            {
                var (id, nonce, expires) = NewChallenge(Text(body, "productId"), now);
                return Results.Json(new ChallengeResponse(2, id, nonce, expires), Json);
            }
            var device = body.TryGetProperty("device", out var d) ? d : default;
            var proven = device.ValueKind == JsonValueKind.Object && TakeChallenge(Text(device, "challengeId"), Text(device, "productId"), now) is { } challenge
                && Verify(Text(device, "devicePublicKeySpki"), Text(device, "challengeSignature"),
                    LicensingProof.CanonicalBytes(Text(device, "challengeId"), challenge.Nonce, challenge.ProductId, Text(device, "productScopedSubject")));
            var (code, diagnostic) = !proven ? (LicensingResultCode.InvalidProof, "INVALID_DEVICE_PROOF") : Refusal(route);
            return Results.Json(new LicensingResponse(2, code, null, now, diagnostic), Json);
        }

        var split = route.IndexOf("/public/", StringComparison.Ordinal);
        if (split < 0) return Error(HttpStatusCode.NotFound, "NOT_FOUND");
        var prefix = route[..split];
        var suffix = route[(split + "/public/".Length)..];
        switch (suffix)
        {
            case "purchase/challenges" or "licensing/challenges":
            {
                var (id, nonce, expires) = NewChallenge(Text(body, "productId"), now);
                return Results.Json(new PublicChallengeResponse(1, id, nonce, expires), Json);
            }
            case "purchase/sessions" or "entitlements/restore":
            {
                var spki = Text(body, "devicePublicKeySpki");
                if (TakeChallenge(Text(body, "challengeId"), Text(body, "productId"), now) is not { } challenge
                    || !Verify(spki, Text(body, "challengeSignature"), Encoding.UTF8.GetBytes(string.Join('\n', "landeno-public-session-v1",
                        Text(body, "challengeId"), challenge.Nonce, challenge.ProductId, Text(body, "productScopedSubject"), spki))))
                    return Error(HttpStatusCode.Unauthorized, "INVALID_DEVICE_PROOF");
                // Restore is refused after the device proof: no recovery code is ever valid here.
                if (suffix == "entitlements/restore") return Error(HttpStatusCode.Forbidden, "INVALID_RECOVERY_CODE");
                if (!Payment.TryGetValue(prefix, out var offer) || offer.Product != challenge.ProductId
                    || (offer.Price.Market is not null && (Text(body, "market") != offer.Price.Market || Text(body, "paymentProvider") != offer.Price.PaymentProvider)))
                    return Error(HttpStatusCode.BadRequest, "PAYMENT_NOT_ENABLED");
                var session = new PublicPurchaseSession(1, Id(), Id(), now + SessionLifetime, offer.Product, offer.Price);
                _sessions[session.SessionId] = new Session(session, spki);
                return Results.Json(session, Json);
            }
        }

        if (!Actions.TryGetValue(suffix, out var action)) return Error(HttpStatusCode.NotFound, "NOT_FOUND");
        if (Authenticate(body, action, now) is not { } caller) return Error(HttpStatusCode.Unauthorized, "INVALID_OR_EXPIRED_SESSION");
        var data = body.GetProperty("data");
        switch (action)
        {
            case "create-order":
            {
                var id = Id();
                var order = new PublicOrder(1, id, new Uri(Address, "pay/" + id).ToString(), now + OrderLifetime, caller.Public.Price, false);
                _orders[id] = new Order(order, caller.Public.SessionId, "Unpaid");
                return Results.Json(order, Json);
            }
            case "resume-order":
            {
                if (!_sessions.TryGetValue(Text(data, "previousSessionId"), out var previous)
                    || !FixedText(previous.Public.SessionToken, Text(data, "previousSessionToken")))
                    return Error(HttpStatusCode.Unauthorized, "INVALID_PREVIOUS_SESSION");
                if (!_orders.TryGetValue(Text(data, "orderId"), out var order) || order.SessionId != previous.Public.SessionId)
                    return Error(HttpStatusCode.Forbidden, "ORDER_NOT_OWNED");
                _orders[order.Public.OrderId] = order with { SessionId = caller.Public.SessionId };
                return Results.Json(new { protocolVersion = 1, orderId = order.Public.OrderId }, Json);
            }
            case "order-status" or "close-order" or "claim-entitlement":
            {
                if (!_orders.TryGetValue(Text(data, "orderId"), out var order) || order.SessionId != caller.Public.SessionId)
                    return Error(HttpStatusCode.Forbidden, "ORDER_NOT_OWNED");
                // Nothing here ever pays an order, so no entitlement can be claimed for one.
                if (action == "claim-entitlement") return Error(HttpStatusCode.Conflict, "ENTITLEMENT_NOT_ISSUED");
                if (action == "close-order") _orders[order.Public.OrderId] = order = order with { PaymentState = "Closed" };
                return Results.Json(new PublicOrderStatus(1, order.Public.OrderId, order.PaymentState, "NotIssued", order.Public.ExpiresUtc), Json);
            }
            default:
            {
                var (code, diagnostic) = Refusal(suffix);
                return Results.Json(new LicensingResponse(1, code, null, now, diagnostic), Json);
            }
        }
    }

    private static (LicensingResultCode, string) Refusal(string route) => route switch
    {
        _ when route.EndsWith("trials/resolve", StringComparison.Ordinal) => (LicensingResultCode.TrialExpired, "TRIAL_NOT_AVAILABLE"),
        _ when route.StartsWith("v1/licenses/", StringComparison.Ordinal) => (LicensingResultCode.InvalidLicenseCode, "LICENSE_CODE_REJECTED"),
        _ => (LicensingResultCode.NotFound, "ENTITLEMENT_NOT_FOUND"),
    };

    private (string Id, string Nonce, DateTimeOffset ExpiresUtc) NewChallenge(string productId, DateTimeOffset now)
    {
        var challenge = new Challenge(Id(), productId, now + ChallengeLifetime);
        var id = Id();
        _challenges[id] = challenge;
        return (id, challenge.Nonce, challenge.ExpiresUtc);
    }

    /// <summary>A challenge is single-use and answers only for the product it was made for.</summary>
    private Challenge? TakeChallenge(string id, string productId, DateTimeOffset now) =>
        _challenges.TryRemove(id, out var challenge) && challenge.ExpiresUtc > now && challenge.ProductId == productId ? challenge : null;

    /// <summary>
    /// Checks the session token and the device signature over action, session, nonce, time and the
    /// SHA-256 of the canonical data; a nonce is accepted once.
    /// </summary>
    private Session? Authenticate(JsonElement body, string action, DateTimeOffset now)
    {
        if (!_sessions.TryGetValue(Text(body, "sessionId"), out var session) || session.Public.ExpiresUtc <= now
            || !FixedText(session.Public.SessionToken, Text(body, "sessionToken"))
            || Text(body, "productId") != session.Public.ProductId || !body.TryGetProperty("data", out var data)) return null;
        var nonce = Text(body, "requestNonce");
        using var canonical = new MemoryStream();
        using (var writer = new Utf8JsonWriter(canonical, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteCanonical(writer, data);
        var hash = Convert.ToHexString(SHA256.HashData(canonical.ToArray())).ToLowerInvariant();
        var signed = Encoding.UTF8.GetBytes(string.Join('\n', "landeno-public-request-v1", action, session.Public.SessionId, nonce, Text(body, "requestUtc"), hash));
        return Verify(session.DeviceSpki, Text(body, "deviceSignature"), signed) && _nonces.TryAdd(nonce, true) ? session : null;
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in element.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in element.EnumerateArray()) WriteCanonical(writer, item);
            writer.WriteEndArray();
        }
        else element.WriteTo(writer);
    }

    private static bool Verify(string spki, string signature, byte[] data)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Base64Url.Decode(spki), out _);
            return key.VerifyData(data, Base64Url.Decode(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { return false; }
    }

    private static bool FixedText(string expected, string actual) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

    private static string Id() => Base64Url.Encode(RandomNumberGenerator.GetBytes(18));

    private static IResult Error(HttpStatusCode status, string code) => Results.Json(new { errorCode = code }, Json, statusCode: (int)status);
}
