using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandeNo.Pdf.Application;

namespace LandeNo.Pdf.UI.Wpf;

public sealed partial class MainShellWindow : Window
{
    private sealed partial class DocumentView : IDisposable
    {
        internal bool RequestCloseThroughHeaderDoubleClickForTest()
        {
            Tab.UpdateLayout();
            // The title has to be laid out and visible, or no point can be hit-tested.
            if (!_tabTitle.IsVisible || _tabTitle.ActualWidth <= 0 || _tabTitle.ActualHeight <= 0)
            {
                return false;
            }

            var point = _tabTitle.TranslatePoint(
                new Point(_tabTitle.ActualWidth / 2, _tabTitle.ActualHeight / 2),
                Tab);
            var inputTarget = Tab.InputHitTest(point);
            // The simulated double click is raised only when the hit test at the title centre
            // actually lands inside the title's visual subtree.
            if (inputTarget is not DependencyObject source || !IsDescendantOf(source, _tabTitle))
            {
                return false;
            }

            Tab.RaiseEvent(new MouseButtonEventArgs(
                Mouse.PrimaryDevice,
                Environment.TickCount,
                MouseButton.Left)
            {
                RoutedEvent = Control.MouseDoubleClickEvent,
                Source = inputTarget
            });
            return true;
        }

        private static bool IsDescendantOf(DependencyObject candidate, DependencyObject ancestor)
        {
            DependencyObject? current = candidate;
            while (current is not null)
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        public void ApplyLanguage(ShellLanguage language)
        {
            _language = language;
            _previous.Content = T("上一页", "Previous");
            _next.Content = T("下一页", "Next");
            _go.Content = T("跳转", "Go");
            _zoomOut.Content = T("缩小", "Zoom Out");
            _zoomIn.Content = T("放大", "Zoom In");
            _fitPage.Content = T("适合页面", "Fit Page");
            _fitWidth.Content = T("适合宽度", "Fit Width");
            _defaultZoom.Content = T("默认", "Default");
            _pageLabel.Text = T("页码", "Page");
            _closeButton.ToolTip = T("关闭文档", "Close document");
            _pagesTab.Header = T("页面", "Pages");
            _bookmarksTab.Header = T("书签", "Bookmarks");
            _searchTab.Header = T("搜索", "Search");
            _searchButton.Content = T("搜索", "Search");
            _searchPrevious.Content = T("上一结果", "Previous result");
            _searchNext.Content = T("下一结果", "Next result");
            _searchClear.Content = T("清空", "Clear");
            if (_searchResultItems.Count == 0)
            {
                _searchStatus.Text = T("输入关键词开始搜索", "Enter text to search");
            }

            if (_bookmarkTree.Items.Count == 0)
            {
                _bookmarkStatus.Text = T("此文档没有书签", "This document has no bookmarks");
            }

            foreach (var thumbnail in _realizedThumbnails.Values)
            {
                thumbnail.ApplyLanguage(language);
            }

            foreach (var page in _realizedPages.Values)
            {
                page.ApplyLanguage(language);
            }

            UpdateNavigationDisplay();
            UpdateCurrentPageMetadata();
        }

        public void UpdateDocument(ShellDocument document)
        {
            var pageCountChanged = _pageCount != document.PageCount;
            var revisionChanged = _documentRevision != document.Revision;
            var currentPageChanged = _currentPageIndex != document.CurrentPageIndex;
            // The anchor is only captured when the revision changes and both the page count and
            // the current page stay the same. In every other case the layout is rebuilt without
            // keeping the viewport position.
            var anchor = !revisionChanged || pageCountChanged || document.CurrentPageIndex != _currentPageIndex
                ? null : CaptureAnchor();
            _documentRevision = document.Revision;
            _pageCount = document.PageCount;
            // The current page is clamped into range. An empty document gives index 0.
            _currentPageIndex = Math.Clamp(document.CurrentPageIndex, 0, Math.Max(0, _pageCount - 1));
            if (pageCountChanged)
            {
                _thumbnailCanvas.Height = _pageCount * ThumbnailItemHeight;
                InvalidateThumbnailWindow();
            }

            if (pageCountChanged || currentPageChanged)
            {
                SelectOnlyCurrentPage();
            }

            _tabTitle.Text = document.Title + (document.IsDirty ? " *" : string.Empty);
            _tabTitle.ToolTip = document.Title;
            _documentTitle = document.Title;
            IsDirty = document.IsDirty;
            UpdateNavigationDisplay();
            SynchronizeThumbnailSelection(false);
            // A new revision makes every cached bitmap and page size stale, so they are cleared
            // before the layout is rebuilt.
            if (revisionChanged)
            {
                ClearRenderedPages();
                _pageSizes.Clear();
                InvalidateThumbnailWindow();
            }

            // Layout needs the view to be loaded. Before that, RequestInitialPages does the first
            // layout.
            if ((pageCountChanged || revisionChanged) && _loaded)
            {
                RecalculateLayout(anchor);
            }
        }

        public void SetDirtyState(bool isDirty)
        {
            IsDirty = isDirty;
            _tabTitle.Text = _documentTitle + (isDirty ? " *" : string.Empty);
        }

        public void RequestInitialPages()
        {
            // This is deferred to Loaded priority so that the viewport has its real size when
            // layout and the render window are worked out.
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                RecalculateLayout(null);
                QueueRenderWindow(ShellPageRequestReason.Initial);
            }, DispatcherPriority.Loaded);
        }

