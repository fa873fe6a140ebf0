/*
 * Wraps a release session for the chosen purchase market behind ICommerceSession. A one-slot
 * semaphore serializes order creation, payment checks and recovery, and each of these refreshes
 * Licensed from the current entitlement once it finishes. TryOpen opens the market saved on disk,
 * and SelectMarket swaps in a new session only after saving the new choice. Release-layer results
 * are mapped to the security contracts through a JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LandeNo.Screenshot.Commerce;

public sealed class ReleaseCommerceSession : ICommerceSession, IDisposable, IMarketCommerceSession
{
    private Release.ReleaseSession session;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string MarketPath = Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNo", "Screenshot", "Commercial", "market.txt"]);
    private readonly SemaphoreSlim operations = new(1, 1);
    public bool IsProduction => true;
    public bool Licensed { get; private set; }
    public string LastMessage { get; private set; } = "授权状态以服务端确认及签名验证为准。";
    private ReleaseCommerceSession(Release.ReleaseSession session) => this.session = session;
    public void SelectMarket(string market)
    {
        // Only "CN" and "OVERSEAS" are accepted; any other value throws before a session is
        // opened.
        var purchaseMarket = market switch { "CN" => PurchaseMarket.Cn, "OVERSEAS" => PurchaseMarket.Overseas, _ => throw new InvalidDataException("INVALID_MARKET") };
        var next = Release.ReleaseSession.Open(purchaseMarket);
        // The new session is opened and the market saved before the swap, so a failed save
        // disposes the new session and leaves the old one in use.
        try { Release.MarketSelection.Save(MarketPath, market); }
        catch { next.Dispose(); throw; }
        var old = session; session = next; old.Dispose();
    }
    public static ICommerceSession? TryOpen()
    {
        // Any saved value other than "OVERSEAS" opens the CN market; a disabled release
        // configuration yields null instead of an exception.
        try { return new ReleaseCommerceSession(Release.ReleaseSession.Open(Release.MarketSelection.Read(MarketPath) == "OVERSEAS" ? PurchaseMarket.Overseas : PurchaseMarket.Cn)); }
        catch (InvalidOperationException exception) when (exception.Message == "RELEASE_CONFIGURATION_DISABLED") { return null; }
    }
    /// <summary>
    /// Serializes with web defaults, copies price.amountMinor to price.amountFen, then
    /// deserializes, so {"price":{"amountMinor":990}} also carries "amountFen":990; a null result
    /// throws COMMERCIAL_CONTRACT_INVALID.
    /// </summary>
    private static T Convert<T>(object value)
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(value, Json))!;
        if (node["price"] is JsonObject price && price["amountMinor"] is { } amount) price["amountFen"] = amount.DeepClone();
        return JsonSerializer.Deserialize<T>(node, Json) ?? throw new InvalidDataException("COMMERCIAL_CONTRACT_INVALID");
    }
    private async Task RefreshLocalAsync(CancellationToken token)
    {
        var snapshot = await session.Entitlements.GetCurrentAsync(token).ConfigureAwait(false);
        // Only the Active lifecycle state counts as licensed.
        Licensed = snapshot.State is Security.Contracts.EntitlementLifecycleState.Active;
    }
    public bool HasPaidAccess()
    {
        // Blocks synchronously; IO and cryptographic failures count as unlicensed, while any other
        // exception propagates.
        try { RefreshLocalAsync(CancellationToken.None).GetAwaiter().GetResult(); return Licensed; }
        catch (Exception exception) when (exception is IOException or System.Security.Cryptography.CryptographicException) { Licensed = false; return false; }
    }
    public async Task<Security.Contracts.PublicOrder> BeginAsync(CancellationToken token)
    {
        // Holds the shared lock, so this call never overlaps a payment check or recovery.
        await operations.WaitAsync(token).ConfigureAwait(false);
        try { return Convert<Security.Contracts.PublicOrder>(await session.Purchase.CreateOrderAsync(token).ConfigureAwait(false)); }
        finally { operations.Release(); }
    }
    public async Task<Security.Entitlements.PurchaseActivationStep> CheckPaymentAsync(CancellationToken token)
    {
        await operations.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // One status check of the saved order; a paid order's signed entitlement is accepted
            // before Licensed is refreshed.
            var current = await session.Purchase.LoadStateAsync(token).ConfigureAwait(false);
            // Without a saved order from BeginAsync there is nothing to check.
            if (current?.Order is null) throw new InvalidDataException("PENDING_ORDER_NOT_FOUND");
            var step = await new Security.Entitlements.PublicPurchaseActivation(session.Purchase, session.Entitlements.AcceptResponseAsync).CheckOnceAsync(current.Order, token).ConfigureAwait(false);
            await RefreshLocalAsync(token).ConfigureAwait(false);
            return step;
        }
        finally { operations.Release(); }
    }
    public async Task<Security.Contracts.ActivationResult> RecoverAsync(CancellationToken token)
    {
        await operations.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The refreshed entitlement goes through AcceptResponseAsync before Licensed is
            // re-read.
            var result = await session.Entitlements.AcceptResponseAsync(await session.Purchase.RefreshEntitlementAsync(token).ConfigureAwait(false), token).ConfigureAwait(false);
            await RefreshLocalAsync(token).ConfigureAwait(false);
            return result;
        }
        finally { operations.Release(); }
    }
    public void Dispose() { session.Dispose(); operations.Dispose(); }
}
