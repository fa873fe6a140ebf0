/*
 * Declares an immutable record that carries only a document's Guid token.
 */
namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record DocumentPayload(Guid DocumentToken);
