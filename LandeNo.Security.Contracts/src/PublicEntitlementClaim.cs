using System;

namespace LandeNo.Security.Contracts;

/// <summary>App-visible account recovery bundle; no bearer or device-secret material.</summary>
public sealed record PublicEntitlementClaim(
    int ProtocolVersion,
    string OrderId,
    EntitlementEnvelope Entitlement,
    string RecoveryCode,
    string RecoveryCodePurpose,
    DateTimeOffset ServerUtc);
