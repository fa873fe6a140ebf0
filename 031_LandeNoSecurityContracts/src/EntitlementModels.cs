namespace LandeNo.Security.Contracts;

public enum EntitlementKind
{
    Trial,
    TesterPermanent,
    Perpetual
}

public enum CommercialCapability
{
    ViewExistingDocuments,
    ProduceOrModifyOutput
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
    EntitlementInvalid
}

/// <summary>
/// TrustedNowUtc is the time that entitlement decisions use, which may differ from the local clock
/// when a rollback is detected.
/// </summary>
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
    /// Viewing existing documents is allowed in every state, including expired or invalid ones;
    /// only producing or modifying output depends on the lifecycle state.
    /// </summary>
    public bool Allows(CommercialCapability capability)
    {
        // Only the four active or licensed states grant output; ServerUnavailable,
        // ActivationRequired and EntitlementInvalid do not.
        return capability == CommercialCapability.ViewExistingDocuments
            || State is EntitlementLifecycleState.TrialActive
                or EntitlementLifecycleState.Licensed
                or EntitlementLifecycleState.TrialActiveOffline
                or EntitlementLifecycleState.OfflineLicensed;
    }
}

public enum ActivationResultCode
{
    NotAvailable,
    Activated,
    Rejected,
    NetworkUnavailable,
    InvalidResponse,
    RateLimited
}

public sealed record ActivationRequest(string LicenseKey);

public sealed record ActivationResult(
    ActivationResultCode Code,
    EntitlementSnapshot? Entitlement,
    string? DiagnosticCode);
