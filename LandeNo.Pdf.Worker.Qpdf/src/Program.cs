/*
 * Runs a request-handling worker process that serves PDF operations by calling a native qpdf
 * bridge library through raw pointers. The top-level statement hands a QpdfWorker to WorkerServer,
 * which passes each operation name and JSON payload to HandleAsync. Validate and BuildCopy turn
 * paths and the decoded password into pinned byte buffers, call one bridge entry point, and map
 * its integer status to protocol exceptions through ThrowIfFailed. Both wipe the password and
 * error buffers in a finally block. BuildCopy then hashes the staged output file.
 */
using LandeNo.Pdf.EngineHost.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;

// The value RunAsync produces becomes the process exit code, and the worker is built first, so the
// ABI check runs before any request is served.
return await WorkerServer.RunAsync(new QpdfWorker());

internal sealed class QpdfWorker : IWorkerRequestHandler, IAsyncDisposable
{
    public QpdfWorker()
    {
        // The bridge must report exactly ABI 1.2 (major in the high 16 bits, minor in the low).
        // Otherwise the worker refuses to start rather than calling entry points whose signatures
        // may differ.
        if (QpdfNative.ro_qpdf_abi_version() != (1U << 16 | 2))
        {
            throw new InvalidOperationException("qpdf bridge ABI mismatch.");
        }
    }

    /// <summary>
    /// The switch runs before Task.FromResult, so an unsupported operation or a bad payload throws
    /// straight out of HandleAsync instead of returning a faulted task.
    /// </summary>
    public Task<object> HandleAsync(string operation, JsonElement payload, CancellationToken cancellationToken) =>
        Task.FromResult<object>(operation switch
        {
            "capabilities" => new CapabilitiesPayload(1, 2, "qpdf 12.4.1", "landeno-qpdf-abi-1.2", ["pdf.structure.validate", "pdf.structure.build-copy", "pdf.structure.build-pages", "pdf.structure.build-rotated-pages"]),
            "validate" => Validate(ProtocolJson.DeserializePayload<ValidatePayload>(payload)),
            "build-copy" => BuildCopy(ProtocolJson.DeserializePayload<BuildCopyPayload>(payload), cancellationToken),
            _ => throw new ProtocolValidationException(WorkerErrorCode.UnsupportedOperation, "Operation is not supported by qpdf worker.")
        });

    /// <summary>
    /// Valid is true only when qpdf reports zero warnings; for example, a WarningCount of 3 gives
    /// false with the message "qpdf reported 3 warning(s)…".
    /// </summary>
    private static unsafe object Validate(ValidatePayload request)
    {
        var input = Utf8Path(ProtocolValidator.ValidatePath(request.Path, true));
        // An empty password pins to a null pointer, since fixed on an empty array yields null, and
        // it is passed with length 0.
        var password = ProtocolValidator.DecodePassword(request.PasswordBase64);
        var error = new byte[256];
        var result = QpdfResult.Create();
        try
        {
            fixed (byte* inputPointer = input)
            fixed (byte* passwordPointer = password)
            fixed (byte* errorPointer = error)
            {
                // A non-empty password makes status 2 mean an incorrect password instead of a
                // missing one.
                ThrowIfFailed(QpdfNative.ro_qpdf_validate_v1(inputPointer, (nuint)input.Length, passwordPointer, (nuint)password.Length, &result, errorPointer, (nuint)error.Length), password.Length is not 0);
            }
            return new ValidateResultPayload(result.WarningCount == 0, result.WarningCount == 0 ? [] : [$"qpdf reported {result.WarningCount} warning(s); strict validation rejected the file."]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
            CryptographicOperations.ZeroMemory(error);
        }
    }

