/*
 * Runs the reader's document work: searching text, loading bookmarks, rendering pages and
 * thumbnails, and closing documents or the whole application. Bookmark, render and thumbnail
 * requests get a per-document generation whose token cancels older work for that document; the
 * work is queued on the reader scheduler at a priority and run on the UI thread. Before showing
 * anything, the code checks that the request's generation is still current. Engine calls that fail
 * with a code that ShouldReopen accepts are retried once after ReopenAfterWorkerRestartAsync. Page
 * numbers the user sees are positions in the current working copy, while engine calls use the
 * source page index held by each page reference; RefreshEditedDocument drops the generation
 * entries after every edit.
 */
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Pdf.UI.Wpf;
using LandeNo.Infrastructure.Logging;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.Platform.Windows;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using System.ComponentModel;
using System.Windows;

namespace LandeNo.PdfMaster.Windows;

public sealed partial class App : Application
{
    /// <summary>
    /// Runs one search and shows its hits as working-copy page positions; returns true only when
    /// results were shown for a still-current generation. This method reads _searchGenerations but
    /// does not create an entry, so IsCurrent fails unless some other path has recorded this
    /// request's generation.
    /// </summary>
    private async Task<bool> SearchCoreAsync(ShellSearchRequest request)
    {
        if (_window is null || _pdfium is null ||
            !_opened.TryGetValue(request.DocumentId, out var opened))
        {
            return false;
        }
        // The search is always case-insensitive and never limited to whole words; the same options
        // are sent again on retry.
        var result = await _pdfium.FindAsync(
            opened.EngineToken,
            new(request.Text, MatchCase: false, WholeWord: false), CancellationToken.None);
        // Only error codes that ShouldReopen accepts lead to a reopen; a successful reopen gets
        // exactly one retry with the new engine token, and any other failure falls through to the
        // failure branch below.
        if (!result.IsSuccess && ShouldReopen(result.Error.Code))
        {
            var reopened = await ReopenAfterWorkerRestartAsync(opened);
            if (reopened.IsSuccess)
            {
                result = await _pdfium.FindAsync(
                    reopened.Value.EngineToken,
                    new(request.Text, MatchCase: false, WholeWord: false), CancellationToken.None);
            }
        }

        // Checked after every await and before either outcome is shown, so a newer search or an
        // edit (which removes the entry) silently discards this result, including its error
        // message.
        if (!IsCurrent(_searchGenerations, request.DocumentId, request.Generation))
        {
            return false;
        }

        if (!result.IsSuccess)
        {
            _window.SetSearchResults(
                request.DocumentId,
                request.Generation,
                Array.Empty<ShellSearchResult>(),
                T($"搜索未完成：{result.Error.Code}", $"Search did not complete: {result.Error.Code}"));
            return false;
        }

        // 阅读器只呈现当前工作副本。未保存的页面删除不应出现在
        // 搜索结果中，因此把源页号映射为当前工作副本页号。
        var snapshot = _workspace.TryGet(
            request.DocumentId,
            out var session) ? session.Snapshot() : opened.State;
        // Maps each source page index to its working position. For example, with source page 1
        // deleted, working pages come from sources [0, 2, 3], giving {0→0, 2→1, 3→2}: a hit on
        // source page 3 is shown as working page 2, and a hit on source page 1 is filtered out
        // below.
        var workingPagesBySource = snapshot.Current.Pages
            .Select((page, workingIndex) => (page.Origin.SourcePageIndex, workingIndex))
            .ToDictionary(item => item.SourcePageIndex, item => item.workingIndex);
        _window.SetSearchResults(
            request.DocumentId,
            request.Generation,
            result.Value
                .Where(hit => workingPagesBySource.ContainsKey(hit.PageIndex))
                .Select(hit => new ShellSearchResult(
                    workingPagesBySource[hit.PageIndex],
                    hit.ContextPreview))
                .ToArray());
        return true;
    }

