/*
 * Read operations on a PDF, each returning an Outcome that holds either the result or an
 * EngineError. OpenAsync takes a request. The page, text, search, bookmark and close calls name a
 * document by EngineDocumentToken, and the engine itself is released through DisposeAsync.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

public interface IPdfReadEngine : IAsyncDisposable
{
    Task<Outcome<EngineCapabilities, EngineError>> GetCapabilitiesAsync(CancellationToken cancellationToken);
    Task<Outcome<PdfOpenResult, EngineError>> OpenAsync(PdfOpenRequest request, CancellationToken cancellationToken);
    Task<Outcome<PdfPageInfo, EngineError>> GetPageInfoAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken);
    Task<Outcome<RenderPageResult, EngineError>> RenderPageAsync(RenderPageRequest request, CancellationToken cancellationToken);
    Task<Outcome<TextPage, EngineError>> GetTextPageAsync(EngineDocumentToken document, int pageIndex, CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<SearchHit>, EngineError>> FindAsync(EngineDocumentToken document, SearchQuery query, CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<BookmarkNode>, EngineError>> GetBookmarksAsync(EngineDocumentToken document, CancellationToken cancellationToken);
    /// <summary>
    /// Unit fills the success side because closing has no value to return.
    /// </summary>
    Task<Outcome<Unit, EngineError>> CloseAsync(EngineDocumentToken document, CancellationToken cancellationToken);
}
