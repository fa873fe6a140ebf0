/*
 * Builds the production commercial session, which pairs a purchase client with an entitlement
 * provider. Open first requires ReleaseAuthority to be enabled and bound to HTTPS endpoints with a
 * signing key. It then wires both objects to one CNG device key, one DPAPI protector and one
 * per-user storage folder, and picks price, currency and payment method from the market. Dispose
 * releases both objects.
 */
using System.IO;
using System.Net.Http;
using LandeNo.Platform.Windows;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.Screenshot.Commerce.Release;

public sealed class ReleaseSession : IDisposable
{
    public PublicCommercialClient Purchase { get; }
    public ProductionEntitlementProvider Entitlements { get; }
    private ReleaseSession(PublicCommercialClient purchase, ProductionEntitlementProvider entitlements)
    { Purchase = purchase; Entitlements = entitlements; }

    public static ReleaseSession Open(PurchaseMarket market = PurchaseMarket.MainlandChina)
    {
        // Each HTTP client ignores redirects and gives up after 15 seconds, and payment and
        // licensing each get their own client.
        HttpClient Client(Uri address) =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(15) };
        if (!ReleaseAuthority.Enabled)
            throw new InvalidOperationException("RELEASE_CONFIGURATION_DISABLED");
        var payment = ReleaseAuthority.Payment; var license = ReleaseAuthority.Licensing;
        // A null Uri yields a null scheme through ?., so a missing endpoint fails the same check
        // as a non-HTTPS one.
        if (payment?.Scheme != "https" || license?.Scheme != "https" ||
            string.IsNullOrEmpty(ReleaseAuthority.KeyId) ||
            string.IsNullOrEmpty(ReleaseAuthority.PublicKeySpki))
            throw new InvalidDataException("PRODUCTION_AUTHORITY_NOT_BOUND");
        // The identity, the entitlement provider and the purchase client share this one key
        // provider, so all device proofs come from the same key.
        var keys = new WindowsCngDeviceProofKeyProvider();
        var identity = new Identity(keys);
        var protector = new WindowsDpapiProtector();
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNo", "Screenshot", "Commercial");
        Directory.CreateDirectory(root);
        // The trust store accepts exactly one license-signing key, and that key's validity starts
        // at the Unix epoch.
        var trust = new StaticTrustKeyStore([new TrustedPublicKey(ReleaseAuthority.KeyId, TrustRole.License, "ES256", Base64Url.Decode(ReleaseAuthority.PublicKeySpki), DateTimeOffset.UnixEpoch)]);
        var entitlements = new ProductionEntitlementProvider(
            new DisabledDirectLicensingApiClient(),
            identity, keys, new ProtectedFileEntitlementCache(Path.Combine(root, "entitlement.bin"), protector), trust,
            new WindowsEntitlementRollbackStore(protector, "Software\\LandeNo\\Screenshot\\Commercial", "EntitlementFloorV1"), "landeno.screenshot", null,
            ProductionLicensingConstants.ExpectedIssuer, ProductionLicensingConstants.CommercialPdfCapability);
        // MainlandChina gives 990 CNY via wechat-pay, stored in purchase-cn.bin, and any other
        // market gives 199 USD via paypal, stored in purchase-overseas.bin.
        var mainland = market == PurchaseMarket.MainlandChina;
        return new ReleaseSession(new PublicCommercialClient(
            Client(payment),
            Client(license),
            identity, keys, new ProtectedPublicCommercialStateStore(Path.Combine(root, mainland ? "purchase-cn.bin" : "purchase-overseas.bin"), protector),
            market, mainland ? 990 : 199, mainland ? "CNY" : "USD", mainland ? "wechat-pay" : "paypal"), entitlements);
    }

    public void Dispose() { Purchase.Dispose(); Entitlements.Dispose(); }

    /// <summary>
    /// Derives the device id as the base64url SHA-256 of "productId:thumbprint", so one key gives a
    /// stable id for each product and different products get unrelated ids.
    /// </summary>
    private sealed class Identity : IDeviceIdentityProvider
    {
        private readonly IDeviceProofKeyProvider _keys;
        public Identity(IDeviceProofKeyProvider keys) => _keys = keys;
        public async ValueTask<DeviceIdentity> GetAsync(string productId, CancellationToken cancellationToken)
        {
            using var key = await _keys.OpenOrCreateAsync(productId, cancellationToken);
            var stableDevice = Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(productId + ":" + key.ThumbprintSha256Base64Url)));
            return new DeviceIdentity(stableDevice, DeviceIdentitySource.Unknown);
        }
    }
}