    /// <summary>
    /// Loads the outline for one document. The generation is one higher than the stored one, or 1
    /// if there is none. BeginGeneration cancels the previous bookmark request for the document
    /// before this one is queued.
    /// </summary>
    private async Task LoadBookmarksAsync(DocumentId id)
    {
        var generation = _bookmarkGenerations.TryGetValue(id, out var state)
            ? state.Generation + 1
            : 1;
        var token = BeginGeneration(
            _bookmarkGenerations, id, generation);
        try
        {
            // The scheduler gets the token, so a later generation or a close cancels the item and
            // raises OperationCanceledException, which the catch below absorbs. The work itself
            // runs on the UI thread, so all the state reads inside it happen there.
            await _readerWorkScheduler.EnqueueAsync(
                ReaderWorkPriority.SourceBackground,
                _ => RunOnUiAsync(async () =>
                {
                    if (_window is null || _pdfium is null ||
                        !_opened.TryGetValue(id, out var opened))
                    {
                        return false;
                    }
                    var result = await _pdfium.GetBookmarksAsync(
                        opened.EngineToken,
                        CancellationToken.None);
                    // Same single reopen-and-retry rule as search; when the reopen fails, the
                    // original error is kept and reported below.
                    if (!result.IsSuccess && ShouldReopen(result.Error.Code))
                    {
                        var reopened = await ReopenAfterWorkerRestartAsync(opened);
                        if (reopened.IsSuccess)
                        {
                            result = await _pdfium.GetBookmarksAsync(
                                reopened.Value.EngineToken,
                                CancellationToken.None);
                        }
                    }
                    // After the awaits, a newer LoadBookmarksAsync or an edit that removed the
                    // entry makes this work stale, so its result, success or failure, is dropped.
                    if (!IsCurrent(_bookmarkGenerations, id, generation))
                    {
                        return false;
                    }
                    var snapshot = _workspace.TryGet(
                        id,
                        out var session) ? session.Snapshot() : opened.State;
                    // Uses the same source-to-working page map as search; ConvertBookmark uses it
                    // to decide which entries get a jump target.
                    var pageMap = snapshot.Current.Pages
                        .Select((page, workingIndex) =>
                            (page.Origin.SourcePageIndex, workingIndex))
                        .ToDictionary(
                            item => item.SourcePageIndex,
                            item => item.workingIndex);

                    // 书签目标始终停留在官方源 PDF 坐标中，不能把它们改写
                    // 成当前阅读器的虚拟页号。只有当前文档已包含目标源
                    // 页时，才启用“跳到此处”；否则保留标题，避免破坏原始
                    // 书签结构或错误跳转。
                    _window.SetBookmarks(
                        id,
                        result.IsSuccess
                            ? result.Value.Select(node =>
                                ConvertBookmark(node, pageMap)).ToArray()
                            : Array.Empty<ShellBookmark>(),
                        result.IsSuccess
                            ? null
                            : T($"书签读取失败：{result.Error.Code}", $"Bookmarks could not be read: {result.Error.Code}"));
                    // Returns false on an engine failure even though an empty list and a message
                    // were shown.
                    return result.IsSuccess;
                }),
                token);
        }
        catch (OperationCanceledException)
        {
            // 文档关闭或切换会取消书签任务；界面不会把它记录为失败。
        }
    }

    /// <summary>
    /// Converts a bookmark tree recursively, keeping every title and child. A node gets a working
    /// page only when it has a source page and that page is still in the map. For example, with map
    /// {5→2}, a node for source page 5 targets working page 2, while a node for a deleted source
    /// page 1, or with no page, gets null.
    /// </summary>
    private static ShellBookmark ConvertBookmark(
        BookmarkNode node,
        IReadOnlyDictionary<int, int> pageMap)
        => new(
            node.Title,
            node.PageIndex is int sourcePageIndex &&
                pageMap.TryGetValue(sourcePageIndex, out var workingPageIndex)
                    ? workingPageIndex
                    : null,
            node.Children.Select(child => ConvertBookmark(child, pageMap)).ToArray());

