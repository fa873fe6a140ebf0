/*
 * Turns one read of an order's status into a single purchase step: ended unpaid, still pending, or
 * licensed. The one-argument CheckOnceAsync fetches the status through the port and hands it to
 * the overload that takes a status, so callers already holding one skip the fetch. Only Paid with
 * LicenseIssued leads to a claim, which is wrapped as a success response and passed to the
 * injected acceptance function. Identity mismatches and rejected entitlements throw instead of
 * returning a step.
 */
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Entitlements;

public interface IPublicPurchaseStatusPort
{
    Task<PublicOrderStatus> GetOrderStatusAsync(CancellationToken cancellationToken);
    Task<PublicEntitlementClaim> ClaimAsync(CancellationToken cancellationToken);
}

public enum PurchaseActivationStepKind
{
    Pending,
    TerminalUnpaid,
    Licensed,

    // Other names the callers use for the members above.
    Notice = Pending,
    /// <summary>
    /// These aliases share values with the primary members, so Failed equals TerminalUnpaid, and a
    /// switch cannot list Activated and Result as separate cases.
    /// </summary>
    Failed = TerminalUnpaid,
    Activated = Licensed,
    Result = Licensed,
}

public sealed record PurchaseActivationStep(
    PurchaseActivationStepKind Kind,
    string PaymentState,
    EntitlementSnapshot? LicensedEntitlement)
{
    /// <summary>
    /// What a purchase window shows while the step is not licensed: AWAITING_PAYMENT while the
    /// order waits, else the payment state that ended it.
    /// </summary>
    public string NoticeCode => Kind switch
    {
        PurchaseActivationStepKind.Pending => "AWAITING_PAYMENT",
        PurchaseActivationStepKind.TerminalUnpaid => "PAYMENT_" + PaymentState.ToUpperInvariant(),
        _ => string.Empty,
    };
}

/// <summary>
/// One bounded purchase step. It opens no browser and contains no polling loop.
/// Claims only a separately signed entitlement with the licensed outcome.
/// </summary>
public sealed class PublicPurchaseActivation
{
    private readonly IPublicPurchaseStatusPort purchase;
    private readonly Func<LicensingResponse, CancellationToken, Task<ActivationResult>> acceptSignedEntitlement;

    public PublicPurchaseActivation(
        IPublicPurchaseStatusPort purchase,
        Func<LicensingResponse, CancellationToken, Task<ActivationResult>> acceptSignedEntitlement)
    {
        this.purchase = purchase;
        this.acceptSignedEntitlement = acceptSignedEntitlement;
    }

    public async Task<PurchaseActivationStep> CheckOnceAsync(PublicOrder order, CancellationToken cancellationToken)
    {
        var status = await purchase.GetOrderStatusAsync(cancellationToken).ConfigureAwait(false);
        return await CheckOnceAsync(order, status, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PurchaseActivationStep> CheckOnceAsync(PublicOrder order, PublicOrderStatus status, CancellationToken cancellationToken)
    {
        // The version and the exact, case-sensitive order id must both match before any payment
        // state is trusted, so a status for another order throws rather than becoming a step.
        if (status.ProtocolVersion != 1
            || !string.Equals(status.OrderId, order.OrderId, StringComparison.Ordinal))
        {
            throw new PublicCommercialException(PublicCommercialErrorCode.LicensingUnavailable, "STATUS_ORDER_IDENTITY_INVALID");
        }

        // These four states end the order unpaid, and NoticeCode turns, for example, Expired into
        // PAYMENT_EXPIRED.
        if (status.PaymentState is "Closed" or "Expired" or "Failed" or "Cancelled")
        {
            return new PurchaseActivationStep(PurchaseActivationStepKind.TerminalUnpaid, status.PaymentState, null);
        }

        // Any other combination, including Paid while the license is not yet issued, stays Pending
        // so the caller can check again later.
        if (status.PaymentState != "Paid" || status.EntitlementState != "LicenseIssued")
        {
            return new PurchaseActivationStep(PurchaseActivationStepKind.Pending, status.PaymentState, null);
        }

        // The claim is a separate response, so it gets the same version and order-id check as the
        // status.
        var claim = await purchase.ClaimAsync(cancellationToken).ConfigureAwait(false);
        if (claim.ProtocolVersion != 1
            || !string.Equals(claim.OrderId, order.OrderId, StringComparison.Ordinal))
        {
            throw new PublicCommercialException(PublicCommercialErrorCode.LicensingUnavailable, "CLAIM_ORDER_IDENTITY_INVALID");
        }

        // Wraps the claim as a protocol-2 success response so that the injected acceptance path
        // verifies it like any other licensing reply.
        var response = new LicensingResponse(2, LicensingResultCode.Success, claim.Entitlement,
            claim.ServerUtc, "PURCHASE_CLAIM_SUCCESS");
        var activation = await acceptSignedEntitlement(response, cancellationToken).ConfigureAwait(false);
        // Even an Accepted result throws unless its entitlement is Active or GraceOffline, so a
        // Licensed step always carries one of those two states.
        if (activation.Code != ActivationResultCode.Accepted || activation.Entitlement.State is not
            (EntitlementLifecycleState.Active or EntitlementLifecycleState.GraceOffline))
        {
            throw new PublicCommercialException(PublicCommercialErrorCode.LicensingUnavailable, "SIGNED_LICENSE_NOT_ACCEPTED");
        }
        // The step keeps the payment state from the status, which is Paid here, not anything from
        // the claim.
        return new PurchaseActivationStep(PurchaseActivationStepKind.Licensed, status.PaymentState, activation.Entitlement);
    }
}
