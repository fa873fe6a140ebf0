namespace LandeNo.Security.Contracts;

public sealed record PublicChallengeResponse(int ProtocolVersion, string ChallengeId, string Nonce, DateTimeOffset ExpiresUtc);
/// <summary>
/// An integer minor-unit amount avoids floating-point rounding.
/// </summary>
public sealed record PublicPrice(int AmountMinor, string Currency, string Display, string Market, string PaymentProvider);
public sealed record PublicPurchaseSession(int ProtocolVersion, string SessionId, string SessionToken, DateTimeOffset ExpiresUtc, string ProductId, PublicPrice Price);
