/*
 * Runs the screenshot app's commerce session against a CommerceStubServer started on a loopback
 * port for each test. XDG_DATA_HOME points at a temporary folder, so the lab profile is created
 * there, and DisposeAsync restores the process-wide variable and removes the folder. Connection
 * writes a lab.json naming the server address, a fresh P-256 public key and a profile name, and
 * CommerceSession.Open reads that file. The other tests check the boundary rules on endpoints and
 * profile names, and that KeySubjectProvider derives a per-product subject from a device proof
 * key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LandeNo.Commerce.StubServer;
using LandeNo.Screenshot.Commerce;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.Screenshot.Tests;

public sealed class CommerceTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("screenshot-commerce-").FullName;
    private readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private CommerceStubServer server = null!;

    public async Task InitializeAsync()
    {
        // The lab profile lives under the local application data folder, pointed here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // Port 0 lets the system choose a free port, and server.Address then reports the real one.
        server = await CommerceStubServer.StartAsync("http://127.0.0.1:0");
    }
    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(folder, true);
    }

    private string Connection(string environment = "ScreenshotLocalLabV1")
    {
        // Only the public key is exported, as SubjectPublicKeyInfo in base64url. The key pair is
        // disposed afterwards.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var path = Path.Combine(folder, "lab.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new LabConnection(environment, server.Address.ToString(), "lab-key", Base64Url.Encode(key.ExportSubjectPublicKeyInfo()), "lab_1")));
        return path;
    }

    [Fact]
    public async Task Lab_purchase_creates_an_order_that_stays_unpaid_and_grants_no_access()
    {
        using ICommerceSession session = CommerceSession.Open(Connection());
        var order = await session.BeginAsync(CancellationToken.None);
        Assert.False(string.IsNullOrWhiteSpace(order.OrderId));
        // The amount is in minor units: 990 in CNY is shown as ¥9.90.
        Assert.Equal(new PublicPrice(990, "CNY", "¥9.90", "CN", "wechat-pay"), order.Price);
        Assert.Contains(order.OrderId, session.LastMessage);
        Assert.True(Directory.Exists(LabBoundary.ProfilePath("lab_1")));
        var step = await session.PollOrderAsync(order.OrderId);
        Assert.Equal(PurchaseActivationStepKind.Pending, step.Kind);
        Assert.Equal("AWAITING_PAYMENT", step.NoticeCode);
        Assert.False(session.HasPaidAccess());
        // Licensing refuses recovery, so access stays off.
        await session.RecoverAsync(CancellationToken.None);
        Assert.False(session.Licensed);
        Assert.False(session.HasPaidAccess());
    }

    [Fact]
    public void Only_the_local_lab_opens_and_the_release_session_stays_off()
    {
        // Any environment name other than the lab one is refused on open.
        Assert.Throws<InvalidDataException>(() => CommerceSession.Open(Connection("Production")));
        Assert.Null(ReleaseCommerceSession.TryOpen());
    }

    [Fact]
    public void Lab_boundary_admits_only_the_loopback_root_and_plain_profile_names()
    {
        Assert.Equal(8787, LabBoundary.Endpoint("http://127.0.0.1:8787/").Port);
        // Refused here: a host name instead of the loopback address, https, a path, a query, user
        // info, a non-loopback address and a string with no scheme.
        foreach (var url in new[] { "http://localhost:8787/", "https://127.0.0.1/", "http://127.0.0.1/api/", "http://127.0.0.1/?a=1", "http://u:p@127.0.0.1/", "http://10.0.0.1/", "127.0.0.1" })
            Assert.Throws<InvalidDataException>(() => LabBoundary.Endpoint(url));
        // Refused here: an empty name, a parent reference, either slash, and a name of 61
        // characters.
        foreach (var profile in new[] { "", "..", "a/b", "a\\b", new string('a', 61) })
            Assert.Throws<InvalidDataException>(() => LabBoundary.ProfilePath(profile));
    }

    [Fact]
    public async Task Key_subject_is_stable_per_key_and_distinct_per_product()
    {
        var subject = new KeySubjectProvider(new SoftwareDeviceProofKeyProvider());
        var first = await subject.GetAsync("landeno.screenshot", default);
        // The same provider and product give the same subject. Another product, or a new provider
        // with its own software key, gives a different one.
        Assert.Equal(first, await subject.GetAsync("landeno.screenshot", default));
        Assert.Equal(DeviceIdentitySource.OsBoundPublicKeySubject, first.Source);
        Assert.NotEqual(first.ProductScopedSubject, (await subject.GetAsync("landeno.player", default)).ProductScopedSubject);
        Assert.NotEqual(first.ProductScopedSubject, (await new KeySubjectProvider(new SoftwareDeviceProofKeyProvider()).GetAsync("landeno.screenshot", default)).ProductScopedSubject);
    }
}
