using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Platform.Windows;

/// <summary>
/// Windows print-spooler result.
/// </summary>
public sealed record WindowsPdfPrintResult(WindowsPdfPrintStatus Status, string? SafeDetail = null);

/// <summary>
/// Immutable page size in PDF points.
/// </summary>
public sealed record PdfPrintPageDescriptor(double WidthPoints, double HeightPoints);

/// <summary>
/// Raw image in BGRA byte order.
/// </summary>
public sealed record PdfPrintRaster(int Width, int Height, int Stride, byte[] BgraPixels);

/// <summary>
/// Disposable, user-reviewed Windows print call exposing the chosen printer,
/// copy count and page selection.
/// </summary>
public sealed class WindowsPdfPrintPlan : IDisposable
{
    /// <summary>
    /// Takes ownership of the PrintDocument; disposing the plan disposes it.
    /// </summary>
    internal WindowsPdfPrintPlan(PrintDocument document, PdfPrintPageSelection pages)
    {
        Document = document;
        Pages = pages;
    }

    internal PrintDocument Document { get; }

    public PdfPrintPageSelection Pages { get; }
    /// <summary>
    /// Read live from PrinterSettings, so it reflects any changes made to the document after
    /// construction.
    /// </summary>
    public string PrinterName => Document.PrinterSettings.PrinterName;
    public short Copies => Document.PrinterSettings.Copies;

    public void Dispose() => Document.Dispose();
}

/// <summary>
/// Printed, or why not: no usable printer, a page outside the document, a page the engine could not
/// render, a spooler failure, or cancelled.
/// </summary>
public enum WindowsPdfPrintStatus
{
    Printed,
    Cancelled,
    NoPrinter,
    InvalidPages,
    RenderFailed,
    PrinterFailed,
}

