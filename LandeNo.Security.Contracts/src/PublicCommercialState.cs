using System;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Preference-safe commercial data read back by the app through components after protected-state loading.
/// </summary>
public sealed record PublicCommercialState(
    int SchemaVersion,
    PublicPurchaseSession? Session,
    PublicOrder? Order,
    string? RecoveryCode,
    DateTimeOffset UpdatedUtc,
    string? SessionDeviceThumbprintSha256Base64Url = null);
