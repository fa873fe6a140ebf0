/*
 * Immutable records that carry page render requests and pixel results, shared bitmap size and
 * layout, page text with positioned runs, and page dimensions.
 */
using System.Collections.Generic;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

public sealed record SharedBitmapDescriptor(
    string MapName,
    long Capacity,
    int Width,
    int Height,
    int Stride,
    string PixelFormat);

public sealed record RenderPageRequest(
    EngineDocumentToken Document,
    int PageIndex,
    int PixelWidth,
    int PixelHeight,
    SharedBitmapDescriptor Bitmap);

/// <summary>
/// Record equality compares Pixels by array reference, so two results holding identical bytes in
/// different arrays are not equal.
/// </summary>
public sealed record RenderPageResult(int Width, int Height, int Stride, string PixelFormat, byte[] Pixels);

public sealed record TextRun(
    int Start,
    int Length,
    double Left,
    double Top,
    double Right,
    double Bottom);

public sealed record TextPage(
    string Text,
    IReadOnlyList<TextRun> Runs);

public sealed record PdfPageInfo(int ZeroBasedIndex, double WidthPoints, double HeightPoints, int InherentRotation);