/// <summary>
/// Prints PDF pages through the Windows spooler. The caller describes each page and renders it
/// (the PDFium worker does); PdfPrintLayoutPlanner fits the page into the printable area and sizes
/// the bitmap asked for.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPdfPrintService
{
    /// <summary>
    /// Checks the user's choices and binds them to a print document: a null or empty printer name
    /// means the Windows default printer.
    /// </summary>
    public Outcome<WindowsPdfPrintPlan, WindowsPdfPrintResult> Prepare(
        int pageCount,
        PdfPrintPageSelection pages,
        string? printerName = null,
        short copies = 1,
        bool collate = true,
        string documentName = "PDF")
    {
        if (pageCount < 1 || pages.ZeroBasedPageIndexes.Count == 0 ||
            pages.ZeroBasedPageIndexes.Any(index => (uint)index >= (uint)pageCount))
        {
            return Outcome<WindowsPdfPrintPlan, WindowsPdfPrintResult>.Failure(new(WindowsPdfPrintStatus.InvalidPages));
        }

        var document = new PrintDocument { DocumentName = documentName };
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            document.PrinterSettings.PrinterName = printerName;
        }

        if (PrinterSettings.InstalledPrinters.Count == 0 || !document.PrinterSettings.IsValid)
        {
            document.Dispose();
            return Outcome<WindowsPdfPrintPlan, WindowsPdfPrintResult>.Failure(new(WindowsPdfPrintStatus.NoPrinter));
        }

        document.PrinterSettings.Copies = Math.Max((short)1, copies);
        document.PrinterSettings.Collate = collate;
        return Outcome<WindowsPdfPrintPlan, WindowsPdfPrintResult>.Success(new WindowsPdfPrintPlan(document, pages));
    }

    /// <summary>
    /// Spools the plan's pages in order. Spooling runs on a worker thread that waits for each page:
    /// describePage gives its size in points, renderPage(pageIndex, pixelWidth, pixelHeight) its
    /// BGRA raster; a null from either stops the job as RenderFailed.
    /// </summary>
    public Task<WindowsPdfPrintResult> PrintAsync(
        WindowsPdfPrintPlan plan,
        Func<int, CancellationToken, Task<PdfPrintPageDescriptor?>> describePage,
        Func<int, int, int, CancellationToken, Task<PdfPrintRaster?>> renderPage,
        CancellationToken cancellationToken)
    {
        var indexes = plan.Pages.ZeroBasedPageIndexes;
        var position = 0;
        var status = WindowsPdfPrintStatus.Printed;
        // The page's size is asked for once: page settings and printing both read it.
        (int Index, PdfPrintPageDescriptor? Page) described = (-1, null);
        PdfPrintPageDescriptor? Describe(int index)
        {
            if (described.Index != index)
            {
                described = (index, describePage(index, cancellationToken).GetAwaiter().GetResult());
            }

            return described.Page;
        }

        void QueryPageSettings(object? sender, QueryPageSettingsEventArgs e)
        {
            // Pages wider than tall print in landscape, so they are not shrunk onto a portrait sheet.
            if (position < indexes.Count && Describe(indexes[position]) is { } page)
            {
                e.PageSettings.Landscape = page.WidthPoints > page.HeightPoints;
            }
        }

        void PrintPage(object? sender, PrintPageEventArgs e)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                status = WindowsPdfPrintStatus.Cancelled;
                e.Cancel = true;
                return;
            }

            var pageIndex = indexes[position];
            var page = Describe(pageIndex);
            // PrintableArea ignores orientation, so its sides are swapped for landscape sheets.
            var area = e.PageSettings.PrintableArea;
            var (areaWidth, areaHeight) = e.PageSettings.Landscape ? (area.Height, area.Width) : (area.Width, area.Height);
            var layout = page is null
                ? null
                : PdfPrintLayoutPlanner.Calculate(page.WidthPoints, page.HeightPoints, areaWidth, areaHeight,
                    e.Graphics!.DpiX, e.Graphics.DpiY, PdfPrintScalingMode.FitPrintableArea);
            var raster = layout is null
                ? null
                : renderPage(pageIndex, layout.RenderPixelWidth, layout.RenderPixelHeight, cancellationToken)
                    .GetAwaiter().GetResult();
            if (layout is null || raster is null)
            {
                status = WindowsPdfPrintStatus.RenderFailed;
                e.Cancel = true;
                return;
            }

            var pixels = GCHandle.Alloc(raster.BgraPixels, GCHandleType.Pinned);
            try
            {
                // BGRA bytes in memory are GDI+'s 32-bit ARGB; the graphics unit is hundredths of
                // an inch from the printable area's corner, the unit the planner works in.
                using var bitmap = new Bitmap(raster.Width, raster.Height, raster.Stride,
                    PixelFormat.Format32bppArgb, pixels.AddrOfPinnedObject());
                e.Graphics!.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(bitmap, new RectangleF(
                    (float)layout.DestinationX, (float)layout.DestinationY,
                    (float)layout.DestinationWidth, (float)layout.DestinationHeight));
            }
            finally
            {
                pixels.Free();
            }

            position++;
            e.HasMorePages = position < indexes.Count;
        }

        return Task.Run(() =>
        {
            plan.Document.QueryPageSettings += QueryPageSettings;
            plan.Document.PrintPage += PrintPage;
            try
            {
                plan.Document.Print();
                return new WindowsPdfPrintResult(status);
            }
            catch (InvalidPrinterException)
            {
                return new WindowsPdfPrintResult(WindowsPdfPrintStatus.NoPrinter);
            }
            catch (OperationCanceledException)
            {
                return new WindowsPdfPrintResult(WindowsPdfPrintStatus.Cancelled);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or ExternalException)
            {
                return new WindowsPdfPrintResult(WindowsPdfPrintStatus.PrinterFailed, exception.GetType().Name);
            }
            finally
            {
                plan.Document.QueryPageSettings -= QueryPageSettings;
                plan.Document.PrintPage -= PrintPage;
            }
        }, CancellationToken.None);
    }
}
