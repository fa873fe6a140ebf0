/*
 * Defines records for splitting a source PDF into ordered parts. Each part lists source page
 * indices and optional quarter-turn rotations. The result lists each output's path, page count and
 * SHA-256, plus a JournalPending flag.
 */
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.Pdf.Module.SafeSave;

public sealed record PdfSplitBatchPart(
    int Sequence,
    IReadOnlyList<int> SourcePageIndices,
    IReadOnlyList<int>? PageRotationsQuarterTurns = null);

public sealed record PdfSplitBatchRequest(
    string SourcePath,
    ReadOnlyMemory<byte>? PasswordUtf8,
    string OutputDirectory,
    string SourceBaseName,
    SignaturePresence Signatures,
    bool SignatureRiskAcknowledged,
    ResourceBudget Budget,
    IReadOnlyList<PdfSplitBatchPart> Parts);

public sealed record PdfSplitOutput(string Path, int PageCount, string Sha256);

public sealed record PdfSplitBatchResult(
    IReadOnlyList<PdfSplitOutput> Outputs,
    bool JournalPending);
