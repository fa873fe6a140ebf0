/*
 * Implements the activation service so that trial, activation and refresh each read the current
 * entitlement from the provider and return it with ActivationNotAvailable and a reason code.
 * Nothing is stored or changed.
 */
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

/// <summary>
/// Fail-closed activation service without a license authority client.
/// The current entitlement is returned unchanged; no trial is fabricated.
/// </summary>
public sealed class UnavailableActivationService : IActivationService
{
    private readonly IEntitlementProvider provider;

    public UnavailableActivationService(IEntitlementProvider provider)
    {
        this.provider = provider;
    }

    public async Task<ActivationResult> StartTrialAsync(CancellationToken cancellationToken)
    {
        // Each method still awaits the provider, so a provider failure or cancellation surfaces
        // from these calls.
        var entitlement = await provider.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        return new ActivationResult(ActivationResultCode.ActivationNotAvailable, entitlement, "TRIAL_AUTHORITY_NOT_AVAILABLE");
    }

    public async Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken)
    {
        // The request is never read, and activation shares its reason code with refresh.
        var entitlement = await provider.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        return new ActivationResult(ActivationResultCode.ActivationNotAvailable, entitlement, "ACTIVATION_NOT_INTEGRATED");
    }

    public async Task<ActivationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        var entitlement = await provider.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        return new ActivationResult(ActivationResultCode.ActivationNotAvailable, entitlement, "ACTIVATION_NOT_INTEGRATED");
    }
}
