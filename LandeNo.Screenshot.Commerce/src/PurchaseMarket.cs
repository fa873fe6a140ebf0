namespace LandeNo.Screenshot.Commerce;

/// <summary>
/// The purchase market: mainland China pays in CNY with WeChat Pay, overseas in USD with PayPal.
/// </summary>
public enum PurchaseMarket { Cn, Overseas, MainlandChina = Cn }
