using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.UI.Wpf;

public sealed partial class MainShellWindow : Window
{
    internal (int ButtonCount, bool DeleteEnabled, bool ExtractEnabled) GetPdfToolsStateForTest()
    {
        var visibleButtons = ((Panel)_pdfToolsCommandGroup).Children.OfType<Button>()
            .Count(button => button.Visibility == Visibility.Visible);
        return (visibleButtons, _deletePagesButton.IsEnabled, _extractPagesButton.IsEnabled);
    }

    internal bool GetSplitPdfStateForTest() => _splitPdfButton.IsEnabled;

    internal void RequestSplitPdfForTest() => RequestSplitPdf();

    internal (bool RotateLeftEnabled, bool RotateRightEnabled) GetRotationStateForTest() =>
        (_rotateLeftButton.IsEnabled, _rotateRightButton.IsEnabled);

    internal void RequestRotatePagesForTest(int clockwiseQuarterTurns) =>
        RequestPageRotation(clockwiseQuarterTurns);

    internal ReaderViewportAnchor GetViewportAnchorForTest(DocumentId id) =>
        _views.TryGetValue(id, out var view)
            ? view.GetViewportAnchorForTest()
            : throw new KeyNotFoundException();

    internal void RequestPrintForTest() => RequestPrint();

    internal (string Entitlement, string Purchase, string Activate, bool PurchaseVisible,
        bool ActivateVisible, bool OpenEnabled, bool SettingsEnabled) GetEntitlementStateForTest() =>
        (_entitlementText.Text, _purchaseButton.Content?.ToString() ?? string.Empty,
            _activateButton.Content?.ToString() ?? string.Empty,
            _purchaseButton.Visibility == Visibility.Visible,
            _activateButton.Visibility == Visibility.Visible, _openButton.IsEnabled,
            _settingsButton.IsEnabled);

    internal void RequestPurchaseForTest() => PurchaseRequested?.Invoke(this, EventArgs.Empty);

    internal void RequestActivationForTest() => ActivationRequested?.Invoke(this, EventArgs.Empty);

    public string? PromptForLicenseCode()
    {
        var dialog = new LicenseActivationWindow(_language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.LicenseCode : null;
    }

    public static BitmapSource ToBitmap(int width, int height, int stride, byte[] bgra)
    {
        // The pixels are 32-bit BGRA at 96 DPI, so stride must be at least width times 4 bytes.
        // For example, 100 pixels wide needs a stride of at least 400.
        var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, bgra, stride);
        // Freezing the bitmap lets it be created on a worker thread and used by the UI thread.
        bitmap.Freeze();
        return bitmap;
    }

    public static BitmapSource RotateBitmap(BitmapSource source, int clockwiseQuarterTurns)
    {
        // The turns are normalized first so that any multiple of four returns the source unchanged
        // without building a transform. Negative counts rotate counterclockwise.
        var normalized = PageRotationGeometry.NormalizeQuarterTurns(clockwiseQuarterTurns);
        if (normalized == 0)
        {
            return source;
        }

        var rotated = new TransformedBitmap(source,
            new System.Windows.Media.RotateTransform(normalized * 90));
        rotated.Freeze();
        return rotated;
    }

    private void RequestPage(ShellPageRequest request) => PageRequested?.Invoke(this, request);

    private void RequestThumbnail(ShellThumbnailRequest request) => ThumbnailRequested?.Invoke(this, request);

    private void RequestConvertToPdf() => ConvertToPdfRequested?.Invoke(this,
        new ShellConvertToPdfRequest(ActiveDocumentId));

    private void RequestPrint()
    {
        // Split, rotate and page operations all use CanPrint as their gate, so they are available
        // exactly when printing is.
        if (CanPrint)
        {
            PrintRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        }
    }

    private void RequestSplitPdf()
    {
        if (CanPrint)
        {
            SplitPdfRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        }
    }

