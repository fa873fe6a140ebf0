/*
 * Holds the restored recovery sessions and a count of ignored entries.
 */
namespace LandeNo.Pdf.Application;

public sealed record RecoveryRestoreResult(
    IReadOnlyList<RecoverableDocumentSession> Sessions,
    int IgnoredEntries);
