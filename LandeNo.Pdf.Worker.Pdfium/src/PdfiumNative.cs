/*
 * Declares the entry points into the native pdfium library that the worker calls: library start-up
 * and shutdown, document and page loading, page size and rotation, bitmap rendering, text
 * extraction and bookmark traversal. Every handle is an opaque IntPtr that the caller must close
 * with the matching Close or Destroy function, and a page handle is only meaningful while its
 * document is open. All entry points but FPDF_LoadDocument use DllImport with exact spelling;
 * FPDF_LoadDocument uses a generated LibraryImport so that its strings are passed as UTF-8.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

internal static partial class PdfiumNative
{
    /// <summary>
    /// Library name without extension, so the runtime resolves the platform-specific file name and
    /// search path.
    /// </summary>
    private const string Dll = "pdfium";

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDF_InitLibrary();

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDF_DestroyLibrary();

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern uint FPDF_GetLastError();

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern int FPDFPage_GetRotation(IntPtr page);

    /// <summary>
    /// firstScan points at memory the caller owns, so PDFium draws into that buffer rather than
    /// allocating one; the caller keeps it alive until FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);


    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFText_LoadPage(IntPtr page);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern void FPDFText_ClosePage(IntPtr textPage);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern int FPDFText_CountChars(IntPtr textPage);

    /// <summary>
    /// Writes UTF-16 code units into result, followed by a terminator, and returns the number
    /// written including that terminator.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    internal static extern int FPDFText_GetText(IntPtr textPage, int startIndex, int count, IntPtr result);

    /// <summary>
    /// Both strings are marshalled as null-terminated UTF-8; a null password is passed as a null
    /// pointer.
    /// </summary>
    [LibraryImport(Dll)]
    internal static unsafe partial IntPtr FPDF_LoadDocument([MarshalUsing(typeof(Utf8StringMarshaller))] string filePath, [MarshalUsing(typeof(Utf8StringMarshaller))] string? password);


    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);

    /// <summary>
    /// Called with a zero-length buffer, this returns the byte size the title needs, including its
    /// two-byte terminator.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    internal static extern uint FPDFBookmark_GetTitle(IntPtr bookmark, IntPtr buffer, uint bufferLength);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

    [DllImport(Dll, ExactSpelling = true)]
    internal static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);

    /// <summary>
    /// May return an index outside the document's pages, so callers range-check it.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    internal static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr destination);
}