    private void RequestPageRotation(int clockwiseQuarterTurns)
    {
        // Rotation sends the current page selection together with the signed number of quarter
        // turns. The arrow buttons pass -1 and 1.
        if (CanPrint && ActiveDocumentId is { } id && _views.TryGetValue(id, out var view))
        {
            RotatePagesRequested?.Invoke(this, new ShellPageRotationRequest(id,
                view.SelectedPageIndices, clockwiseQuarterTurns));
        }
    }

    public ShellPdfSplitOptions? PromptForPdfSplit(int pageCount, string sourceDisplayName)
    {
        var dialog = new PdfSplitOptionsWindow(pageCount, sourceDisplayName, _language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.SelectedOptions : null;
    }

    private void RequestPageOperation(bool delete)
    {
        if (!CanPrint || ActiveDocumentId is not { } id || !_views.TryGetValue(id, out var view))
        {
            return;
        }

        var request = new ShellPageSelectionRequest(id, view.SelectedPageIndices);
        if (delete)
        {
            DeletePagesRequested?.Invoke(this, request);
        }
        else
        {
            ExtractPagesRequested?.Invoke(this, request);
        }
    }

    internal void RequestConvertToPdfForTest() => RequestConvertToPdf();

    /// <summary>
    /// The template parts can be recreated when the template is reapplied, so handlers are moved
    /// from the previous parts to the new ones. Finding the same ScrollViewer again only refreshes
    /// the arrow state, which makes repeated calls cheap and keeps handlers from being attached
    /// twice.
    /// </summary>
    private void EnsureDocumentTabNavigation()
    {
        _tabs.ApplyTemplate();
        var scrollViewer = _tabs.Template.FindName("DocumentTabStripScrollViewer", _tabs)
            as ScrollViewer;
        var left = _tabs.Template.FindName("DocumentTabScrollLeftButton", _tabs) as Button;
        var right = _tabs.Template.FindName("DocumentTabScrollRightButton", _tabs) as Button;
        // The method quietly does nothing if the template does not supply all three named parts.
        if (scrollViewer is null || left is null || right is null)
        {
            return;
        }

        if (ReferenceEquals(scrollViewer, _documentTabScrollViewer))
        {
            UpdateDocumentTabNavigation();
            return;
        }

        if (_documentTabScrollViewer is not null)
        {
            _documentTabScrollViewer.ScrollChanged -= OnDocumentTabScrollChanged;
            _documentTabScrollViewer.PreviewMouseWheel -= OnDocumentTabMouseWheel;
        }

        if (_documentTabScrollLeftButton is not null)
        {
            _documentTabScrollLeftButton.Click -= OnDocumentTabScrollLeft;
        }

        if (_documentTabScrollRightButton is not null)
        {
            _documentTabScrollRightButton.Click -= OnDocumentTabScrollRight;
        }

        _documentTabScrollViewer = scrollViewer;
        _documentTabScrollLeftButton = left;
        _documentTabScrollRightButton = right;
        scrollViewer.ScrollChanged += OnDocumentTabScrollChanged;
        scrollViewer.PreviewMouseWheel += OnDocumentTabMouseWheel;
        left.Click += OnDocumentTabScrollLeft;
        right.Click += OnDocumentTabScrollRight;
        ApplyDocumentTabNavigationLanguage();
        UpdateDocumentTabNavigation();
    }

    private void ApplyDocumentTabNavigationLanguage()
    {
        if (_documentTabScrollLeftButton is null || _documentTabScrollRightButton is null)
        {
            return;
        }

        var previousLabel = T("向左浏览文档标签", "Browse document tabs left");
        var nextLabel = T("向右浏览文档标签", "Browse document tabs right");
        _documentTabScrollLeftButton.ToolTip = previousLabel;
        _documentTabScrollRightButton.ToolTip = nextLabel;
        System.Windows.Automation.AutomationProperties.SetName(
            _documentTabScrollLeftButton, previousLabel);
        System.Windows.Automation.AutomationProperties.SetName(
            _documentTabScrollRightButton, nextLabel);
    }

    private void OnDocumentTabScrollChanged(object sender, ScrollChangedEventArgs e) =>
        UpdateDocumentTabNavigation();

    private void OnDocumentTabScrollLeft(object sender, RoutedEventArgs e) =>
        ScrollDocumentTabs(-1);

    private void OnDocumentTabScrollRight(object sender, RoutedEventArgs e) =>
        ScrollDocumentTabs(1);

    private void OnDocumentTabMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without overflow the wheel event is left unhandled, so an outer scroll host still
        // receives it.
        if (_documentTabScrollViewer is null || _documentTabScrollViewer.ScrollableWidth <= 0)
        {
            return;
        }

        ScrollDocumentTabsByWheelDelta(e.Delta);
        e.Handled = true;
    }

