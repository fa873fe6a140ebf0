/*
 * Immutable records that carry document, entitlement and rendered-page state into the WPF shell.
 * Because they are records, two instances with equal field values compare equal.
 */
using System.Windows.Media.Imaging;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Application;

namespace LandeNo.Pdf.UI.Wpf;

public sealed record ShellDocument(
    DocumentId Id,
    string Title,
    int PageCount,
    bool IsDirty,
    int CurrentPageIndex,
    long Revision = 0);

public sealed record ShellEntitlementStatus(
    ShellEntitlementState State,
    int RemainingDays,
    bool ClockRollbackDetected = false,
    bool LocalStateInvalid = false);

/// <summary>
/// Besides the bitmap, this keeps the page size in points, the rotation and the effective zoom.
/// </summary>
public sealed record ShellRenderedPage(
    DocumentId DocumentId,
    int PageIndex,
    long Generation,
    ReaderZoomState Zoom,
    BitmapSource Bitmap,
    double WidthPoints,
    double HeightPoints,
    int Rotation,
    double EffectiveZoomPercent,
    bool RenderWasResourceClamped);
