namespace LandeNo.Pdf.Engine.Abstractions;

/// <param name="Path">Local path of the document to open.</param>
/// <param name="PasswordUtf8">Caller-owned UTF-8 password bytes. Null for unencrypted files.</param>
/// <param name="Budget">Resource budget for the open operation.</param>
/// <param name="CorrelationId">Stable tracing join identifier.</param>
public sealed record PdfOpenRequest(
    string Path,
    ReadOnlyMemory<byte>? PasswordUtf8,
    ResourceBudget Budget,
    string CorrelationId);
