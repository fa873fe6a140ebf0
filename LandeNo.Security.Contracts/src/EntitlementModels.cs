/*
 * Defines entitlement kinds, capability and lifecycle enums, and activation results, plus the
 * snapshot record whose Allows method decides each capability from the lifecycle state.
 */
namespace LandeNo.Security.Contracts;

public enum EntitlementKind
{
    Trial,
    TesterPermanent,
    Perpetual
}

/// <summary>
/// Aliases share a value, so Editing equals SaveAndExport. ToString may print any of the names for
/// that value, and a switch cannot list two aliases as separate cases.
/// </summary>
public enum CommercialCapability
{
    ViewExistingDocuments,
    ProduceOrModifyOutput,

    // Other names the callers use for the members above.
    Editing = ProduceOrModifyOutput,
    SaveAndExport = ProduceOrModifyOutput
}

public enum EntitlementLifecycleState
{
    TrialNotInitialized,
    TrialActive,
    TrialExpired,
    Licensed,
    TrialActiveOffline,
    ActivationRequired,
    OfflineLicensed,
    ServerUnavailable,
    EntitlementInvalid,
    PaymentProcessing,
    DTimeAuthorized,
    TesterActivated,

    // Other names the callers use for the members above.
    NotInitialized = TrialNotInitialized,
    Unlicensed = TrialNotInitialized,
    Unknown = TrialNotInitialized,
    Active = Licensed,
    LicenseActive = Licensed,
    Activated = Licensed,
    Lifetime = Licensed,
    GraceOffline = OfflineLicensed,
    LifetimeOffline = OfflineLicensed,
    VerificationRequired = ServerUnavailable,
    IntegrityFailed = EntitlementInvalid,
    RevokedOrBlocked = EntitlementInvalid,
    Refunded = EntitlementInvalid,
    Revoked = EntitlementInvalid
}

public sealed record EntitlementSnapshot(
    EntitlementLifecycleState State,
    DateTimeOffset? TrialStartedUtc,
    DateTimeOffset? TrialExpiresUtc,
    DateTimeOffset TrustedNowUtc,
    int RemainingDays,
    bool MaterialClockRollbackDetected,
    bool LocalStateInvalid,
    string DiagnosticCode)
{
    /// <summary>
    /// Viewing is always allowed, and any other capability needs one of four states. For example,
    /// TrialExpired with SaveAndExport returns false, while GraceOffline returns true because it is
    /// OfflineLicensed. The rollback and invalid-state flags are not checked here.
    /// </summary>
    public bool Allows(CommercialCapability capability)
    {
        return capability == CommercialCapability.ViewExistingDocuments
            || State is EntitlementLifecycleState.TrialActive
                or EntitlementLifecycleState.Licensed
                or EntitlementLifecycleState.TrialActiveOffline
                or EntitlementLifecycleState.OfflineLicensed;
    }
}

/// <summary>
/// NotAvailable is value 0 and the default. ServiceUnavailable and OfflineNoEntitlement both equal
/// NetworkUnavailable.
/// </summary>
public enum ActivationResultCode
{
    NotAvailable,
    Activated,
    Rejected,
    NetworkUnavailable,
    InvalidResponse,
    RateLimited,
    Refreshed,

    // Other names the callers use for the members above.
    Accepted = Activated,
    ActivationNotAvailable = NotAvailable,
    ServiceUnavailable = NetworkUnavailable,
    OfflineNoEntitlement = NetworkUnavailable,
    ValidationFailed = InvalidResponse
}

public sealed record ActivationRequest(string LicenseKey);

public sealed record ActivationResult(
    ActivationResultCode Code,
    EntitlementSnapshot? Entitlement,
    string? DiagnosticCode);
