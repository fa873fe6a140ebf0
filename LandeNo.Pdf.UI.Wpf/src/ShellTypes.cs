using System.Windows.Media.Imaging;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.UI.Wpf;

/// <summary>Display languages; any value ShellLocalization does not know shows Simplified Chinese.</summary>
public enum ShellLanguage { SimplifiedChinese, TraditionalChinese, English }

public enum ShellAppearance { System, Light, Dark }

public enum ShellEntitlementState
{
    NotInitialized,
    TrialActive,
    TrialExpired,
    Activated,
    DTimeAuthorized,
    TesterActivated,
    VerificationRequired,
    RevokedOrBlocked,
}

/// <summary>What the Convert to PDF command means for the active tab.</summary>
public enum ShellConvertToPdfContext { SelectableSources, NativePdf, WordPreview, ExcelPreview }

public enum ShellOfficeFamily { Word, Excel }

/// <summary>
/// Why a page render was asked for; UserInteractive marks a render the user asked for again, such
/// as a retry of a failed page.
/// </summary>
public enum ShellPageRequestReason { Initial, Navigation, Zoom, Viewport, UserInteractive }

public enum ShellZoomCommand { ZoomOut, ZoomIn, FitPage, FitWidth, ActualSize, Default }

public enum ShellDirtyCloseDecision { Save, Discard, Cancel }

/// <summary>DocumentPage bookmarks can navigate; the other kinds only report why they cannot.</summary>
public enum BookmarkActionKind { DocumentPage, ExternalLink, Unsupported }

/// <summary>A command aimed at a document; the id is null when no document is active.</summary>
public sealed record ShellCommandRequest(DocumentId? DocumentId);

public sealed record ShellConvertToPdfRequest(DocumentId? ActiveDocumentId);

/// <summary>Zero-based page indexes in ascending order.</summary>
public sealed record ShellPageSelectionRequest(DocumentId DocumentId, IReadOnlyList<int> PageIndices);

public sealed record ShellPageRotationRequest(
    DocumentId DocumentId,
    IReadOnlyList<int> PageIndices,
    int ClockwiseQuarterTurns);

/// <summary>
/// The first page of a render window is the primary one; Generation and Zoom come back on the
/// rendered page so that a stale result can be recognised.
/// </summary>
public sealed record ShellPageRequest(
    DocumentId DocumentId,
    int PageIndex,
    ReaderZoomState Zoom,
    double ViewportWidth,
    double ViewportHeight,
    long Generation,
    ShellPageRequestReason Reason,
    bool IsPrimary);

public sealed record ShellThumbnailRequest(DocumentId DocumentId, int PageIndex, long Generation, bool IsVisible);

/// <summary>An empty text clears the search of that generation.</summary>
public sealed record ShellSearchRequest(DocumentId DocumentId, string Text, long Generation);

/// <summary>IsExplicit is true for navigation the user asked for, false when scrolling moved the page.</summary>
public sealed record ShellVisiblePageChanged(DocumentId DocumentId, int PageIndex, bool IsExplicit);

public sealed record ShellPdfDropRequest(IReadOnlyList<string> PdfPaths);

public sealed record ShellImageDropRequest(IReadOnlyList<string> ImagePaths);

public sealed record ShellOfficeDropRequest(ShellOfficeFamily Family, IReadOnlyList<string> SourcePaths);

public sealed record ShellRecentFileRequest(string Path);

public sealed record ShellSearchResult(int PageIndex, string ContextPreview);

/// <summary>A null PageIndex means the target page is not in the current document.</summary>
public sealed record ShellBookmark(
    string Title,
    int? PageIndex,
    IReadOnlyList<ShellBookmark> Children,
    BookmarkActionKind ActionKind = BookmarkActionKind.DocumentPage);

public sealed record ShellRenderedThumbnail(DocumentId DocumentId, int PageIndex, long Generation, BitmapSource Bitmap);

/// <summary>The chosen split plan and the absolute output folder.</summary>
public sealed record ShellPdfSplitOptions(PdfSplitPlan Plan, string OutputFolder);
