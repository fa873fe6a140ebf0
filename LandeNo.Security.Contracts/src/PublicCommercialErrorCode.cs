namespace LandeNo.Security.Contracts;

/// <summary>
/// Result codes for the public commercial client.
/// </summary>
public enum PublicCommercialErrorCode
{
    /// <summary>
    /// Zero is the default value, so an unset code reads as NetworkUnavailable.
    /// </summary>
    NetworkUnavailable = 0,
    PaymentNotEnabled = 1,
    SessionExpired = 2,
    RateLimited = 3,
    OrderNotOwned = 4,
    EntitlementNotIssued = 5,
    ActivationLimitReached = 6,
    InvalidRecoveryCode = 7,
    DeviceProofRejected = 8,
    InvalidResponse = 9,
    ServerError = 10,
    LicensingUnavailable = 11,

    // Other names the callers use for the members above.
    ProtocolError = InvalidResponse,
    ChallengeRejected = DeviceProofRejected,
    DeviceNotRegistered = DeviceProofRejected,
    SessionInvalid = SessionExpired,
    NotAuthorized = EntitlementNotIssued,
    ServiceUnavailable = ServerError,
    DeviceLimitReached = ActivationLimitReached,
    NotConfigured = PaymentNotEnabled,
}
