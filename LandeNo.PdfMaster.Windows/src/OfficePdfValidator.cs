using LandeNo.OfficeNative.Contracts;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.PdfMaster.Windows;

/// <summary>
/// Checks a PDF that Office produced with both engines: qpdf validates its structure, then PDFium
/// opens it and reports the page count. The PDFium handle is released before the result returns.
/// </summary>
public sealed class OfficePdfValidator(IPdfStructureEngine qpdf, IPdfReadEngine pdfium) : IProducedPdfValidator
{
    public async Task<PdfValidationResult> ValidateAsync(string path, CancellationToken cancellationToken)
    {
        var structure = await qpdf.ValidateAsync(path, null, ResourceBudget.QpdfDefault, cancellationToken).ConfigureAwait(false);
        if (!structure.IsSuccess || !structure.Value.IsValid)
        {
            return new PdfValidationResult(false, null, "QPDF_VALIDATION_FAILED");
        }
        var opened = await pdfium.OpenAsync(
            new PdfOpenRequest(path, null, ResourceBudget.PdfiumDefault, Guid.NewGuid().ToString("N")),
            cancellationToken).ConfigureAwait(false);
        if (!opened.IsSuccess)
        {
            return new PdfValidationResult(false, null, "PDFIUM_OPEN_FAILED");
        }
        await pdfium.CloseAsync(opened.Value.Token, CancellationToken.None).ConfigureAwait(false);
        return new PdfValidationResult(true, opened.Value.PageCount, null);
    }
}