    /// <summary>
    /// Begins a new generation for one document in the given store. The previous source is
    /// cancelled before it is disposed, so any work still holding the old token sees cancellation.
    /// After this runs, the store has exactly one live source for the document.
    /// </summary>
    private static CancellationToken BeginGeneration(
        Dictionary<DocumentId, RenderGenerationState> store,
        DocumentId id,
        long generation)
    {
        if (store.TryGetValue(id, out var previous))
        {
            previous.Cancellation.Cancel();
            previous.Cancellation.Dispose();
        }
        var current = new RenderGenerationState(
            generation,
            new CancellationTokenSource());
        store[id] = current;
        return current.Cancellation.Token;
    }

    /// <summary>
    /// True only if the stored generation equals the requested one and its token has not been
    /// cancelled. For example, if the store holds generation 3, a request from generation 2 is
    /// stale, and a missing entry is always stale.
    /// </summary>
    private static bool IsCurrent(
        Dictionary<DocumentId, RenderGenerationState> store,
        DocumentId id,
        long generation)
        => store.TryGetValue(id, out var state) &&
           state.Generation == generation &&
           !state.Cancellation.IsCancellationRequested;

    private async Task CloseDocumentAsync(DocumentId? id)
    {
        // Closing the placeholder of an Office conversion still running cancels the conversion,
        // whose own cleanup then removes the placeholder and its temporary files.
        if (id is { } pendingId && _pendingOfficePreviews.TryGetValue(pendingId, out var pending))
        {
            // The pending conversion owns cleanup from here; the method returns without going
            // through the close coordinator.
            pending.Closed = true;
            pending.Cancellation.Cancel();
            return;
        }
        // Ids that are neither pending conversions nor workspace documents are ignored, as is a
        // null id.
        if (id is null || _window is null || !_workspace.TryGet(id.Value, out _))
        {
            return;
        }
        // 网格和阅读器可能在同一用户操作中相继触发关闭。
        // 将它们合并到同一个文档关闭状态机事务，避免重复处理。
        if (!_closingDocuments.Add(id.Value))
        {
            return;
        }
        DocumentCloseStatus status;
        // The finally block frees the id even if the coordinator throws, so a later close of the
        // same document is not blocked forever.
        try
        {
            status = await _closeCoordinator.CloseAsync(
                new AppDocumentCloseRuntime(this, id.Value),
                CancellationToken.None);
        }
        finally
        {
            _closingDocuments.Remove(id.Value);
        }
        // Only Closed and EngineCloseFailed mean the document is gone; the Closed message changes
        // to the open-a-PDF hint when no documents remain in the workspace.
        _window.SetStatus(status switch
        {
            DocumentCloseStatus.Closed =>
                _workspace.Snapshot().Documents.Count == 0
                    ? T("可以打开 PDF 开始阅读。", "Open a PDF to begin reading.")
                    : T("文档已关闭。", "Document closed."),
            DocumentCloseStatus.EngineCloseFailed =>
                T("文档已关闭；后台 PDF 组件已安全回收。", "The document was closed and the background PDF component was safely reclaimed."),
            DocumentCloseStatus.Cancelled =>
                T("已取消关闭。", "Close cancelled."),
            DocumentCloseStatus.SaveFailed =>
                T("保存未完成，文档没有关闭。", "Save did not complete; the document remains open."),
            DocumentCloseStatus.RecoveryCleanupFailed =>
                T("恢复状态未能清理，文档没有关闭。", "Recovery state could not be cleaned; the document remains open."),
            _ => T("文档关闭未完成；LandeNo PDF Master 仍可继续使用。", "The document could not be closed; LandeNo PDF Master remains available."),
        });
    }