    private static unsafe object BuildCopy(BuildCopyPayload request, CancellationToken cancellationToken)
    {
        var source = ProtocolValidator.ValidatePath(request.SourcePath, true);
        var output = ProtocolValidator.ValidatePath(request.OutputStagingPath, false);
        // The output must not exist yet, so the bridge always writes a new file and never
        // overwrites a staged one.
        if (File.Exists(output)) throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Staging output already exists.");
        // The native call takes no token, so cancellation is checked only before and after it.
        cancellationToken.ThrowIfCancellationRequested();
        var input = Utf8Path(source);
        var outputBytes = Utf8Path(output);
        var password = ProtocolValidator.DecodePassword(request.PasswordBase64);
        var error = new byte[256];
        var result = QpdfResult.Create();
        try
        {
            fixed (byte* inputPointer = input)
            fixed (byte* passwordPointer = password)
            fixed (byte* outputPointer = outputBytes)
            fixed (byte* errorPointer = error)
            {
                int status;
                var pages = request.SourcePageIndices;
                int[]? rotations = request.PageRotationsQuarterTurns;
                // Rotations need a page selection of the same length, each value 0 to 3. For
                // example, pages [0,4] with rotations [1,3] passes, while rotations without pages
                // fail here, before the pages are checked.
                if (rotations is not null && (pages is null || rotations.Length != pages.Length || rotations.Any(turns => turns is < 0 or > 3)))
                {
                    throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Page rotations must align with selected pages and be between zero and three quarter turns.");
                }
                // A null selection copies the whole document. Pages alone go to build_pages, and
                // pages with rotations go to build_rotated_pages.
                if (pages is null)
                {
                    status = QpdfNative.ro_qpdf_build_copy_v1(
                        inputPointer, (nuint)input.Length,
                        passwordPointer, (nuint)password.Length,
                        outputPointer, (nuint)outputBytes.Length,
                        &result, errorPointer, (nuint)error.Length);
                }
                else
                {
                    // The Zip pairs each index with the next one and rejects any pair that does
                    // not strictly increase. [0,2,5] passes, but [2,2] and [3,1] fail.
                    if (pages.Length is 0 or > 1_000_000 || pages.Any(index => index < 0) ||
                        pages.Zip(pages.Skip(1), (left, right) => right <= left).Any(invalid => invalid))
                    {
                        throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Page selection must be non-empty, unique, and in source order.");
                    }
                    fixed (int* selectedPages = pages)
                    {
                        if (rotations is null)
                        {
                            status = QpdfNative.ro_qpdf_build_pages_v1(
                                inputPointer, (nuint)input.Length,
                                passwordPointer, (nuint)password.Length,
                                outputPointer, (nuint)outputBytes.Length,
                                selectedPages, (nuint)pages.Length,
                                &result, errorPointer, (nuint)error.Length);
                        }
                        else
                        {
                            fixed (int* pageRotations = rotations)
                            {
                                status = QpdfNative.ro_qpdf_build_rotated_pages_v1(
                                    inputPointer, (nuint)input.Length,
                                    passwordPointer, (nuint)password.Length,
                                    outputPointer, (nuint)outputBytes.Length,
                                    selectedPages, (nuint)pages.Length,
                                    pageRotations, (nuint)rotations.Length,
                                    &result, errorPointer, (nuint)error.Length);
                            }
                        }
                    }
                }
                ThrowIfFailed(status, password.Length is not 0);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The file is read back after the bridge writes it, so the reported size and hash are
            // for the bytes actually on disk.
            using var stream = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read);
            // ToHexString gives uppercase hex, 64 characters for a SHA-256 digest.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return new BuildCopyResultPayload(output, stream.Length, hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
            CryptographicOperations.ZeroMemory(error);
        }
    }

