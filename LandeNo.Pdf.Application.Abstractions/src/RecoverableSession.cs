/*
 * Immutable record pairing a recovery manifest with a directory path.
 */
namespace LandeNo.Pdf.Application.Abstractions;

public sealed record RecoverableSession(
    RecoveryManifest Manifest,
    string DirectoryPath);
