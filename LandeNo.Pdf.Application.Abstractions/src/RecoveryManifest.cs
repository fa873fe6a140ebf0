using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application.Abstractions;

/// <summary>
/// Describes one recovery session on disk; the initial document state travels only in protected
/// (encrypted) form.
/// </summary>
public sealed record RecoveryManifest(
    int SchemaVersion,
    RecoveryIdentity RecoveryId,
    DocumentId DocumentId,
    string SourcePathHash,
    DocumentRevision BaseRevision,
    DateTimeOffset UpdatedAt,
    string ProtectedInitialStateBase64);
