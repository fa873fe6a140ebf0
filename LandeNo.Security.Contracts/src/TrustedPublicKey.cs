using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Trusted public key. Only the SubjectPublicKeyInfo needed by .NET
/// ECDsa.ImportSubjectPublicKeyInfo is included; no private key material is carried.
/// </summary>
public sealed record TrustedPublicKey(
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("role")] TrustRole Role,
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("subject_public_key_info")] byte[] SubjectPublicKeyInfo,
    [property: JsonPropertyName("not_before_utc")] DateTimeOffset NotBefore,
    [property: JsonPropertyName("not_after_utc")] DateTimeOffset? NotAfter = null);