        public bool SetRenderedPage(ShellRenderedPage page)
        {
            if (_disposed)
            {
                return false;
            }

            // Pages from an older render generation, a different zoom state or an index outside
            // the current page count are dropped, so a result that arrives late never overwrites a
            // newer request. The unsigned cast also rejects negative indexes.
            if (page.Generation != _renderGeneration.Generation || page.Zoom != _zoom.State ||
                (uint)page.PageIndex >= (uint)_pageCount)
            {
                return false;
            }

            _pendingPages.Remove(page.PageIndex);
            // The anchor is kept unless this page is the one NavigateTo is waiting for. That page
            // gets its top aligned instead, because its real height is only known once its size
            // arrives.
            var preserveAnchor = _pendingExplicitTopAlignmentPageIndex != page.PageIndex;
            var anchor = preserveAnchor ? CaptureAnchor() : null;
            _pageSizes[page.PageIndex] = new PdfPageSize(page.WidthPoints, page.HeightPoints);
            _renderedPages[page.PageIndex] = new RenderedPageCache(
                page.Bitmap, page.Zoom, page.EffectiveZoomPercent,
                page.RenderWasResourceClamped, page.Rotation);

            // The page size recorded above can change the layout, so the offset is recalculated
            // against the captured anchor before the render window is worked out.
            var offset = RecalculateLayout(anchor);
            var renderWindow = GetRenderWindow(offset);
            // The current page must stay realized even when the recalculated window no longer
            // covers it. It is put first, and at most four other indexes are kept with it.
            if (page.PageIndex == _currentPageIndex &&
                !renderWindow.Contains(page.PageIndex))
            {
                renderWindow = new[] { page.PageIndex }
                    .Concat(renderWindow.Where(index => index != page.PageIndex).Take(4))
                    .ToArray();
            }

            ReconcileRealizedPages(renderWindow);
            // The page may have been unrealized by the reconcile step, in which case the bitmap is
            // cached but nothing is shown.
            if (!_realizedPages.TryGetValue(page.PageIndex, out var visual))
            {
                return false;
            }

            visual.SetBitmap(page.Bitmap);
            if (!preserveAnchor)
            {
                AlignPageTop(page.PageIndex);
                _pendingExplicitTopAlignmentPageIndex = null;
                // Scroll tracking is turned back on at Background priority, after the scroll
                // changes raised by the alignment have been handled. This stops the alignment
                // itself from being taken as a user scroll.
                Dispatcher.CurrentDispatcher.BeginInvoke(() => _suppressScrollTracking = false,
                    DispatcherPriority.Background);
            }

            if (page.PageIndex == _currentPageIndex)
            {
                _effectiveZoomPercent = page.EffectiveZoomPercent;
                UpdateCurrentPageMetadata();
                UpdateZoomDisplay(page.RenderWasResourceClamped);
                if (_thumbnailWindow.Count == 0)
                {
                    QueueThumbnailWindow();
                }
            }

            return true;
        }

