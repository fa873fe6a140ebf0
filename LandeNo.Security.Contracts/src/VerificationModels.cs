/*
 * Immutable records for signature verification inputs and results, and for Authenticode publisher,
 * timestamp and chain requirements.
 */
namespace LandeNo.Security.Contracts;

public sealed record VerificationPolicy(
    TrustRole ExpectedRole,
    long MinimumSequence,
    DateTimeOffset Now,
    TimeSpan AllowedClockSkew);

public sealed record VerificationResult(
    bool IsValid,
    VerificationError? Error,
    string? KeyId);

public sealed record AuthenticodeVerification(
    string ExpectedPublisher,
    bool RequireTimestamp,
    bool RequireTrustedChain);
