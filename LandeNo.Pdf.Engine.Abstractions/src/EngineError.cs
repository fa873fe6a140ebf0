/*
 * Immutable record of an error code and diagnostic identifier, plus detail text that is null
 * unless the caller supplies it.
 */
namespace LandeNo.Pdf.Engine.Abstractions;

public sealed record EngineError(
    EngineErrorCode Code,
    string DiagnosticId,
    string? SafeDetail = null);