        public void SetPageFailure(int pageIndex, long generation)
        {
            if (_disposed)
            {
                return;
            }

            // Failures from an older generation are ignored so they cannot clear a pending entry
            // or mark a visual that belongs to a newer request.
            if (generation != _renderGeneration.Generation)
            {
                return;
            }

            _pendingPages.Remove(pageIndex);
            // The explicit top alignment is given up for a failed page, so a later render of it
            // keeps the anchor instead.
            if (_pendingExplicitTopAlignmentPageIndex == pageIndex)
            {
                _pendingExplicitTopAlignmentPageIndex = null;
            }

            if (_realizedPages.TryGetValue(pageIndex, out var visual))
            {
                visual.SetFailure();
            }
        }

        public bool SetRenderedThumbnail(ShellRenderedThumbnail thumbnail)
        {
            // A thumbnail is accepted only if it comes from the current thumbnail generation and
            // its page is still in the current thumbnail window.
            if (thumbnail.Generation != _thumbnailGeneration ||
                !_thumbnailWindow.Contains(thumbnail.PageIndex) ||
                (uint)thumbnail.PageIndex >= (uint)_pageCount)
            {
                return false;
            }

            _pendingThumbnails.Remove(thumbnail.PageIndex);
            _thumbnailCache[thumbnail.PageIndex] = thumbnail.Bitmap;
            if (_realizedThumbnails.TryGetValue(thumbnail.PageIndex, out var visual))
            {
                visual.SetBitmap(thumbnail.Bitmap);
            }

            return true;
        }

        public void SetThumbnailFailure(int pageIndex, long generation)
        {
            if (generation != _thumbnailGeneration)
            {
                return;
            }

            _pendingThumbnails.Remove(pageIndex);
        }

        public void SetSearchResults(long generation, IReadOnlyList<ShellSearchResult> results,
            string? error)
        {
            // Results for a superseded search, cleared search or cancelled search are dropped.
            // Every start, clear or cancel increments the generation.
            if (generation != _searchGeneration)
            {
                return;
            }

            _searchResultItems.Clear();
            _searchResultItems.AddRange(results);
            _searchResults.Items.Clear();
            foreach (var result in results)
            {
                _searchResults.Items.Add(new ListBoxItem
                {
                    Content = T($"第 {result.PageIndex + 1} 页  {result.ContextPreview}",
                        $"Page {result.PageIndex + 1}  {result.ContextPreview}"),
                    Tag = result.PageIndex,
                    ToolTip = result.ContextPreview
                });
            }

            // Selection starts at the first result, or at -1 when there are none. The list box
            // selection itself is not set here.
            _selectedSearchResult = results.Count == 0 ? -1 : 0;
            _searchStatus.Text = error ?? (results.Count == 0
                ? T("未找到匹配内容", "No matches")
                : T($"找到 {results.Count} 个结果", $"{results.Count} results"));
            _searchPrevious.IsEnabled = results.Count > 0;
            _searchNext.IsEnabled = results.Count > 0;
        }

