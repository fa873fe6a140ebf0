/*
 * Tests the commercial client and the entitlement provider end to end, over real HTTP, against one
 * in-process commerce server. The class fixture starts that server once for all tests in the
 * class. Each test builds fresh HTTP clients that point at the server's address. Local state lives
 * in a per-test temporary directory: the commercial state file and the entitlement cache are
 * written there through an in-memory data protector, and Dispose deletes the directory. The tests
 * check that an unpaid order cannot be claimed and that every licensing path is refused.
 */
using LandeNo.Commerce.StubServer;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.Security.Tests;

/// <summary>
/// Binding to port 0 lets the operating system choose a free port, so Client reads the real address
/// from Server after InitializeAsync.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    public CommerceStubServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await CommerceStubServer.StartAsync("http://127.0.0.1:0");
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>
/// The PDF app's commercial client and the entitlement provider, composed as the apps compose them,
/// against the stand-in payment and licensing server.
/// </summary>
public sealed class CommerceFlowTests(StubServerFixture fixture) : IClassFixture<StubServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("landeno-security-").FullName;
    private readonly SoftwareDeviceProofKeyProvider _keys = new();
    private readonly InMemoryDataProtector _protector = new();

    /// <summary>
    /// A new HttpClient is made for every call, and Commercial passes two separate instances to the
    /// commercial client.
    /// </summary>
    private HttpClient Client() => new() { BaseAddress = fixture.Server.Address, Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The file name parameter lets a test keep more than one state store under the same root.
    /// </summary>
    private PublicCommercialClient Commercial(string file = "commercial-state.v1.bin") =>
        new(Client(), Client(), new KeySubject(_keys), _keys, new ProtectedPublicCommercialStateStore(Path.Combine(_root, file), _protector));

    /// <summary>
    /// The provider gets an empty trust key store, so it holds no public key to check any signed
    /// entitlement against.
    /// </summary>
    private ProductionEntitlementProvider Provider(ILicensingApiClient api) =>
        new(api, new KeySubject(_keys), _keys, new ProtectedFileEntitlementCache(Path.Combine(_root, "entitlement-cache.v2.bin"), _protector),
            new StaticTrustKeyStore([]), new VolatileEntitlementRollbackStore(), applicationId: ProductionLicensingConstants.ProductId);

    [Fact]
    public async Task Purchase_creates_a_session_and_an_order_that_stays_unpaid_and_cannot_be_claimed()
    {
        using var client = Commercial();
        var order = await client.CreateOrderAsync(CancellationToken.None);
        Assert.False(string.IsNullOrWhiteSpace(order.OrderId));
        Assert.False(string.IsNullOrWhiteSpace(order.CodeUrl));
        Assert.Equal(1990, order.Price.AmountFen);

        // A second purchase returns the stored, still unpaid order instead of making another.
        Assert.Equal(order.OrderId, (await client.CreateOrderAsync(CancellationToken.None)).OrderId);
        // The accept callback throws, so the test would fail if CheckOnceAsync tried to accept an
        // entitlement for an unpaid order.
        var step = await new PublicPurchaseActivation(client, (_, _) => throw new InvalidOperationException("nothing to accept"))
            .CheckOnceAsync(order, CancellationToken.None);
        Assert.Equal(PurchaseActivationStepKind.Pending, step.Kind);
        Assert.Equal("AWAITING_PAYMENT", step.NoticeCode);
        Assert.Null(step.LicensedEntitlement);

        // An order that was never paid gives the EntitlementNotIssued code, not a generic failure.
        var claim = await Assert.ThrowsAsync<PublicCommercialException>(() => client.ClaimAsync(CancellationToken.None));
        Assert.Equal(PublicCommercialErrorCode.EntitlementNotIssued, claim.Code);

        // Closing the pending order clears the stored state, so LoadStateAsync then returns null
        // and a status query has no order to look up.
        await client.ClosePendingOrderAsync(CancellationToken.None);
        Assert.Null(await client.LoadStateAsync(CancellationToken.None));
        var missing = await Assert.ThrowsAsync<PublicCommercialException>(() => client.GetOrderStatusAsync(CancellationToken.None));
        Assert.Equal("PENDING_ORDER_NOT_FOUND", missing.Diagnostic);
    }

    [Fact]
    public async Task Licensing_refuses_trial_refresh_status_and_restore()
    {
        using var client = Commercial();
        var trial = await client.ResolveTrialAsync(CancellationToken.None);
        Assert.Equal(LicensingResultCode.TrialExpired, trial.Code);
        Assert.Null(trial.Entitlement);
        Assert.Null((await client.RefreshEntitlementAsync(CancellationToken.None)).Entitlement);
        Assert.Null((await client.GetEntitlementStatusAsync(CancellationToken.None)).Entitlement);

        // The server refuses this recovery code outright, which shows as the InvalidRecoveryCode
        // error code.
        var restore = await Assert.ThrowsAsync<PublicCommercialException>(() => client.RestoreAsync("ABCD-EFGH", false, CancellationToken.None));
        Assert.Equal(PublicCommercialErrorCode.InvalidRecoveryCode, restore.Code);
    }

    [Fact]
    public async Task Provider_with_an_empty_cache_establishes_nothing_and_the_service_refuses_it()
    {
        using var api = Client();
        using var provider = Provider(new HttpLicensingApiClient(api));
        var current = await provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(EntitlementLifecycleState.NotInitialized, current.State);
        Assert.Equal("TRIAL_NOT_STARTED", current.DiagnosticCode);
        Assert.False(current.Allows(CommercialCapability.Editing));

        // The refused trial still returns an entitlement, and it stays NotInitialized, so callers
        // can read the state without a null check.
        var trial = await provider.StartTrialAsync(CancellationToken.None);
        Assert.Equal(ActivationResultCode.Rejected, trial.Code);
        Assert.Equal("TRIAL_NOT_AVAILABLE", trial.DiagnosticCode);
        Assert.Equal(EntitlementLifecycleState.NotInitialized, trial.Entitlement!.State);
        Assert.Equal(ActivationResultCode.Rejected, (await provider.ActivateAsync(new ActivationRequest("LICENSE-CODE"), CancellationToken.None)).Code);
        Assert.Equal(ActivationResultCode.Rejected, (await provider.RefreshAsync(CancellationToken.None)).Code);
    }

    [Fact]
    public async Task Provider_as_the_pdf_app_composes_it_reports_the_service_unavailable()
    {
        // The disabled client makes the same call fail as ServiceUnavailable, where the
        // HTTP-backed test gets Rejected.
        using var provider = Provider(new DisabledDirectLicensingApiClient());
        var result = await provider.StartTrialAsync(CancellationToken.None);
        Assert.Equal(ActivationResultCode.ServiceUnavailable, result.Code);
        Assert.Equal(EntitlementLifecycleState.NotInitialized, result.Entitlement!.State);
    }

    /// <summary>
    /// The recursive delete removes the state and cache files the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);
}

/// <summary>Device subject derived from the device key, as the screenshot tool derives it.</summary>
internal sealed class KeySubject(IDeviceProofKeyProvider keys) : IDeviceIdentityProvider
{
    /// <summary>
    /// The subject is the product id, a colon, then the device key's SHA-256 thumbprint. The key
    /// handle is disposed as soon as the thumbprint has been read.
    /// </summary>
    public async ValueTask<DeviceIdentity> GetAsync(string productId, CancellationToken cancellationToken)
    {
        using var key = await keys.OpenOrCreateAsync(productId, cancellationToken);
        return new DeviceIdentity(productId + ":" + key.ThumbprintSha256Base64Url, DeviceIdentitySource.OsBoundPublicKeySubject);
    }
}