    /// <summary>
    /// Wraps CloseDocumentAsync so that no exception reaches the caller. Any exception is replaced
    /// by the generic close-failure status and logged with its type and HResult.
    /// </summary>
    private async Task CloseDocumentSafelyAsync(DocumentId? id)
    {
        try
        {
            await CloseDocumentAsync(id);
        }
        catch (Exception exception)
        {
            _window?.SetStatus(T("文档关闭未完成；LandeNo PDF Master 仍可继续使用。", "The document could not be closed; LandeNo PDF Master remains available."));
            LogException("DOCUMENT_CLOSE_FAILED_UNEXPECTEDLY", exception);
        }
    }

    /// <summary>
    /// Handles the main window's Closing event. The first close is always cancelled and runs the
    /// asynchronous shutdown. _applicationCloseApproved is set just before Shutdown, so the Closing
    /// that follows is allowed through.
    /// </summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_applicationCloseApproved)
        {
            return;
        }

        // 无论配置的关闭策略如何，关闭主应用程序窗口都会退出阅读器。
        // 在异步恢复/保存工作完成之前，取消底层关闭，避免已安排
        // 的状态转换永久取消。
        e.Cancel = true;
        // A repeated close request while the sequence is running stays cancelled, and a second
        // sequence is not started.
        if (_applicationCloseInProgress)
        {
            return;
        }

