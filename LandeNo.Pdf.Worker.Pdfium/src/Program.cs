/*
 * Runs a worker process that serves PDF requests through PDFium by sending each named operation to
 * a handler that returns a payload object. Opened documents live in a concurrent map from a random
 * GUID token to the native handle, and every later request looks that token up. Pages and text
 * pages are loaded for a single request and closed before it returns. Rendering draws straight
 * into a caller-supplied memory-mapped bitmap, and search reuses text extraction page by page.
 * PDFium is initialized when the worker is built and shut down on disposal, after all remaining
 * documents are closed.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LandeNo.Pdf.EngineHost.Contracts;

// The value RunAsync returns becomes the process exit code.
return await WorkerServer.RunAsync(new PdfiumWorker(), default);

internal sealed class PdfiumWorker : IWorkerRequestHandler, IAsyncDisposable
{
    /// <summary>
    /// Nesting levels read below the root; children at this depth come back empty.
    /// </summary>
    private const int MaximumBookmarkDepth = 10;
    /// <summary>
    /// Cap on bookmarks read across the whole tree, not per level.
    /// </summary>
    private const int MaximumBookmarkNodes = 2000;
    private const int MaximumBookmarkTitleBytes = 2048;
    /// <summary>
    /// Token to native document handle; an entry exists only while the document is open and is
    /// removed by Close or disposal.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IntPtr> _documents = new();

    public PdfiumWorker()
    {
        // Must run before any other PDFium call; it is paired with FPDF_DestroyLibrary in
        // DisposeAsync.
        PdfiumNative.FPDF_InitLibrary();
    }

    /// <summary>
    /// All work runs synchronously and the result is wrapped in a completed task. Only Render
    /// receives the cancellation token, and an unknown operation throws before any payload is read.
    /// </summary>
    public Task<object> HandleAsync(string operation, System.Text.Json.JsonElement payload, CancellationToken cancellationToken)
    {
        return Task.FromResult<object>(operation switch
        {
            "capabilities" => Capabilities(),
            "open" => Open(ProtocolJson.DeserializePayload<OpenPayload>(payload)),
            "page-info" => PageInfo(ProtocolJson.DeserializePayload<PageInfoPayload>(payload)),
            "render" => Render(ProtocolJson.DeserializePayload<RenderPayload>(payload), cancellationToken),
            "text" => Text(ProtocolJson.DeserializePayload<TextPayload>(payload)),
            "search" => Search(ProtocolJson.DeserializePayload<SearchPayload>(payload)),
            "bookmarks" => Bookmarks(ProtocolJson.DeserializePayload<BookmarkPayload>(payload)),
            "close" => Close(ProtocolJson.DeserializePayload<DocumentPayload>(payload)),
            _ => throw new ProtocolValidationException(WorkerErrorCode.UnsupportedOperation, "Operation is not supported by PDFium worker.")
        });
    }

    /// <summary>
    /// Fixed values that describe this worker and the features it offers.
    /// </summary>
    private static object Capabilities() => new CapabilitiesPayload(
        1,
        0,
        "784a524ddaa26d86c0f499625b97902095c26dfe",
        "pdfium-official-source-pinned",
        new[] { "pdf.reader.open", "pdf.reader.page-metadata", "pdf.reader.render", "pdf.reader.text", "pdf.reader.search", "pdf.reader.bookmarks" });

    private object Open(OpenPayload request)
    {
        var path = ProtocolValidator.ValidatePath(request.Path, requireRegularFile: true);
        var passwordBytes = ProtocolValidator.DecodePassword(request.PasswordBase64);
        // An empty decoded password counts as no password, which selects the error codes and the
        // returned open mode.
        var hadPassword = passwordBytes.Length is not 0;

        try
        {
            var password = DecodeUtf8(passwordBytes);
            // When DecodeUtf8 returns null for an empty password, no password is passed to PDFium.
            var document = PdfiumNative.FPDF_LoadDocument(path, password);
            if (document == IntPtr.Zero)
            {
                throw PdfiumFailure(PdfiumNative.FPDF_GetLastError(), hadPassword, path);
            }

            var pageCount = PdfiumNative.FPDF_GetPageCount(document);
            if (pageCount <= 0)
            {
                // The handle is closed here because it never reaches the map, so nothing else
                // could close it.
                PdfiumNative.FPDF_CloseDocument(document);
                throw new ProtocolValidationException(WorkerErrorCode.EmptyDocument, "PDF contains no readable pages.");
            }

            var token = Guid.NewGuid();
            // A new random GUID is practically never a duplicate, but if it were, the handle is
            // closed so it does not leak.
            if (!_documents.TryAdd(token, document))
            {
                PdfiumNative.FPDF_CloseDocument(document);
                throw new InvalidOperationException();
            }

            return new OpenedPayload(token, pageCount, hadPassword ? "OpenedWithPassword" : "Unknown", "Unknown");
        }
        finally
        {
            // Clears the decoded password bytes on every path, including failed opens.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    private object PageInfo(PageInfoPayload request)
    {
        // The caller owns the returned page and closes it in the finally block.
        var page = LoadPage(request.DocumentToken, request.PageIndex);
        try
        {
            var rotation = PdfiumNative.FPDFPage_GetRotation(page);
            // PDFium gives rotation in quarter turns from 0 to 3; any other value is treated as 0,
            // and the value is turned into degrees, so 1 becomes 90.
            if (rotation is < 0 or > 3)
            {
                rotation = 0;
            }

            return new PageInfoResultPayload(
                request.PageIndex,
                PdfiumNative.FPDF_GetPageWidthF(page),
                PdfiumNative.FPDF_GetPageHeightF(page),
                rotation * 90);
        }
        finally
        {
            PdfiumNative.FPDF_ClosePage(page);
        }
    }


    private unsafe object Render(RenderPayload request, CancellationToken cancellationToken)
    {
        // The bitmap is validated and cancellation checked before any mapping is opened or page
        // loaded.
        ProtocolValidator.ValidateBitmap(request.Bitmap);
        cancellationToken.ThrowIfCancellationRequested();

        // A rooted MapName is a file that backs the map, where named maps are not supported.
        using var mapped = Path.IsPathFullyQualified(request.Bitmap.MapName)
            ? MemoryMappedFile.CreateFromFile(request.Bitmap.MapName, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite)
            : MemoryMappedFile.OpenExisting(request.Bitmap.MapName, MemoryMappedFileRights.ReadWrite);
        // The view starts at offset 0 and covers Capacity bytes, which must hold Height rows of
        // Stride bytes.
        using var accessor = mapped.CreateViewAccessor(0, request.Bitmap.Capacity, MemoryMappedFileAccess.ReadWrite);
        // The page is loaded once the view exists, so a mapping that fails leaves no page open.
        var page = LoadPage(request.DocumentToken, request.PageIndex);
        byte* basePointer = null;
        // The pointer is acquired after the page loads, so the finally block that releases it and
        // closes the page only runs once both exist.
        accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref basePointer);
        try
        {
            // PDFium draws into the shared view itself, at the view base plus PointerOffset, so
            // the pixels reach the caller through shared memory and only the dimensions are
            // returned.
            var pdfiumBitmap = PdfiumNative.FPDFBitmap_CreateEx(
                request.Bitmap.Width,
                request.Bitmap.Height,
                4,
                (IntPtr)basePointer + (IntPtr)accessor.PointerOffset,
                request.Bitmap.Stride);
            if (pdfiumBitmap == IntPtr.Zero)
            {
                // A null bitmap handle is reported as out of memory; the outer finally still
                // releases the view and closes the page.
                throw new OutOfMemoryException();
            }

            try
            {
                // Fills the whole bitmap with every byte set to 0xFF before drawing, so areas the
                // page leaves transparent end up opaque white.
                PdfiumNative.FPDFBitmap_FillRect(pdfiumBitmap, 0, 0, request.Bitmap.Width, request.Bitmap.Height, 0xFFFFFFFF);
                PdfiumNative.FPDF_RenderPageBitmap(pdfiumBitmap, page, 0, 0, request.Bitmap.Width, request.Bitmap.Height, 0, 17);
                // Reorders the channels in place after rendering, which gives the BGRA32 layout
                // named in the result.
                PdfiumPixelNormalizer.RgbaToBgra(basePointer + accessor.PointerOffset, request.Bitmap.Width, request.Bitmap.Height, request.Bitmap.Stride);
            }
            finally
            {
                PdfiumNative.FPDFBitmap_Destroy(pdfiumBitmap);
            }
        }
        finally
        {
            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            PdfiumNative.FPDF_ClosePage(page);
        }

        return new RenderResultPayload(request.Bitmap.Width, request.Bitmap.Height, request.Bitmap.Stride, "BGRA32");
    }

    private object Text(TextPayload request)
    {
        var page = LoadPage(request.DocumentToken, request.PageIndex);
        // A text page depends on its page, so on failure the page is closed here, and on success
        // both are closed in the finally block, text page first.
        var textPage = PdfiumNative.FPDFText_LoadPage(page);
        if (textPage == IntPtr.Zero)
        {
            PdfiumNative.FPDF_ClosePage(page);
            throw new ProtocolValidationException(WorkerErrorCode.InternalFailure, "Text page could not be loaded.");
        }

        try
        {
            var count = PdfiumNative.FPDFText_CountChars(textPage);
            if (count <= 0)
            {
                // A page with no characters gives an empty string without allocating a buffer.
                return new TextResultPayload(string.Empty);
            }

            // One extra UTF-16 slot holds the terminator; for 5 characters that is 6 slots, or 12
            // bytes, and checked arithmetic throws instead of wrapping on a huge count.
            var buffer = Marshal.AllocHGlobal(checked((count + 1) * sizeof(ushort)));
            try
            {
                var copied = PdfiumNative.FPDFText_GetText(textPage, 0, count, buffer);
                // The returned count includes the terminator, so 6 copied gives 5 characters; a
                // count of 1 or less gives an empty string.
                var text = copied > 1 ? Marshal.PtrToStringUni(buffer, copied - 1) ?? string.Empty : string.Empty;
                return new TextResultPayload(text);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            PdfiumNative.FPDFText_ClosePage(textPage);
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    private object Search(SearchPayload request)
    {
        // Rejects empty or over-long search text before any document lookup.
        if (string.IsNullOrEmpty(request.Text) || request.Text.Length > WorkerProtocol.MaxSearchCharacters)
        {
            throw new ProtocolValidationException(WorkerErrorCode.MalformedEnvelope, "Search text is invalid.");
        }

        var document = GetDocument(request.DocumentToken);
        var pageCount = PdfiumNative.FPDF_GetPageCount(document);
        var results = new List<SearchResultItemPayload>();
        var comparison = request.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            // Goes through Text for each page, so each page is loaded, read and closed in turn,
            // with the same token and range checks.
            var pageText = ((TextResultPayload)Text(new TextPayload(request.DocumentToken, pageIndex))).Text;
            var offset = 0;
            // IndexOf with the selected comparison finds each next match at or after offset;
            // offsets are UTF-16 positions in the page text.
            while ((offset = pageText.IndexOf(request.Text, offset, comparison)) >= 0)
            {
                if (!request.WholeWord || IsWholeWord(pageText, offset, request.Text.Length))
                {
                    // The preview starts up to 32 characters before the match and runs for at most
                    // 96 characters; a match at offset 10 starts its preview at 0.
                    var previewStart = Math.Max(0, offset - 32);
                    results.Add(new SearchResultItemPayload(
                        pageIndex,
                        offset,
                        request.Text.Length,
                        pageText.Substring(previewStart, Math.Min(96, pageText.Length - previewStart))));
                    // Stops the whole search, across all pages, once 10,000 matches are collected
                    // and returns what it has so far.
                    if (results.Count >= 10_000)
                    {
                        return new SearchResultPayload(results.ToArray());
                    }
                }
                // Skips past the whole match, so matches never overlap: searching "aa" in "aaaa"
                // finds offsets 0 and 2.
                offset += Math.Max(1, request.Text.Length);
            }
        }

        return new SearchResultPayload(results.ToArray());
    }

    /// <summary>
    /// A match is a whole word when the characters on each side are either past the string end or
    /// not a letter or digit; punctuation and spaces count as boundaries.
    /// </summary>
    private static bool IsWholeWord(string text, int start, int length)
    {
        bool IsWordCharacter(char value) => char.IsLetterOrDigit(value);
        return (start == 0 || !IsWordCharacter(text[start - 1]))
            && (start + length == text.Length || !IsWordCharacter(text[start + length]));
    }


    private object Bookmarks(BookmarkPayload request)
    {
        var document = GetDocument(request.DocumentToken);
        // The visited set and count are shared across all recursive calls, so loops in the
        // bookmark tree and the node cap apply to the whole tree.
        var visited = new HashSet<IntPtr>();
        var count = 0;
        // IntPtr.Zero as the parent asks PDFium for the top-level bookmarks.
        return new BookmarkResultPayload(ReadBookmarkLevel(document, IntPtr.Zero, 0, visited, ref count));
    }

    private static BookmarkItemPayload[] ReadBookmarkLevel(IntPtr document, IntPtr parent, int depth, HashSet<IntPtr> visited, ref int count)
    {
        if (depth >= MaximumBookmarkDepth)
        {
            return [];
        }

        var items = new List<BookmarkItemPayload>();
        var child = PdfiumNative.FPDFBookmark_GetFirstChild(document, parent);
        while (child != IntPtr.Zero && count < MaximumBookmarkNodes)
        {
            // A bookmark seen before means the tree loops, so the rest of this sibling list is
            // dropped.
            if (!visited.Add(child))
            {
                break;
            }

            count++;
            var title = ReadBookmarkTitle(child);
            var pageIndex = ResolveBookmarkPage(document, child);
            // Children are read before moving on, so the output keeps PDFium's depth-first order.
            var nested = ReadBookmarkLevel(document, child, depth + 1, visited, ref count);
            items.Add(new BookmarkItemPayload(title, pageIndex, nested));
            child = PdfiumNative.FPDFBookmark_GetNextSibling(document, child);
        }

        return items.ToArray();
    }

    private static string ReadBookmarkTitle(IntPtr bookmark)
    {
        var requiredBytes = PdfiumNative.FPDFBookmark_GetTitle(bookmark, IntPtr.Zero, 0);
        // Two bytes or fewer holds only the terminator, so the title is empty and the fallback
        // title is used.
        if (requiredBytes <= sizeof(ushort))
        {
            return "未命名书签";
        }

        // Long titles are cut to 2048 bytes, which is at most 1023 characters after the
        // terminator. The buffer takes the whole title, because PDFium leaves a smaller buffer
        // unwritten.
        var bufferBytes = Math.Min(requiredBytes, (uint)MaximumBookmarkTitleBytes);
        var buffer = Marshal.AllocHGlobal(checked((int)requiredBytes));
        try
        {
            var copiedBytes = PdfiumNative.FPDFBookmark_GetTitle(bookmark, buffer, requiredBytes);
            // Byte count to characters, minus the terminator: 10 bytes copied gives 4 characters,
            // while a 5000-byte title is cut to 2048 bytes, which gives 1023 characters.
            var characterCount = Math.Max(0, checked((int)Math.Min(copiedBytes, bufferBytes)) / sizeof(ushort) - 1);
            var title = Marshal.PtrToStringUni(buffer, characterCount) ?? string.Empty;
            // A title that is only whitespace also gets the fallback title.
            return string.IsNullOrWhiteSpace(title) ? "未命名书签" : title;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int? ResolveBookmarkPage(IntPtr document, IntPtr bookmark)
    {
        // A direct destination comes first; if there is none, the destination of the bookmark's
        // action is tried.
        var destination = PdfiumNative.FPDFBookmark_GetDest(document, bookmark);
        if (destination == IntPtr.Zero)
        {
            var action = PdfiumNative.FPDFBookmark_GetAction(bookmark);
            if (action != IntPtr.Zero)
            {
                destination = PdfiumNative.FPDFAction_GetDest(document, action);
            }
        }

        if (destination == IntPtr.Zero)
        {
            return null;
        }

        var pageIndex = PdfiumNative.FPDFDest_GetDestPageIndex(document, destination);
        var pageCount = PdfiumNative.FPDF_GetPageCount(document);
        // Indexes outside the document's pages are reported as no page.
        return pageIndex < 0 || pageIndex >= pageCount ? null : pageIndex;
    }
    private object Close(DocumentPayload request)
    {
        // An unknown or already closed token is ignored, so Close can be called more than once.
        if (_documents.TryRemove(request.DocumentToken, out var document))
        {
            PdfiumNative.FPDF_CloseDocument(document);
        }

        return new EmptyPayload();
    }

    /// <summary>
    /// Checks the index against the page count before loading, and the caller must close the
    /// returned page.
    /// </summary>
    private IntPtr LoadPage(Guid token, int index)
    {
        var document = GetDocument(token);
        var pageCount = PdfiumNative.FPDF_GetPageCount(document);
        if (index < 0 || index >= pageCount)
        {
            throw new ProtocolValidationException(WorkerErrorCode.MalformedEnvelope, "Page index is out of range.");
        }

        var page = PdfiumNative.FPDF_LoadPage(document, index);
        return page == IntPtr.Zero ? throw new ProtocolValidationException(WorkerErrorCode.InternalFailure, "Page could not be loaded.") : page;
    }

    private IntPtr GetDocument(Guid token)
    {
        // Guid.Empty is always rejected, even though it could never be a key the worker hands out.
        if (token != Guid.Empty && _documents.TryGetValue(token, out var document))
        {
            return document;
        }

        throw new ProtocolValidationException(WorkerErrorCode.MalformedEnvelope, "Document token is invalid.");
    }

    private static string? DecodeUtf8(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return null;
        }

        // The UTF-8 marshaller passes a null-terminated string, so an embedded zero byte would
        // silently cut the password short; it is rejected instead.
        if (bytes.Contains((byte)0))
        {
            throw new ProtocolValidationException(WorkerErrorCode.MalformedEnvelope, "Password contains an embedded null.");
        }

        try
        {
            // Throws on invalid byte sequences instead of replacing them, so a malformed password
            // fails clearly.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            throw new ProtocolValidationException(WorkerErrorCode.MalformedEnvelope, "Password is not valid UTF-8.");
        }
    }

    private static Exception PdfiumFailure(uint error, bool hadPassword, string path)
    {
        // PDFium reports 3 for a bad format and 4 for a password. The file is scanned only for
        // error 3, so other failures do no extra I/O.
        var hasEncryptionMarker = error == 3u && HasEncryptionMarker(path);
        // Error 4 and error 3 with an encryption marker both become password errors, split on
        // whether a password was given; error 5 is reported as an unsupported security scheme.
        return error switch
        {
            4u => new ProtocolValidationException(hadPassword ? WorkerErrorCode.WrongPassword : WorkerErrorCode.PasswordRequired, "PDF password is required or incorrect."),
            3u when hasEncryptionMarker => new ProtocolValidationException(hadPassword ? WorkerErrorCode.WrongPassword : WorkerErrorCode.PasswordRequired, "PDF password is required or incorrect."),
            3u => new ProtocolValidationException(WorkerErrorCode.EmptyDocument, "PDF format is not readable."),
            5u => new ProtocolValidationException(WorkerErrorCode.UnsupportedOperation, "Unsupported PDF security scheme."),
            _ => new ProtocolValidationException(WorkerErrorCode.InternalFailure, "PDFium failed to open the document.")
        };
    }

    private static bool HasEncryptionMarker(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            // Reads at most the last 1 MiB: for a 3 MiB file, reading starts at 2 MiB, and a
            // smaller file is read whole.
            var count = checked((int)Math.Min(stream.Length, 1024L * 1024L));
            var bytes = new byte[count];
            stream.Position = Math.Max(0, stream.Length - count);
            stream.ReadExactly(bytes);
            return bytes.AsSpan().IndexOf("/Encrypt"u8) >= 0;
        }
        catch
        {
            // Any failure while reading means no marker, so the format error is reported.
            return false;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Documents are closed before FPDF_DestroyLibrary, because their handles are no longer
        // valid once the library shuts down.
        foreach (var document in _documents.Values)
        {
            PdfiumNative.FPDF_CloseDocument(document);
        }
        _documents.Clear();
        PdfiumNative.FPDF_DestroyLibrary();
        return ValueTask.CompletedTask;
    }
}
