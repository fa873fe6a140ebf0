/*
 * Immutable record pairing a base64url payload with its signature, key id, algorithm and sequence.
 */
namespace LandeNo.Security.Contracts;

public sealed record EntitlementEnvelope(
    int SchemaVersion,
    string KeyId,
    string Algorithm,
    long Sequence,
    DateTimeOffset IssuedUtc,
    string PayloadBase64Url,
    string SignatureBase64Url);
