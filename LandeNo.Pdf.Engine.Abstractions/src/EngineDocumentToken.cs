/*
 * Value-type record wrapping a single Guid, so two tokens compare equal exactly when their Guids
 * match.
 */
namespace LandeNo.Pdf.Engine.Abstractions;

public readonly record struct EngineDocumentToken(Guid Value);
