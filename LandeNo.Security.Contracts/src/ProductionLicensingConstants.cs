using System;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Values shared by client and licensing service; changing any of them breaks compatibility with
/// tokens or messages issued under the old value.
/// </summary>
public static class ProductionLicensingConstants
{
    public const int ProtocolVersion = 2;
    public const int EntitlementSchemaVersion = 1;
    public const string ProductId = "landeno.pdf-master";
    public const string Algorithm = "ES256";
    public const string ExpectedIssuer = "https://licensing.example";
    public const string CommercialPdfCapability = "commercial.pdf";
    /// <summary>
    /// 168 hours is seven days of trial.
    /// </summary>
    public static readonly TimeSpan TrialDuration = TimeSpan.FromHours(168);
    /// <summary>
    /// 48 hours is two days a trial may run without reaching the licensing service.
    /// </summary>
    public static readonly TimeSpan TrialOfflineLease = TimeSpan.FromHours(48);
}

public static class ProductionPublicEndpoints
{
    public static readonly Uri Payment = new("https://payment.example/");
    public static readonly Uri Licensing = new("https://licensing.example/");
}

public sealed record PublicChallengeResponse(
    int ProtocolVersion,
    string ChallengeId,
    string Nonce,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// An integer minor-unit amount avoids floating-point rounding. AmountFen is the same amount under
/// the PDF app's name: an integer count of fen, so 1999 is 19.99 in the currency's main unit. Market
/// and PaymentProvider are set by the screenshot's markets only.
/// </summary>
public sealed record PublicPrice(int AmountMinor, string Currency, string Display, string? Market = null, string? PaymentProvider = null)
{
    public int AmountFen { get => AmountMinor; init => AmountMinor = value; }
}
public sealed record PublicPurchaseSession(
    int ProtocolVersion,
    string SessionId,
    string SessionToken,
    DateTimeOffset ExpiresUtc,
    string ProductId,
    PublicPrice Price);
public sealed record PublicOrder(
    int ProtocolVersion,
    string OrderId,
    string CodeUrl,
    DateTimeOffset ExpiresUtc,
    PublicPrice Price,
    bool Idempotent);
public sealed record PublicOrderStatus(
    int ProtocolVersion,
    string OrderId,
    string PaymentState,
    string EntitlementState,
    DateTimeOffset ExpiresUtc);
