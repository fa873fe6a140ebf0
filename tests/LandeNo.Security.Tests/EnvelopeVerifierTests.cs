/*
 * Checks each rule of the ES256 envelope verifier in isolation. Every case starts from an envelope
 * that a fresh P-256 key signs correctly over its canonical bytes. One fault is then introduced,
 * either in the inputs before signing (times, key end) or by changing a field after signing. The
 * expected error must match exactly, with null for the untouched envelope, and IsValid is true
 * only when no error is expected.
 */
using System.Security.Cryptography;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using LandeNo.Security.Verification;

namespace LandeNo.Security.Tests;

/// <summary>The ES256 envelope checks, each fault on an otherwise correctly signed envelope.</summary>
public sealed class EnvelopeVerifierTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("none", null)]
    [InlineData("role", VerificationError.RoleMismatch)]
    [InlineData("algorithm", VerificationError.AlgorithmRejected)]
    [InlineData("issued later", VerificationError.NotYetValid)]
    [InlineData("expired", VerificationError.Expired)]
    [InlineData("key retired", VerificationError.Expired)]
    [InlineData("unknown key", VerificationError.UnknownKey)]
    [InlineData("signature", VerificationError.InvalidSignature)]
    public void Each_rule_refuses_its_fault(string fault, VerificationError? expected)
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A key whose end is one day before Now gives Expired, the same error as an expired
        // envelope.
        var keyEnd = fault == "key retired" ? Now.AddDays(-1) : (DateTimeOffset?)null;
        var store = new StaticTrustKeyStore([new TrustedPublicKey("k1", TrustRole.License, "ES256", signer.ExportSubjectPublicKeyInfo(), DateTimeOffset.UnixEpoch, keyEnd)]);
        // "issued later" puts issuance 10 minutes after Now, beyond the policy's 5-minute span.
        // "expired" ends 10 minutes before Now. Otherwise the envelope was issued a minute ago and
        // expires in a day.
        var envelope = new SignedEnvelope(1, TrustRole.License, "k1", "ES256", 3,
            fault == "issued later" ? Now.AddMinutes(10) : Now.AddMinutes(-1), fault == "expired" ? Now.AddMinutes(-10) : Now.AddDays(1), [1, 2, 3], []);
        // Signing happens before the switch, so each later change leaves a genuine signature over
        // different content. The "es256" case differs from "ES256" only in letter case.
        envelope = envelope with { Signature = signer.SignData(Es256EnvelopeVerifier.CanonicalBytes(envelope), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) };
        envelope = fault switch
        {
            "role" => envelope with { Role = TrustRole.UpdateManifest },
            "algorithm" => envelope with { Algorithm = "es256" },
            "unknown key" => envelope with { KeyId = "k2" },
            "signature" => envelope with { Payload = [1, 2, 4] },
            _ => envelope,
        };

        var result = new Es256EnvelopeVerifier(store).Verify(envelope, new VerificationPolicy(TrustRole.License, 3, Now, TimeSpan.FromMinutes(5)));
        Assert.Equal(expected is null, result.IsValid);
        Assert.Equal(expected, result.Error);
    }
}
