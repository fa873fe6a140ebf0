/*
 * Holds the fixed production licensing values: protocol and schema versions, product id, signature
 * algorithm, expected token issuer, trial timings and service endpoints, plus the capability name
 * that ReleaseSession hands to the entitlement provider.
 */
namespace LandeNo.Screenshot.Commerce.Release;
public static class ProductionLicensingConstants
{
    public const int ProtocolVersion = 2;
    public const int EntitlementSchemaVersion = 1;
    public const string ProductId = "landeno.screenshot";
    public const string Algorithm = "ES256";
    public const string ExpectedIssuer = "urn:landeno:screenshot:production";
    public const string CommercialPdfCapability = "premium.screenshot";
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);
    public static readonly TimeSpan TrialOfflineLease = TimeSpan.FromHours(48);
}

public static class ProductionPublicEndpoints
{
    public static readonly Uri Payment = new("http://127.0.0.1:7951/");
    public static readonly Uri Licensing = new("http://127.0.0.1:7951/");
}
