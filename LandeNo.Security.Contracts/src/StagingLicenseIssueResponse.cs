using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Response to a staging/local-dev license issue request. This is a test seam model, never a
/// product-facing customer license listing.
/// </summary>
public sealed record StagingLicenseIssueResponse(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("license_code")] string LicenseCode,
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("kind")] EntitlementKind Kind,
    [property: JsonPropertyName("activation_limit")] int ActivationLimit);
