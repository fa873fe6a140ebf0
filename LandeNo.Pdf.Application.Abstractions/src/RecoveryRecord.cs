/*
 * Immutable record of one sequenced operation kind with its JSON payload, PayloadSha256 string and
 * creation timestamp.
 */
using System.Text.Json;

namespace LandeNo.Pdf.Application.Abstractions;

public sealed record RecoveryRecord(
    long Sequence,
    string OperationKind,
    JsonElement Payload,
    string PayloadSha256,
    DateTimeOffset CreatedAt);
