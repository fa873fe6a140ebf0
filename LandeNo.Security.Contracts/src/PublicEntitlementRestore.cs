using System;

namespace LandeNo.Security.Contracts;

/// <summary>App-visible restore confirmation.</summary>
public sealed record PublicEntitlementRestore(
    int ProtocolVersion,
    EntitlementEnvelope Entitlement,
    bool Restored,
    bool Transferred,
    DateTimeOffset ServerUtc);