        _applicationCloseInProgress = true;
        // The task is discarded; CloseApplicationSafelyAsync catches and logs its own exceptions.
        _ = CloseApplicationSafelyAsync();
    }

    /// <summary>
    /// Closes the documents one after another, then exits. The ids are copied up front because each
    /// close removes a document from the workspace. The finally block runs whatever each close
    /// returned, so the application exits even when a document reports Cancelled or SaveFailed, and
    /// the engine shutdown is started without being awaited.
    /// </summary>
    private async Task CloseApplicationSafelyAsync()
    {
        try
        {
            var ids = _workspace.Snapshot().Documents
                .Select(document => document.Id)
                .ToArray();
            foreach (var id in ids)
            {
                // 仅在保留恢复数据的前提下关闭应用程序。将不稳定/
                // 不支持或不兼容的状态保留到下一次打开，绝不安静地将其擦除。
                await CloseDocumentAsync(id);
            }
        }
        catch (Exception exception)
        {
            LogException("APPLICATION_CLOSE_FAILED_UNEXPECTEDLY", exception);
        }
        finally
        {
            _applicationCloseApproved = true;
            if (_pdfium is not null)
            {
                _ = _pdfium.ShutdownAsync();
            }
            Shutdown();
        }
    }
    /// <summary>
    /// Logs only the exception's type name and HResult, never its message, under a new random
    /// 32-digit hex id for each entry.
    /// </summary>
    private void LogException(string eventName, Exception exception)
        => _logger?.Error(eventName, Guid.NewGuid().ToString("N"), AppErrorCode.InternalError, new Dictionary<string, object?>
        {
            ["exceptionType"] = exception.GetType().FullName,
            ["hresult"] = exception.HResult,
        });

    /// <summary>
    /// Records an accepted drop with its workflow name and item count, under a fresh id.
    /// </summary>
    private void LogDropAccepted(string workflow, int itemCount)
        => _logger?.Info("DROP_ACCEPTED", Guid.NewGuid().ToString("N"), new Dictionary<string, object?>
        {
            ["workflow"] = workflow,
            ["itemCount"] = itemCount,
        });
    /// <summary>
    /// Records revision, saved revision, dirty flag, lifecycle and whether the save overwrote the
    /// file in place, for one document state.
    /// </summary>
    private void LogSaveState(string eventName, DocumentId id, DocumentState state, bool inPlaceOverwrite)
        => _logger?.Info(eventName, Guid.NewGuid().ToString("N"), new Dictionary<string, object?>
        {
            ["documentId"] = id.ToString(),
            ["revision"] = state.Current.Revision.Value,
            ["savedRevision"] = state.SavedRevision.Value,
            ["isDirty"] = state.IsDirty,
            ["lifecycle"] = state.Lifecycle.ToString(),
            ["inPlaceOverwrite"] = inPlaceOverwrite,
        });

    /// <summary>
    /// Brings reader state in line with an edited document. The page to keep comes from the
    /// request, else from the old navigator, else 0, and is clamped into the new range. For
    /// example, index 7 with 5 pages becomes 4. With zero pages the upper bound is -1 and
    /// Math.Clamp throws ArgumentException, so the state must have at least one page.
    /// </summary>
    private void RefreshEditedDocument(
        DocumentState state,
        int? requestedPageIndex = null)
    {
        var previousIndex = _navigation.TryGetValue(state.Id, out var old)
            ? old.CurrentPageIndex
            : 0;
        var index = Math.Clamp(
            requestedPageIndex ?? previousIndex,
            0,
            state.Current.Pages.Length - 1);
        _navigation[state.Id] = new DocumentPageNavigator(
            state.Current.Pages.Length,
            index);
        if (_opened.TryGetValue(state.Id, out var opened))
        {
            // Updates the stored state so that paths that fall back to opened.State when the
            // workspace has no session use the edited pages.
            _opened[state.Id] = opened with { State = state };
        }
        // The generation entries are removed, not replaced, and their tokens are cancelled. Queued
        // work is dropped, and running work fails its generation checks because no entry remains.
        if (_renderGenerations.Remove(state.Id, out var oldRender))
        {
            oldRender.Cancellation.Cancel();
            oldRender.Cancellation.Dispose();
        }
        if (_thumbnailGenerations.Remove(state.Id, out var oldThumbnail))
        {
            oldThumbnail.Cancellation.Cancel();
            oldThumbnail.Cancellation.Dispose();
        }
        if (_searchGenerations.Remove(state.Id, out var oldSearch))
        {
            oldSearch.Cancellation.Cancel();
            oldSearch.Cancellation.Dispose();
        }
        if (_bookmarkGenerations.Remove(state.Id, out var oldBookmarks))
        {
            oldBookmarks.Cancellation.Cancel();
            oldBookmarks.Cancellation.Dispose();
        }
        // The tab name comes from the first source's display name; the count, dirty flag, index
        // and revision come from the new state.
        _window?.UpsertDocument(new(
            state.Id,
            state.Current.Sources.Values.First().Source.DisplayName,
            state.Current.Pages.Length,
            state.IsDirty,
            index,
            state.Current.Revision.Value));
        // Search results and bookmarks are cleared because they hold page positions from before
        // the edit; bookmarks reload only when requested again.
        UpdateHistoryAvailability(state.Id);
        _window?.CancelSearch(state.Id);
        _window?.SetBookmarks(state.Id, Array.Empty<ShellBookmark>());
        _window?.RequestInitialPages(state.Id);
    }
    /// <summary>
    /// Keeps the navigator's current page in step with scrolling; documents without a navigator are
    /// ignored.
    /// </summary>
    private void OnVisiblePageChanged(ShellVisiblePageChanged change)
    {
        if (_navigation.TryGetValue(change.DocumentId, out var navigator))
        {
            navigator.MoveTo(change.PageIndex);
        }
    }

    /// <summary>
    /// Queues one page render. Primary user-interactive requests get the highest render priority,
    /// other primary requests get the current-viewport priority, and non-primary ones are nearby
    /// prefetch.
    /// </summary>
    private async Task RenderDocumentPageAsync(ShellPageRequest request)
    {
        var token = BeginRenderGeneration(request);
        var priority = request.IsPrimary
            ? (request.Reason == ShellPageRequestReason.UserInteractive
                ? ReaderWorkPriority.UserRequestedRerender
                : ReaderWorkPriority.CurrentViewport)
            : ReaderWorkPriority.NearbyPrefetch;
        try
        {
            await _readerWorkScheduler.EnqueueAsync(
                priority,
                _ => RunOnUiAsync(() => RenderDocumentPageCoreAsync(request)),
                token);
        }
        catch (OperationCanceledException)
        {
            // Close or an explicit user-requested re-render supersedes it.
        }
    }

    /// <summary>
    /// Renders one working page. It resolves the page to its source page, asks the engine for its
    /// size, plans pixel dimensions, renders, rotates the bitmap by the edit's added turns and
    /// shows it. Every failure path reports only if the request's generation is still current.
    /// </summary>
    private async Task<bool> RenderDocumentPageCoreAsync(
        ShellPageRequest request)
    {
        var id = request.DocumentId;
        var pageIndex = request.PageIndex;
        if (_window is null || _pdfium is null ||
            !_opened.TryGetValue(id, out var opened))
        {
            return false;
        }
        // A document without a navigator gets one at page 0, sized from the opened state.
        if (!_navigation.TryGetValue(id, out var navigator))
        {
            navigator = new(opened.State.Current.Pages.Length, 0);
            _navigation[id] = navigator;
        }
        // Two bounds checks, because the navigator's count and the live snapshot's page count can
        // differ between an edit and its refresh.
        if (pageIndex < 0 || pageIndex >= navigator.PageCount)
        {
            return false;
        }
        var snapshot = _workspace.TryGet(id, out var session)
            ? session.Snapshot()
            : opened.State;
        if (pageIndex >= snapshot.Current.Pages.Length)
        {
            return false;
        }
        // The engine only knows source pages; the working page supplies which source page to
        // render and how many clockwise quarter turns the edit added.
        var pageRef = snapshot.Current.Pages[pageIndex];
        var sourcePageIndex = pageRef.Origin.SourcePageIndex;
        var addedQuarterTurns = pageRef.Transform.ClockwiseQuarterTurns;
        try
        {
            var info = await _pdfium.GetPageInfoAsync(
                opened.EngineToken, sourcePageIndex,
                CancellationToken.None);
            // On a successful reopen, opened is replaced so that the render below uses the new
            // engine token.
            if (!info.IsSuccess && ShouldReopen(info.Error.Code))
            {
                var reopened = await ReopenAfterWorkerRestartAsync(opened);
                if (reopened.IsSuccess)
                {
                    opened = reopened.Value;
                    info = await _pdfium.GetPageInfoAsync(
                        opened.EngineToken, sourcePageIndex,
                        CancellationToken.None);
                }
                else if (reopened.Error.Code == EngineErrorCode.PasswordRequired)
                {
                    // PasswordRequired means the reopen did not get past the password, so only a
                    // status message is shown and the page is not marked as failed.
                    if (IsCurrentGeneration(request))
                    {
                        _window.SetStatus(
                            T("已取消重新打开受密码保护的 PDF。", "Reopening the password-protected PDF was cancelled."));
                    }
                    return false;
                }
            }
            if (!info.IsSuccess)
            {
                if (IsCurrentGeneration(request))
                {
                    _window.SetPageFailure(
                        id, pageIndex, request.Generation);
                    _window.SetStatus(
                        T("此页面暂时无法显示，请重试。", "This page cannot be displayed right now. Try again."));
                }
                return false;
            }

            // The planner works in the page's displayed orientation, so the page size is first
            // rotated by the added turns.
            var effectiveSize = PageRotationGeometry.Apply(
                new PdfPageSize(
                    info.Value.WidthPoints,
                    info.Value.HeightPoints),
                addedQuarterTurns);
            var plan = ReaderRenderPlanner.Calculate(
                effectiveSize.WidthPoints,
                effectiveSize.HeightPoints,
                request.ViewportWidth,
                request.ViewportHeight,
                request.Zoom);
            var normalizedAddedTurns =
                PageRotationGeometry.NormalizeQuarterTurns(
                    addedQuarterTurns);
            // For an odd number of added turns, the engine renders the page unrotated with width
            // and height swapped, and RotateBitmap turns it back. For example, a plan of 600×800
            // for a page turned 90° is rendered at 800×600.
            var rotatedBitmap = normalizedAddedTurns % 2 != 0;
            var renderPixelWidth = rotatedBitmap
                ? plan.PixelHeight
                : plan.PixelWidth;
            var renderPixelHeight = rotatedBitmap
                ? plan.PixelWidth
                : plan.PixelHeight;
            // The buffer holds 4 bytes per pixel with no row padding. For example, 800×600 needs
            // 1,920,000 bytes with a stride of 3200.
            var descriptor = new SharedBitmapDescriptor(
                "client-assigned",
                checked((long)renderPixelWidth * renderPixelHeight * 4),
                renderPixelWidth,
                renderPixelHeight,
                renderPixelWidth * 4,
                "BGRA32");
            var result = await _pdfium.RenderPageAsync(
                new RenderPageRequest(
                    opened.EngineToken,
                    sourcePageIndex,
                    renderPixelWidth,
                    renderPixelHeight,
                    descriptor),
                CancellationToken.None);
            if (!result.IsSuccess)
            {
                if (IsCurrentGeneration(request))
                {
                    _window.SetPageFailure(
                        id, pageIndex, request.Generation);
                    _window.SetStatus(
                        T("此页面暂时无法显示，请重试。", "This page cannot be displayed right now. Try again."));
                }
                return false;
            }
            // Checked again after the render await, before the bitmap is built, so stale renders
            // cost no conversion work.
            if (!IsCurrentGeneration(request))
            {
                return false;
            }
            var bitmap = MainShellWindow.RotateBitmap(
                MainShellWindow.ToBitmap(
                    result.Value.Width,
                    result.Value.Height,
                    result.Value.Stride,
                    result.Value.Pixels),
                addedQuarterTurns);
            // The reported rotation combines the page's own rotation from the engine with the
            // added turns; the zoom and clamp flag come from the plan, not from the request.
            _window.SetRenderedPage(new ShellRenderedPage(
                id,
                pageIndex,
                request.Generation,
                request.Zoom,
                bitmap,
                effectiveSize.WidthPoints,
                effectiveSize.HeightPoints,
                PageRotationGeometry.EffectiveDegrees(
                    info.Value.InherentRotation,
                    addedQuarterTurns),
                plan.EffectiveZoomPercent,
                plan.WasResourceClamped));
            // Only initial and user-driven renders update the page status, so prefetch and other
            // renders do not overwrite it.
            if (request.Reason is ShellPageRequestReason.Initial or
                ShellPageRequestReason.UserInteractive)
            {
                _window.SetStatus(T($"第 {navigator.CurrentPageIndex + 1} / {navigator.PageCount} 页", $"Page {navigator.CurrentPageIndex + 1} of {navigator.PageCount}"));
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Unexpected exceptions are logged and shown only for the current generation; stale
            // ones are dropped without a log entry.
            if (IsCurrentGeneration(request))
            {
                _window.SetPageFailure(id, pageIndex, request.Generation);
                LogException("PAGE_PRESENTATION_FAILED", exception);
                _window.SetStatus(T("页面加载未完成，请重试。", "The page did not finish loading. Try again."));
            }
            return false;
        }
    }

    /// <summary>
    /// Queues one thumbnail render, at a higher priority for visible thumbnails than for background
    /// ones.
    /// </summary>
    private async Task RenderThumbnailAsync(ShellThumbnailRequest request)
    {
        var token = BeginThumbnailGeneration(request);
        var priority = request.IsVisible
            ? ReaderWorkPriority.VisibleThumbnail
            : ReaderWorkPriority.ThumbnailBackground;
        try
        {
            await _readerWorkScheduler.EnqueueAsync(
                priority,
                _ => RunOnUiAsync(() => RenderThumbnailCoreAsync(request)),
                token);
        }
        catch (OperationCanceledException)
        {
            // Close, a layout change or a newer thumbnail generation supersedes it.
        }
    }

    /// <summary>
    /// Renders a thumbnail the same way as a page, but its pixel size comes only from the rotated
    /// page size, not from the viewport or zoom. A failed reopen returns false without marking the
    /// thumbnail as failed.
    /// </summary>
    private async Task<bool> RenderThumbnailCoreAsync(
        ShellThumbnailRequest request)
    {
        if (_window is null || _pdfium is null ||
            !_opened.TryGetValue(request.DocumentId, out var opened))
        {
            return false;
        }
        var snapshot = _workspace.TryGet(
            request.DocumentId,
            out var session) ? session.Snapshot() : opened.State;
        if (request.PageIndex < 0 ||
            request.PageIndex >= snapshot.Current.Pages.Length)
        {
            return false;
        }
        var pageRef = snapshot.Current.Pages[request.PageIndex];
        var sourcePageIndex = pageRef.Origin.SourcePageIndex;
        var addedQuarterTurns = pageRef.Transform.ClockwiseQuarterTurns;
        try
        {
            var info = await _pdfium.GetPageInfoAsync(
                opened.EngineToken,
                sourcePageIndex,
                CancellationToken.None);
            if (!info.IsSuccess && ShouldReopen(info.Error.Code))
            {
                var reopened = await ReopenAfterWorkerRestartAsync(opened);
                if (!reopened.IsSuccess)
                {
                    return false;
                }
                opened = reopened.Value;
                info = await _pdfium.GetPageInfoAsync(
                    opened.EngineToken,
                    sourcePageIndex,
                    CancellationToken.None);
            }
            // A stale generation also takes this branch; the inner check marks a failure only when
            // the request is still current.
            if (!info.IsSuccess || !IsCurrentThumbnailGeneration(request))
            {
                if (IsCurrentThumbnailGeneration(request))
                {
                    _window.SetThumbnailFailure(
                        request.DocumentId,
                        request.PageIndex,
                        request.Generation);
                }
                return false;
            }
            var effectiveSize = PageRotationGeometry.Apply(
                new PdfPageSize(
                    info.Value.WidthPoints,
                    info.Value.HeightPoints),
                addedQuarterTurns);
            // The planner sizes the thumbnail in displayed orientation; the swap below turns that
            // into the unrotated size the engine renders.
            var unrotated = ThumbnailWindowPlanner.CalculatePixelSize(
                effectiveSize.WidthPoints,
                effectiveSize.HeightPoints);
            var normalizedAddedTurns =
                PageRotationGeometry.NormalizeQuarterTurns(
                    addedQuarterTurns);
            var rotatedBitmap = normalizedAddedTurns % 2 != 0;
            var pixelWidth = rotatedBitmap
                ? unrotated.Height
                : unrotated.Width;
            var pixelHeight = rotatedBitmap
                ? unrotated.Width
                : unrotated.Height;
            var descriptor = new SharedBitmapDescriptor(
                "client-thumbnail",
                checked((long)pixelWidth * pixelHeight * 4),
                pixelWidth,
                pixelHeight,
                pixelWidth * 4,
                "BGRA32");
            var result = await _pdfium.RenderPageAsync(
                new RenderPageRequest(
                    opened.EngineToken,
                    sourcePageIndex,
                    pixelWidth,
                    pixelHeight,
                    descriptor),
                CancellationToken.None);
            // Checked again after rendering, because a newer thumbnail generation may have started
            // during the await.
            if (!result.IsSuccess || !IsCurrentThumbnailGeneration(request))
            {
                if (IsCurrentThumbnailGeneration(request))
                {
                    _window.SetThumbnailFailure(
                        request.DocumentId,
                        request.PageIndex,
                        request.Generation);
                }
                return false;
            }
            var bitmap = MainShellWindow.RotateBitmap(
                MainShellWindow.ToBitmap(
                    result.Value.Width,
                    result.Value.Height,
                    result.Value.Stride,
                    result.Value.Pixels),
                addedQuarterTurns);
            _window.SetRenderedThumbnail(new ShellRenderedThumbnail(
                request.DocumentId,
                request.PageIndex,
                request.Generation,
                bitmap));
            return true;
        }
        catch
        {
            if (IsCurrentThumbnailGeneration(request))
            {
                _window.SetThumbnailFailure(
                    request.DocumentId,
                    request.PageIndex,
                    request.Generation);
            }
            return false;
        }
    }
}
