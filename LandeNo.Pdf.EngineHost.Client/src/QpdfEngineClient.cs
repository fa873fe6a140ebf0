/*
 * Sends structure operations, capabilities, validation and building a copy of a PDF, to a worker
 * process as named requests and converts the replies into domain results. Each operation runs
 * through Call, which turns worker transport errors and other exceptions into a failed Outcome.
 * Worker codes are mapped with PdfiumEngineClient.Map, so both clients report the same
 * EngineErrorCode for the same worker code. No render gate or shared memory is involved here.
 */
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Client;

public sealed class QpdfEngineClient : IPdfStructureEngine, IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync disposes this worker, so the client owns the worker it is given.
    /// </summary>
    private readonly WorkerProcessClient _worker;

    public QpdfEngineClient(WorkerProcessClient worker) => _worker = worker;

    public async Task<Outcome<EngineCapabilities, EngineError>> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        await Call<EngineCapabilities>(async () =>
        {
            var payload = await _worker.SendAsync<EmptyPayload, CapabilitiesPayload>("capabilities", new EmptyPayload(), TimeSpan.FromSeconds(5), cancellationToken);
            return new EngineCapabilities(
                payload.ContractMajor,
                payload.ContractMinor,
                payload.CapabilityIds.ToHashSet(StringComparer.Ordinal),
                payload.EngineVersion,
                payload.BuildId);
        });

    public async Task<Outcome<StructureValidation, EngineError>> ValidateAsync(string path, ReadOnlyMemory<byte>? passwordUtf8, ResourceBudget budget, CancellationToken cancellationToken) =>
        await Call<StructureValidation>(async () =>
        {
            // This uses the same Base64 password encoding as the read client's open request, and
            // null means no password is sent.
            string? password = passwordUtf8 is null ? null : Convert.ToBase64String(passwordUtf8.Value.Span);
            // The timeout comes from the caller's budget rather than from a fixed value.
            var result = await _worker.SendAsync<ValidatePayload, ValidateResultPayload>("validate", new ValidatePayload(path, password), budget.OperationTimeout, cancellationToken);
            return new StructureValidation(result.IsValid, result.Findings);
        });

    public async Task<Outcome<OutputArtifact, EngineError>> BuildCopyAsync(BuildCopyRequest request, CancellationToken cancellationToken) =>
        await Call<OutputArtifact>(async () =>
        {
            string? password = request.PasswordUtf8 is null ? null : Convert.ToBase64String(request.PasswordUtf8.Value.Span);
            var result = await _worker.SendAsync<BuildCopyPayload, BuildCopyResultPayload>(
                "build-copy",
                new BuildCopyPayload(
                    request.SourcePath,
                    password,
                    request.OutputStagingPath,
                    request.SourcePageIndices?.ToArray(),
                    request.PageRotationsQuarterTurns?.ToArray()),
                request.Budget.OperationTimeout,
                cancellationToken);
            // The staging path, length and hash are passed through exactly as the worker reported
            // them.
            return new OutputArtifact(result.StagingPath, result.Length, result.Sha256);
        });

    /// <summary>
    /// This wraps results the same way as the read client's Call. Transport errors keep their
    /// message, and other exceptions keep only their type name. Each failure gets a fresh Guid
    /// identifier.
    /// </summary>
    private static async Task<Outcome<T, EngineError>> Call<T>(Func<Task<T>> action)
    {
        try
        {
            return Outcome<T, EngineError>.Success(await action().ConfigureAwait(false));
        }
        catch (WorkerTransportException ex)
        {
            return Outcome<T, EngineError>.Failure(new EngineError(PdfiumEngineClient.Map(ex.Code), Guid.NewGuid().ToString("N"), ex.Message));
        }
        catch (Exception ex)
        {
            return Outcome<T, EngineError>.Failure(new EngineError(EngineErrorCode.InternalFailure, Guid.NewGuid().ToString("N"), ex.GetType().Name));
        }
    }

    public ValueTask DisposeAsync() => _worker.DisposeAsync();
}
