/*
 * Defines the request and result records passed into and out of a safe save.
 */
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.Pdf.Module.SafeSave;

public sealed record SafeSaveRequest(
    string SourcePath,
    ReadOnlyMemory<byte>? PasswordUtf8,
    string TargetPath,
    bool ExplicitOverwrite,
    int ExpectedPageCount,
    SignaturePresence Signatures,
    bool SignatureRiskAcknowledged,
    ResourceBudget Budget,
    IReadOnlyList<int>? SourcePageIndices = null,
    IReadOnlyList<int>? PageRotationsQuarterTurns = null);
/// <summary>
/// Besides the receipt and step trace, CommitStatus and a diagnostic id report when journaling did
/// not complete.
/// </summary>
public sealed record SafeSaveResult(CommitReceipt Receipt, IReadOnlyList<SaveTrace> Trace, SaveCommitStatus CommitStatus, string? JournalWarningDiagnosticId);