        public void SetBookmarks(IReadOnlyList<ShellBookmark> bookmarks, string? error)
        {
            _bookmarkTree.Items.Clear();
            foreach (var bookmark in bookmarks)
            {
                _bookmarkTree.Items.Add(CreateBookmarkItem(bookmark));
            }

            _bookmarkStatus.Text = error ?? (bookmarks.Count == 0
                ? T("此文档没有书签", "This document has no bookmarks")
                : T($"{CountBookmarks(bookmarks)} 个书签", $"{CountBookmarks(bookmarks)} bookmarks"));
        }

        private static TreeViewItem CreateBookmarkItem(ShellBookmark bookmark)
        {
            var item = new TreeViewItem
            {
                Header = bookmark.Title,
                Tag = bookmark.PageIndex
            };
            foreach (var child in bookmark.Children)
            {
                item.Items.Add(CreateBookmarkItem(child));
            }

            return item;
        }

        private static int CountBookmarks(IEnumerable<ShellBookmark> bookmarks) =>
            bookmarks.Sum(bookmark => 1 + CountBookmarks(bookmark.Children));

        private void StartSearch()
        {
            var text = _searchInput.Text.Trim();
            if (text.Length == 0)
            {
                ClearSearch();
                return;
            }

            // The generation is bumped before the request, so results from any earlier search
            // still in flight are rejected by SetSearchResults.
            _searchGeneration++;
            _searchStatus.Text = T("正在搜索…", "Searching…");
            _searchResultItems.Clear();
            _searchResults.Items.Clear();
            _searchPrevious.IsEnabled = false;
            _searchNext.IsEnabled = false;
            _requestSearch(new ShellSearchRequest(_documentId, text, _searchGeneration));
        }

        private void ClearSearch()
        {
            _searchGeneration++;
            _searchInput.Clear();
            _searchResultItems.Clear();
            _searchResults.Items.Clear();
            _selectedSearchResult = -1;
            _searchStatus.Text = T("输入关键词开始搜索", "Enter text to search");
            _searchPrevious.IsEnabled = false;
            _searchNext.IsEnabled = false;
            // An empty query is still sent, with the new generation, so the receiver can drop its
            // earlier search.
            _requestSearch(new ShellSearchRequest(_documentId, string.Empty, _searchGeneration));
        }

        public void CancelSearchExternal()
        {
            _searchGeneration++;
            // The status only changes to cancelled while a search is shown as running. Finished
            // results keep their status text.
            if (_searchStatus.Text == T("正在搜索…", "Searching…"))
            {
                _searchStatus.Text = T("搜索已取消", "Search cancelled");
            }
        }

        private void MoveSearchResult(int delta)
        {
            if (_searchResultItems.Count == 0)
            {
                return;
            }

            // The index wraps in both directions. For example, with 3 results, moving back from 0
            // gives (0 - 1 + 3) % 3 = 2.
            _selectedSearchResult = (_selectedSearchResult + delta + _searchResultItems.Count)
                % _searchResultItems.Count;
            var previousIndex = _searchResults.SelectedIndex;
            _searchResults.SelectedIndex = _selectedSearchResult;
            _searchResults.ScrollIntoView(_searchResults.SelectedItem);
            // When the selected index does not change, no selection-changed handling runs, so the
            // navigation is done here instead.
            if (previousIndex == _selectedSearchResult)
            {
                NavigateTo(_searchResultItems[_selectedSearchResult].PageIndex);
            }
        }

        public void StartSearchForTest(string text)
        {
            _searchInput.Text = text;
            StartSearch();
        }

        public (long Generation, int ResultCount, string Status) GetSearchStateForTest() =>
            (_searchGeneration, _searchResultItems.Count, _searchStatus.Text);

        public void SelectSearchResultForTest(int index)
        {
            if ((uint)index >= (uint)_searchResultItems.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            _searchResults.SelectedIndex = index;
        }

        public int GetBookmarkCountForTest() => CountTree(_bookmarkTree.Items);

        public void ActivateBookmarkForTest(IReadOnlyList<int> path)
        {
            ItemCollection items = _bookmarkTree.Items;
            TreeViewItem? selected = null;
            foreach (var index in path)
            {
                if ((uint)index >= (uint)items.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(path));
                }

                selected = (TreeViewItem)items[index];
                items = selected.Items;
            }

            if (selected?.Tag is int pageIndex)
            {
                NavigateTo(pageIndex);
            }
        }

