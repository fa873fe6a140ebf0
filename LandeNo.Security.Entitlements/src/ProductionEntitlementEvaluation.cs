using System.Text;
using LandeNo.Security.Contracts;
using LandeNo.Security.Verification;

namespace LandeNo.Security.Entitlements;

public sealed partial class ProductionEntitlementProvider
{
    /// <summary>
    /// Slack allowed between the licensing service's clock and the trusted time here.
    /// </summary>
    private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Verifies the ES256 envelope against the trust store's licence keys, then its claims against
    /// this product, issuer and device key, and maps them to a lifecycle state. Every failure is an
    /// invalid evaluation in the integrity-failed state; nothing is stored here.
    /// </summary>
    private async Task<Evaluation> EvaluateAsync(EntitlementEnvelope envelope, DateTimeOffset trustedUtc, long minimumSequence, CancellationToken cancellationToken)
    {
        SignedEnvelope signed;
        try
        {
            // The signature covers the Base64Url payload text as sent, together with the key id,
            // algorithm, sequence and issue time repeated outside it.
            signed = new SignedEnvelope(envelope.SchemaVersion, TrustRole.License, envelope.KeyId, envelope.Algorithm, envelope.Sequence,
                envelope.IssuedUtc, null, Encoding.UTF8.GetBytes(envelope.PayloadBase64Url), Base64Url.Decode(envelope.SignatureBase64Url));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentNullException)
        {
            return Invalid(trustedUtc, "ENTITLEMENT_MALFORMED");
        }

        var verified = new Es256EnvelopeVerifier(_keyStore).Verify(signed, new VerificationPolicy(TrustRole.License, minimumSequence, trustedUtc, AllowedClockSkew));
        if (!verified.IsValid)
            return Invalid(trustedUtc, verified.Error == VerificationError.Rollback ? "ENTITLEMENT_ROLLBACK" : "ENTITLEMENT_SIGNATURE_INVALID");
        var claims = ParseClaims(envelope);
        // The claims must repeat the signed header and name this product, issuer and capability.
        if (claims is null || claims.SchemaVersion != ProductionLicensingConstants.EntitlementSchemaVersion
            || !Enum.IsDefined(claims.Kind)
            || !string.Equals(claims.Issuer, _expectedIssuer, StringComparison.Ordinal)
            || !string.Equals(claims.Audience, _productId, StringComparison.Ordinal)
            || claims.Capabilities is null || !claims.Capabilities.Contains(_requiredCapability, StringComparer.Ordinal)
            || claims.Sequence != envelope.Sequence || claims.IssuedUtc != envelope.IssuedUtc
            || claims.DeviceKeyThumbprint is null || claims.SubjectId is null)
            return Invalid(trustedUtc, "ENTITLEMENT_CLAIMS_INVALID");
        using (var key = await _keyProvider.OpenOrCreateAsync(_productId, cancellationToken).ConfigureAwait(false))
        {
            if (!FixedText(claims.DeviceKeyThumbprint, key.ThumbprintSha256Base64Url))
                return Invalid(trustedUtc, "ENTITLEMENT_DEVICE_MISMATCH");
        }
        if (claims.NotBeforeUtc > trustedUtc + AllowedClockSkew) return Invalid(trustedUtc, "ENTITLEMENT_NOT_YET_VALID");

        // Past the offline lease a licence still holds, marked offline; a trial needs the service.
        var leaseEnded = claims.OfflineLeaseEndsUtc is { } lease && trustedUtc > lease;
        if (claims.Kind != EntitlementKind.Trial)
        {
            return new Evaluation(true, Snapshot(leaseEnded ? EntitlementLifecycleState.OfflineLicensed : EntitlementLifecycleState.Licensed,
                null, null, trustedUtc, leaseEnded ? "ENTITLEMENT_LICENSED_OFFLINE" : "ENTITLEMENT_LICENSED"));
        }
        if (claims.TrialStartedUtc is not { } start || claims.TrialEndsUtc is not { } end || end <= start)
            return Invalid(trustedUtc, "ENTITLEMENT_CLAIMS_INVALID");
        return trustedUtc >= end
            ? new Evaluation(true, Snapshot(EntitlementLifecycleState.TrialExpired, start, end, trustedUtc, "TRIAL_EXPIRED"))
            : leaseEnded
                ? new Evaluation(true, Snapshot(EntitlementLifecycleState.VerificationRequired, start, end, trustedUtc, "TRIAL_OFFLINE_LEASE_ENDED"))
                : new Evaluation(true, Snapshot(EntitlementLifecycleState.TrialActive, start, end, trustedUtc, "TRIAL_ACTIVE"));
    }

    private static Evaluation Invalid(DateTimeOffset now, string code) =>
        new(false, Snapshot(EntitlementLifecycleState.IntegrityFailed, null, null, now, code));
}
