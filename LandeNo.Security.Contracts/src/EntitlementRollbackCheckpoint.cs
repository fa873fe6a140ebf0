using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Local, client-owned rollback checkpoint recording the highest observed sequence and time
/// for an entitlement authority.
/// </summary>
public sealed record EntitlementRollbackCheckpoint(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("kind")] EntitlementKind Kind,
    [property: JsonPropertyName("authority_subject")] string AuthoritySubject,
    [property: JsonPropertyName("highest_sequence")] long HighestSequence,
    [property: JsonPropertyName("token_fingerprint")] string TokenFingerprint,
    [property: JsonPropertyName("highest_observed_utc")] DateTimeOffset HighestObservedUtc);
