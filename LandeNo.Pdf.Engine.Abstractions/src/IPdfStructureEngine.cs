/*
 * Structure-side engine work: validating a file at a path and building a copy at a staging path,
 * with results wrapped in Outcome.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

public interface IPdfStructureEngine : IAsyncDisposable
{
    Task<Outcome<EngineCapabilities, EngineError>> GetCapabilitiesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The password is optional UTF-8 bytes, and null passes none.
    /// </summary>
    Task<Outcome<StructureValidation, EngineError>> ValidateAsync(string path, ReadOnlyMemory<byte>? passwordUtf8, ResourceBudget budget, CancellationToken cancellationToken);
    Task<Outcome<OutputArtifact, EngineError>> BuildCopyAsync(BuildCopyRequest request, CancellationToken cancellationToken);
}
