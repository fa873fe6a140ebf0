/*
 * Runs a worker's request loop over standard input and output, one JSON line per request and one
 * per response, and defines the protocol limits, error codes and copy-build payloads. Each line is
 * read within a byte limit, deserialized, validated, then either handled in place (shutdown and
 * the disabled test operations) or passed to the handler. Every failure becomes an error response
 * rather than ending the loop, so only end of input, shutdown or cancellation stop it. The handler
 * is disposed when the loop returns.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Threading.Tasks;

namespace LandeNo.Pdf.EngineHost.Contracts;

public interface IWorkerRequestHandler : IAsyncDisposable
{
    Task<object?> HandleAsync(string operation, JsonElement payload, CancellationToken cancellationToken);
}

public static class WorkerServer
{
    public static async Task<int> RunAsync(IWorkerRequestHandler handler, CancellationToken cancellationToken = default)
    {
        // Disposes the handler on every exit from the loop, including shutdown and end of input.
        await using var contract = handler.ConfigureAwait(false);
        using var input = new StreamReader(Console.OpenStandardInput());
        using var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        while (!cancellationToken.IsCancellationRequested)
        {
            string? line;
            // A line that is too long or unreadable gets an error response with an empty request
            // id, and the loop keeps reading.
            try { line = await BoundedJsonLines.ReadLineAsync(input, WorkerProtocol.MaxControlLineBytes, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) { await WriteErrorAsync(output, Guid.Empty, Map(exception), "Malformed control message.").ConfigureAwait(false); continue; }
            // Null means the input stream has ended, which ends the worker with exit code 0.
            if (line is null) return 0;
            WorkerRequest? request = null;
            try
            {
                // A JSON literal null deserializes to null, so it is rejected here.
                request = JsonSerializer.Deserialize<WorkerRequest>(line, ProtocolJson.Options) ?? throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Request is null.");
                ProtocolValidator.Validate(request);
                // Shutdown is answered with an empty payload before returning, so the caller gets
                // a reply.
                if (request.Operation == "shutdown") { await WriteSuccessAsync(output, request.RequestId, new EmptyPayload()).ConfigureAwait(false); return 0; }
                if (request.Operation == "crash-test")
                    throw new ProtocolValidationException(WorkerErrorCode.UnsupportedOperation, "Test operation is disabled.");
                if (request.Operation == "delay-test")
                    throw new ProtocolValidationException(WorkerErrorCode.UnsupportedOperation, "Test operation is disabled.");
                // The handler's result, which may be null, is serialized as the success payload.
                var result = await handler.HandleAsync(request.Operation, request.Payload, cancellationToken).ConfigureAwait(false);
                await WriteSuccessAsync(output, request.RequestId, result).ConfigureAwait(false);
            }
            catch (Exception exception) { await WriteErrorAsync(output, request?.RequestId ?? Guid.Empty, Map(exception), SafeDetail(exception)).ConfigureAwait(false); }
        }
        // Cancellation ends the loop with the same exit code as a normal shutdown.
        return 0;
    }
    private static Task WriteSuccessAsync(StreamWriter writer, Guid requestId, object? payload) => writer.WriteLineAsync(JsonSerializer.Serialize(new WorkerResponse(ProtocolVersion.Current, requestId, true, ProtocolJson.ToElement(payload), null), ProtocolJson.Options));
    /// <summary>
    /// Each error gets a newly generated identifier formatted as 32 hex digits with no hyphens.
    /// </summary>
    private static Task WriteErrorAsync(StreamWriter writer, Guid requestId, WorkerErrorCode code, string detail) => writer.WriteLineAsync(JsonSerializer.Serialize(new WorkerResponse(ProtocolVersion.Current, requestId, false, null, new WorkerError(code, Guid.NewGuid().ToString("N"), detail)), ProtocolJson.Options));
    /// <summary>
    /// Derived types match their base arm; for example, a TaskCanceledException is an
    /// OperationCanceledException and maps to Cancelled.
    /// </summary>
    private static WorkerErrorCode Map(Exception exception) => exception switch { ProtocolValidationException e => e.Code, FileNotFoundException => WorkerErrorCode.FileNotFound, OperationCanceledException => WorkerErrorCode.Cancelled, OutOfMemoryException => WorkerErrorCode.ResourceBudgetExceeded, _ => WorkerErrorCode.InternalError };
    /// <summary>
    /// Only ProtocolValidationException messages reach the response; every other exception is
    /// reported with fixed text.
    /// </summary>
    private static string SafeDetail(Exception exception) => exception switch { ProtocolValidationException e => e.Message, FileNotFoundException => "Input file was not found.", OperationCanceledException => "Operation was cancelled.", OutOfMemoryException => "Worker resource budget was exceeded.", _ => "Worker operation failed." };
}
public static class WorkerProtocol
{
    public const int Major = 1;
    public const int Minor = 0;
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes per control line.
    /// </summary>
    public const int MaxControlLineBytes = 4 * 1024 * 1024;
    public const int MaxPathCharacters = 32_767;
    public const int MaxPasswordBytes = 4_096;
    public const int MaxSearchCharacters = 4_096;
    public const int MaxMapNameCharacters = 256;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes; the long literal keeps the product from overflowing
    /// int arithmetic.
    /// </summary>
    public const long MaxBitmapBytes = 512L * 1024 * 1024;
}
[JsonConverter(typeof(JsonStringEnumConverter<WorkerErrorCode>))]
public enum WorkerErrorCode {
    InvalidRequest, ProtocolMismatch, UnsupportedOperation, FileNotFound, PasswordRequired, PasswordIncorrect,
    CorruptPdf, ResourceBudgetExceeded, Cancelled, Timeout, NativeFailure, BufferBoundsInvalid, OutputValidationFailed, InternalError,
    WorkerCrashed,
    // Names the workers and the client use for the members above.
    MalformedEnvelope = InvalidRequest, WrongPassword = PasswordIncorrect, DocumentPasswordIncorrect = PasswordIncorrect,
    DocumentPasswordRequired = PasswordRequired, EmptyDocument = CorruptPdf, UnsupportedDocument = CorruptPdf,
    SoftMemoryBudgetExceeded = ResourceBudgetExceeded, EngineExecutionFailed = NativeFailure, MalformedFrame = BufferBoundsInvalid,
    InternalFailure = InternalError }
/// <summary>
/// The page index and rotation arrays are optional and default to null.
/// </summary>
public sealed record BuildCopyPayload(string SourcePath, string PasswordBase64, string OutputStagingPath, int[]? SourcePageIndices = null, int[]? PageRotationsQuarterTurns = null);
public sealed record BuildCopyResultPayload(string StagingPath, long Length, string Sha256);
