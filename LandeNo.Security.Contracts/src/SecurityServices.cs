/*
 * Declares the contracts for device identity, the current entitlement, rollback checkpoint
 * storage, trial start, activation and refresh, and checking signed files.
 */
namespace LandeNo.Security.Contracts;

/// <summary>
/// None is an alias of Unknown, so the two compare equal.
/// </summary>
public enum DeviceIdentitySource
{
    Tpm,
    Uefi,
    Registry,
    Unknown,
    OsBoundPublicKeySubject,

    // Other names the callers use for the members above.
    None = Unknown
}

public interface IDeviceIdentityProvider
{
    ValueTask<DeviceIdentity> GetAsync(
        string productId,
        CancellationToken cancellationToken);
}

public interface IEntitlementProvider
{
    Task<EntitlementSnapshot> GetCurrentAsync(
        CancellationToken cancellationToken);
}

public interface IEntitlementRollbackStore
{
    /// <summary>
    /// The nullable return type allows a missing checkpoint, so callers must handle null.
    /// </summary>
    Task<EntitlementRollbackCheckpoint?> LoadAsync(
        CancellationToken cancellationToken);

    Task<bool> SaveAsync(
        EntitlementRollbackCheckpoint checkpoint,
        CancellationToken cancellationToken);

    Task DeleteAsync(CancellationToken cancellationToken);
}

public interface IActivationService
{
    Task<ActivationResult> StartTrialAsync(
        CancellationToken cancellationToken);

    Task<ActivationResult> ActivateAsync(
        ActivationRequest request,
        CancellationToken cancellationToken);

    Task<ActivationResult> RefreshAsync(
        CancellationToken cancellationToken);
}

public interface ICodeSignatureVerifier
{
    /// <summary>
    /// A false result may come with a diagnostic ID in the out parameter, which can also be null.
    /// </summary>
    bool VerifyFile(
        string path,
        AuthenticodeVerification policy,
        out string? diagnosticId);
}
