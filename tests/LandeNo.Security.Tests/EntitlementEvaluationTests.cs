/*
 * Drives the production entitlement provider with envelopes that the test signs using a freshly
 * generated P-256 key, and checks acceptance, refusal, lifecycle states over time and the rollback
 * floor. The provider is built with a disabled licensing API client, so responses reach it only
 * through AcceptResponseAsync. It also gets a manual clock that tests move forward or back. Claims
 * are bound to this test's device key thumbprint, product and issuer, and each refusal case breaks
 * exactly one of those bindings or the signature. The floor store is kept in a field so tests can
 * read or delete it directly.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LandeNo.Commerce.StubServer;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using LandeNo.Security.Verification;

namespace LandeNo.Security.Tests;

/// <summary>
/// Signed entitlements reaching the provider. The signing key is a throwaway made in memory for
/// each test; only this test's own trust store knows it.
/// </summary>
public sealed class EntitlementEvaluationTests : IDisposable
{
    /// <summary>
    /// Web defaults serialize the claims with camelCase property names before Sign
    /// base64url-encodes them as the payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// All claim times and clock moves are offsets from this fixed instant, so results never depend
    /// on the real time.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private readonly string _root = Directory.CreateTempSubdirectory("landeno-entitlement-").FullName;
    /// <summary>
    /// A new signing key is made for each test instance and disposed in Dispose.
    /// </summary>
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly SoftwareDeviceProofKeyProvider _keys = new();
    private readonly VolatileEntitlementRollbackStore _floor = new();
    private readonly ManualClock _clock = new() { Now = Start };
    private readonly ProductionEntitlementProvider _provider;

    public EntitlementEvaluationTests()
    {
        // Only the public half is trusted, under id "k1", valid from the Unix epoch with no end,
        // so the key's own validity window never affects these tests.
        var trust = new StaticTrustKeyStore([new TrustedPublicKey("k1", TrustRole.LicenseSigning, "ES256", _signer.ExportSubjectPublicKeyInfo(), DateTimeOffset.UnixEpoch)]);
        _provider = new ProductionEntitlementProvider(new DisabledDirectLicensingApiClient(), new KeySubject(_keys), _keys,
            new ProtectedFileEntitlementCache(Path.Combine(_root, "cache.bin"), new InMemoryDataProtector()), trust, _floor,
            ProductionLicensingConstants.ProductId, _clock);
    }

    /// <summary>
    /// This opens the same device key the provider uses through KeySubject, so claims carrying this
    /// thumbprint match the device.
    /// </summary>
    private async Task<string> DeviceAsync()
    {
        using var key = await _keys.OpenOrCreateAsync(ProductionLicensingConstants.ProductId, CancellationToken.None);
        return key.ThumbprintSha256Base64Url;
    }

    /// <summary>
    /// The sequence also names the token, for example sequence 5 gives "token-5". Trial claims get
    /// a window from Start to Start plus 7 days, and other kinds get nulls. Start plus 2 days is
    /// the point the tests treat as the lease: a perpetual licence is Lifetime at plus one hour and
    /// LifetimeOffline at plus three days.
    /// </summary>
    private async Task<EntitlementClaims> ClaimsAsync(EntitlementKind kind, long sequence) => new(
        ProductionLicensingConstants.EntitlementSchemaVersion, ProductionLicensingConstants.ExpectedIssuer, ProductionLicensingConstants.ProductId,
        kind, "subject-1", await DeviceAsync(), "token-" + sequence, sequence, Start, Start,
        kind == EntitlementKind.Trial ? Start : null, kind == EntitlementKind.Trial ? Start.AddDays(7) : null, Start.AddDays(2),
        [ProductionLicensingConstants.CommercialPdfCapability], "licence-1");

    /// <summary>
    /// The signature covers the canonical bytes of a SignedEnvelope whose payload is the UTF-8 of
    /// the base64url text. The same key id, algorithm, sequence and issue time are then copied into
    /// the EntitlementEnvelope, so changing any of them afterwards breaks the signature.
    /// </summary>
    private static EntitlementEnvelope Sign(EntitlementClaims claims, ECDsa signer)
    {
        var payload = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
        var signed = new SignedEnvelope(1, TrustRole.License, "k1", "ES256", claims.Sequence, claims.IssuedUtc, null, Encoding.UTF8.GetBytes(payload), []);
        var signature = signer.SignData(Es256EnvelopeVerifier.CanonicalBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new EntitlementEnvelope(1, "k1", "ES256", claims.Sequence, claims.IssuedUtc, payload, Base64Url.Encode(signature));
    }

    /// <summary>
    /// The response is stamped with the manual clock's current time and carries an Ok result code.
    /// </summary>
    private Task<ActivationResult> AcceptAsync(EntitlementEnvelope envelope) =>
        _provider.AcceptResponseAsync(new LicensingResponse(2, LicensingResultCode.Ok, envelope, _clock.Now, "TEST"), CancellationToken.None);

    [Fact]
    public async Task A_correctly_signed_licence_is_accepted_stored_and_read_back()
    {
        var accepted = await AcceptAsync(Sign(await ClaimsAsync(EntitlementKind.Perpetual, 1), _signer));
        Assert.Equal(ActivationResultCode.Accepted, accepted.Code);
        Assert.Equal(EntitlementLifecycleState.Active, accepted.Entitlement!.State);

        _clock.Now = Start.AddHours(1);
        var current = await _provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(EntitlementLifecycleState.Lifetime, current.State);
        Assert.True(current.Allows(CommercialCapability.SaveAndExport));
        // Past the offline lease a licence holds, marked offline.
        _clock.Now = Start.AddDays(3);
        Assert.Equal(EntitlementLifecycleState.LifetimeOffline, (await _provider.GetCurrentAsync(CancellationToken.None)).State);
    }

    /// <summary>
    /// Each name selects one fault in the switch of the test below.
    /// </summary>
    public static TheoryData<string> Refusals => ["tampered", "other device", "below floor", "other product", "other issuer"];

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task A_bad_envelope_is_refused_and_the_state_stays(string fault)
    {
        // Accepting sequence 5 first leaves a stored state and a floor of 5, which the refused
        // envelope must not disturb.
        Assert.Equal(ActivationResultCode.Accepted, (await AcceptAsync(Sign(await ClaimsAsync(EntitlementKind.Perpetual, 5), _signer))).Code);
        var claims = await ClaimsAsync(EntitlementKind.Perpetual, 6);
        // "tampered" keeps the signature made over the original claims but swaps in the payload of
        // TesterPermanent claims. "below floor" is correctly signed but reuses sequence 5, equal
        // to the stored floor.
        var envelope = fault switch
        {
            "tampered" => Sign(claims, _signer) with { PayloadBase64Url = Sign(claims with { Kind = EntitlementKind.TesterPermanent }, _signer).PayloadBase64Url },
            "other device" => Sign(claims with { DeviceKeyThumbprint = Base64Url.Encode(SHA256.HashData("other"u8)) }, _signer),
            "below floor" => Sign(await ClaimsAsync(EntitlementKind.Perpetual, 5), _signer),
            "other product" => Sign(claims with { Audience = "landeno.screenshot" }, _signer),
            _ => Sign(claims with { Issuer = "https://elsewhere.example" }, _signer),
        };
        // The state is captured before the bad envelope so the test can show the refusal changed
        // nothing.
        var before = await _provider.GetCurrentAsync(CancellationToken.None);
        var refused = await AcceptAsync(envelope);

        Assert.Equal(ActivationResultCode.ValidationFailed, refused.Code);
        Assert.Equal(EntitlementLifecycleState.IntegrityFailed, refused.Entitlement!.State);
        Assert.True(refused.Entitlement.LocalStateInvalid);
        var after = await _provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(before.State, after.State);
        // The floor is still 5, so a refused envelope never raises it, even when it carries
        // sequence 6.
        Assert.Equal(5, (await _floor.LoadAsync(CancellationToken.None))!.HighestSequence);
    }

    /// <summary>
    /// With a trial running from Start to Start plus 7 days: at day 1, 7 minus 1 leaves 6 days; day
    /// 3 is past the plus-2-day point and needs verification with 0 days left; day 8 is past the
    /// trial end.
    /// </summary>
    [Theory]
    [InlineData(1, EntitlementLifecycleState.TrialActive, 6)]
    [InlineData(3, EntitlementLifecycleState.VerificationRequired, 0)]
    [InlineData(8, EntitlementLifecycleState.TrialExpired, 0)]
    public async Task A_trial_is_active_within_its_lease_then_needs_the_service_then_expires(int days, EntitlementLifecycleState state, int remaining)
    {
        await AcceptAsync(Sign(await ClaimsAsync(EntitlementKind.Trial, 1), _signer));
        _clock.Now = Start.AddDays(days);
        var current = await _provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(state, current.State);
        Assert.Equal(remaining, current.RemainingDays);
        // Only the TrialActive state allows editing; the other two states both deny it.
        Assert.Equal(state == EntitlementLifecycleState.TrialActive, current.Allows(CommercialCapability.Editing));
    }

    [Fact]
    public async Task Winding_the_clock_back_does_not_extend_a_trial()
    {
        await AcceptAsync(Sign(await ClaimsAsync(EntitlementKind.Trial, 1), _signer));
        _clock.Now = Start.AddDays(8);
        Assert.Equal(EntitlementLifecycleState.TrialExpired, (await _provider.GetCurrentAsync(CancellationToken.None)).State);

        // Day 1 showed TrialActive before the clock moved. Having already seen day 8, the provider
        // now reports the trial as expired and flags the rollback.
        _clock.Now = Start.AddDays(1);
        var current = await _provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(EntitlementLifecycleState.TrialExpired, current.State);
        Assert.True(current.MaterialClockRollbackDetected);
    }

    [Fact]
    public async Task A_cache_without_its_matching_floor_is_invalid()
    {
        await AcceptAsync(Sign(await ClaimsAsync(EntitlementKind.Perpetual, 1), _signer));
        // The cache entry stays while its floor is removed, and the provider treats that pairing
        // as revoked or blocked.
        await _floor.DeleteAsync(CancellationToken.None);
        var current = await _provider.GetCurrentAsync(CancellationToken.None);
        Assert.Equal(EntitlementLifecycleState.RevokedOrBlocked, current.State);
        Assert.Equal("ENTITLEMENT_ROLLBACK_FLOOR_MISMATCH", current.DiagnosticCode);
    }

    [Fact]
    public void The_key_ring_loader_takes_public_licence_keys_and_refuses_a_bad_ring()
    {
        var path = Path.Combine(_root, "ring.json");
        var spki = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo());
        // The $$ raw string keeps single braces as JSON, and {{spki}} inserts the public key. A
        // ring with one ES256 key yields that single key under the License role.
        File.WriteAllText(path, $$"""{"schemaVersion":1,"keys":[{"keyId":"k1-ring","algorithm":"ES256","subjectPublicKeyInfoBase64":"{{spki}}","notBeforeUtc":"2026-01-01T00:00:00Z"}]}""");
        Assert.Equal("k1-ring", Assert.Single(TrustKeyRingLoader.LoadLicenseKeys(path).GetKeys(TrustRole.License)).KeyId);

        // The same ring with an RS256 algorithm makes the loader throw for the whole ring, not
        // skip the key.
        File.WriteAllText(path, $$"""{"schemaVersion":1,"keys":[{"keyId":"k1-ring","algorithm":"RS256","subjectPublicKeyInfoBase64":"{{spki}}","notBeforeUtc":"2026-01-01T00:00:00Z"}]}""");
        Assert.Throws<InvalidDataException>(() => TrustKeyRingLoader.LoadLicenseKeys(path));
    }

    public void Dispose()
    {
        _signer.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so the provider sees whatever instant the test last assigned
    /// to Now.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
