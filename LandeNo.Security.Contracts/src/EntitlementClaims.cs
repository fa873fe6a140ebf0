/*
 * Immutable record of entitlement claims; the trial and offline-lease times are nullable and may
 * be absent.
 */
namespace LandeNo.Security.Contracts;

/// <summary>
/// Record equality compares Capabilities by array reference, not by the array's contents.
/// </summary>
public sealed record EntitlementClaims(
    int SchemaVersion,
    string Issuer,
    string Audience,
    EntitlementKind Kind,
    string SubjectId,
    string DeviceKeyThumbprint,
    string TokenId,
    long Sequence,
    DateTimeOffset IssuedUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset? TrialStartedUtc,
    DateTimeOffset? TrialEndsUtc,
    DateTimeOffset? OfflineLeaseEndsUtc,
    string[] Capabilities,
    string LicenseId);
