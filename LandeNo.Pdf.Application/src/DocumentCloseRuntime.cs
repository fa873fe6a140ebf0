/*
 * Declares the close-flow vocabulary: the save, discard or cancel choice, close outcomes, and the
 * runtime hooks a close uses (dirty check, prompt, save, recovery cleanup, cancelling work, engine
 * close, local release), plus split modes and reader work priorities.
 */
namespace LandeNo.Pdf.Application;

public enum DocumentCloseDecision
{
    Save,
    Discard,
    Cancel,
}

public enum DocumentCloseStatus
{
    Closed,
    ClosedWithEngineFailure,
    Cancelled,
    SaveFailed,
    RecoveryCleanupFailed,
    CloseLifecycleFailed,
    /// <summary>
    /// These aliases share the values of the members they name, so they compare equal to them.
    /// </summary>
    RecoveryCleaned = Closed,
    EngineCloseFailed = ClosedWithEngineFailure,
    ClosedWithLifecycleWarning = ClosedWithEngineFailure,
}

public interface IDocumentCloseRuntime
{
    bool IsDirty { get; }

    DocumentCloseDecision PromptForDirtyDocument();

    Task<bool> SaveAsync(CancellationToken cancellationToken);

    Task<bool> ClearRecoveryAsync(CancellationToken cancellationToken);

    void CancelPendingWork();

    Task<bool> CloseEngineAsync(CancellationToken cancellationToken);

    void ReleaseLocalState();
}

public enum PdfSplitMode
{
    PageRanges,
    FixedPageCount,
    OnePageEach,
}

public enum ReaderWorkPriority
{
    CurrentMainPage,
    ExplicitNavigationPage,
    AdjacentMainPage,
    VisibleThumbnail,
    AdjacentThumbnail,
    BackgroundSearch,
    SourceBackground,
    /// <summary>
    /// The aliases reuse the implicit values 0, 1, 2, 4 and 5, while VisibleThumbnail (3) and
    /// SourceBackground (6) have none.
    /// </summary>
    UserRequestedRerender = CurrentMainPage,
    CurrentViewport = ExplicitNavigationPage,
    NearbyPrefetch = AdjacentMainPage,
    ThumbnailBackground = AdjacentThumbnail,
    Search = BackgroundSearch,
}
