/*
 * Declares an immutable record holding a document token, page count and two status strings.
 */
namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record OpenedPayload(Guid DocumentToken, int PageCount, string EncryptionState, string SignaturePresence);
