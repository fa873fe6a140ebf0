namespace LandeNo.Security.Contracts;

/// <summary>
/// Client for the licensing service: challenges, trial resolution, refresh, activation,
/// deactivation and status queries.
/// </summary>
public interface ILicensingApiClient
{
    /// <summary>
    /// Issues a challenge for the caller to answer in a later request, so it normally comes before
    /// the calls that carry proof.
    /// </summary>
    Task<ChallengeResponse> CreateChallengeAsync(ChallengeRequest request, CancellationToken cancellationToken);
    Task<LicensingResponse> ResolveTrialAsync(TrialResolveRequest request, CancellationToken cancellationToken);
    Task<LicensingResponse> RefreshAsync(EntitlementRefreshRequest request, CancellationToken cancellationToken);
    Task<LicensingResponse> ActivateAsync(LicenseActivateRequest request, CancellationToken cancellationToken);
    Task<LicensingResponse> DeactivateAsync(DeviceDeactivateRequest request, CancellationToken cancellationToken);
    Task<LicensingResponse> StatusAsync(EntitlementStatusRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Outcome codes for licensing calls; values are fixed numbers, so existing members keep their
/// values when new ones are added.
/// </summary>
public enum LicensingResultCode
{
    /// <summary>
    /// Zero is the default value, so an unset code reads as Success.
    /// </summary>
    Success = 0,
    TrialExpired = 1,
    NetworkUnavailable = 2,
    InvalidRequest = 3,
    InvalidProof = 4,
    InvalidLicenseCode = 5,
    ActivationLimitReached = 6,
    EntitlementInvalid = 7,
    UnknownKey = 8,
    NotFound = 9,
    RateLimited = 10,
    ServerError = 11,

    // Other names the callers use for the members above.
    Accepted = Success,
    Ok = Success,
    ServiceUnavailable = NetworkUnavailable,
}
