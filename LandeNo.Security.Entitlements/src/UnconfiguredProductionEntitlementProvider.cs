/*
 * Answers every entitlement and activation call with a fixed result built from the injected clock,
 * doing no other work. Reads report an uninitialised trial; trial, activation and refresh attempts
 * all return NetworkUnavailable with the LICENSING_NOT_CONFIGURED code.
 */
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

public sealed class UnconfiguredProductionEntitlementProvider : IEntitlementProvider, IActivationService
{
    private readonly TimeProvider _clock;
    /// <summary>
    /// Passing a TimeProvider fixes the snapshot timestamps.
    /// </summary>
    public UnconfiguredProductionEntitlementProvider(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Tasks complete at once, and cancellation tokens are ignored.
    /// </summary>
    public Task<EntitlementSnapshot> GetCurrentAsync(CancellationToken cancellationToken) => Task.FromResult(Current("LICENSING_NOT_CONFIGURED"));
    public Task<ActivationResult> StartTrialAsync(CancellationToken cancellationToken) => Task.FromResult(new ActivationResult(ActivationResultCode.NetworkUnavailable, Current("LICENSING_NOT_CONFIGURED"), "LICENSING_NOT_CONFIGURED"));
    public Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken) => Task.FromResult(new ActivationResult(ActivationResultCode.NetworkUnavailable, Current("LICENSING_NOT_CONFIGURED"), "LICENSING_NOT_CONFIGURED"));
    public Task<ActivationResult> RefreshAsync(CancellationToken cancellationToken) => Task.FromResult(new ActivationResult(ActivationResultCode.NetworkUnavailable, Current("LICENSING_NOT_CONFIGURED"), "LICENSING_NOT_CONFIGURED"));
    /// <summary>
    /// Builds a fresh snapshot on each call, so calls differ only in the timestamp.
    /// </summary>
    private EntitlementSnapshot Current(string code) => new(EntitlementLifecycleState.TrialNotInitialized, null, null, _clock.GetUtcNow(), 0, false, false, code);
}