        private static int CountTree(ItemCollection items)
        {
            var total = 0;
            foreach (TreeViewItem item in items)
            {
                total += 1 + CountTree(item.Items);
            }

            return total;
        }

        private void NavigateFromInput()
        {
            // NumberStyles.None rejects signs, spaces and separators. Invalid input puts the
            // current one-based page number back into the box.
            if (!int.TryParse(_pageInput.Text, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var oneBasedPage))
            {
                _pageInput.Text = (_currentPageIndex + 1).ToString(CultureInfo.InvariantCulture);
                return;
            }

            NavigateTo(oneBasedPage - 1);
        }

        private void NavigateTo(
            int pageIndex,
            bool preserveThumbnailSelection = false)
        {
            if (_layout is null || pageIndex < 0 || pageIndex >= _pageCount)
            {
                return;
            }

            _currentPageIndex = pageIndex;
            if (!preserveThumbnailSelection)
            {
                SelectOnlyCurrentPage();
            }

            // A page that is not rendered yet may change height once its size is known. Its top is
            // aligned again when its bitmap arrives.
            _pendingExplicitTopAlignmentPageIndex = _renderedPages.ContainsKey(pageIndex) ? null : pageIndex;
            UpdateNavigationDisplay();
            UpdateCurrentPageMetadata();
            SynchronizeThumbnailSelection(true);
            // The top is aligned now and again after the pending layout pass, because layout
            // changes in between can move the page top.
            AlignPageTop(pageIndex);
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                AlignPageTop(pageIndex);
                var top = _layout?.GetPageTop(pageIndex) ?? 0;
                _suppressScrollTracking = false;
                // The render window is taken from the page top, not from the live offset, which
                // may not have caught up with the scroll yet.
                QueueRenderWindow(ShellPageRequestReason.Navigation, top);
            }, DispatcherPriority.Background);
            _visiblePageChanged(new ShellVisiblePageChanged(_documentId, pageIndex, true));
        }

        private void AlignPageTop(int pageIndex)
        {
            if (_layout is null || pageIndex < 0 || pageIndex >= _pageCount)
            {
                return;
            }

            _suppressScrollTracking = true;
            _viewport.ScrollToVerticalOffset(_layout.GetPageTop(pageIndex));
        }

        public void NavigateByPageNumberForTest(int oneBasedPage)
        {
            _pageInput.Text = oneBasedPage.ToString(CultureInfo.InvariantCulture);
            NavigateFromInput();
        }

        public void NavigateRelativeForTest(int delta)
        {
            NavigateTo(_currentPageIndex + delta);
        }

        public (int PageIndex, double Offset, double PageTop) GetNavigationPositionForTest()
        {
            if (_layout is null)
            {
                throw new InvalidOperationException("Reader layout is not ready.");
            }

            return (_currentPageIndex, _viewport.VerticalOffset, _layout.GetPageTop(_currentPageIndex));
        }

        public ReaderViewportAnchor GetViewportAnchorForTest() =>
            CaptureAnchor() ?? throw new InvalidOperationException("Reader layout is not ready.");

        public void ApplyZoomForTest(ShellZoomCommand command)
        {
            switch (command)
            {
                case ShellZoomCommand.ZoomOut:
                    ApplyZoom(() => _zoom.ZoomOut(_effectiveZoomPercent));
                    break;
                case ShellZoomCommand.ZoomIn:
                    ApplyZoom(() => _zoom.ZoomIn(_effectiveZoomPercent));
                    break;
                case ShellZoomCommand.FitPage:
                    ApplyZoom(_zoom.SetFitPage);
                    break;
                case ShellZoomCommand.FitWidth:
                    ApplyZoom(_zoom.SetFitWidth);
                    break;
                case ShellZoomCommand.ActualSize:
                    ApplyZoom(_zoom.SetActualSize);
                    break;
                case ShellZoomCommand.Default:
                    ApplyZoom(_zoom.ResetDefault);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(command));
            }
        }

        public (bool Realized, bool Loading, bool Failed, bool Selected) GetPageVisualStateForTest(int pageIndex)
        {
            return _realizedPages.TryGetValue(pageIndex, out var visual)
                ? visual.GetPresentationState()
                : (false, false, false, false);
        }

        private void ApplyZoom(Func<ReaderZoomState> change)
        {
            if (_layout is null)
            {
                return;
            }

            // The anchor has to be captured before the zoom state changes, because capturing it
            // depends on the layout at the old zoom.
            var anchor = CaptureAnchor();
            change();
            // Bitmaps at the old zoom are discarded before the layout is rebuilt and new renders
            // are queued.
            ClearRenderedPages();
            var top = RecalculateLayout(anchor);
            QueueRenderWindow(ShellPageRequestReason.Zoom, top);
            UpdateZoomDisplay(false);
        }

        private void OnScrollChanged()
        {
            // Scrolls caused by AlignPageTop are ignored, so they do not change the current page.
            if (_suppressScrollTracking || _layout is null)
            {
                return;
            }

            // Defer expensive page selection/window updates until scrolling pauses.
            _scrollDebounce.Stop();
            // Stop followed by Start restarts the debounce interval on every scroll event.
            _scrollDebounce.Start();
        }

        private void OnViewportSizeChanged()
        {
            if (!_loaded || _pageCount <= 0)
            {
                return;
            }

            _resizeDebounce.Stop();
            _resizeDebounce.Start();
        }

        private void UpdatePrimaryPageFromViewport()
        {
            if (_layout is null || _pageCount <= 0)
            {
                return;
            }

            // A negative offset is treated as 0 before the visible page is looked up.
            var found = _layout.FindPrimaryVisiblePage(Math.Max(0, _viewport.VerticalOffset), ViewportHeight);
            if (found == _currentPageIndex)
            {
                return;
            }

            _currentPageIndex = found;
            SelectOnlyCurrentPage();
            UpdateNavigationDisplay();
            UpdateCurrentPageMetadata();
            SynchronizeThumbnailSelection(true);
            _visiblePageChanged(new ShellVisiblePageChanged(_documentId, found, false));
            // The zoom display follows the new current page only if that page already has a
            // rendered bitmap. Otherwise the previous value stays.
            if (_renderedPages.TryGetValue(found, out var rendered))
            {
                _effectiveZoomPercent = rendered.EffectiveZoomPercent;
                UpdateZoomDisplay(rendered.ResourceClamped);
            }
        }

        private void UpdateCurrentPageMetadata()
        {
            if (!_pageSizes.TryGetValue(_currentPageIndex, out var size))
            {
                return;
            }

            if (_renderedPages.TryGetValue(_currentPageIndex, out var cached))
            {
                _metadata.Text = T(
                    $"页面 {size.WidthPoints:0.#} × {size.HeightPoints:0.#} pt · 旋转 {cached.Rotation}°",
                    $"Page {size.WidthPoints:0.#} × {size.HeightPoints:0.#} pt · Rotation {cached.Rotation}°");
                return;
            }

            _metadata.Text = T($"页面 {size.WidthPoints:0.#} × {size.HeightPoints:0.#} pt",
                $"Page {size.WidthPoints:0.#} × {size.HeightPoints:0.#} pt");
        }

        private void QueueRenderWindow(
            ShellPageRequestReason reason,
            double? verticalOffsetOverride = null)
        {
            if (_disposed || _layout is null || !_loaded || _pageCount <= 0)
            {
                return;
            }

            var offset = Math.Max(0, verticalOffsetOverride ?? _viewport.VerticalOffset);
            // The window is asked with arguments 1 and 5. Its first entry is sent as the priority
            // request.
            var window = _layout.GetRenderWindow(offset, ViewportHeight, 1, 5);
            // When Begin returns true, a new generation has started, so the pending set is cleared
            // and every page in the window is requested again.
            if (_renderGeneration.Begin(window, _zoom.State))
            {
                _pendingPages.Clear();
            }

            ReconcileRealizedPages(window);
            for (var index = 0; index < window.Count; index++)
            {
                var pageIndex = window[index];
                // Pages already cached at the current zoom state are skipped.
                if (_renderedPages.TryGetValue(pageIndex, out var cached) &&
                    cached.Zoom == _zoom.State)
                {
                    continue;
                }

                // A page that is already pending is not requested twice within the same
                // generation.
                if (!_pendingPages.Add(pageIndex))
                {
                    continue;
                }

                if (_realizedPages.TryGetValue(pageIndex, out var pageVisual))
                {
                    pageVisual.SetLoading();
                }

                _requestPage(new ShellPageRequest(
                    _documentId, pageIndex, _zoom.State, ViewportWidth, ViewportHeight,
                    _renderGeneration.Generation, reason, index == 0));
            }
        }

        private void QueueThumbnailWindow(
            int? firstVisibleOverride = null,
            int? visibleCountOverride = null)
        {
            if (_pageCount <= 0 || !_thumbnailViewport.IsLoaded)
            {
                return;
            }

            // Example: with an item height of 100 and an offset of 250, the first visible
            // thumbnail is page index 2, clamped to the last page.
            var firstVisible = firstVisibleOverride
                ?? Math.Clamp(
                    (int)Math.Floor(Math.Max(0, _thumbnailViewport.VerticalOffset) /
                        ThumbnailItemHeight),
                    0,
                    _pageCount - 1);
            // The count is the viewport height divided by the item height, rounded up, plus one,
            // and kept between 1 and 8. Example: a height of 350 with items of 100 gives 4 + 1 =
            // 5.
            var visibleCount = visibleCountOverride
                ?? Math.Clamp(
                    (int)Math.Ceiling(
                        Math.Max(ThumbnailItemHeight, _thumbnailViewport.ViewportHeight) /
                        ThumbnailItemHeight) + 1,
                    1,
                    8);
            var plan = ThumbnailWindowPlanner.Calculate(
                _pageCount,
                firstVisible,
                visibleCount,
                2,
                12);
            var replacement = new HashSet<int>();
            foreach (var index in plan.Select(item => item.PageIndex))
            {
                replacement.Add(index);
            }

            // The generation only changes when the set of pages in the window changes. Pending
            // requests are then dropped and cached bitmaps outside the new window are evicted.
            if (!_thumbnailWindow.SetEquals(replacement))
            {
                _thumbnailGeneration++;
                _thumbnailWindow = replacement;
                _pendingThumbnails.Clear();
                foreach (var index in _thumbnailCache.Keys.Where(index => !replacement.Contains(index))
                    .ToArray())
                {
                    _thumbnailCache.Remove(index);
                }
            }

            ReconcileThumbnailVisuals(plan);
            foreach (var item in plan)
            {
                // A thumbnail is requested only when it is neither cached nor already pending. Add
                // does both the pending check and the marking.
                if (!_thumbnailCache.ContainsKey(item.PageIndex) &&
                    _pendingThumbnails.Add(item.PageIndex))
                {
                    _requestThumbnail(new ShellThumbnailRequest(
                        _documentId, item.PageIndex, _thumbnailGeneration, item.IsVisible));
                }
            }
        }

        private void QueueThumbnailWindowDebounced()
        {
            _thumbnailScrollDebounce.Stop();
            _thumbnailScrollDebounce.Start();
        }
    }
}
