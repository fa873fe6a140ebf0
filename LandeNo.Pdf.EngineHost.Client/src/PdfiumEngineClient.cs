/*
 * Turns each read operation into one named request to a worker process and converts the reply
 * payload into domain types. Every operation runs inside Call, so worker transport errors and
 * other exceptions come back as a failed Outcome carrying an EngineError instead of being thrown.
 * Rendering first takes a slot from a render gate shared by every instance. It then creates a
 * shared-memory lease sized to the requested pixels and passes the lease descriptor to the worker.
 * The bitmap is copied out before the lease is released.
 */
using System.Collections.Generic;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Client;

public sealed class PdfiumEngineClient : IPdfReadEngine, IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync disposes this worker, so the client owns the lifetime of the worker it is
    /// given.
    /// </summary>
    private readonly WorkerProcessClient _worker;
    private readonly ISharedMemoryLeaseFactory _sharedMemory;
    /// <summary>
    /// This is the static Default instance, so every PdfiumEngineClient in the process shares the
    /// same two render slots.
    /// </summary>
    private readonly RenderWorkerGate _renderGate = RenderWorkerGate.Default;

    public PdfiumEngineClient(WorkerProcessClient worker, ISharedMemoryLeaseFactory sharedMemory)
    {
        _worker = worker;
        _sharedMemory = sharedMemory;
    }

    public async Task<Outcome<EngineCapabilities, EngineError>> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        await Call<EngineCapabilities>(async () =>
        {
            // Capability ids go into an ordinal set, so lookups are case-sensitive and duplicate
            // ids from the worker collapse into one entry.
            var payload = await _worker.SendAsync<EmptyPayload, CapabilitiesPayload>("capabilities", new EmptyPayload(), TimeSpan.FromSeconds(5), cancellationToken);
            return new EngineCapabilities(
                payload.ContractMajor,
                payload.ContractMinor,
                payload.CapabilityIds.ToHashSet(StringComparer.Ordinal),
                payload.EngineVersion,
                payload.BuildId);
        });

    public async Task<Outcome<PdfOpenResult, EngineError>> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken) =>
        await Call<PdfOpenResult>(async () =>
        {
            // Password bytes are sent Base64-encoded so any byte sequence survives as a string,
            // and a null password stays null in the payload.
            string? password = request.PasswordUtf8 is null ? null : Convert.ToBase64String(request.PasswordUtf8.Value.Span);
            var result = await _worker.SendAsync<OpenPayload, OpenedPayload>("open", new OpenPayload(request.Path, password), request.Budget.OpenTimeout, cancellationToken);
            // Enum.Parse is case-sensitive here, so a state name that is not an exact member name
            // throws ArgumentException. Call turns that into InternalFailure with the message
            // "ArgumentException".
            return new PdfOpenResult(
                new EngineDocumentToken(result.DocumentToken),
                result.PageCount,
                Enum.Parse<EncryptionState>(result.EncryptionState, ignoreCase: false),
                Enum.Parse<SignaturePresence>(result.SignaturePresence, ignoreCase: false));
        });

    public async Task<Outcome<PdfPageInfo, EngineError>> GetPageInfoAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken) =>
        await Call<PdfPageInfo>(async () =>
        {
            // Only open takes its timeout from the request budget; this operation and the others
            // use fixed timeouts.
            var result = await _worker.SendAsync<PageInfoPayload, PageInfoResultPayload>("page-info", new PageInfoPayload(document.Value, pageIndex), TimeSpan.FromSeconds(10), cancellationToken);
            return new PdfPageInfo(result.PageIndex, result.WidthPoints, result.HeightPoints, result.Rotation);
        });

    public async Task<Outcome<RenderPageResult, EngineError>> RenderPageAsync(RenderPageRequest request, CancellationToken cancellationToken) =>
        await _renderGate.RunAsync(async token =>
        {
            // The lease lives until the gate lambda returns, which is after the pixels are copied.
            // The worker writes into this memory and the client reads from it.
            using var lease = _sharedMemory.Create(request.PixelWidth, request.PixelHeight);
            return await Call<RenderPageResult>(async () =>
            {
                var result = await _worker.SendAsync<RenderPayload, RenderResultPayload>("render", new RenderPayload(request.Document.Value, request.PageIndex, lease.Descriptor), TimeSpan.FromSeconds(30), token);
                // The byte count is stride times height in 64-bit arithmetic. For example, stride
                // 400 and height 50 gives 20000, which must be positive, fit the lease capacity
                // and fit an int for the slice below.
                var length = checked((long)result.Stride * result.Height);
                if (length <= 0 || length > lease.Descriptor.Capacity || length > int.MaxValue)
                {
                    // This is thrown inside Call, so bad bounds come back as an EngineError mapped
                    // from the worker code instead of escaping the method.
                    throw new WorkerTransportException(WorkerErrorCode.MalformedFrame, "Worker returned invalid bitmap bounds.");
                }

                return new RenderPageResult(
                    result.Width,
                    result.Height,
                    result.Stride,
                    result.PixelFormat,
                    lease.ReadPixels().Span[..(int)length].ToArray());
            });
        }, cancellationToken).ConfigureAwait(false);

    public async Task<Outcome<TextPage, EngineError>> GetTextPageAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken) =>
        await Call<TextPage>(async () =>
        {
            var result = await _worker.SendAsync<TextPayload, TextResultPayload>("text", new TextPayload(document.Value, pageIndex), TimeSpan.FromSeconds(15), cancellationToken);
            // The worker returns only text, so the page carries an empty run list.
            return new TextPage(result.Text, Array.Empty<TextRun>());
        });

    public async Task<Outcome<IReadOnlyList<SearchHit>, EngineError>> FindAsync(EngineDocumentToken document, SearchQuery query, CancellationToken cancellationToken) =>
        await Call<IReadOnlyList<SearchHit>>(async () =>
        {
            var result = await _worker.SendAsync<SearchPayload, SearchResultPayload>("search", new SearchPayload(document.Value, query.Text, query.MatchCase, query.WholeWord), TimeSpan.FromSeconds(30), cancellationToken);
            return result.Hits.Select(x => new SearchHit(x.PageIndex, x.Start, x.Length, x.ContextPreview)).ToArray();
        });

    public async Task<Outcome<IReadOnlyList<BookmarkNode>, EngineError>> GetBookmarksAsync(EngineDocumentToken document, CancellationToken cancellationToken) =>
        await Call<IReadOnlyList<BookmarkNode>>(async () =>
        {
            var result = await _worker.SendAsync<BookmarkPayload, BookmarkResultPayload>("bookmarks", new BookmarkPayload(document.Value), TimeSpan.FromSeconds(15), cancellationToken);
            // ConvertBookmark recurses through Children, so the returned tree has the same nesting
            // as the payload.
            return result.Items.Select(ConvertBookmark).ToArray();
        });

    public async Task<Outcome<Unit, EngineError>> CloseAsync(EngineDocumentToken document, CancellationToken cancellationToken) =>
        await Call<Unit>(async () =>
        {
            await _worker.SendAsync<DocumentPayload, EmptyPayload>("close", new DocumentPayload(document.Value), TimeSpan.FromSeconds(5), cancellationToken);
            return Unit.Value;
        });

    /// <summary>
    /// Asks a running worker to exit; the worker acknowledges before it ends. No worker is started
    /// just to be shut down.
    /// </summary>
    public async Task<Outcome<Unit, EngineError>> ShutdownAsync() =>
        await Call<Unit>(async () =>
        {
            if (_worker.IsRunning)
            {
                // The request uses CancellationToken.None, so the caller cannot cancel it and only
                // its 5-second timeout bounds it.
                await _worker.SendAsync<EmptyPayload, EmptyPayload>("shutdown", new EmptyPayload(), TimeSpan.FromSeconds(5), CancellationToken.None);
            }

            return Unit.Value;
        });

    private static BookmarkNode ConvertBookmark(BookmarkItemPayload item) =>
        new(item.Title, item.PageIndex, item.Children.Select(ConvertBookmark).ToArray());

    /// <summary>
    /// A result is wrapped in Success. A WorkerTransportException becomes a failure with its code
    /// mapped through Map and its message kept. Any other exception becomes InternalFailure
    /// carrying only the exception type name. Each failure gets a new Guid formatted as 32 hex
    /// digits as its identifier.
    /// </summary>
    private static async Task<Outcome<T, EngineError>> Call<T>(Func<Task<T>> action)
    {
        try
        {
            return Outcome<T, EngineError>.Success(await action().ConfigureAwait(false));
        }
        catch (WorkerTransportException ex)
        {
            return Outcome<T, EngineError>.Failure(new EngineError(Map(ex.Code), Guid.NewGuid().ToString("N"), ex.Message));
        }
        catch (Exception ex)
        {
            return Outcome<T, EngineError>.Failure(new EngineError(EngineErrorCode.InternalFailure, Guid.NewGuid().ToString("N"), ex.GetType().Name));
        }
    }

    /// <summary>
    /// Worker codes not listed here, including any added later, map to EngineUnavailable. Both
    /// engine clients map through here.
    /// </summary>
    internal static EngineErrorCode Map(WorkerErrorCode code) => code switch
    {
        WorkerErrorCode.InvalidRequest => EngineErrorCode.InvalidRequest,
        WorkerErrorCode.ProtocolMismatch => EngineErrorCode.ProtocolMismatch,
        WorkerErrorCode.UnsupportedOperation => EngineErrorCode.UnsupportedFeature,
        WorkerErrorCode.FileNotFound => EngineErrorCode.FileNotFound,
        WorkerErrorCode.PasswordRequired => EngineErrorCode.PasswordRequired,
        WorkerErrorCode.PasswordIncorrect => EngineErrorCode.PasswordIncorrect,
        WorkerErrorCode.CorruptPdf => EngineErrorCode.CorruptPdf,
        WorkerErrorCode.ResourceBudgetExceeded => EngineErrorCode.MemoryLimitExceeded,
        WorkerErrorCode.Cancelled => EngineErrorCode.Cancelled,
        WorkerErrorCode.Timeout => EngineErrorCode.Timeout,
        WorkerErrorCode.BufferBoundsInvalid => EngineErrorCode.MalformedResponse,
        WorkerErrorCode.OutputValidationFailed => EngineErrorCode.OutputValidationFailed,
        WorkerErrorCode.WorkerCrashed => EngineErrorCode.WorkerCrashed,
        _ => EngineErrorCode.EngineUnavailable,
    };

    /// <summary>
    /// This disposes the worker handed to the constructor and leaves the shared render gate
    /// untouched.
    /// </summary>
    public ValueTask DisposeAsync() => _worker.DisposeAsync();
}