    private void ScrollDocumentTabsByWheelDelta(int delta)
    {
        if (_documentTabScrollViewer is null || delta == 0)
        {
            return;
        }

        // Each wheel notch scrolls 35% of the viewport, clamped to 96 to 240. With a 400-wide
        // viewport that is 140, and with a 1000-wide viewport it is capped at 240. A positive
        // delta (wheel up) moves left.
        var distance = Math.Clamp(_documentTabScrollViewer.ViewportWidth * 0.35, 96, 240);
        _documentTabScrollViewer.ScrollToHorizontalOffset(
            _documentTabScrollViewer.HorizontalOffset + (delta > 0 ? -distance : distance));
        UpdateDocumentTabNavigation();
    }

    private void ScrollDocumentTabs(int direction)
    {
        EnsureDocumentTabNavigation();
        if (_documentTabScrollViewer is null || direction == 0)
        {
            return;
        }

        // An arrow click pages by 75% of the viewport, with a floor of 120. With a 400-wide
        // viewport that is 300, so part of the previous view stays visible for context.
        var distance = Math.Max(120, _documentTabScrollViewer.ViewportWidth * 0.75);
        _documentTabScrollViewer.ScrollToHorizontalOffset(
            _documentTabScrollViewer.HorizontalOffset + Math.Sign(direction) * distance);
        UpdateDocumentTabNavigation();
    }

