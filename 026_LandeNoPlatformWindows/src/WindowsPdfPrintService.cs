using System.Drawing.Printing;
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
