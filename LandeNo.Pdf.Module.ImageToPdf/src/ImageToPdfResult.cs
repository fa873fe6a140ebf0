/*
 * Immutable record holding the target path, page count, output byte count and elapsed time.
 */
namespace LandeNo.Pdf.Module.ImageToPdf;

public sealed record ImageToPdfResult(
    string TargetPath,
    int PageCount,
    long OutputBytes,
    TimeSpan Elapsed);
