namespace LandeNo.Screenshot.Commerce;

public interface ICommerceSession : IDisposable
{
    string LastMessage { get; }
    bool Licensed { get; }
    bool IsProduction { get; }
    /// <summary>
    /// Refreshes state; Licensed holds only the last result.
    /// </summary>
    bool HasPaidAccess();
    Task<LandeNo.Security.Contracts.PublicOrder> BeginAsync(CancellationToken token);
    Task<LandeNo.Security.Entitlements.PurchaseActivationStep> CheckPaymentAsync(CancellationToken token);
    Task<LandeNo.Security.Contracts.ActivationResult> RecoverAsync(CancellationToken token);
    /// <summary>
    /// One payment check of the order BeginAsync saved; the purchase window polls with it.
    /// </summary>
    Task<LandeNo.Security.Entitlements.PurchaseActivationStep> PollOrderAsync(string orderId) => CheckPaymentAsync(CancellationToken.None);
}

public interface IMarketCommerceSession
{
    /// <summary>
    /// Accepts only "CN" or "OVERSEAS".
    /// </summary>
    void SelectMarket(string market);
}
