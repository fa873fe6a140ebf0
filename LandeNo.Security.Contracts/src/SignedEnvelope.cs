using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Trust-chain envelope: a payload and its signature, bound to a role, key id, algorithm,
/// sequence and validity window.
/// </summary>
public sealed record SignedEnvelope(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("role")] TrustRole Role,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("issued_at_utc")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expires_at_utc")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("payload")] byte[] Payload,
    [property: JsonPropertyName("signature")] byte[] Signature);
