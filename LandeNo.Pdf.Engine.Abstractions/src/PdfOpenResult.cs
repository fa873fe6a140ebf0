/*
 * Immutable record bundling an engine document token with the page count, encryption state and
 * signature presence.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

public sealed record PdfOpenResult(
    EngineDocumentToken Token,
    int PageCount,
    EncryptionState Encryption,
    SignaturePresence Signatures);
