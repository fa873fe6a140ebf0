/*
 * Runs a lab-only purchase and licensing session. The constructor checks the connection settings,
 * then builds a device-key identity, protected entitlement and purchase stores, a rollback store,
 * a single trusted signing key, an entitlement provider and a purchase client. BeginAsync,
 * CheckPaymentAsync and RecoverAsync take one shared gate, so only one of them runs at a time, and
 * each sets LastMessage. CheckPaymentAsync reads the order that BeginAsync stored. Both
 * CheckPaymentAsync and RecoverAsync pass the server response to the entitlement provider, then
 * recompute Licensed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LandeNo.Platform.Windows;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using System.Threading;

namespace LandeNo.Screenshot.Commerce;

public sealed class CommerceSession : ICommerceSession, IDisposable
{
    /// <summary>
    /// The gate has a capacity of one. Each gated method releases it in finally, so a failed call
    /// does not keep it held.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    private readonly IEntitlementCache cache;
    public bool IsProduction => false;
    public Release.PublicCommercialClient Purchase { get; }
    public ProductionEntitlementProvider Entitlements { get; }
    public string ProfileDirectory { get; }
    public LabConnection Connection { get; }
    public string LastMessage { get; private set; } = "非生产商业验收；价格与政策待 Owner 确认。";
    public bool Licensed { get; private set; }

    /// <summary>
    /// A JSON document that is literally null deserializes to null and is turned into
    /// InvalidDataException here.
    /// </summary>
    public static CommerceSession Open(string path) => new(JsonSerializer.Deserialize<LabConnection>(File.ReadAllText(path)) ?? throw new InvalidDataException("商业验收配置为空。"));

    public CommerceSession(LabConnection connection, IDeviceProofKeyProvider? keys = null)
    {
        // Only this exact environment string passes. Any other value, null included, stops
        // construction before any directory, key or store is created.
        if (connection.Environment != "ScreenshotLocalLabV1")
            throw new InvalidDataException("仅支持 Screenshot 本地商业验收配置。");
        LabBoundary.Endpoint(connection.ServiceUrl);
        Connection = connection;
        ProfileDirectory = LabBoundary.ProfilePath(connection.Profile);
        Directory.CreateDirectory(ProfileDirectory);
        // One keys instance is shared by the identity, the entitlement provider and the purchase
        // client, so all three use the same device key.
        keys ??= new WindowsCngDeviceProofKeyProvider();
        var identity = new KeySubjectProvider(keys);
        var protector = new WindowsDpapiProtector();
        cache = new ProtectedFileEntitlementCache(Path.Combine(ProfileDirectory, "entitlement.bin"), protector);
        // The store's location ends with the profile name, so each profile keeps its own
        // entitlement floor.
        var rollback = new WindowsEntitlementRollbackStore(protector, "Software\\LandeNo\\Screenshot\\CommercialLab\\" + connection.Profile, "EntitlementFloorV1");
        // The trust store holds exactly one entitlement key, taken from the connection, with a
        // start time of the Unix epoch.
        var trust = new StaticTrustKeyStore(
            [new TrustedPublicKey(connection.KeyId, TrustRole.Entitlement, "ES256", Base64Url.Decode(connection.PublicKeySpki), DateTimeOffset.UnixEpoch, null)]);
        Entitlements = new ProductionEntitlementProvider(new HttpLicensingApiClient(LabBoundary.Client(connection.ServiceUrl)),
            identity, keys, cache, trust, rollback, "landeno.screenshot", null,
            Release.ProductionLicensingConstants.ExpectedIssuer, Release.ProductionLicensingConstants.CommercialPdfCapability);
        var policy = new LabPolicy();
        Purchase = new Release.PublicCommercialClient(LabBoundary.Client(connection.ServiceUrl), LabBoundary.Client(connection.ServiceUrl),
            identity, keys, new ProtectedPublicCommercialStateStore(Path.Combine(ProfileDirectory, "purchase.bin"), protector), PurchaseMarket.Cn, policy.AmountFen, policy.Currency, "wechat-pay");
    }

    public async Task<bool> EvaluateAsync(CancellationToken token = default)
    {
        var snapshot = await Entitlements.GetCurrentAsync(token).ConfigureAwait(false);
        // Both Licensed and PaymentProcessing count as licensed. Every other lifecycle state sets
        // Licensed to false.
        Licensed = snapshot.State is EntitlementLifecycleState.Licensed or EntitlementLifecycleState.PaymentProcessing;
        return Licensed;
    }
    public bool HasPaidAccess()
    {
        // Blocks the calling thread until evaluation finishes. Only these three exception types
        // become false; any other exception propagates.
        try { return EvaluateAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or InvalidDataException)
        { Licensed = false; return false; }
    }
    public async Task<PublicOrder> BeginAsync(CancellationToken token)
    {
        // The wait sits outside try, so a cancellation during the wait skips the release, because
        // nothing was acquired.
        await operations.WaitAsync(token);
        try
        {
            var order = await Purchase.CreateOrderAsync(token);
            LastMessage = $"本地模拟订单 {order.OrderId}；测试金额 {order.Price.Display}，不会真实收款。";
            return order;
        }
        finally { operations.Release(); }
    }
    public async Task<PurchaseActivationStep> CheckPaymentAsync(CancellationToken token)
    {
        await operations.WaitAsync(token);
        try
        {
            var current = await Purchase.LoadStateAsync(token);
            // A missing stored state and a state without an order both throw.
            if (current?.Order is null) throw new InvalidDataException("请先创建模拟订单。");
            // The activation makes a single check. Any entitlement response it receives is handed
            // to AcceptResponseAsync through the callback.
            var outcome = await new PublicPurchaseActivation(Purchase,
                (response, value) => Entitlements.AcceptResponseAsync(response, value)).CheckOnceAsync(current.Order, token);
            // Evaluation runs before the message is chosen so that Licensed matches what was just
            // accepted. Activated and Failed each have their own message; every other kind reports
            // waiting.
            await EvaluateAsync(token);
            LastMessage = outcome.Kind == PurchaseActivationStepKind.Activated ? "测试授权已验证并激活。"
                : outcome.Kind == PurchaseActivationStepKind.Failed ? "模拟付款失败或已取消，原权益与 Basic 保留。"
                : "等待模拟付款和授权签发，可稍后再检查。";
            return outcome;
        }
        finally { operations.Release(); }
    }
    public async Task<ActivationResult> RecoverAsync(CancellationToken token)
    {
        await operations.WaitAsync(token);
        try
        {
            var response = await Purchase.RefreshEntitlementAsync(token);
            var result = await Entitlements.AcceptResponseAsync(response, token);
            await EvaluateAsync(token);
            // The message depends on the re-evaluated Licensed flag, not on the returned result.
            LastMessage = Licensed ? "同一 Windows 用户的设备证明已通过，测试授权已恢复。" : "未找到有效测试授权，Basic 仍可使用。";
            return result;
        }
        finally { operations.Release(); }
    }
    public void Dispose() { Purchase.Dispose(); Entitlements.Dispose(); operations.Dispose(); }
}