    /// <summary>
    /// Turns a path into the UTF-8 bytes the bridge receives with an explicit length.
    /// </summary>
    private static byte[] Utf8Path(string path)
    {
        // On Windows, paths of 248 or more characters get the extended-length prefix. "C:\a…"
        // becomes "\\?\C:\a…", and "\\server\share…" becomes "\\?\UNC\server\share…".
        if (OperatingSystem.IsWindows() && path.Length >= 248 && !path.StartsWith("\\\\?\\", StringComparison.Ordinal))
            path = path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + path[2..] : "\\\\?\\" + path;
        // The encoder writes no BOM and throws on unpaired surrogates instead of replacing them.
        var bytes = new UTF8Encoding(false, throwOnInvalidBytes: true).GetBytes(path);
        // An embedded NUL byte is refused as an invalid request instead of being passed to the
        // bridge.
        return bytes.Contains((byte)'\0') ? throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Path contains a null byte.") : bytes;
    }

    /// <summary>
    /// Status 0 is success. Statuses 1 to 4 map to specific error codes, and any other value
    /// becomes a generic engine failure.
    /// </summary>
    private static void ThrowIfFailed(int status, bool hadPassword)
    {
        if (status is 0) return;
        throw status switch
        {
            1 => new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Native bridge rejected its arguments."),
            2 => new ProtocolValidationException(hadPassword ? WorkerErrorCode.DocumentPasswordIncorrect : WorkerErrorCode.DocumentPasswordRequired, "PDF password is required or incorrect."),
            3 => new ProtocolValidationException(WorkerErrorCode.UnsupportedDocument, "qpdf rejected the PDF structure."),
            4 => new ProtocolValidationException(WorkerErrorCode.EngineExecutionFailed, "qpdf input/output operation failed."),
            _ => new ProtocolValidationException(WorkerErrorCode.EngineExecutionFailed, "qpdf bridge failed.")
        };
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Passed by pointer to every bridge call, so the field order and sizes form part of the ABI.
/// </summary>
internal struct QpdfResult
{
    internal uint StructSize;
    internal int PageCount;
    internal int WarningCount;
    /// <summary>
    /// StructSize carries the marshalled size, 12 bytes for three 4-byte fields, so the bridge
    /// receives the caller's struct size.
    /// </summary>
    internal static QpdfResult Create() => new() { StructSize = (uint)Marshal.SizeOf<QpdfResult>() };
}

internal static partial class QpdfNative
{
    /// <summary>
    /// The runtime resolves this name through its normal native library probing.
    /// </summary>
    private const string Dll = "landeno_qpdf_bridge";

    [LibraryImport(Dll)] internal static partial uint ro_qpdf_abi_version();

    /// <summary>
    /// Each entry point takes pointer and length pairs with no terminators, fills the result
    /// struct, writes up to errorCapacity bytes of error text, and returns the status read by
    /// ThrowIfFailed.
    /// </summary>
    [LibraryImport(Dll)] internal static unsafe partial int ro_qpdf_validate_v1(byte* input, nuint inputLength, byte* password, nuint passwordLength, QpdfResult* result, byte* error, nuint errorCapacity);

    [LibraryImport(Dll)] internal static unsafe partial int ro_qpdf_build_copy_v1(byte* input, nuint inputLength, byte* password, nuint passwordLength, byte* output, nuint outputLength, QpdfResult* result, byte* error, nuint errorCapacity);

    [LibraryImport(Dll)]
    internal static unsafe partial int ro_qpdf_build_pages_v1(
        byte* input, nuint inputLength,
        byte* password, nuint passwordLength,
        byte* output, nuint outputLength,
        int* pageIndices, nuint pageCount,
        QpdfResult* result, byte* error, nuint errorCapacity);

    /// <summary>
    /// clockwiseQuarterTurns pairs with pageIndices element by element, which is why both counts
    /// are passed and BuildCopy checks that they match.
    /// </summary>
    [LibraryImport(Dll)]
    internal static unsafe partial int ro_qpdf_build_rotated_pages_v1(
        byte* input, nuint inputLength,
        byte* password, nuint passwordLength,
        byte* output, nuint outputLength,
        int* pageIndices, nuint pageCount,
        int* clockwiseQuarterTurns, nuint rotationCount,
        QpdfResult* result, byte* error, nuint errorCapacity);
}