    private void ScheduleDocumentTabNavigationUpdate()
    {
        // The update is deferred because ViewportWidth and ExtentWidth are not yet current when
        // SizeChanged is raised.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            EnsureDocumentTabNavigation();
            UpdateDocumentTabNavigation();
        });
    }

    private void UpdateDocumentTabNavigation()
    {
        if (_documentTabScrollViewer is null || _documentTabScrollLeftButton is null ||
            _documentTabScrollRightButton is null)
        {
            return;
        }

        // Adding 64 back when the arrows are already shown stops them flickering off and on,
        // because showing them shrinks the viewport and could make the overflow appear to vanish.
        var controlsVisible = _documentTabScrollLeftButton.Visibility == Visibility.Visible;
        var reservedArrowSpace = controlsVisible ? 64 : 0;
        var usableTabViewport = _documentTabScrollViewer.ViewportWidth + reservedArrowSpace;
        // The extra 1 pixel absorbs layout rounding, so a strip that exactly fits does not count
        // as overflowing.
        var hasHorizontalOverflow = _documentTabScrollViewer.ExtentWidth > usableTabViewport + 1;
        var visibility = hasHorizontalOverflow ? Visibility.Visible : Visibility.Collapsed;
        _documentTabScrollLeftButton.Visibility = visibility;
        _documentTabScrollRightButton.Visibility = visibility;
        if (!hasHorizontalOverflow)
        {
            // When nothing overflows, the strip resets to the left end so that no earlier offset
            // leaves the first tabs hidden while the arrows are gone.
            _documentTabScrollViewer.ScrollToLeftEnd();
            _documentTabScrollLeftButton.IsEnabled = false;
            _documentTabScrollRightButton.IsEnabled = false;
            return;
        }

        // The half-pixel margins keep a fractional offset left by layout rounding from leaving an
        // arrow enabled at either end.
        _documentTabScrollLeftButton.IsEnabled = _documentTabScrollViewer.HorizontalOffset > 0.5;
        _documentTabScrollRightButton.IsEnabled = _documentTabScrollViewer.HorizontalOffset <
            _documentTabScrollViewer.ScrollableWidth - 0.5;
    }

    private void BringDocumentTabIntoView(TabItem tab)
    {
        // The reveal runs at Loaded priority so that a newly added tab has been measured. It runs
        // again at ContextIdle because the first pass can happen before the strip's extent
        // settles.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            EnsureDocumentTabNavigation();
            RevealDocumentTab(tab);
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => RevealDocumentTab(tab));
        });
    }

    private void RevealDocumentTab(TabItem tab)
    {
        if (_documentTabScrollViewer is null || !tab.IsVisible)
        {
            return;
        }

        // BringIntoView alone may not scroll the tab fully into view, so the code measures the
        // tab's position against the viewport afterwards and scrolls by the exact shortfall.
        tab.BringIntoView();
        // The layout is forced here so that the translated position reflects the scroll that
        // BringIntoView has just requested.
        _tabs.UpdateLayout();
        try
        {
            var position = tab.TranslatePoint(new Point(0, 0), _documentTabScrollViewer);
            if (position.X < 0)
            {
                _documentTabScrollViewer.ScrollToHorizontalOffset(
                    _documentTabScrollViewer.HorizontalOffset + position.X);
            }
            else if (position.X + tab.ActualWidth > _documentTabScrollViewer.ViewportWidth)
            {
                _documentTabScrollViewer.ScrollToHorizontalOffset(
                    _documentTabScrollViewer.HorizontalOffset + position.X + tab.ActualWidth -
                    _documentTabScrollViewer.ViewportWidth);
            }
        }
        catch (InvalidOperationException)
        {
            // The tab may be between virtualized measure/layout passes; the next layout pass will
            // retry without interrupting document opening or switching.
        }
        UpdateDocumentTabNavigation();
    }

    private bool IsDocumentTabVisible(TabItem tab)
    {
        EnsureDocumentTabNavigation();
        if (_documentTabScrollViewer is null || !tab.IsVisible)
        {
            return false;
        }
        try
        {
            var origin = tab.TranslatePoint(new Point(0, 0), _documentTabScrollViewer);
            // The visibility check allows 1 pixel of slack on each side to absorb layout rounding.
            return origin.X >= -1 &&
                origin.X + tab.ActualWidth <= _documentTabScrollViewer.ViewportWidth + 1;
        }
        catch (InvalidOperationException)
        {
            // If the tab cannot be mapped to the viewport, it is reported as not visible instead
            // of raising an error.
            return false;
        }
    }

    private void NotifyVisiblePageChanged(ShellVisiblePageChanged change)
    {
        // Page indices are zero-based, so the status text adds 1.
        _status.Text = T($"第 {change.PageIndex + 1} 页", $"Page {change.PageIndex + 1}");
        VisiblePageChanged?.Invoke(this, change);
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // The drop is evaluated again on every drag-over so that the overlay and the cursor effect
        // follow the current set of files. A data object without file paths is evaluated as an
        // empty list.
        var decision = FileDropPolicy.Evaluate(GetDroppedPaths(e.Data)?.ToArray() ?? []);
        e.Effects = decision.Accepted ? DragDropEffects.Copy : DragDropEffects.None;
        ShowDropFeedback(decision);
        e.Handled = true;
    }

    private void OnPreviewDragLeave(object sender, DragEventArgs e)
    {
        HideDropFeedback();
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The decision is made again at drop time instead of being reused from drag-over, because
        // the files can change or disappear in between.
        var decision = FileDropPolicy.Evaluate(GetDroppedPaths(e.Data)?.ToArray() ?? []);
        HideDropFeedback();
        // The event is marked handled before any dialog is shown, so child controls never receive
        // this drop.
        e.Handled = true;
        if (!decision.Accepted)
        {
            var message = LocalizeDropMessage(decision);
            SetStatus(message);
            MessageBox.Show(this, message, T("无法处理这些文件", "These files cannot be processed"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DispatchAcceptedDrop(decision);
    }

    private void DispatchAcceptedDrop(FileDropDecision decision)
    {
        SetStatus(LocalizeDropMessage(decision));
        // Only the four workflows listed here raise an event. An accepted decision with any other
        // workflow just sets the status text.
        switch (decision.Workflow)
        {
            case FileDropWorkflow.Pdf:
                PdfDropped?.Invoke(this, new ShellPdfDropRequest(decision.Paths));
                break;
            case FileDropWorkflow.Word:
                OfficeFileDropped?.Invoke(this,
                    new ShellOfficeDropRequest(ShellOfficeFamily.Word, decision.Paths));
                break;
            case FileDropWorkflow.Excel:
                OfficeFileDropped?.Invoke(this,
                    new ShellOfficeDropRequest(ShellOfficeFamily.Excel, decision.Paths));
                break;
            case FileDropWorkflow.Images:
                ImagesDropped?.Invoke(this, new ShellImageDropRequest(decision.Paths));
                break;
        }
    }

    private void ShowDropFeedback(FileDropDecision decision)
    {
        _dropOverlay.BorderBrush = decision.Accepted
            ? Brush("BrandOrange")
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(176, 65, 62));
        _dropOverlay.Background = decision.Accepted
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(236, 255, 247, 239))
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(236, 255, 242, 242));
        _dropOverlayText.Foreground = Brush("Text");
        _dropOverlayText.Text = LocalizeDropMessage(decision);
        _dropOverlay.Visibility = Visibility.Visible;
    }

    private string LocalizeDropMessage(FileDropDecision decision)
    {
        if (decision.Accepted)
        {
            var count = decision.Paths.Count;
            return decision.Workflow switch
            {
                FileDropWorkflow.Pdf => T($"释放后打开 {count} 个 PDF。",
                    $"Drop to open {count} PDF file(s)."),
                FileDropWorkflow.Word => T($"释放后分别生成 {count} 个 Word PDF 预览。",
                    $"Drop to create {count} Word PDF preview(s)."),
                FileDropWorkflow.Excel => T($"释放后分别生成 {count} 个 Excel PDF 预览。",
                    $"Drop to create {count} Excel PDF preview(s)."),
                FileDropWorkflow.Images => T($"释放后预览 {count} 张图片及页面顺序。",
                    $"Drop to review {count} image(s) and their page order."),
                _ => T("请拖入 PDF、Word、Excel 或图片文件。",
                    "Drop PDF, Word, Excel, or image files."),
            };
        }

        // The policy's user message is matched by its exact text in order to choose a translation.
        // Any message not listed here falls back to a generic one, so a changed wording on the
        // policy side silently loses its specific text.
        return decision.UserMessage switch
        {
            "其中包含无法识别的文件路径。" => T("其中包含无法识别的文件路径。",
                "One or more file paths could not be recognized."),
            "请拖入 PDF、Word、Excel 或图片文件。" => T("请拖入 PDF、Word、Excel 或图片文件。",
                "Drop PDF, Word, Excel, or image files."),
            "有文件不存在或当前无法访问。" => T("有文件不存在或当前无法访问。",
                "One or more files do not exist or cannot be accessed."),
            "其中包含暂不支持的文件类型。" => T("其中包含暂不支持的文件类型。",
                "One or more file types are not supported."),
            "请将 PDF、Word、Excel 和图片分别拖入处理。" => T(
                "请将 PDF、Word、Excel 和图片分别拖入处理。",
                "Process PDF, Word, Excel, and image files separately."),
            _ => T("无法处理这些文件。", "These files cannot be processed."),
        };
    }

    private void HideDropFeedback() => _dropOverlay.Visibility = Visibility.Collapsed;

    private static IEnumerable<string>? GetDroppedPaths(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;

    internal static bool IsSupportedImage(string path)
    {
        // The extension match ignores case. A path without an extension never matches.
        var extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };
        return extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    internal FileDropDecision EvaluateDropForTest(IEnumerable<string> paths) =>
        FileDropPolicy.Evaluate(paths);

    internal bool IsDropFeedbackVisibleForTest => _dropOverlay.Visibility == Visibility.Visible;

    internal void ShowDropFeedbackForTest(IEnumerable<string> paths) =>
        ShowDropFeedback(FileDropPolicy.Evaluate(paths));

    internal void CancelDropFeedbackForTest() => HideDropFeedback();

    internal void DispatchDropForTest(IEnumerable<string> paths)
    {
        var decision = FileDropPolicy.Evaluate(paths);
        if (decision.Accepted)
        {
            DispatchAcceptedDrop(decision);
        }
    }

    internal static bool AreSupportedImageDropsForTest(IEnumerable<string> paths)
    {
        // An empty set of paths counts as unsupported, so All cannot succeed trivially on nothing.
        var values = paths.ToArray();
        return values.Length > 0 && values.All(IsSupportedImage);
    }

    private static Button Button(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(3), MinHeight = 30 };
        button.Click += handler;
        return button;
    }

    private void OnOpen(object sender, RoutedEventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);
    private void OnOpenRecent(object sender, RoutedEventArgs e) { RebuildRecentMenu(); _recentMenu.IsOpen = true; }
    private void OnPrint(object sender, RoutedEventArgs e) => RequestPrint();
    private void OnPrintExecuted(object sender, ExecutedRoutedEventArgs e) => RequestPrint();
    private void OnPrintCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = CanPrint;
    private void OnUndo(object sender, ExecutedRoutedEventArgs e) =>
        UndoRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
    /// <summary>
    /// Undo and redo also require commercial operations to be enabled, not only a history entry.
    /// </summary>
    private void OnUndoCanExecute(object sender, CanExecuteRoutedEventArgs e) =>
        e.CanExecute = _commercialOperationsEnabled && ActiveDocumentId is not null && _canUndo;
    private void OnRedo(object sender, ExecutedRoutedEventArgs e) =>
        RedoRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
    private void OnRedoCanExecute(object sender, CanExecuteRoutedEventArgs e) =>
        e.CanExecute = _commercialOperationsEnabled && ActiveDocumentId is not null && _canRedo;
    private void OnSave(object sender, ExecutedRoutedEventArgs e) => SaveRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
    private void OnSaveCanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = CanSave;
    private void OnSaveAs(object sender, RoutedEventArgs e) => RequestSaveAs();
    private void OnDeletePages(object sender, RoutedEventArgs e) => RequestPageOperation(true);
    private void OnExtractPages(object sender, RoutedEventArgs e) => RequestPageOperation(false);
    private void OnSplitPdf(object sender, RoutedEventArgs e) => RequestSplitPdf();
    private void OnRotateCounterclockwise(object sender, RoutedEventArgs e) => RequestPageRotation(-1);
    private void OnRotateClockwise(object sender, RoutedEventArgs e) => RequestPageRotation(1);
    private void OnConvertToPdf(object sender, RoutedEventArgs e) => RequestConvertToPdf();
    private void OnCancelOfficeConversion(object sender, RoutedEventArgs e) =>
        OfficeConversionCancelRequested?.Invoke(this, EventArgs.Empty);
    private void OnCancelImageConversion(object sender, RoutedEventArgs e) =>
        ImageConversionCancelRequested?.Invoke(this, EventArgs.Empty);
    private void OnDocumentTabsLoaded(object sender, RoutedEventArgs e) =>
        EnsureDocumentTabNavigation();
    private void OnDocumentTabsSizeChanged(object sender, SizeChangedEventArgs e) =>
        ScheduleDocumentTabNavigationUpdate();
    private void OnSelectedDocumentChanged(object sender, SelectionChangedEventArgs e)
    {
        // The view is activated before its tab is scrolled into view. The event is raised even
        // when no document is active, in which case it carries a null id.
        if (ActiveDocumentId is { } id && _views.TryGetValue(id, out var view))
        {
            view.Activate();
            BringDocumentTabIntoView(view.Tab);
        }

        ActiveDocumentChanged?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        UpdateSaveState();
    }
    private void OnSettings(object sender, RoutedEventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);
}
