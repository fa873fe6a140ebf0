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
}

public interface IMarketCommerceSession
{
    /// <summary>
    /// Accepts only "CN" or "OVERSEAS".
    /// </summary>
    void SelectMarket(string market);
}
