using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandeNo.Pdf.Domain;
using System;
using System.Windows.Automation;
using System.Windows.Input;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandeNo.Pdf.UI.Wpf;

public sealed partial class MainShellWindow : Window
{
    /// <summary>
    /// Hosts one TabItem per open document; its SelectedItem decides ActiveDocumentId through the
    /// DocumentId stored in each tab's Tag.
    /// </summary>
    private readonly TabControl _tabs = new()
    {
        Margin = new Thickness(0),
        BorderThickness = new Thickness(0),
        Background = System.Windows.Media.Brushes.Transparent
    };
    /// <summary>
    /// Stacks the empty home screen and the document tabs in the same grid cell;
    /// UpdateEmptyWorkspace shows exactly one of the two.
    /// </summary>
    private readonly Grid _workspaceHost = new();
    private readonly DockPanel _rootPanel = new();
    private readonly Border _commandBar = new();
    private readonly Border _statusBar = new();
    private readonly Border _emptyWorkspace = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Maps each open document to its view. UpsertDocument adds entries and RemoveDocument removes
    /// and disposes them; every host callback looks the id up here and does nothing for an id that
    /// has no entry.
    /// </summary>
    private readonly Dictionary<DocumentId, DocumentView> _views = [];
    /// <summary>
    /// The constructor replaces these with the decorated buttons that CommandButton builds, so only
    /// those replacements are added to the command bar.
    /// </summary>
    private Button _openButton = new();
    private Button _printButton = new();
    private Button _deletePagesButton = new();
    private Button _extractPagesButton = new();
    private Button _splitPdfButton = new();
    private Button _rotateLeftButton = new();
    private Button _rotateRightButton = new();
    private Button _undoButton = new();
    private Button _redoButton = new();
    private Button _saveButton = new();
    private Button _saveAsButton = new();
    private Image _brandImage = new();
    private Border _identityBar = new();
    /// <summary>
    /// The three command groups are named for UI Automation and renamed in the current language by
    /// ApplyLanguage; GetPdfToolsStateForTest counts the visible buttons of the page-tool group.
    /// </summary>
    private readonly StackPanel _pdfReadingCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly StackPanel _pdfToolsCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly StackPanel _convertCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly Button _settingsButton = new();
    private readonly Button _activateButton = new();
    private readonly Button _purchaseButton = new();
    private readonly TextBlock _entitlementText = new();
    private readonly TextBlock _emptyTitle = new();
    private readonly TextBlock _emptySubtitle = new();
    /// <summary>
    /// Home-screen buttons in creation order: Open at 0, Convert to PDF at 1 and Recent at 2.
    /// RebuildRecentMenu and ApplyLanguage reach them by these positions.
    /// </summary>
    private readonly System.Collections.Generic.List<Button> _homeButtons = [];
    private readonly Button _recentButton = new();
    private readonly Button _convertToPdfButton = new();
    private Button _convertToPdfHomeButton = new();
    /// <summary>
    /// Both cancel buttons start collapsed and only show while SetImageConversionBusy or
    /// SetOfficeConversionBusy reports work in progress.
    /// </summary>
    private readonly Button _cancelImageButton = new() { Visibility = Visibility.Collapsed };
    private readonly Button _cancelOfficeButton = new() { Visibility = Visibility.Collapsed };
    private readonly ContextMenu _recentMenu = new();
    private readonly Border _dropOverlay = new();
    private readonly TextBlock _dropOverlayText = new();
    /// <summary>
    /// EnsureDocumentTabNavigation replaces these with the parts it finds in the tab control
    /// template; the instances created here are not added to any visual tree.
    /// </summary>
    private ScrollViewer _documentTabScrollViewer = new();
    private Button _documentTabScrollLeftButton = new();
    private Button _documentTabScrollRightButton = new();
    /// <summary>
    /// Recent-file state as last pushed by the host; the menu reads it only when RebuildRecentMenu
    /// runs.
    /// </summary>
    private bool _recentEnabled;
    private IReadOnlyList<string> _recentPaths = [];
    /// <summary>
    /// Language and appearance start from these defaults and are overwritten by SetPreferences;
    /// appearance is only handed back to the preferences dialog.
    /// </summary>
    private ShellLanguage _language = ShellLanguage.TraditionalChinese;
    private ShellAppearance _appearance = ShellAppearance.Light;
    private string _productVersion = "0.3.0";
    /// <summary>
    /// Conversion flags feed the Convert to PDF label, tooltip and enabled state in
    /// UpdateConvertToPdfState.
    /// </summary>
    private bool _wordConversionAvailable;
    private bool _excelConversionAvailable;
    private bool _officeConversionBusy;
    private bool _imageConversionBusy;
    /// <summary>
    /// The context the host reports for Convert to PDF; the WordPreview and ExcelPreview contexts
    /// turn the command into Save as PDF.
    /// </summary>
    private ShellConvertToPdfContext _convertToPdfContext;
    /// <summary>
    /// True only while SetEntitlementStatus sees a trial or licence in force. CanPrint, CanSave and
    /// the undo and redo commands all require it.
    /// </summary>
    private bool _commercialOperationsEnabled;
    /// <summary>
    /// History flags from SetHistoryAvailability, read only by the undo and redo CanExecute
    /// handlers.
    /// </summary>
    private bool _canUndo;
    private bool _canRedo;
    /// <summary>
    /// Set by SetDocumentSaveBusy; while it is true, both Save and Save As are refused.
    /// </summary>
    private bool _saveInProgress;
    /// <summary>
    /// Until a status is supplied the licence state reads not initialized, with no days left.
    /// </summary>
    private ShellEntitlementStatus _entitlementStatus = new(ShellEntitlementState.NotInitialized, 0);

    /// <summary>
    /// Builds the visual tree from the top down: identity bar, command bar, status bar, then the
    /// workspace that fills the rest of the DockPanel. The last calls set labels and enabled states
    /// from the defaults before the host makes any call.
    /// </summary>
    public MainShellWindow()
    {
        // The theme dictionary must be merged before any Brush or FindResource call below. Those
        // calls look up keys such as Background, Surface and DocumentTabControl in it, and
        // FindResource throws when a key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "/LandeNo.Pdf.UI.Wpf;component/Themes/LandeNoTheme.xaml",
                UriKind.Relative)
        });

        Title = "LandeNo PDF Master";
        Width = 1280;
        Height = 820;
        MinWidth = 800;
        MinHeight = 520;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Drop handling is attached to the preview events with handledEventsToo, so the window
        // still sees drags that a child control has already handled. Enter and Over share one
        // handler, which re-evaluates the dragged paths each time.
        AllowDrop = true;
        AddHandler(
            System.Windows.DragDrop.PreviewDragEnterEvent,
            new System.Windows.DragEventHandler(OnPreviewDragOver),
            true);
        AddHandler(
            System.Windows.DragDrop.PreviewDragOverEvent,
            new System.Windows.DragEventHandler(OnPreviewDragOver),
            true);
        AddHandler(
            System.Windows.DragDrop.PreviewDragLeaveEvent,
            new System.Windows.DragEventHandler(OnPreviewDragLeave),
            true);
        // The drop itself goes through OnDrop, which evaluates the policy again instead of reusing
        // the last drag-over result.
        AddHandler(System.Windows.DragDrop.PreviewDropEvent,
            new System.Windows.DragEventHandler(OnDrop), true);

        // Brush casts the looked-up resource, so every key used here must resolve to a Brush in
        // the theme.
        _rootPanel.Background = Brush("Background");

        // The identity bar is docked first, so it sits above the command bar, which is docked to
        // the top next.
        var identityBar = BuildIdentityBar();
        DockPanel.SetDock(identityBar, System.Windows.Controls.Dock.Top);
        _rootPanel.Children.Add(identityBar);

        var commandBarContent = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(8, 9, 8, 9),
            VerticalAlignment = VerticalAlignment.Center
        };

        // ApplyLanguage sets these names again in the current language at the end of the
        // constructor.
        AutomationProperties.SetName(_pdfReadingCommandGroup, "PDF 阅读");
        AutomationProperties.SetName(_pdfToolsCommandGroup, "PDF 处理");
        AutomationProperties.SetName(_convertCommandGroup, "转换为 PDF");

        // The last argument marks the primary button, which gets the brand background and white
        // text; the icon's stroke follows that foreground through its binding.
        _openButton = CommandButton(
            "打开文件",
            "M4,2 L16,2 L19,6 L19,18 L4,18 Z M4,6 L19,6",
            "打开支持的文件",
            (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty),
            true);
        _pdfReadingCommandGroup.Children.Add(_openButton);
        // The menu is rebuilt on each click, so it shows the latest recent list, language and
        // enabled flag before IsOpen displays it.
        _recentButton.Click += (_, _) =>
        {
            RebuildRecentMenu();
            _recentMenu.IsOpen = true;
        };
        _recentButton.ContextMenu = _recentMenu;
        // _recentButton has no text yet, so DecorateCommandButton builds an empty label that
        // ApplyLanguage fills through SetCommandText. Passing null as the handler keeps the Click
        // wiring above as the only one.
        DecorateCommandButton(
            _recentButton,
            "M3,5 L17,5 L17,17 L3,17 Z M6,2 L14,2 M6,9 L14,9 M6,13 L11,13",
            "最近文件",
            null);
        _pdfReadingCommandGroup.Children.Add(_recentButton);
        // Printing can be started from this button, from the Print command or with Ctrl+P. All
        // three reach RequestPrint, which checks CanPrint again before raising PrintRequested.
        _printButton = CommandButton(
            "打印",
            "M5,2 L15,2 L15,7 L18,7 L18,15 L15,15 L15,19 L5,19 L5,15 L2,15 L2,7 L5,7 Z M6,11 L14,11 L14,18 L6,18 Z",
            "打印当前 PDF",
            (_, _) => RequestPrint(),
            false);
        _pdfReadingCommandGroup.Children.Add(_printButton);
        // CanExecute follows CanPrint; UpdatePrintState calls InvalidateRequerySuggested so WPF
        // asks again after each state change.
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Print,
            (_, _) => RequestPrint(),
            (_, e) => e.CanExecute = CanPrint));
        InputBindings.Add(new KeyBinding(
            ApplicationCommands.Print,
            new KeyGesture(Key.P, ModifierKeys.Control)));
        // Undo and redo carry the active document id. They are enabled only with an entitled
        // session, an open document and the matching history flag from SetHistoryAvailability.
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Undo,
            (_, _) => UndoRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId)),
            (_, e) => e.CanExecute = _commercialOperationsEnabled
                && ActiveDocumentId is not null && _canUndo));
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Redo,
            (_, _) => RedoRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId)),
            (_, e) => e.CanExecute = _commercialOperationsEnabled
                && ActiveDocumentId is not null && _canRedo));
        InputBindings.Add(new KeyBinding(
            ApplicationCommands.Undo,
            new KeyGesture(Key.Z, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(
            ApplicationCommands.Redo,
            new KeyGesture(Key.Y, ModifierKeys.Control)));
        // The undo and redo buttons are bound to the commands instead of being given a handler, so
        // WPF enables and disables them from the CanExecute handlers above.
        _undoButton = CommandButton(
            "撤销",
            "M8,5 L3,9 L8,13 M4,9 L12,9 A5,5 0 0 1 17,14",
            "撤销上一步 (Ctrl+Z)",
            ApplicationCommands.Undo);
        _redoButton = CommandButton(
            "恢复",
            "M12,5 L17,9 L12,13 M16,9 L8,9 A5,5 0 0 0 3,14",
            "恢复已撤销操作 (Ctrl+Y)",
            ApplicationCommands.Redo);
        _pdfReadingCommandGroup.Children.Add(_undoButton);
        _pdfReadingCommandGroup.Children.Add(_redoButton);
        // Save is raised for the active document whenever CanSave holds: the session is entitled,
        // no save is running and the active view is marked dirty.
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Save,
            (_, _) => SaveRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId)),
            (_, e) => e.CanExecute = CanSave));
        InputBindings.Add(new KeyBinding(
            ApplicationCommands.Save,
            new KeyGesture(Key.S, ModifierKeys.Control)));
        _saveButton = CommandButton(
            "保存",
            "M4,3 L15,3 L18,6 L18,18 L3,18 L3,3 Z M6,3 L6,8 L14,8 L14,3 M6,12 L15,12 L15,18 L6,18 Z",
            "保存当前更改 (Ctrl+S)",
            ApplicationCommands.Save);
        // Save As is a plain button whose state UpdateSaveState sets; RequestSaveAs repeats the
        // same check before raising the event.
        _saveAsButton = CommandButton(
            "另存为",
            "M4,3 L15,3 L18,6 L18,18 L3,18 L3,3 Z M7,3 L7,8 L14,8 M10,13 L17,13 M14,10 L17,13 L14,16",
            "将当前 PDF 另存为新文件",
            (_, _) => RequestSaveAs(),
            false);
        _pdfReadingCommandGroup.Children.Add(_saveButton);
        _pdfReadingCommandGroup.Children.Add(_saveAsButton);
        // The buttons appear in the order they were added; group margins and the separators
        // between groups make the gaps.
        _pdfReadingCommandGroup.Margin = new Thickness(0, 0, 5, 0);
        commandBarContent.Children.Add(_pdfReadingCommandGroup);
        commandBarContent.Children.Add(CommandSeparator());

        // Delete and Extract share RequestPageOperation; its flag picks which event is raised with
        // the active view's selected pages.
        _deletePagesButton = CommandButton(
            "删除页面",
            "M6,6 L14,6 M8,6 L8,17 L12,17 L12,6 M7,3 L13,3 L14,5 L6,5 Z",
            "删除选中的页面",
            (_, _) => RequestPageOperation(true),
            false);
        _extractPagesButton = CommandButton(
            "提取页面",
            "M4,2 L14,2 L18,6 L18,18 L4,18 Z M8,9 L14,9 M11,6 L14,9 L11,12",
            "将选中的页面提取为新 PDF",
            (_, _) => RequestPageOperation(false),
            false);
        _splitPdfButton = CommandButton(
            "分割 PDF",
            "M3,3 L9,3 L9,17 L3,17 Z M11,3 L17,3 L17,17 L11,17 Z M7,7 L5,9 L7,11 M13,7 L15,9 L13,11",
            "将当前 PDF 分割为多个文件",
            (_, _) => RequestSplitPdf(),
            false);
        // Rotation passes signed quarter turns, -1 for left and 1 for right, which
        // RotatePagesRequested passes on unchanged along with the selected page indices.
        _rotateLeftButton = CommandButton(
            "向左旋转",
            "M7,5 L3,9 L7,13 M4,9 L11,9 A5,5 0 1 1 7,17",
            "将选中的页面向左旋转 90°",
            (_, _) => RequestPageRotation(-1),
            false);
        _rotateRightButton = CommandButton(
            "向右旋转",
            "M13,5 L17,9 L13,13 M16,9 L9,9 A5,5 0 1 0 13,17",
            "将选中的页面向右旋转 90°",
            (_, _) => RequestPageRotation(1),
            false);
        // UpdatePdfToolsState enables or disables every button in this group together from
        // CanPrint.
        _pdfToolsCommandGroup.Margin = new Thickness(5, 0, 5, 0);
        _pdfToolsCommandGroup.Children.Add(_deletePagesButton);
        _pdfToolsCommandGroup.Children.Add(_extractPagesButton);
        _pdfToolsCommandGroup.Children.Add(_splitPdfButton);
        _pdfToolsCommandGroup.Children.Add(_rotateLeftButton);
        _pdfToolsCommandGroup.Children.Add(_rotateRightButton);
        commandBarContent.Children.Add(_pdfToolsCommandGroup);

        commandBarContent.Children.Add(CommandSeparator());
        // RequestConvertToPdf sends the active document id, which is null when no tab is selected.
        _convertToPdfButton.Click += (_, _) => RequestConvertToPdf();
        // The cancel buttons only raise events; they hide again when the host calls the matching
        // Set…Busy(false).
        _cancelOfficeButton.Click += (_, _) =>
            OfficeConversionCancelRequested?.Invoke(this, EventArgs.Empty);
        _cancelImageButton.Click += (_, _) =>
            ImageConversionCancelRequested?.Invoke(this, EventArgs.Empty);
        DecorateCommandButton(
            _convertToPdfButton,
            "M4,2 L14,2 L18,6 L18,18 L4,18 Z M14,2 L14,6 L18,6 M7,12 L11,16 L17,9",
            "选择源文件并转换为 PDF",
            null);
        _convertCommandGroup.Margin = new Thickness(5, 0, 0, 0);
        _convertCommandGroup.Children.Add(_convertToPdfButton);
        _convertCommandGroup.Children.Add(_cancelOfficeButton);
        _convertCommandGroup.Children.Add(_cancelImageButton);
        commandBarContent.Children.Add(_convertCommandGroup);
        _commandBar.Background = Brush("Surface");
        _commandBar.BorderBrush = Brush("Border");
        _commandBar.BorderThickness = new Thickness(0, 0, 0, 1);
        // The command bar scrolls sideways instead of wrapping, so the buttons stay on one row
        // when the window is narrower than they are.
        _commandBar.Child = new ScrollViewer
        {
            Content = commandBarContent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        DockPanel.SetDock(_commandBar, System.Windows.Controls.Dock.Top);
        _rootPanel.Children.Add(_commandBar);

        _status.Foreground = Brush("Muted");
        _status.FontSize = 12;
        _statusBar.Background = Brush("Surface");
        _statusBar.BorderBrush = Brush("Border");
        _statusBar.BorderThickness = new Thickness(0, 1, 0, 0);
        _statusBar.Child = _status;
        DockPanel.SetDock(_statusBar, System.Windows.Controls.Dock.Bottom);
        _rootPanel.Children.Add(_statusBar);

        // The DocumentTabControl template must supply DocumentTabStripScrollViewer and the two
        // scroll buttons; without them EnsureDocumentTabNavigation returns early and the tab strip
        // arrows stay unwired.
        _tabs.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        _tabs.VerticalContentAlignment = VerticalAlignment.Stretch;
        _tabs.Style = FindResource("DocumentTabControl") as Style;
        // The template parts exist only after the control has loaded, and a resize can change
        // whether the tabs overflow, so both events refresh the arrows. The resize path is
        // deferred to Loaded priority so that sizes are final.
        _tabs.Loaded += (_, _) => EnsureDocumentTabNavigation();
        _tabs.SizeChanged += (_, _) => ScheduleDocumentTabNavigationUpdate();
        _tabs.SelectionChanged += (_, e) =>
        {
            // Selection changes bubble up from the lists and tabs inside each document view; only
            // the document tabs' own change switches the active document.
            if (!ReferenceEquals(e.OriginalSource, _tabs))
            {
                return;
            }

            // Activate renders the newly selected view after layout, and the tab is scrolled into
            // the strip in case it was off screen.
            if (ActiveDocumentId is { } id && _views.TryGetValue(id, out var newView))
            {
                newView.Activate();
                BringDocumentTabIntoView(newView.Tab);
            }
            // The event is raised even when no tab is selected, in which case the id is null.
            ActiveDocumentChanged?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
            UpdatePrintState();
            UpdatePdfToolsState();
            UpdateSaveState();
        };
        _emptyWorkspace.Background = Brush("Background");
        _emptySubtitle.Foreground = Brush("Muted");
        // The home-screen buttons repeat the command bar's Open, Convert to PDF and Recent
        // actions; HomeButton records them in _homeButtons in this order.
        var emptyActions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        emptyActions.Children.Add(HomeButton(
            "打开文件",
            (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty),
            true));
        _convertToPdfHomeButton = HomeButton(
            "转换为 PDF",
            (_, _) => RequestConvertToPdf(),
            false);
        emptyActions.Children.Add(_convertToPdfHomeButton);
        emptyActions.Children.Add(HomeButton(
            "最近文件",
            (_, _) =>
            {
                RebuildRecentMenu();
                _recentMenu.IsOpen = true;
            },
            false));
        var emptyStack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        emptyStack.Children.Add(_emptyTitle);
        emptyStack.Children.Add(_emptySubtitle);
        emptyStack.Children.Add(emptyActions);
        _emptyWorkspace.Child = emptyStack;
        _workspaceHost.Children.Add(_emptyWorkspace);
        _workspaceHost.Children.Add(_tabs);
        _rootPanel.Children.Add(_workspaceHost);
        // The window starts with no documents, so this shows the home screen and collapses the
        // tabs.
        UpdateEmptyWorkspace();

        _dropOverlay.Child = _dropOverlayText;
        // The drop overlay is added after the main panel in one grid cell, so when it is visible
        // it covers the whole window.
        var rootShell = new Grid();
        rootShell.Children.Add(_rootPanel);
        rootShell.Children.Add(_dropOverlay);

        Content = rootShell;
        // ApplyLanguage sets every label, tooltip and automation name for the current language. It
        // also gives the overlay its font, alignment and collapsed state.
        ApplyLanguage();
        UpdatePrintState();
        UpdatePdfToolsState();
        UpdateSaveState();
    }

    /// <summary>
    /// Counts the page-tool buttons whose Visibility is Visible and reports whether delete and
    /// extract are enabled.
    /// </summary>
    internal (int ButtonCount, bool DeleteEnabled, bool ExtractEnabled) GetPdfToolsStateForTest()
    {
        var visibleButtons = _pdfToolsCommandGroup.Children.OfType<Button>()
            .Count(button => button.Visibility == Visibility.Visible);
        return (visibleButtons, _deletePagesButton.IsEnabled, _extractPagesButton.IsEnabled);
    }

    internal bool GetSplitPdfStateForTest() => _splitPdfButton.IsEnabled;

    internal void RequestSplitPdfForTest() => RequestSplitPdf();

    internal (bool RotateLeftEnabled, bool RotateRightEnabled) GetRotationStateForTest() =>
        (_rotateLeftButton.IsEnabled, _rotateRightButton.IsEnabled);

    internal void RequestRotatePagesForTest(int clockwiseQuarterTurns) =>
        RequestPageRotation(clockwiseQuarterTurns);

    /// <summary>
    /// Throws KeyNotFoundException when the id has no open view; otherwise returns the view's
    /// anchor, which itself throws before a layout exists.
    /// </summary>
    internal ReaderViewportAnchor GetViewportAnchorForTest(DocumentId id) =>
        _views.TryGetValue(id, out var view)
            ? view.GetViewportAnchorForTest()
            : throw new KeyNotFoundException();

    internal void RequestPrintForTest() => RequestPrint();

    /// <summary>
    /// Reads back the entitlement label, the purchase and activate captions and visibilities, and
    /// whether Open and Settings are enabled.
    /// </summary>
    internal (string Entitlement, string Purchase, string Activate, bool PurchaseVisible,
        bool ActivateVisible, bool OpenEnabled, bool SettingsEnabled) GetEntitlementStateForTest() =>
        (_entitlementText.Text, _purchaseButton.Content?.ToString() ?? string.Empty,
            _activateButton.Content?.ToString() ?? string.Empty,
            _purchaseButton.Visibility == Visibility.Visible,
            _activateButton.Visibility == Visibility.Visible, _openButton.IsEnabled,
            _settingsButton.IsEnabled);

    internal void RequestPurchaseForTest() => PurchaseRequested?.Invoke(this, EventArgs.Empty);

    internal void RequestActivationForTest() => ActivationRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Shows the licence dialog modally over this window and returns its code only when the dialog
    /// closes with a true result; cancelling gives null.
    /// </summary>
    public string? PromptForLicenseCode()
    {
        var dialog = new LicenseActivationWindow(_language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.LicenseCode : null;
    }

    /// <summary>
    /// Wraps raw BGRA pixels as a 96-DPI Bgra32 bitmap. The stride is the byte length of one row,
    /// for example 800 × 4 = 3200 bytes for an 800-pixel row, and the array must hold at least
    /// stride × height bytes. Freezing makes the bitmap read-only, so it can be built off the UI
    /// thread and shown on it.
    /// </summary>
    public static BitmapSource ToBitmap(int width, int height, int stride, byte[] bgra)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, bgra, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Returns the source itself when the turns normalize to zero, so no extra bitmap is made.
    /// Otherwise it returns a frozen TransformedBitmap rotated clockwise by normalized × 90
    /// degrees, for example 90° for one quarter turn.
    /// </summary>
    public static BitmapSource RotateBitmap(BitmapSource source, int clockwiseQuarterTurns)
    {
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

    /// <summary>
    /// These adapters are the callbacks handed to each DocumentView, so a view raises the window's
    /// events without holding a reference to the window.
    /// </summary>
    private void RequestPage(ShellPageRequest request) => PageRequested?.Invoke(this, request);

    private void RequestThumbnail(ShellThumbnailRequest request) => ThumbnailRequested?.Invoke(this, request);

    private void RequestConvertToPdf() => ConvertToPdfRequested?.Invoke(this,
        new ShellConvertToPdfRequest(ActiveDocumentId));

    /// <summary>
    /// The CanPrint check is repeated because the command binding, the key gesture and
    /// RequestPrintForTest also reach this method, not only the enabled button.
    /// </summary>
    private void RequestPrint()
    {
        if (CanPrint)
        {
            PrintRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        }
    }

    /// <summary>
    /// Splitting uses the same gate as printing: an entitled session and an active document with at
    /// least one page.
    /// </summary>
    private void RequestSplitPdf()
    {
        if (CanPrint)
        {
            SplitPdfRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        }
    }

    /// <summary>
    /// Rotation needs the active view as well as the id, because the request carries that view's
    /// current page selection.
    /// </summary>
    private void RequestPageRotation(int clockwiseQuarterTurns)
    {
        if (CanPrint && ActiveDocumentId is { } id && _views.TryGetValue(id, out var view))
        {
            RotatePagesRequested?.Invoke(this, new ShellPageRotationRequest(id,
                view.SelectedPageIndices, clockwiseQuarterTurns));
        }
    }

    /// <summary>
    /// Shows the split dialog with the page count and display name; returns the chosen options, or
    /// null when the dialog is cancelled.
    /// </summary>
    public ShellPdfSplitOptions? PromptForPdfSplit(int pageCount, string sourceDisplayName)
    {
        var dialog = new PdfSplitOptionsWindow(pageCount, sourceDisplayName, _language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.SelectedOptions : null;
    }

    /// <summary>
    /// Does nothing unless CanPrint holds and the active id maps to a view. The same request, built
    /// from a copy of the selection, goes to whichever event the flag picks.
    /// </summary>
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
    /// Looks up the three named template parts and attaches the scroll, wheel and click handlers
    /// once per template instance. It returns quietly when the template has not produced the parts,
    /// and only refreshes the arrows when the parts are the ones already wired. Otherwise the
    /// handlers move from the previously held instances to the new ones, so a re-applied template
    /// leaves no handlers on old parts and none doubled on the new.
    /// </summary>
    private void EnsureDocumentTabNavigation()
    {
        // ApplyTemplate builds the template's visual tree if it is not built yet, so FindName can
        // return the parts.
        _tabs.ApplyTemplate();
        var scrollViewer = _tabs.Template.FindName("DocumentTabStripScrollViewer", _tabs)
            as ScrollViewer;
        var left = _tabs.Template.FindName("DocumentTabScrollLeftButton", _tabs) as Button;
        var right = _tabs.Template.FindName("DocumentTabScrollRightButton", _tabs) as Button;
        if (scrollViewer is null || left is null || right is null)
        {
            return;
        }

        if (ReferenceEquals(scrollViewer, _documentTabScrollViewer))
        {
            UpdateDocumentTabNavigation();
            return;
        }

        // Removing a handler that was never added has no effect, so this also runs harmlessly on
        // the instances the fields were initialized with.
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
        // The new buttons get their localized tooltips and names before the arrows are first
        // updated.
        ApplyDocumentTabNavigationLanguage();
        UpdateDocumentTabNavigation();
    }

    /// <summary>
    /// Sets the tooltip and automation name of the tab strip arrows; ApplyLanguage calls it again
    /// when the language changes.
    /// </summary>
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

    /// <summary>
    /// Turns the wheel into horizontal tab scrolling only when the strip can scroll. Otherwise the
    /// event stays unhandled and the normal wheel handling goes on.
    /// </summary>
    private void OnDocumentTabMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_documentTabScrollViewer is null || _documentTabScrollViewer.ScrollableWidth <= 0)
        {
            return;
        }

        ScrollDocumentTabsByWheelDelta(e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Moves the strip by 35% of its viewport width, kept between 96 and 240 pixels, against the
    /// wheel direction: a positive delta scrolls left. A 400-pixel viewport gives 140 pixels per
    /// notch; a 200-pixel one would give 70, which is raised to 96.
    /// </summary>
    private void ScrollDocumentTabsByWheelDelta(int delta)
    {
        if (_documentTabScrollViewer is null || delta == 0)
        {
            return;
        }

        var distance = Math.Clamp(_documentTabScrollViewer.ViewportWidth * 0.35, 96, 240);
        _documentTabScrollViewer.ScrollToHorizontalOffset(
            _documentTabScrollViewer.HorizontalOffset + (delta > 0 ? -distance : distance));
        UpdateDocumentTabNavigation();
    }

    /// <summary>
    /// Each arrow click scrolls by three quarters of the viewport, at least 120 pixels, and
    /// Math.Sign reduces any direction to -1 or 1. With a 400-pixel viewport each click moves 300
    /// pixels.
    /// </summary>
    private void ScrollDocumentTabs(int direction)
    {
        EnsureDocumentTabNavigation();
        if (_documentTabScrollViewer is null || direction == 0)
        {
            return;
        }

        var distance = Math.Max(120, _documentTabScrollViewer.ViewportWidth * 0.75);
        _documentTabScrollViewer.ScrollToHorizontalOffset(
            _documentTabScrollViewer.HorizontalOffset + Math.Sign(direction) * distance);
        UpdateDocumentTabNavigation();
    }

    /// <summary>
    /// Deferred to Loaded priority so the tab strip has been measured before overflow is judged.
    /// </summary>
    private void ScheduleDocumentTabNavigationUpdate()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            EnsureDocumentTabNavigation();
            UpdateDocumentTabNavigation();
        });
    }

    /// <summary>
    /// Shows both arrows only when the tabs overflow, and enables each one only when there is room
    /// to scroll that way, with half a pixel of tolerance at either end.
    /// </summary>
    private void UpdateDocumentTabNavigation()
    {
        if (_documentTabScrollViewer is null || _documentTabScrollLeftButton is null ||
            _documentTabScrollRightButton is null)
        {
            return;
        }

        // While the arrows are shown, 64 is added back to the viewport width, so they collapse
        // only once the extent fits within that larger width. With a 500-pixel viewport and
        // visible arrows, a 560-pixel extent counts as fitting because 560 ≤ 565, so the arrows
        // collapse.
        var controlsVisible = _documentTabScrollLeftButton.Visibility == Visibility.Visible;
        var reservedArrowSpace = controlsVisible ? 64 : 0;
        var usableTabViewport = _documentTabScrollViewer.ViewportWidth + reservedArrowSpace;
        var hasHorizontalOverflow = _documentTabScrollViewer.ExtentWidth > usableTabViewport + 1;
        var visibility = hasHorizontalOverflow ? Visibility.Visible : Visibility.Collapsed;
        _documentTabScrollLeftButton.Visibility = visibility;
        _documentTabScrollRightButton.Visibility = visibility;
        // Without overflow the strip returns to its left end, so no tab stays scrolled out of
        // sight after the arrows disappear.
        if (!hasHorizontalOverflow)
        {
            _documentTabScrollViewer.ScrollToLeftEnd();
            _documentTabScrollLeftButton.IsEnabled = false;
            _documentTabScrollRightButton.IsEnabled = false;
            return;
        }

        _documentTabScrollLeftButton.IsEnabled = _documentTabScrollViewer.HorizontalOffset > 0.5;
        _documentTabScrollRightButton.IsEnabled = _documentTabScrollViewer.HorizontalOffset <
            _documentTabScrollViewer.ScrollableWidth - 0.5;
    }

    /// <summary>
    /// Reveals the tab twice: first at Loaded priority after the template is wired, then again at
    /// ContextIdle, after later layout passes that may have moved it, such as the measuring of a
    /// newly added tab.
    /// </summary>
    private void BringDocumentTabIntoView(TabItem tab)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            EnsureDocumentTabNavigation();
            RevealDocumentTab(tab);
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => RevealDocumentTab(tab));
        });
    }

    /// <summary>
    /// Scrolls only as far as needed: a tab left of the viewport is brought to the left edge, and
    /// one past the right edge is brought to the right edge. With a 400-pixel viewport, a tab at x
    /// = 350 that is 120 wide overhangs by 70, so the offset grows by 70.
    /// </summary>
    private void RevealDocumentTab(TabItem tab)
    {
        if (_documentTabScrollViewer is null || !tab.IsVisible)
        {
            return;
        }

        tab.BringIntoView();
        // UpdateLayout runs first, so TranslatePoint sees positions after BringIntoView.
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

    /// <summary>
    /// Treats a tab as visible when it lies within the viewport, allowing one pixel either side. A
    /// hidden tab, a missing strip or a layout exception all count as not visible.
    /// </summary>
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
            return origin.X >= -1 &&
                origin.X + tab.ActualWidth <= _documentTabScrollViewer.ViewportWidth + 1;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Page indices are zero-based, so the status shows index + 1 before the change is passed on.
    /// </summary>
    private void NotifyVisiblePageChanged(ShellVisiblePageChanged change)
    {
        _status.Text = T($"第 {change.PageIndex + 1} 页", $"Page {change.PageIndex + 1}");
        VisiblePageChanged?.Invoke(this, change);
    }

    /// <summary>
    /// Sets the drag effect to Copy or None from the policy decision and shows the matching
    /// overlay. Marking the preview event handled keeps the bubbling drag handlers of child
    /// controls from running, unless they also asked for handled events.
    /// </summary>
    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // GetDroppedPaths gives null when the data carries no file list, and the empty array is
        // then evaluated like any other set of paths.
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

    /// <summary>
    /// A rejected drop is explained both in the status line and in a modal message box; an accepted
    /// drop goes to DispatchAcceptedDrop.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        var decision = FileDropPolicy.Evaluate(GetDroppedPaths(e.Data)?.ToArray() ?? []);
        HideDropFeedback();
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

    /// <summary>
    /// Routes accepted paths by workflow: PDFs, Word or Excel files as one office request tagged
    /// with its family, and images. A workflow not listed raises nothing, though the status message
    /// is still set.
    /// </summary>
    private void DispatchAcceptedDrop(FileDropDecision decision)
    {
        SetStatus(LocalizeDropMessage(decision));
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

    /// <summary>
    /// Accepted drags use the brand colour and rejected ones use fixed colours built here; the
    /// overlay text is the same message the status line would show.
    /// </summary>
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

    /// <summary>
    /// An accepted decision is described from its workflow and path count; three PDFs give "Drop to
    /// open 3 PDF file(s)." in English. A rejected decision has the policy's known Chinese messages
    /// mapped to the pair for the current language. Any other message falls back to a generic one,
    /// so a new message in FileDropPolicy shows only the fallback until it is listed here.
    /// </summary>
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

    /// <summary>
    /// Returns null when there is no file-drop format or when its data is not a string array.
    /// </summary>
    private static IEnumerable<string>? GetDroppedPaths(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;

    /// <summary>
    /// Compares the extension case-insensitively against six image types: "scan.TIF" matches, while
    /// "notes" has no extension, yields an empty string and does not.
    /// </summary>
    internal static bool IsSupportedImage(string path)
    {
        var extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };
        return extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    internal FileDropDecision EvaluateDropForTest(IEnumerable<string> paths) =>
        FileDropPolicy.Evaluate(paths);

    internal bool IsDropFeedbackVisibleForTest => _dropOverlay.Visibility == Visibility.Visible;

    internal void ShowDropFeedbackForTest(IEnumerable<string> paths) =>
        ShowDropFeedback(FileDropPolicy.Evaluate(paths));

    internal void CancelDropFeedbackForTest() => HideDropFeedback();

    /// <summary>
    /// Unlike OnDrop, a rejected decision here raises nothing and shows no message.
    /// </summary>
    internal void DispatchDropForTest(IEnumerable<string> paths)
    {
        var decision = FileDropPolicy.Evaluate(paths);
        if (decision.Accepted)
        {
            DispatchAcceptedDrop(decision);
        }
    }

    /// <summary>
    /// An empty list is not a valid image drop; otherwise every path must pass IsSupportedImage.
    /// </summary>
    internal static bool AreSupportedImageDropsForTest(IEnumerable<string> paths)
    {
        var values = paths.ToArray();
        return values.Length > 0 && values.All(IsSupportedImage);
    }

    /// <summary>
    /// These events carry user actions to the host; the window raises them and then relies on the
    /// host's Set… calls for the results.
    /// </summary>
    public event EventHandler? OpenRequested;
    public event EventHandler<ShellCommandRequest>? UndoRequested;
    public event EventHandler<ShellCommandRequest>? RedoRequested;
    public event EventHandler<ShellCommandRequest>? SaveRequested;
    public event EventHandler<ShellCommandRequest>? SaveAsRequested;
    public event EventHandler<ShellCommandRequest>? PrintRequested;
    public event EventHandler<ShellCommandRequest>? SplitPdfRequested;
    public event EventHandler<ShellCommandRequest>? DocumentCloseRequested;
    public event EventHandler<ShellCommandRequest>? ActiveDocumentChanged;
    public event EventHandler<ShellPageSelectionRequest>? DeletePagesRequested;
    public event EventHandler<ShellPageSelectionRequest>? ExtractPagesRequested;
    public event EventHandler<ShellPageRotationRequest>? RotatePagesRequested;
    public event EventHandler<ShellPageRequest>? PageRequested;
    public event EventHandler<ShellThumbnailRequest>? ThumbnailRequested;
    public event EventHandler<ShellSearchRequest>? SearchRequested;
    /// <summary>Raised with the page each time a rendered page is shown.</summary>
    public event EventHandler<ShellRenderedPage>? PagePresented;
    public event EventHandler<ShellVisiblePageChanged>? VisiblePageChanged;
    public event EventHandler<ShellRecentFileRequest>? RecentFileOpenRequested;
    public event EventHandler? RecentFilesClearRequested;
    public event EventHandler<bool>? RecentFilesEnabledChanged;
    public event EventHandler<ShellPreferences>? PreferencesChanged;
    public event EventHandler<ShellPdfDropRequest>? PdfDropped;
    public event EventHandler<ShellImageDropRequest>? ImagesDropped;
    public event EventHandler<ShellOfficeDropRequest>? OfficeFileDropped;
    public event EventHandler<ShellConvertToPdfRequest>? ConvertToPdfRequested;
    public event EventHandler? ImageConversionCancelRequested;
    public event EventHandler? OfficeConversionCancelRequested;
    public event EventHandler? UninstallRequested;
    public event EventHandler? ActivationRequested;
    public event EventHandler? PurchaseRequested;

    /// <summary>The document of the selected tab, or null while no document is open.</summary>
    public DocumentId? ActiveDocumentId => _tabs.SelectedItem is TabItem { Tag: DocumentId id } ? id : null;

    /// <summary>
    /// The view of the selected tab, or null when nothing is selected or the id has no view.
    /// </summary>
    private DocumentView? ActiveView =>
        ActiveDocumentId is { } id && _views.TryGetValue(id, out var view) ? view : null;

    /// <summary>Page operations, printing and Save As need an entitled session and a page to act on.</summary>
    private bool CanPrint => _commercialOperationsEnabled && ActiveView is { PageCount: > 0 };

    /// <summary>
    /// Save additionally needs a dirty active view and no save in progress; the host sets dirtiness
    /// through UpsertDocument or SetDocumentDirtyState.
    /// </summary>
    private bool CanSave => _commercialOperationsEnabled && !_saveInProgress && ActiveView is { IsDirty: true };

    /// <summary>
    /// Extra text appended to the Convert to PDF tooltip when neither Word nor Excel conversion is
    /// available; an empty value adds nothing.
    /// </summary>
    private string _officeAvailabilityMessage = string.Empty;

    public void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Stores the preferences pushed by the host without raising PreferencesChanged, then relabels
    /// everything through ApplyLanguage.
    /// </summary>
    public void SetPreferences(ShellPreferences preferences, string productVersion)
    {
        _language = preferences.Language;
        _appearance = preferences.Appearance;
        _recentEnabled = preferences.RecentFilesEnabled;
        _productVersion = productVersion;
        ApplyLanguage();
    }

    /// <summary>
    /// Copies the paths, so later changes to the caller's list cannot change the menu. An open menu
    /// is rebuilt at once; a closed one is rebuilt the next time it opens.
    /// </summary>
    public void SetRecentFiles(bool enabled, IReadOnlyList<string> paths)
    {
        _recentEnabled = enabled;
        _recentPaths = paths.ToArray();
        if (_recentMenu.IsOpen)
        {
            RebuildRecentMenu();
        }
    }

    /// <summary>
    /// The message is stored before the flags, so UpdateConvertToPdfState sees both together.
    /// </summary>
    public void SetOfficeConversionAvailability(bool wordAvailable, bool excelAvailable, string message)
    {
        _officeAvailabilityMessage = message;
        SetOfficeConversionCapabilities(wordAvailable, excelAvailable);
    }

    public void SetOfficeConversionCapabilities(bool wordAvailable, bool excelAvailable)
    {
        _wordConversionAvailable = wordAvailable;
        _excelConversionAvailable = excelAvailable;
        UpdateConvertToPdfState();
    }

    /// <summary>
    /// The context changes only the Convert to PDF label and tooltip, and whether the command stays
    /// enabled during image conversion.
    /// </summary>
    public void SetConvertToPdfContext(ShellConvertToPdfContext context)
    {
        _convertToPdfContext = context;
        UpdateConvertToPdfState();
    }

    /// <summary>
    /// Reading stays available in every state; printing, page operations, saving and history need
    /// a trial or licence in force with no clock rollback or damaged local state.
    /// </summary>
    public void SetEntitlementStatus(ShellEntitlementStatus status)
    {
        _entitlementStatus = status;
        // Clock rollback and invalid local state override any state. Only TrialActive, Activated,
        // DTimeAuthorized and TesterActivated enable the operations; TrialExpired,
        // VerificationRequired, RevokedOrBlocked and NotInitialized leave only reading.
        _commercialOperationsEnabled = !status.ClockRollbackDetected && !status.LocalStateInvalid &&
            status.State is ShellEntitlementState.TrialActive or ShellEntitlementState.Activated
                or ShellEntitlementState.DTimeAuthorized or ShellEntitlementState.TesterActivated;
        // All four updates run because entitlement feeds CanPrint and CanSave, which every tool
        // and save button depends on.
        UpdateEntitlementDisplay();
        UpdatePrintState();
        UpdatePdfToolsState();
        UpdateSaveState();
    }

    /// <summary>
    /// Only the undo and redo commands read these flags, so a requery is enough to refresh their
    /// buttons.
    /// </summary>
    public void SetHistoryAvailability(bool canUndo, bool canRedo)
    {
        _canUndo = canUndo;
        _canRedo = canRedo;
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetDocumentSaveBusy(bool busy)
    {
        _saveInProgress = busy;
        UpdateSaveState();
    }

    /// <summary>
    /// The cancel button follows the busy flag, and UpdateConvertToPdfState disables Convert to PDF
    /// while image conversion runs outside a preview.
    /// </summary>
    public void SetImageConversionBusy(bool busy)
    {
        _imageConversionBusy = busy;
        _cancelImageButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateConvertToPdfState();
    }

    /// <summary>
    /// Office conversion only toggles its cancel button; UpdateConvertToPdfState does not disable
    /// Convert to PDF for it.
    /// </summary>
    public void SetOfficeConversionBusy(bool busy)
    {
        _officeConversionBusy = busy;
        _cancelOfficeButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateConvertToPdfState();
    }

    /// <summary>Adds a tab for a new document or refreshes the open one, and selects it.</summary>
    public void UpsertDocument(ShellDocument document)
    {
        // A new view gets its document data before its tab is added, so the title is already set
        // when the tab first appears, and the home screen is hidden once a tab exists.
        if (!_views.TryGetValue(document.Id, out var view))
        {
            // The view raises its requests through these callbacks. A close request carries the
            // view's own id, which need not be the active tab's.
            view = new DocumentView(
                document.Id,
                RequestPage,
                RequestThumbnail,
                request => SearchRequested?.Invoke(this, request),
                NotifyVisiblePageChanged,
                id => DocumentCloseRequested?.Invoke(this, new ShellCommandRequest(id)),
                _language);
            _views.Add(document.Id, view);
            view.UpdateDocument(document);
            _tabs.Items.Add(view.Tab);
            UpdateEmptyWorkspace();
        }
        else
        {
            view.UpdateDocument(document);
        }

        // Selecting the tab raises SelectionChanged only when the selection actually changes, so
        // the state updates below run in every case, including a refresh of the tab that is
        // already selected.
        _tabs.SelectedItem = view.Tab;

        UpdatePrintState();
        UpdatePdfToolsState();
        UpdateSaveState();
    }

    /// <summary>
    /// Ignores unknown ids. The tab is removed before the view is disposed, and the disposed view
    /// then ignores late render answers.
    /// </summary>
    public void RemoveDocument(DocumentId id)
    {
        if (!_views.Remove(id, out var view))
        {
            return;
        }

        _tabs.Items.Remove(view.Tab);
        view.Dispose();
        UpdateEmptyWorkspace();
        UpdatePrintState();
        UpdatePdfToolsState();
        UpdateSaveState();
    }

    /// <summary>
    /// The view defers its first layout and render request to Loaded priority.
    /// </summary>
    public void RequestInitialPages(DocumentId id)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.RequestInitialPages();
        }
    }

    /// <summary>
    /// PagePresented is raised only when the view accepts the page. Stale generations, other zooms,
    /// out-of-range indices and closed documents raise nothing.
    /// </summary>
    public void SetRenderedPage(ShellRenderedPage page)
    {
        if (_views.TryGetValue(page.DocumentId, out var view) && view.SetRenderedPage(page))
        {
            PagePresented?.Invoke(this, page);
        }
    }

    /// <summary>
    /// Each failure carries the generation it belongs to, so the view can ignore failures from
    /// superseded requests.
    /// </summary>
    public void SetPageFailure(DocumentId id, int pageIndex, long generation)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.SetPageFailure(pageIndex, generation);
        }
    }

    public void SetRenderedThumbnail(ShellRenderedThumbnail thumbnail)
    {
        if (_views.TryGetValue(thumbnail.DocumentId, out var view))
        {
            view.SetRenderedThumbnail(thumbnail);
        }
    }

    public void SetThumbnailFailure(DocumentId id, int pageIndex, long generation)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.SetThumbnailFailure(pageIndex, generation);
        }
    }

    /// <summary>
    /// Results carry the search generation; the view drops them once a newer search or a clear has
    /// started.
    /// </summary>
    public void SetSearchResults(DocumentId id, long generation, IReadOnlyList<ShellSearchResult> results,
        string? error = null)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.SetSearchResults(generation, results, error);
        }
    }

    /// <summary>
    /// Moves the view to a new search generation, so results still in flight are dropped.
    /// </summary>
    public void CancelSearch(DocumentId id)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.CancelSearchExternal();
        }
    }

    public void SetBookmarks(DocumentId id, IReadOnlyList<ShellBookmark> bookmarks, string? error = null)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.SetBookmarks(bookmarks, error);
        }
    }

    /// <summary>
    /// Save is refreshed after any view's flag changes, because CanSave reads only the active view.
    /// </summary>
    public void SetDocumentDirtyState(DocumentId id, bool isDirty)
    {
        if (_views.TryGetValue(id, out var view))
        {
            view.SetDirtyState(isDirty);
            UpdateSaveState();
        }
    }

    /// <summary>
    /// Yes maps to Save and No to Discard; Cancel, or closing the box with its window button, gives
    /// Cancel.
    /// </summary>
    public ShellDirtyCloseDecision PromptForDirtyClose(string documentName) =>
        MessageBox.Show(this,
            T($"“{documentName}”有未保存的更改。关闭前是否保存？",
                $"\"{documentName}\" has unsaved changes. Save before closing?"),
            T("关闭文档", "Close document"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning) switch
        {
            MessageBoxResult.Yes => ShellDirtyCloseDecision.Save,
            MessageBoxResult.No => ShellDirtyCloseDecision.Discard,
            _ => ShellDirtyCloseDecision.Cancel,
        };

    /// <summary>Returns the images in the order the user confirmed, or null when cancelled.</summary>
    public IReadOnlyList<string>? PromptForImageOrder(IReadOnlyList<string> imagePaths)
    {
        // The dialog works on an ImagePreviewOrderModel, and the paths are copied out of it only
        // when the dialog confirms.
        var dialog = new ImageOrderWindow(new ImagePreviewOrderModel(imagePaths), _language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Model.Paths.ToArray() : null;
    }

    public string? PromptForOfficePassword(string fileName, bool wrongPassword)
    {
        // The wrongPassword flag goes to the dialog unchanged; the password comes back only on a
        // true result, and null otherwise.
        var dialog = new OfficePasswordWindow(fileName, wrongPassword, _language) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Password : null;
    }

    /// <summary>
    /// Every user-facing string is written as a simplified Chinese and English pair, and
    /// ShellLocalization.Text chooses one for the current language.
    /// </summary>
    private string T(string simplifiedChinese, string english) =>
        ShellLocalization.Text(_language, simplifiedChinese, english);

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush.
    /// </summary>
    private System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)FindResource(key);

    /// <summary>
    /// Builds the top bar: brand mark and name on the left, and on the right the entitlement text
    /// with Purchase, Activate and Settings. Captions come later from ApplyLanguage and
    /// visibilities from UpdateEntitlementDisplay.
    /// </summary>
    private Border BuildIdentityBar()
    {
        _brandImage.Width = 22;
        _brandImage.Height = 22;
        _brandImage.Margin = new Thickness(0, 0, 8, 0);
        // The app sets the window icon after construction, so the brand mark is taken from it once
        // the window is shown.
        Loaded += (_, _) => _brandImage.Source ??= Icon;
        var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(_brandImage);
        brand.Children.Add(new TextBlock { Text = "LandeNo PDF Master", FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Brush("Text"), VerticalAlignment = VerticalAlignment.Center });
        _entitlementText.Foreground = Brush("Muted");
        _entitlementText.VerticalAlignment = VerticalAlignment.Center;
        _entitlementText.Margin = new Thickness(0, 0, 12, 0);
        // The three account buttons share padding, spacing and minimum height.
        foreach (var button in new[] { _purchaseButton, _activateButton, _settingsButton })
        {
            button.Padding = new Thickness(12, 4, 12, 4);
            button.Margin = new Thickness(4, 0, 0, 0);
            button.MinHeight = 28;
        }

        _purchaseButton.Background = Brush("BrandOrange");
        _purchaseButton.Foreground = System.Windows.Media.Brushes.White;
        _purchaseButton.Click += (_, _) => PurchaseRequested?.Invoke(this, EventArgs.Empty);
        _activateButton.Click += (_, _) => ActivationRequested?.Invoke(this, EventArgs.Empty);
        _settingsButton.Click += (_, _) => OpenPreferences();
        // The account panel is docked right before the brand panel is added, so the brand panel
        // takes the remaining width on the left.
        var account = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        account.Children.Add(_entitlementText);
        account.Children.Add(_purchaseButton);
        account.Children.Add(_activateButton);
        account.Children.Add(_settingsButton);
        var layout = new DockPanel { Margin = new Thickness(14, 8, 14, 8) };
        DockPanel.SetDock(account, System.Windows.Controls.Dock.Right);
        layout.Children.Add(account);
        layout.Children.Add(brand);
        _identityBar.Background = Brush("Surface");
        _identityBar.BorderBrush = Brush("Border");
        _identityBar.BorderThickness = new Thickness(0, 0, 0, 1);
        _identityBar.Child = layout;
        return _identityBar;
    }

    /// <summary>
    /// Opens the preferences dialog with the current values. Uninstall takes priority over any
    /// change, and PreferencesChanged is raised only when the dialog returns preferences that
    /// compare unequal to the values it was given.
    /// </summary>
    private void OpenPreferences()
    {
        var current = new ShellPreferences(_language, _appearance, _recentEnabled);
        var dialog = new PreferencesWindow(current, _productVersion, _language) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (dialog.UninstallChosen)
        {
            UninstallRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (dialog.SelectedPreferences is { } selected && selected != current)
        {
            PreferencesChanged?.Invoke(this, selected);
        }
    }

    /// <summary>
    /// Builds a button with text, icon, tooltip and click handler; a primary button also gets the
    /// brand background and white text.
    /// </summary>
    private Button CommandButton(string text, string iconPath, string toolTip, RoutedEventHandler handler, bool primary)
    {
        var button = new Button { Content = text };
        DecorateCommandButton(button, iconPath, toolTip, handler);
        if (primary)
        {
            button.Background = Brush("BrandOrange");
            button.Foreground = System.Windows.Media.Brushes.White;
        }

        return button;
    }

    /// <summary>
    /// A command-bound button gets no click handler; its command decides when it runs and whether
    /// it is enabled.
    /// </summary>
    private Button CommandButton(string text, string iconPath, string toolTip, ICommand command)
    {
        var button = new Button { Content = text, Command = command };
        DecorateCommandButton(button, iconPath, toolTip, null);
        return button;
    }

    /// <summary>Puts an icon before the button's text; the handler is optional for buttons wired already.</summary>
    private void DecorateCommandButton(Button button, string iconPath, string toolTip, RoutedEventHandler? handler)
    {
        // The icon geometry is parsed from path markup and scaled uniformly into 18 × 18.
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(iconPath),
            StrokeThickness = 1.4,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The icon follows the button's foreground, so primary and disabled buttons tint it too.
        icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding(nameof(Control.Foreground)) { Source = button });
        // The label takes the button's current text. A button with no string content, like
        // _recentButton here, gets an empty label until SetCommandText fills it.
        var label = new TextBlock { Text = button.Content as string ?? string.Empty, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(label);
        button.Content = content;
        button.Padding = new Thickness(9, 5, 10, 5);
        button.Margin = new Thickness(2, 0, 2, 0);
        button.MinHeight = 34;
        button.ToolTip = toolTip;
        // Disabled buttons still show their tooltip, so a tool can be explained while CanPrint is
        // false.
        ToolTipService.SetShowOnDisabled(button, true);
        AutomationProperties.SetName(button, label.Text);
        if (handler is not null)
        {
            button.Click += handler;
        }
    }

    /// <summary>
    /// On a decorated button only the label inside the icon-and-text panel is replaced, so the icon
    /// survives relabelling. On any other button the whole content becomes the text, and a null
    /// tooltip leaves the current one.
    /// </summary>
    private static void SetCommandText(Button button, string text, string? toolTip = null)
    {
        if (button.Content is StackPanel { Children.Count: 2 } content && content.Children[1] is TextBlock label)
        {
            label.Text = text;
        }
        else
        {
            button.Content = text;
        }

        if (toolTip is not null)
        {
            button.ToolTip = toolTip;
        }

        AutomationProperties.SetName(button, text);
    }

    private Border CommandSeparator() =>
        new() { Width = 1, Margin = new Thickness(4, 4, 4, 4), Background = Brush("Border") };

    /// <summary>
    /// Each home button is appended to _homeButtons, so the order of HomeButton calls fixes the
    /// indices used elsewhere.
    /// </summary>
    private Button HomeButton(string text, RoutedEventHandler handler, bool primary)
    {
        var button = new Button { Content = text, Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(6), MinWidth = 128 };
        if (primary)
        {
            button.Background = Brush("BrandOrange");
            button.Foreground = System.Windows.Media.Brushes.White;
        }

        button.Click += handler;
        _homeButtons.Add(button);
        return button;
    }

    /// <summary>Lists the recent files, then the clear and the remember-recent-files commands.</summary>
    private void RebuildRecentMenu()
    {
        _recentMenu.Items.Clear();
        // With no tabs open, the home screen's Recent button is the one on view, so the menu opens
        // under it; otherwise it opens under the command bar button.
        _recentMenu.PlacementTarget = _tabs.Items.Count == 0 && _homeButtons.Count > 2 ? _homeButtons[2] : _recentButton;
        _recentMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Files are listed only when recording is on and the list is not empty; otherwise a single
        // disabled item says which case applies. Each item shows the file name and keeps the full
        // path for its tooltip and its click.
        if (_recentEnabled && _recentPaths.Count > 0)
        {
            foreach (var path in _recentPaths)
            {
                var item = new MenuItem { Header = new TextBlock { Text = Path.GetFileName(path) }, ToolTip = path };
                item.Click += (_, _) => RecentFileOpenRequested?.Invoke(this, new ShellRecentFileRequest(path));
                _recentMenu.Items.Add(item);
            }
        }
        else
        {
            _recentMenu.Items.Add(new MenuItem
            {
                Header = _recentEnabled ? T("暂无最近文件", "No recent files") : T("最近文件记录已关闭", "Recent files are turned off"),
                IsEnabled = false,
            });
        }

        _recentMenu.Items.Add(new Separator());
        // Clear is enabled whenever paths exist, even while recording is off.
        var clear = new MenuItem { Header = T("清除最近文件", "Clear recent files"), IsEnabled = _recentPaths.Count > 0 };
        clear.Click += (_, _) => RecentFilesClearRequested?.Invoke(this, EventArgs.Empty);
        _recentMenu.Items.Add(clear);
        // The checkbox asks the host for the opposite of the stored flag; _recentEnabled itself
        // changes only when the host answers through SetRecentFiles or SetPreferences.
        var remember = new MenuItem { Header = T("记录最近文件", "Remember recent files"), IsCheckable = true, IsChecked = _recentEnabled };
        remember.Click += (_, _) => RecentFilesEnabledChanged?.Invoke(this, !_recentEnabled);
        _recentMenu.Items.Add(remember);
    }

    /// <summary>
    /// Exactly one of the home screen and the tab control is visible, decided by whether any tab
    /// exists.
    /// </summary>
    private void UpdateEmptyWorkspace()
    {
        var empty = _tabs.Items.Count == 0;
        _emptyWorkspace.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        _tabs.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Relabels every control in the chosen language and also sets the fixed fonts, margins and
    /// alignments of the home screen and drop overlay. Each open view is relabelled, and the
    /// convert state and entitlement text are recomputed because they hold localized text too.
    /// </summary>
    private void ApplyLanguage()
    {
        AutomationProperties.SetName(_pdfReadingCommandGroup, T("PDF 阅读", "PDF reading"));
        AutomationProperties.SetName(_pdfToolsCommandGroup, T("PDF 处理", "PDF tools"));
        AutomationProperties.SetName(_convertCommandGroup, T("转换为 PDF", "Convert to PDF"));
        SetCommandText(_openButton, T("打开文件", "Open"), T("打开支持的文件", "Open a supported file"));
        SetCommandText(_recentButton, T("最近文件", "Recent"), T("最近文件", "Recent files"));
        SetCommandText(_printButton, T("打印", "Print"), T("打印当前 PDF", "Print the current PDF"));
        SetCommandText(_undoButton, T("撤销", "Undo"), T("撤销上一步 (Ctrl+Z)", "Undo the last step (Ctrl+Z)"));
        SetCommandText(_redoButton, T("恢复", "Redo"), T("恢复已撤销操作 (Ctrl+Y)", "Redo the undone step (Ctrl+Y)"));
        SetCommandText(_saveButton, T("保存", "Save"), T("保存当前更改 (Ctrl+S)", "Save the current changes (Ctrl+S)"));
        SetCommandText(_saveAsButton, T("另存为", "Save As"), T("将当前 PDF 另存为新文件", "Save the current PDF as a new file"));
        SetCommandText(_deletePagesButton, T("删除页面", "Delete Pages"), T("删除选中的页面", "Delete the selected pages"));
        SetCommandText(_extractPagesButton, T("提取页面", "Extract Pages"), T("将选中的页面提取为新 PDF", "Extract the selected pages to a new PDF"));
        SetCommandText(_splitPdfButton, T("分割 PDF", "Split PDF"), T("将当前 PDF 分割为多个文件", "Split the current PDF into several files"));
        SetCommandText(_rotateLeftButton, T("向左旋转", "Rotate Left"), T("将选中的页面向左旋转 90°", "Rotate the selected pages 90° left"));
        SetCommandText(_rotateRightButton, T("向右旋转", "Rotate Right"), T("将选中的页面向右旋转 90°", "Rotate the selected pages 90° right"));
        SetCommandText(_cancelOfficeButton, T("取消 Office 转换", "Cancel Office Conversion"));
        SetCommandText(_cancelImageButton, T("取消图片转换", "Cancel Image Conversion"));
        _settingsButton.Content = T("设置", "Settings");
        _activateButton.Content = T("激活", "Activate");
        _purchaseButton.Content = T("购买", "Purchase");
        _emptyTitle.Text = T("打开或拖入文件开始", "Open or drop a file to begin");
        _emptyTitle.FontSize = 22;
        _emptyTitle.Foreground = Brush("Text");
        _emptyTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _emptySubtitle.Text = T("支持 PDF、Word、Excel 和图片文件", "PDF, Word, Excel and image files are supported");
        _emptySubtitle.Margin = new Thickness(0, 6, 0, 18);
        _emptySubtitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // Only home buttons 0 and 2 are set here; button 1, Convert to PDF, gets its text from
        // UpdateConvertToPdfState, which is called below.
        if (_homeButtons.Count > 2)
        {
            _homeButtons[0].Content = T("打开文件", "Open");
            _homeButtons[2].Content = T("最近文件", "Recent");
        }

        _dropOverlayText.FontSize = 18;
        _dropOverlayText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _dropOverlayText.VerticalAlignment = VerticalAlignment.Center;
        _dropOverlay.BorderThickness = new Thickness(3);
        _dropOverlay.Visibility = Visibility.Collapsed;
        foreach (var view in _views.Values)
        {
            view.ApplyLanguage(_language);
        }

        ApplyDocumentTabNavigationLanguage();
        UpdateConvertToPdfState();
        UpdateEntitlementDisplay();
    }

    /// <summary>
    /// In a Word or Excel preview the command saves the preview as PDF and stays enabled even
    /// during image conversion. Otherwise it converts source files and is disabled while image
    /// conversion is busy. The home button copies the label, tooltip and enabled state.
    /// </summary>
    private void UpdateConvertToPdfState()
    {
        var preview = _convertToPdfContext is ShellConvertToPdfContext.WordPreview or ShellConvertToPdfContext.ExcelPreview;
        var label = preview ? T("保存为 PDF", "Save as PDF") : T("转换为 PDF", "Convert to PDF");
        var toolTip = preview
            ? T("将当前预览保存为 PDF", "Save the current preview as a PDF")
            : T("选择源文件并转换为 PDF", "Choose source files and convert them to PDF");
        // The availability message is appended on a new line only when both conversions are
        // unavailable and a message was given.
        if (!_wordConversionAvailable && !_excelConversionAvailable && _officeAvailabilityMessage.Length > 0)
        {
            toolTip += Environment.NewLine + _officeAvailabilityMessage;
        }

        SetCommandText(_convertToPdfButton, label, toolTip);
        _convertToPdfHomeButton.Content = label;
        _convertToPdfHomeButton.ToolTip = toolTip;
        _convertToPdfButton.IsEnabled = !_imageConversionBusy || preview;
        _convertToPdfHomeButton.IsEnabled = _convertToPdfButton.IsEnabled;
    }

    /// <summary>
    /// Clock rollback is checked first, then invalid local state, then the state itself, so a
    /// licensed state with a rollback still shows the clock message. Purchase and Activate hide
    /// only for the licensed states, and a running trial keeps them. TrialActive with 7 days left
    /// shows "Trial: 7 days left" in English.
    /// </summary>
    private void UpdateEntitlementDisplay()
    {
        var status = _entitlementStatus;
        var licensed = status.State is ShellEntitlementState.Activated or ShellEntitlementState.DTimeAuthorized
            or ShellEntitlementState.TesterActivated;
        _entitlementText.Text = status switch
        {
            { ClockRollbackDetected: true } => T("系统时间异常，请校准后重试", "System clock changed; correct it and retry"),
            { LocalStateInvalid: true } => T("本地授权状态无效", "Local licence state is invalid"),
            { State: ShellEntitlementState.TrialActive } => T($"试用剩余 {status.RemainingDays} 天", $"Trial: {status.RemainingDays} days left"),
            { State: ShellEntitlementState.TrialExpired } => T("试用期已结束", "Trial expired"),
            { State: ShellEntitlementState.Activated or ShellEntitlementState.DTimeAuthorized } => T("已激活", "Activated"),
            { State: ShellEntitlementState.TesterActivated } => T("测试授权已激活", "Tester licence active"),
            { State: ShellEntitlementState.VerificationRequired } => T("需要联网验证授权", "Connect to verify the licence"),
            { State: ShellEntitlementState.RevokedOrBlocked } => T("授权不可用", "Licence unavailable"),
            _ => T("试用尚未初始化", "Trial not initialized"),
        };
        _purchaseButton.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _activateButton.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The print button's state is set directly, and the requery refreshes the Print command behind
    /// Ctrl+P.
    /// </summary>
    private void UpdatePrintState()
    {
        _printButton.IsEnabled = CanPrint;
        CommandManager.InvalidateRequerySuggested();
    }

    private void UpdatePdfToolsState()
    {
        var enabled = CanPrint;
        foreach (var button in new[] { _deletePagesButton, _extractPagesButton, _splitPdfButton, _rotateLeftButton, _rotateRightButton })
        {
            button.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Save As needs what printing needs plus no running save. Save's own state comes from its
    /// command's CanExecute after the requery.
    /// </summary>
    private void UpdateSaveState()
    {
        _saveAsButton.IsEnabled = CanPrint && !_saveInProgress;
        CommandManager.InvalidateRequerySuggested();
    }

    private void RequestSaveAs()
    {
        if (CanPrint && !_saveInProgress)
        {
            SaveAsRequested?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
        }
    }

    /// <summary>
    /// Owns one document's tab: a header with title and close button, a toolbar for page navigation
    /// and zoom, a side panel with thumbnails, bookmarks and search, and a continuous page
    /// viewport. Pages and thumbnails get visuals only for a window around what is visible and are
    /// filled in later through the request callbacks. Each answer is checked against a generation,
    /// so late answers after a zoom, revision change or scroll are dropped.
    /// </summary>
    private sealed class DocumentView : IDisposable
    {
        /// <summary>
        /// At most five page visuals exist at once, with one page preloaded around the view. Each
        /// thumbnail row is 206 pixels tall, so row n starts at n × 206.
        /// </summary>
        private const int PreloadPages = 1; private const int MaximumRealizedPages = 5; private const double ThumbnailItemHeight = 206;
        /// <summary>
        /// Callbacks into the window plus the header, toolbar and side-panel controls. The zoom
        /// controller holds the zoom state that every page request and cached bitmap is tagged
        /// with.
        /// </summary>
        private readonly DocumentId _documentId; private readonly Action<ShellPageRequest> _requestPage; private readonly Action<ShellThumbnailRequest> _requestThumbnail; private readonly Action<ShellSearchRequest> _requestSearch; private readonly Action<ShellVisiblePageChanged> _visiblePageChanged; private readonly TextBlock _tabTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 230, TextTrimming = TextTrimming.CharacterEllipsis }; private readonly ReaderZoomController _zoom = new(); private readonly Button _previous; private readonly Button _next; private readonly TextBox _pageInput = new TextBox { Width = 64, Margin = new Thickness(8,3,3,3), VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, MinHeight = 30 }; private readonly Button _go; private readonly Button _zoomOut; private readonly Button _zoomIn; private readonly Button _fitPage; private readonly Button _fitWidth; private readonly Button _actualSize; private readonly Button _defaultZoom; private readonly TextBlock _pageTotal; private readonly TextBlock _zoomDisplay; private readonly TextBlock _metadata = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(88,97,109)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin=new Thickness(12,0,0,0) }; private readonly TextBlock _pageLabel = new TextBlock{Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center}; private readonly Button _closeButton; private readonly TabItem _pagesTab = new TabItem(); private readonly TabItem _bookmarksTab = new TabItem(); private readonly TabItem _searchTab = new TabItem(); private readonly Canvas _pageCanvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(221,225,229)) }; private readonly Grid _pageHost = new Grid { Background = new SolidColorBrush(Color.FromRgb(221,225,229)) };
        private readonly ScrollViewer _viewport; private readonly Canvas _thumbnailCanvas = new Canvas { Background=new SolidColorBrush(Color.FromRgb(243,244,245)),Width=208};
        /// <summary>
        /// Search state: every search, clear and external cancel increments _searchGeneration, and
        /// _selectedSearchResult is the index that Previous and Next move from, -1 when there are
        /// no results.
        /// </summary>
        private readonly ScrollViewer _thumbnailViewport; private readonly TreeView _bookmarkTree = new TreeView(); private readonly TextBlock _bookmarkStatus = new TextBlock { Text = "正在读取书签…", Margin = new Thickness(8), Foreground = Brushes.DimGray }; private readonly TextBox _searchInput = new TextBox { Margin=new Thickness(6),MinHeight=28}; private readonly Button _searchButton; private readonly Button _searchPrevious; private readonly Button _searchNext; private readonly Button _searchClear; private readonly TextBlock _searchStatus = new TextBlock { Text="输入关键词开始搜索",Margin=new Thickness(8),TextWrapping=TextWrapping.Wrap}; private readonly ListBox _searchResults = new ListBox { Margin=new Thickness(6)}; private readonly List<ShellSearchResult> _searchResultItems = new(); private long _searchGeneration; private int _selectedSearchResult = -1;
        /// <summary>
        /// The page window is reflowed only after scrolling has paused for 90 ms or resizing for
        /// 180 ms, so dragging or resizing does not request pages at every step.
        /// </summary>
        private readonly DispatcherTimer _scrollDebounce = new() { Interval=TimeSpan.FromMilliseconds(90) }; private readonly DispatcherTimer _resizeDebounce = new() { Interval=TimeSpan.FromMilliseconds(180) };
        /// <summary>
        /// Page sizes and rendered bitmaps are keyed by page index; _realizedPages holds the
        /// visuals now on the canvas and _pendingPages the indices already requested in this render
        /// generation.
        /// </summary>
        private readonly DispatcherTimer _thumbnailScrollDebounce = new() { Interval = TimeSpan.FromMilliseconds(80) }; private readonly Dictionary<int,PdfPageSize> _pageSizes = new(); private readonly Dictionary<int,RenderedPageCache> _renderedPages = new(); private readonly Dictionary<int,PageVisual> _realizedPages = new(); private readonly HashSet<int> _pendingPages = new(); private readonly ReaderRenderGenerationTracker _renderGeneration = new();
        /// <summary>
        /// Thumbnail bitmaps are kept only for the current thumbnail window. The selection is
        /// sorted, so SelectedPageIndices comes out in ascending page order. _documentRevision
        /// starts at -1, so the first UpdateDocument counts as a revision change unless that
        /// revision is also -1.
        /// </summary>
        private readonly Dictionary<int,BitmapSource> _thumbnailCache = new(); private readonly Dictionary<int,ThumbnailVisual> _realizedThumbnails = new(); private readonly HashSet<int> _pendingThumbnails = new(); private readonly SortedSet<int> _selectedPageIndices = new(); private HashSet<int> _thumbnailWindow = new(); private ContinuousPageLayout? _layout; private int _pageCount=0; private long _documentRevision=-1; private int _currentPageIndex=0; private int? _selectionAnchor; private bool _loaded; private bool _suppressScrollTracking; private int? _pendingExplicitTopAlignmentPageIndex; private double _effectiveZoomPercent = 100; private long _thumbnailGeneration; private string _documentTitle = string.Empty; private ShellLanguage _language; public bool IsDirty { get; private set; } private bool _disposed;
        /// <summary>
        /// The constructor only builds controls and wires handlers; nothing is requested until the
        /// window calls UpdateDocument, RequestInitialPages or Activate.
        /// </summary>
        public DocumentView(DocumentId documentId, Action<ShellPageRequest> requestPage, Action<ShellThumbnailRequest> requestThumbnail, Action<ShellSearchRequest> requestSearch, Action<ShellVisiblePageChanged> visiblePageChanged, Action<DocumentId> closeRequested, ShellLanguage language) { _documentId=documentId;_requestPage=requestPage;_requestThumbnail=requestThumbnail;_requestSearch=requestSearch;_visiblePageChanged=visiblePageChanged;
            // The Tag carries the document id, which is how ActiveDocumentId finds the document of
            // the selected tab.
            Tab = new TabItem { Tag = documentId, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            _closeButton = new Button { Content = "×", ToolTip = "关闭文档", Margin = new Thickness(9, 0, 0, 0), MinWidth = 28, MinHeight = 28, Padding = new Thickness(5, 0, 5, 0), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Focusable = false, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Each close button gets an automation id built from its document id, so automation
            // can tell the close buttons of several tabs apart.
            AutomationProperties.SetAutomationId(_closeButton, $"DocumentClose-{documentId.Value:N}");
            AutomationProperties.SetName(_closeButton, "关闭文档");
            // The header TabItem can swallow mouse input for tab selection, so the release is
            // caught in the tunnelling phase with handledEventsToo. Only a left release counts, and
            // the source must lie inside the close button, so a click elsewhere on the header only
            // selects the tab. Marking it
            // handled keeps the button's own release handling from also acting on it.
            _closeButton.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, mouse) => { if (mouse.ChangedButton == MouseButton.Left && IsDescendantOf(mouse.OriginalSource as DependencyObject, _closeButton)) { closeRequested(_documentId); mouse.Handled = true; } }), handledEventsToo: true);
            // Click still reaches closeRequested when it is raised without a mouse release, as
            // RequestCloseForTest does.
            _closeButton.Click += (_, _) => closeRequested(_documentId);
            var header = new Grid { MinWidth = 118, Background = Brushes.Transparent }; header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); _tabTitle.VerticalAlignment = VerticalAlignment.Center; _tabTitle.TextTrimming = TextTrimming.CharacterEllipsis; _tabTitle.MaxWidth = 220; header.Children.Add(_tabTitle); Grid.SetColumn(_closeButton, 1); Panel.SetZIndex(_closeButton, 2); header.Children.Add(_closeButton); Tab.Header = header;
            // Double-clicking the tab toggles the window between maximized and normal;
            // handledEventsToo keeps this working after the tab's own mouse handling.
            Tab.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, _) => ToggleFullWindow()), handledEventsToo: true);
            // ApplyLanguage replaces these texts at the end of the constructor; the 100% caption
            // is the only one it leaves alone.
            _previous = NavButton("上一页"); _next = NavButton("下一页"); _go = NavButton("跳转"); _zoomOut = NavButton("缩小"); _zoomIn = NavButton("放大"); _fitPage = NavButton("适合页面"); _fitWidth = NavButton("适合宽度"); _actualSize = NavButton("100%"); _defaultZoom = NavButton("默认");
            _pageTotal = InlineText(); _zoomDisplay = InlineText();
            // Previous and Next past either end do nothing, because NavigateTo ignores indices
            // outside the document. Zoom in and out start from the effective percent of the last
            // rendered current page, which can differ from the requested zoom when rendering was
            // limited.
            _previous.Click += (_, _) => NavigateTo(_currentPageIndex - 1);_next.Click += (_, _) => NavigateTo(_currentPageIndex + 1);_go.Click += (_, _) => NavigateFromInput();_pageInput.KeyDown += (_, key) => { if (key.Key==Key.Enter) NavigateFromInput(); };_zoomOut.Click += (_, _) => ApplyZoom(() => _zoom.ZoomOut(_effectiveZoomPercent));_zoomIn.Click += (_, _) => ApplyZoom(() => _zoom.ZoomIn(_effectiveZoomPercent));_fitPage.Click += (_, _) => ApplyZoom(_zoom.SetFitPage);_fitWidth.Click += (_, _) => ApplyZoom(_zoom.SetFitWidth);_actualSize.Click += (_, _) => ApplyZoom(_zoom.SetActualSize);_defaultZoom.Click += (_, _) => ApplyZoom(_zoom.ResetDefault);
            var toolbar = new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(14,8,14,8),VerticalAlignment=VerticalAlignment.Center};toolbar.Children.Add(_previous);toolbar.Children.Add(_next);_pageLabel.Text="页码";toolbar.Children.Add(_pageLabel);toolbar.Children.Add(_pageInput);toolbar.Children.Add(_go);toolbar.Children.Add(_pageTotal);toolbar.Children.Add(new Border{Width=1,Height=24,Background=new SolidColorBrush(Color.FromRgb(215,220,224)),Margin=new Thickness(10,4,10,4)});toolbar.Children.Add(_zoomOut);toolbar.Children.Add(_zoomIn);toolbar.Children.Add(_fitPage);toolbar.Children.Add(_fitWidth);toolbar.Children.Add(_actualSize);toolbar.Children.Add(_defaultZoom);toolbar.Children.Add(_zoomDisplay);toolbar.Children.Add(_metadata);_pageHost.Children.Add(_pageCanvas);
            // CanContentScroll is off, so offsets are in pixels and line up with the page tops of
            // the layout.
            _viewport=new ScrollViewer{Content=_pageHost,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=new SolidColorBrush(Color.FromRgb(221,225,229)),Margin=new Thickness(0,0,0,0),CanContentScroll=false,PanningMode=PanningMode.Both};
            // The Loaded flag allows the first layout. After 90 ms without scrolling, the page
            // window is reflowed unless code caused the scroll or the tab is hidden; a resize
            // always reflows after 180 ms.
            _viewport.ScrollChanged += (_,_)=>OnScrollChanged();_viewport.SizeChanged += (_,_)=>OnViewportSizeChanged();_viewport.Loaded+=(_,_)=>{_loaded=true;OnViewportSizeChanged();};_scrollDebounce.Tick+=(_,_)=>{_scrollDebounce.Stop();if(!_suppressScrollTracking&&_viewport.IsVisible)ReflowContinuousPages();};_resizeDebounce.Tick+=(_,_)=>{_resizeDebounce.Stop();ReflowContinuousPages();};
            _thumbnailViewport = new ScrollViewer { Content = _thumbnailCanvas, Width = 216, Margin = new Thickness(0), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, CanContentScroll = false, Background = _thumbnailCanvas.Background };
            // Each scroll restarts the timer, so thumbnails are requested only after the list
            // stops moving.
            _thumbnailViewport.ScrollChanged += (_, _) => { _thumbnailScrollDebounce.Stop(); _thumbnailScrollDebounce.Start(); };
            // Only the thumbnail window around the current page is refreshed after scrolling
            // pauses for 80 ms. Passing revealPage:false keeps this path from scrolling the list
            // back to the current page.
            _thumbnailScrollDebounce.Tick += (_, _) => { _thumbnailScrollDebounce.Stop(); if (_thumbnailViewport.IsVisible) ShowThumbnailPage(_currentPageIndex, revealPage:false); };
            _searchButton=NavButton("搜索");_searchPrevious=NavButton("上一结果");_searchNext=NavButton("下一结果");_searchClear=NavButton("清空");
            // Enter in the search box starts a search like the button does. Picking a result jumps
            // to its page, and the index check ignores the -1 selection left when the list is
            // cleared.
            _searchButton.Click += (_,_)=>StartSearch();_searchInput.KeyDown += (_,key)=>{if(key.Key==Key.Enter)StartSearch();};_searchPrevious.Click += (_,_)=>MoveSearchResult(-1);_searchNext.Click += (_,_)=>MoveSearchResult(1);_searchClear.Click += (_,_)=>ClearSearch();_searchResults.SelectionChanged += (_,_)=>{if(_searchResults.SelectedIndex>=0&&_searchResults.SelectedIndex<_searchResultItems.Count)NavigateTo(_searchResultItems[_searchResults.SelectedIndex].PageIndex);};
            // Bookmarks with a page index navigate. A bookmark that is not a document-page link
            // only reports in the status line that its kind is not supported.
            _bookmarkTree.SelectedItemChanged += (_, _) => { if (_bookmarkTree.SelectedItem is BookmarkTreeItem bookmark && bookmark.Bookmark.PageIndex is int pageIndex) NavigateTo(pageIndex); else if (_bookmarkTree.SelectedItem is BookmarkTreeItem unavailable && unavailable.Bookmark.ActionKind != BookmarkActionKind.DocumentPage) _bookmarkStatus.Text = T($"当前版本不支持{BookmarkStatusReason(unavailable.Bookmark.ActionKind)}书签", $"{BookmarkStatusReason(unavailable.Bookmark.ActionKind)} bookmarks are not supported in this version"); };
            // Side-panel tabs, in order: Pages, which holds the thumbnails, then Bookmarks and
            // Search.
            var navigationTabs = new TabControl { Width = 224, Margin = new Thickness(0), BorderThickness=new Thickness(0,0,1,0) };
            _pagesTab.Content = _thumbnailViewport; navigationTabs.Items.Add(_pagesTab);
            var bookmarks = new DockPanel(); DockPanel.SetDock(_bookmarkStatus, Dock.Top); bookmarks.Children.Add(_bookmarkStatus); bookmarks.Children.Add(_bookmarkTree); _bookmarksTab.Content = bookmarks; navigationTabs.Items.Add(_bookmarksTab);
            var search = new DockPanel(); var searchControls = new StackPanel(); searchControls.Children.Add(_searchInput); var searchButtons = new WrapPanel(); searchButtons.Children.Add(_searchButton); searchButtons.Children.Add(_searchPrevious); searchButtons.Children.Add(_searchNext); searchButtons.Children.Add(_searchClear); searchControls.Children.Add(searchButtons); searchControls.Children.Add(_searchStatus); DockPanel.SetDock(searchControls, Dock.Top); search.Children.Add(searchControls); search.Children.Add(_searchResults); _searchTab.Content = search; navigationTabs.Items.Add(_searchTab);
            // Two rows and two columns: the toolbar spans the top row, the side panel sits bottom
            // left and the page viewport fills the rest.
            var viewerLayout = new Grid(); viewerLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); viewerLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); viewerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); viewerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); viewerLayout.Children.Add(toolbar);Grid.SetColumnSpan(toolbar,2);viewerLayout.Children.Add(navigationTabs);Grid.SetRow(navigationTabs,1);viewerLayout.Children.Add(_viewport);Grid.SetRow(_viewport,1);Grid.SetColumn(_viewport,1);
            Tab.Content = new Border { Margin=new Thickness(12,0,12,12),Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(215,220,224)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Child=viewerLayout};
            ApplyLanguage(language);
        }
        public TabItem Tab { get; }
        /// <summary>
        /// Copies the sorted selection, so callers get ascending indices that do not change when
        /// the selection does.
        /// </summary>
        public IReadOnlyList<int> SelectedPageIndices => _selectedPageIndices.ToArray();
        internal string CurrentPageMetadataForTest => _metadata.Text;
        internal void RequestCloseForTest() => _closeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        /// <summary>
        /// Hit-tests the centre of the close button inside the tab. Only if that point really lands
        /// on the button does it raise a left PreviewMouseUp there, so the close goes through the
        /// same handler as a real click.
        /// </summary>
        internal bool RequestCloseThroughVisibleHitTestForTest()
        {
            Tab.UpdateLayout();
            if (!_closeButton.IsVisible || _closeButton.ActualWidth <= 0 || _closeButton.ActualHeight <= 0)
                return false;
            var point = _closeButton.TranslatePoint(new Point(_closeButton.ActualWidth / 2, _closeButton.ActualHeight / 2), Tab);
            var target = Tab.InputHitTest(point);
            if (target is not DependencyObject targetObject || !IsDescendantOf(targetObject, _closeButton))
                return false;
            if (target is not UIElement element)
                return false;
            element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = Mouse.PreviewMouseUpEvent,
                Source = target
            });
            return true;
        }

        /// <summary>
        /// Hit-tests the title the same way and raises MouseDoubleClick on the tab, which reaches
        /// the handler registered with handledEventsToo.
        /// </summary>
        internal bool RequestCloseThroughHeaderDoubleClickForTest()
        {
            Tab.UpdateLayout();
            if (!_tabTitle.IsVisible || _tabTitle.ActualWidth <= 0 || _tabTitle.ActualHeight <= 0)
            {
                return false;
            }

            var point = _tabTitle.TranslatePoint(
                new Point(_tabTitle.ActualWidth / 2, _tabTitle.ActualHeight / 2),
                Tab);
            var inputTarget = Tab.InputHitTest(point);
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

        /// <summary>
        /// Walks visual parents up from the candidate; a null candidate, or reaching the root
        /// without meeting the ancestor, gives false.
        /// </summary>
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

        /// <summary>
        /// Stores the language and relabels the toolbar and side panel. The search and bookmark
        /// statuses are reset only when their lists are empty, so a displayed count stays until the
        /// next result. Realized page and thumbnail visuals relabel themselves.
        /// </summary>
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

        /// <summary>
        /// Compares the new document with what the view showed. A viewport anchor is kept only for
        /// a new revision with the same page count and current page, so the reflow keeps the
        /// reader's place; a changed page count or a page jump starts from the current page's top
        /// instead.
        /// </summary>
        public void UpdateDocument(ShellDocument document)
        {
            var pageCountChanged = _pageCount != document.PageCount;
            var revisionChanged = _documentRevision != document.Revision;
            var currentPageChanged = _currentPageIndex != document.CurrentPageIndex;
            var anchor = !revisionChanged || pageCountChanged || document.CurrentPageIndex != _currentPageIndex
                ? null : CaptureAnchor();
            _documentRevision = document.Revision;
            _pageCount = document.PageCount;
            // The current page is clamped into range; with zero pages Math.Max keeps the upper
            // bound at 0, so the index becomes 0.
            _currentPageIndex = Math.Clamp(document.CurrentPageIndex, 0, Math.Max(0, _pageCount - 1));
            // The thumbnail canvas is page count × 206 tall, so a 10-page document scrolls over
            // 2060 pixels. Old thumbnails are dropped because their indices may now point at other
            // pages.
            if (pageCountChanged)
            {
                _thumbnailCanvas.Height = _pageCount * ThumbnailItemHeight;
                InvalidateThumbnailWindow();
            }

            // A jump or a length change resets the selection to the current page alone.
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
            // A new revision may change every page, so bitmaps, sizes and thumbnails are all
            // discarded and the render generation moves on.
            if (revisionChanged)
            {
                ClearRenderedPages();
                _pageSizes.Clear();
                InvalidateThumbnailWindow();
            }

            // The layout is rebuilt here only after the viewport has loaded; before that, the
            // Loaded handler triggers the first layout.
            if ((pageCountChanged || revisionChanged) && _loaded)
            {
                RecalculateLayout(anchor);
            }
        }

        /// <summary>
        /// Changes only the flag and the trailing star of the tab title, leaving the pages
        /// untouched.
        /// </summary>
        public void SetDirtyState(bool isDirty)
        {
            IsDirty = isDirty;
            _tabTitle.Text = _documentTitle + (isDirty ? " *" : string.Empty);
        }

        /// <summary>
        /// Deferred to Loaded priority so the viewport has a size before the layout is built and
        /// the first render window is requested.
        /// </summary>
        public void RequestInitialPages()
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                RecalculateLayout(null);
                QueueRenderWindow(ShellPageRequestReason.Initial);
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Accepts a page only if the view is open, the generation and zoom match the current ones
        /// and the index is in range; the unsigned cast also rejects negative indices. Returns
        /// whether the bitmap ended up in a visual.
        /// </summary>
        public bool SetRenderedPage(ShellRenderedPage page)
        {
            if (_disposed)
            {
                return false;
            }

            if (page.Generation != _renderGeneration.Generation || page.Zoom != _zoom.State ||
                (uint)page.PageIndex >= (uint)_pageCount)
            {
                return false;
            }

            _pendingPages.Remove(page.PageIndex);
            // When this page is the target of a navigation that had no bitmap yet, the layout may
            // shift once its real size is known, so the page's top is realigned instead of keeping
            // the current anchor.
            var preserveAnchor = _pendingExplicitTopAlignmentPageIndex != page.PageIndex;
            var anchor = preserveAnchor ? CaptureAnchor() : null;
            // The real page size is known only now, so it is stored before the layout is
            // recalculated.
            _pageSizes[page.PageIndex] = new PdfPageSize(page.WidthPoints, page.HeightPoints);
            _renderedPages[page.PageIndex] = new RenderedPageCache(
                page.Bitmap, page.Zoom, page.EffectiveZoomPercent,
                page.RenderWasResourceClamped, page.Rotation);

            var offset = RecalculateLayout(anchor);
            var renderWindow = GetRenderWindow(offset);
            // The current page is forced into the window, placed first and joined by at most four
            // others, which keeps the count within the five of MaximumRealizedPages.
            if (page.PageIndex == _currentPageIndex &&
                !renderWindow.Contains(page.PageIndex))
            {
                renderWindow = new[] { page.PageIndex }
                    .Concat(renderWindow.Where(index => index != page.PageIndex).Take(4))
                    .ToArray();
            }

            ReconcileRealizedPages(renderWindow);
            // A page outside the window after recalculation has no visual; its bitmap stays
            // cached, but the method reports false.
            if (!_realizedPages.TryGetValue(page.PageIndex, out var visual))
            {
                return false;
            }

            visual.SetBitmap(page.Bitmap);
            // Tracking is re-enabled at Background priority, after the scroll from AlignPageTop
            // has been processed, so that scroll is not taken for a user scroll.
            if (!preserveAnchor)
            {
                AlignPageTop(page.PageIndex);
                _pendingExplicitTopAlignmentPageIndex = null;
                Dispatcher.CurrentDispatcher.BeginInvoke(() => _suppressScrollTracking = false,
                    DispatcherPriority.Background);
            }

            // Only the current page sets the displayed zoom and metadata; the first such page also
            // starts thumbnail loading when no thumbnail window exists yet.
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

        /// <summary>
        /// Ignores failures for a closed view or another generation. Otherwise it stops waiting for
        /// the page, drops a pending top alignment for it and puts its visual into the failure
        /// state.
        /// </summary>
        public void SetPageFailure(int pageIndex, long generation)
        {
            if (_disposed)
            {
                return;
            }

            if (generation != _renderGeneration.Generation)
            {
                return;
            }

            _pendingPages.Remove(pageIndex);
            if (_pendingExplicitTopAlignmentPageIndex == pageIndex)
            {
                _pendingExplicitTopAlignmentPageIndex = null;
            }

            if (_realizedPages.TryGetValue(pageIndex, out var visual))
            {
                visual.SetFailure();
            }
        }

        /// <summary>
        /// A thumbnail counts only for the current thumbnail generation and window and an in-range
        /// index; it is then cached and shown if its visual exists.
        /// </summary>
        public bool SetRenderedThumbnail(ShellRenderedThumbnail thumbnail)
        {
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

        /// <summary>
        /// A failed thumbnail is only removed from the pending set, so the next window pass asks
        /// for it again.
        /// </summary>
        public void SetThumbnailFailure(int pageIndex, long generation)
        {
            if (generation != _thumbnailGeneration)
            {
                return;
            }

            _pendingThumbnails.Remove(pageIndex);
        }

        /// <summary>
        /// Results for an older generation are ignored. The first result becomes the starting point
        /// for Previous and Next, and an error text takes precedence over the count.
        /// </summary>
        public void SetSearchResults(long generation, IReadOnlyList<ShellSearchResult> results,
            string? error)
        {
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

            _selectedSearchResult = results.Count == 0 ? -1 : 0;
            _searchStatus.Text = error ?? (results.Count == 0
                ? T("未找到匹配内容", "No matches")
                : T($"找到 {results.Count} 个结果", $"{results.Count} results"));
            _searchPrevious.IsEnabled = results.Count > 0;
            _searchNext.IsEnabled = results.Count > 0;
        }

        /// <summary>
        /// Replaces the whole tree; the status shows the error if one is given, otherwise the total
        /// count including nested bookmarks.
        /// </summary>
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

        /// <summary>
        /// Builds items recursively, so the tree mirrors the bookmark hierarchy; the page index,
        /// which may be null, is kept in the Tag.
        /// </summary>
        private static TreeViewItem CreateBookmarkItem(ShellBookmark bookmark)
        {
            var item = new BookmarkTreeItem(bookmark)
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

        /// <summary>
        /// Counts bookmarks at every depth: one bookmark with two children gives 3.
        /// </summary>
        private static int CountBookmarks(IEnumerable<ShellBookmark> bookmarks) =>
            bookmarks.Sum(bookmark => 1 + CountBookmarks(bookmark.Children));

        /// <summary>
        /// Whitespace-only input clears the search instead. Otherwise the generation moves on
        /// before the request, so results of earlier searches are dropped when they arrive.
        /// </summary>
        private void StartSearch()
        {
            var text = _searchInput.Text.Trim();
            if (text.Length == 0)
            {
                ClearSearch();
                return;
            }

            _searchGeneration++;
            _searchStatus.Text = T("正在搜索…", "Searching…");
            _searchResultItems.Clear();
            _searchResults.Items.Clear();
            _searchPrevious.IsEnabled = false;
            _searchNext.IsEnabled = false;
            _requestSearch(new ShellSearchRequest(_documentId, text, _searchGeneration));
        }

        /// <summary>
        /// Also sends an empty query under the new generation, so the host is told that the search
        /// was cleared.
        /// </summary>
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
            _requestSearch(new ShellSearchRequest(_documentId, string.Empty, _searchGeneration));
        }

        /// <summary>
        /// Moving the generation drops results still in flight; the status changes only if it still
        /// says a search is running.
        /// </summary>
        public void CancelSearchExternal()
        {
            _searchGeneration++;
            if (_searchStatus.Text == T("正在搜索…", "Searching…"))
            {
                _searchStatus.Text = T("搜索已取消", "Search cancelled");
            }
        }

        /// <summary>
        /// Steps cyclically through the results: with 5 results, going back from 0 gives (0 - 1 +
        /// 5) % 5 = 4. Changing SelectedIndex navigates through SelectionChanged; when the index
        /// does not change no event fires, so NavigateTo is called directly.
        /// </summary>
        private void MoveSearchResult(int delta)
        {
            if (_searchResultItems.Count == 0)
            {
                return;
            }

            _selectedSearchResult = (_selectedSearchResult + delta + _searchResultItems.Count)
                % _searchResultItems.Count;
            var previousIndex = _searchResults.SelectedIndex;
            _searchResults.SelectedIndex = _selectedSearchResult;
            _searchResults.ScrollIntoView(_searchResults.SelectedItem);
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

        /// <summary>
        /// Setting SelectedIndex drives navigation through the SelectionChanged handler; an
        /// out-of-range index throws.
        /// </summary>
        public void SelectSearchResultForTest(int index)
        {
            if ((uint)index >= (uint)_searchResultItems.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            _searchResults.SelectedIndex = index;
        }

        public int GetBookmarkCountForTest() => CountTree(_bookmarkTree.Items);

        /// <summary>
        /// Follows the child indices from the root, throwing on any out-of-range index, then
        /// navigates to the final item's page if it has one.
        /// </summary>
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

        /// <summary>
        /// Counts built tree items at every depth, like CountBookmarks does over the bookmark data.
        /// </summary>
        private static int CountTree(ItemCollection items)
        {
            var total = 0;
            foreach (TreeViewItem item in items)
            {
                total += 1 + CountTree(item.Items);
            }

            return total;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so signs, spaces or separators fail and the box
        /// is reset to the current one-based page. The input is one-based: typing 3 goes to index
        /// 2.
        /// </summary>
        private void NavigateFromInput()
        {
            if (!int.TryParse(_pageInput.Text, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var oneBasedPage))
            {
                _pageInput.Text = (_currentPageIndex + 1).ToString(CultureInfo.InvariantCulture);
                return;
            }

            NavigateTo(oneBasedPage - 1);
        }

        /// <summary>
        /// Ignores requests before a layout exists or outside the page range. When the target has
        /// no bitmap yet, its top is realigned once the bitmap arrives. The page top is aligned at
        /// once and again at Background priority after layout settles, and the render window is
        /// then requested from that top.
        /// </summary>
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

            _pendingExplicitTopAlignmentPageIndex = _renderedPages.ContainsKey(pageIndex) ? null : pageIndex;
            UpdateNavigationDisplay();
            UpdateCurrentPageMetadata();
            SynchronizeThumbnailSelection(true);
            AlignPageTop(pageIndex);
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                AlignPageTop(pageIndex);
                var top = _layout?.GetPageTop(pageIndex) ?? 0;
                _suppressScrollTracking = false;
                QueueRenderWindow(ShellPageRequestReason.Navigation, top);
            }, DispatcherPriority.Background);
            // NavigateTo reports the change with true, while the scroll-driven changes in
            // UpdatePrimaryPageFromViewport pass false.
            _visiblePageChanged(new ShellVisiblePageChanged(_documentId, pageIndex, true));
        }

        /// <summary>
        /// _suppressScrollTracking is set before the scroll, so the debounce does not treat this
        /// jump as a user scroll.
        /// </summary>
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

        /// <summary>
        /// Runs the same zoom actions as the toolbar buttons; an unknown command throws.
        /// </summary>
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

        /// <summary>
        /// Reports a page's presentation flags, all false when the page has no visual.
        /// </summary>
        public (bool Realized, bool Loading, bool Failed, bool Selected) GetPageVisualStateForTest(int pageIndex)
        {
            return _realizedPages.TryGetValue(pageIndex, out var visual)
                ? visual.GetPresentationState()
                : (false, false, false, false);
        }

        /// <summary>
        /// The anchor is captured before the zoom changes so the same spot stays in view, and every
        /// bitmap is discarded because it belongs to the old zoom.
        /// </summary>
        private void ApplyZoom(Func<ReaderZoomState> change)
        {
            if (_layout is null)
            {
                return;
            }

            var anchor = CaptureAnchor();
            change();
            ClearRenderedPages();
            var top = RecalculateLayout(anchor);
            QueueRenderWindow(ShellPageRequestReason.Zoom, top);
            UpdateZoomDisplay(false);
        }

        /// <summary>
        /// Scrolls made by code and scrolls before a layout exists are ignored; each user scroll
        /// restarts the 90 ms timer.
        /// </summary>
        private void OnScrollChanged()
        {
            if (_suppressScrollTracking || _layout is null)
            {
                return;
            }

            // Defer expensive page selection/window updates until scrolling pauses.
            _scrollDebounce.Stop();
            _scrollDebounce.Start();
        }

        /// <summary>
        /// Reacts only after load and with pages; the reflow waits until 180 ms pass without
        /// another size change.
        /// </summary>
        private void OnViewportSizeChanged()
        {
            if (!_loaded || _pageCount <= 0)
            {
                return;
            }

            _resizeDebounce.Stop();
            _resizeDebounce.Start();
        }

        /// <summary>
        /// Asks the layout which page dominates the visible area. When that differs from the
        /// current page, the selection, displays and thumbnails follow it, and the zoom display
        /// takes that page's cached effective zoom.
        /// </summary>
        private void UpdatePrimaryPageFromViewport()
        {
            if (_layout is null || _pageCount <= 0)
            {
                return;
            }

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
            if (_renderedPages.TryGetValue(found, out var rendered))
            {
                _effectiveZoomPercent = rendered.EffectiveZoomPercent;
                UpdateZoomDisplay(rendered.ResourceClamped);
            }
        }

        /// <summary>
        /// Shows nothing new until a render has supplied the page's size, and adds the rotation
        /// once its bitmap is cached. Sizes keep at most one decimal, so 595.28 shows as 595.3.
        /// </summary>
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

        /// <summary>
        /// Requests only the window's pages that are neither cached at this zoom nor already
        /// pending. When the generation tracker's Begin returns true, the pending set is emptied
        /// first so the whole window is asked for afresh. The window's first page is marked as the
        /// priority request.
        /// </summary>
        private void QueueRenderWindow(
            ShellPageRequestReason reason,
            double? verticalOffsetOverride = null)
        {
            if (_disposed || _layout is null || !_loaded || _pageCount <= 0)
            {
                return;
            }

            // An explicit offset is used when the viewport has not yet applied a scroll set by
            // code; negative offsets are clamped to 0.
            var offset = Math.Max(0, verticalOffsetOverride ?? _viewport.VerticalOffset);
            // The window is asked with PreloadPages and MaximumRealizedPages. Its first entry is
            // sent as the priority request.
            var window = _layout.GetRenderWindow(offset, ViewportHeight, PreloadPages, MaximumRealizedPages);
            if (_renderGeneration.Begin(window, _zoom.State))
            {
                _pendingPages.Clear();
            }

            ReconcileRealizedPages(window);
            for (var index = 0; index < window.Count; index++)
            {
                var pageIndex = window[index];
                if (_renderedPages.TryGetValue(pageIndex, out var cached) &&
                    cached.Zoom == _zoom.State)
                {
                    continue;
                }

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

        /// <summary>
        /// Works out the first visible thumbnail row and how many rows fit, unless given, and lets
        /// ThumbnailWindowPlanner pick the pages. An offset of 500 gives a first row of floor(500 /
        /// 206) = 2; a 600-pixel viewport fits ceil(600 / 206) + 1 = 4 rows, always kept between 1
        /// and 8.
        /// </summary>
        private void QueueThumbnailWindow(
            int? firstVisibleOverride = null,
            int? visibleCountOverride = null)
        {
            if (_pageCount <= 0 || !_thumbnailViewport.IsLoaded)
            {
                return;
            }

            var firstVisible = firstVisibleOverride
                ?? Math.Clamp(
                    (int)Math.Floor(Math.Max(0, _thumbnailViewport.VerticalOffset) /
                        ThumbnailItemHeight),
                    0,
                    _pageCount - 1);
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
                ThumbnailWindowPlanner.DefaultNeighborPages,
                ThumbnailWindowPlanner.MaximumRequestedPages);
            var replacement = new HashSet<int>();
            foreach (var index in plan.Select(item => item.PageIndex))
            {
                replacement.Add(index);
            }

            // A different set of pages starts a new thumbnail generation, forgets pending requests
            // and drops cached bitmaps outside the new window; an unchanged set keeps everything.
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
            // Only pages with no cached bitmap that are not already pending are requested, each
            // marked with whether it is visible.
            foreach (var item in plan)
            {
                if (!_thumbnailCache.ContainsKey(item.PageIndex) &&
                    _pendingThumbnails.Add(item.PageIndex))
                {
                    _requestThumbnail(new ShellThumbnailRequest(
                        _documentId, item.PageIndex, _thumbnailGeneration, item.IsVisible));
                }
            }
        }

        /// <summary>
        /// Restarts the 80 ms thumbnail timer, the same way a thumbnail scroll does.
        /// </summary>
        private void QueueThumbnailWindowDebounced()
        {
            _thumbnailScrollDebounce.Stop();
            _thumbnailScrollDebounce.Start();
        }

        /// <summary>
        /// The viewport size the current layout was built for; ReflowContinuousPages rebuilds the
        /// layout when it changes.
        /// </summary>
        private (double Width, double Height) _layoutViewport;

        public int PageCount => _pageCount;

        /// <summary>
        /// Before the scroll viewer has measured its viewport, the control's actual size is used
        /// instead.
        /// </summary>
        private double ViewportWidth => _viewport.ViewportWidth > 0 ? _viewport.ViewportWidth : _viewport.ActualWidth;

        private double ViewportHeight => _viewport.ViewportHeight > 0 ? _viewport.ViewportHeight : _viewport.ActualHeight;

        private string T(string simplifiedChinese, string english) =>
            ShellLocalization.Text(_language, simplifiedChinese, english);

        private static Button NavButton(string text) =>
            new() { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(3), MinHeight = 30 };

        private static TextBlock InlineText() =>
            new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };

        /// <summary>
        /// Only external links get a named kind; every other unsupported kind gets a generic
        /// phrase.
        /// </summary>
        private string BookmarkStatusReason(BookmarkActionKind kind) => kind switch
        {
            BookmarkActionKind.ExternalLink => T("外部链接", "External link"),
            _ => T("此类", "This kind of"),
        };

        /// <summary>Called when the tab is selected; renders what the viewport shows once it is laid out.</summary>
        public void Activate()
        {
            // Runs at Loaded priority so a newly shown tab has been laid out; thumbnails are
            // requested after the page window.
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                ReflowContinuousPages();
                QueueThumbnailWindow();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Stops the timers and drops the cached bitmaps. Afterwards _disposed turns page answers,
        /// page failures, reflows, layouts and render requests into no-ops.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _scrollDebounce.Stop();
            _resizeDebounce.Stop();
            _thumbnailScrollDebounce.Stop();
            _renderedPages.Clear();
            _thumbnailCache.Clear();
        }

        /// <summary>
        /// Rebuilds the layout when the viewport size changed since the last one; otherwise follows
        /// the page the scroll has brought into view. Either way the render window is requested.
        /// </summary>
        private void ReflowContinuousPages()
        {
            if (_disposed || !_loaded || _pageCount <= 0)
            {
                return;
            }

            double? offset = null;
            if (_layout is null || _layoutViewport != (ViewportWidth, ViewportHeight))
            {
                // A first layout has nothing to anchor to; a resize keeps the same spot in view
                // through the anchor.
                offset = RecalculateLayout(_layout is null ? null : CaptureAnchor());
            }
            else
            {
                UpdatePrimaryPageFromViewport();
            }

            // With no bitmaps yet, the request counts as Initial; otherwise it counts as a
            // viewport change.
            QueueRenderWindow(_renderedPages.Count == 0 ? ShellPageRequestReason.Initial : ShellPageRequestReason.Viewport, offset);
        }

        /// <summary>
        /// No anchor can be taken without a layout or a measured viewport height.
        /// </summary>
        private ReaderViewportAnchor? CaptureAnchor() =>
            _layout is null || ViewportHeight <= 0
                ? null
                : _layout.CaptureAnchor(Math.Max(0, _viewport.VerticalOffset), ViewportHeight);

        /// <summary>
        /// Lays the pages out for the current viewport and zoom and returns the vertical offset it
        /// scrolled to: the anchor's, or the current page's top without one.
        /// </summary>
        private double RecalculateLayout(ReaderViewportAnchor? anchor)
        {
            // A viewport of 32 pixels or less in either direction, or an empty or disposed view,
            // drops the layout and reports offset 0, which turns navigation and render requests
            // into no-ops until a usable size arrives.
            if (_disposed || _pageCount <= 0 || ViewportWidth <= 32 || ViewportHeight <= 32)
            {
                _layout = null;
                return 0;
            }

            // Built from the sizes known so far; SetRenderedPage calls back here after adding a
            // real size.
            _layout = ContinuousPageLayout.Create(_pageCount, _pageSizes, ViewportWidth, ViewportHeight, _zoom.State);
            _layoutViewport = (ViewportWidth, ViewportHeight);
            _pageCanvas.Width = _layout.Width;
            _pageCanvas.Height = _layout.Height;
            foreach (var (index, visual) in _realizedPages)
            {
                if (index < _pageCount)
                {
                    visual.Place(_layout.Pages[index]);
                }
            }

            // The anchor is used only when its page still exists; otherwise the view scrolls to
            // the current page's top.
            var offset = anchor is { } kept && kept.PageIndex < _pageCount
                ? _layout.RestoreOffset(kept, ViewportHeight)
                : _layout.GetPageTop(_currentPageIndex);
            // The scroll counts as programmatic until Background priority, after the resulting
            // ScrollChanged has been handled.
            _suppressScrollTracking = true;
            _viewport.ScrollToVerticalOffset(offset);
            Dispatcher.CurrentDispatcher.BeginInvoke(() => _suppressScrollTracking = false, DispatcherPriority.Background);
            return offset;
        }

        private IReadOnlyList<int> GetRenderWindow(double verticalOffset) =>
            _layout is null
                ? Array.Empty<int>()
                : _layout.GetRenderWindow(Math.Max(0, verticalOffset), ViewportHeight, PreloadPages, MaximumRealizedPages);

        /// <summary>Keeps a visual for exactly the pages of the window, showing any bitmap cached at this zoom.</summary>
        private void ReconcileRealizedPages(IReadOnlyList<int> window)
        {
            // Visuals outside the window leave the canvas first, so only the window's pages stay
            // realized.
            foreach (var index in _realizedPages.Keys.Where(index => !window.Contains(index)).ToArray())
            {
                _pageCanvas.Children.Remove(_realizedPages[index].Element);
                _realizedPages.Remove(index);
            }

            if (_layout is null)
            {
                return;
            }

            foreach (var index in window)
            {
                // Indices past the layout's pages are skipped, which also covers a window computed
                // before the page count shrank.
                if ((uint)index >= (uint)_layout.Pages.Count)
                {
                    continue;
                }

                if (!_realizedPages.TryGetValue(index, out var visual))
                {
                    visual = new PageVisual(index, _language, RetryPage);
                    _realizedPages[index] = visual;
                    _pageCanvas.Children.Add(visual.Element);
                }

                visual.Place(_layout.Pages[index]);
                visual.SetSelected(_selectedPageIndices.Contains(index));
                // A cached bitmap is shown only if it was rendered at the current zoom.
                if (_renderedPages.TryGetValue(index, out var cached) && cached.Zoom == _zoom.State)
                {
                    visual.SetBitmap(cached.Bitmap);
                }
            }
        }

        /// <summary>A failed page asks again under a new generation, as a user-requested render.</summary>
        private void RetryPage(int pageIndex)
        {
            _renderGeneration.Invalidate();
            _pendingPages.Clear();
            QueueRenderWindow(ShellPageRequestReason.UserInteractive);
        }

        /// <summary>
        /// Also moves the render generation on, so a page still being rendered for the old state is
        /// rejected when it arrives. The visuals stay but lose their bitmaps.
        /// </summary>
        private void ClearRenderedPages()
        {
            _renderedPages.Clear();
            _pendingPages.Clear();
            _renderGeneration.Invalidate();
            foreach (var visual in _realizedPages.Values)
            {
                visual.ClearBitmap();
            }
        }

        /// <summary>
        /// Mirrors ReconcileRealizedPages for thumbnails; a new visual is placed at index × 206, so
        /// page 3 sits at 618.
        /// </summary>
        private void ReconcileThumbnailVisuals(IReadOnlyList<ThumbnailWindowItem> plan)
        {
            var wanted = plan.Select(item => item.PageIndex).ToHashSet();
            foreach (var index in _realizedThumbnails.Keys.Where(index => !wanted.Contains(index)).ToArray())
            {
                _thumbnailCanvas.Children.Remove(_realizedThumbnails[index].Element);
                _realizedThumbnails.Remove(index);
            }

            foreach (var index in wanted)
            {
                if (!_realizedThumbnails.TryGetValue(index, out var visual))
                {
                    visual = new ThumbnailVisual(index, _language, OnThumbnailClicked);
                    _realizedThumbnails[index] = visual;
                    Canvas.SetTop(visual.Element, index * ThumbnailItemHeight);
                    _thumbnailCanvas.Children.Add(visual.Element);
                }

                visual.SetSelected(_selectedPageIndices.Contains(index));
                if (_thumbnailCache.TryGetValue(index, out var bitmap))
                {
                    visual.SetBitmap(bitmap);
                }
            }
        }

        /// <summary>Drops every thumbnail; the next window request starts a new generation.</summary>
        private void InvalidateThumbnailWindow()
        {
            _thumbnailGeneration++;
            _thumbnailWindow = new();
            _pendingThumbnails.Clear();
            _thumbnailCache.Clear();
            foreach (var visual in _realizedThumbnails.Values)
            {
                _thumbnailCanvas.Children.Remove(visual.Element);
            }

            _realizedThumbnails.Clear();
        }

        /// <summary>
        /// A plain click selects one page, Ctrl adds or removes a page (one always stays selected)
        /// and Shift selects the range from the last clicked page.
        /// </summary>
        private void OnThumbnailClicked(int pageIndex, ModifierKeys modifiers)
        {
            if ((uint)pageIndex >= (uint)_pageCount)
            {
                return;
            }

            // Shift with no earlier click falls through to the other cases. With the anchor at 2,
            // Shift-clicking 5 selects 2, 3, 4 and 5, and the anchor stays at 2 for the next
            // Shift-click.
            if (modifiers.HasFlag(ModifierKeys.Shift) && _selectionAnchor is int anchor)
            {
                _selectedPageIndices.Clear();
                for (var index = Math.Min(anchor, pageIndex); index <= Math.Max(anchor, pageIndex); index++)
                {
                    _selectedPageIndices.Add(index);
                }
            }
            else if (modifiers.HasFlag(ModifierKeys.Control))
            {
                // Remove returns false for an unselected page, which is then added. Removing the
                // last selected page adds it back, so Ctrl-clicking the only selected page changes
                // nothing.
                if (!_selectedPageIndices.Remove(pageIndex) || _selectedPageIndices.Count == 0)
                {
                    _selectedPageIndices.Add(pageIndex);
                }

                _selectionAnchor = pageIndex;
            }
            else
            {
                _selectedPageIndices.Clear();
                _selectedPageIndices.Add(pageIndex);
                _selectionAnchor = pageIndex;
            }

            // Navigation keeps the selection just made instead of resetting it to the current
            // page.
            NavigateTo(pageIndex, preserveThumbnailSelection: true);
            RefreshSelectionVisuals();
        }

        /// <summary>
        /// An empty document selects nothing, but the anchor is still reset to the current index.
        /// </summary>
        private void SelectOnlyCurrentPage()
        {
            _selectedPageIndices.Clear();
            if (_pageCount > 0)
            {
                _selectedPageIndices.Add(_currentPageIndex);
            }

            _selectionAnchor = _currentPageIndex;
            RefreshSelectionVisuals();
        }

        private void SynchronizeThumbnailSelection(bool revealCurrentPage)
        {
            RefreshSelectionVisuals();
            if (revealCurrentPage)
            {
                ShowThumbnailPage(_currentPageIndex);
            }
        }

        private void RefreshSelectionVisuals()
        {
            foreach (var (index, visual) in _realizedThumbnails)
            {
                visual.SetSelected(_selectedPageIndices.Contains(index));
            }

            foreach (var (index, visual) in _realizedPages)
            {
                visual.SetSelected(_selectedPageIndices.Contains(index));
            }
        }

        /// <summary>
        /// Scrolls the thumbnail list to the page when it is out of view, unless revealPage
        /// is false, and requests the thumbnails around what is shown.
        /// </summary>
        private void ShowThumbnailPage(int pageIndex, bool revealPage = true)
        {
            if (_pageCount <= 0 || !_thumbnailViewport.IsLoaded)
            {
                return;
            }

            // Row tops are index × 206, so page 4 starts at 824; when that row is not fully in
            // view, the list scrolls there.
            var page = Math.Clamp(pageIndex, 0, _pageCount - 1);
            var top = page * ThumbnailItemHeight;
            if (revealPage && (top < _thumbnailViewport.VerticalOffset ||
                top + ThumbnailItemHeight > _thumbnailViewport.VerticalOffset + _thumbnailViewport.ViewportHeight))
            {
                _thumbnailViewport.ScrollToVerticalOffset(top);
                // The offset applies on the next layout pass, so the window starts at the page itself.
                QueueThumbnailWindow(page);
                return;
            }

            QueueThumbnailWindow();
        }

        private void UpdateNavigationDisplay()
        {
            // An empty document shows page 0 and disables the input; Previous and Next are enabled
            // only when a neighbouring page exists.
            _pageInput.Text = _pageCount == 0 ? "0" : (_currentPageIndex + 1).ToString(CultureInfo.InvariantCulture);
            _pageTotal.Text = T($"/ {_pageCount} 页", $"/ {_pageCount}");
            _previous.IsEnabled = _currentPageIndex > 0;
            _next.IsEnabled = _currentPageIndex < _pageCount - 1;
            _pageInput.IsEnabled = _pageCount > 0;
            _go.IsEnabled = _pageCount > 0;
        }

        /// <summary>
        /// The percent is rounded to a whole number, so 99.6 shows as 100%; a note is added when
        /// the render was resource-clamped.
        /// </summary>
        private void UpdateZoomDisplay(bool resourceClamped)
        {
            var percent = _effectiveZoomPercent.ToString("0", CultureInfo.InvariantCulture);
            _zoomDisplay.Text = resourceClamped
                ? T($"{percent}%（已限制清晰度）", $"{percent}% (detail limited)")
                : $"{percent}%";
        }

        private void ToggleFullWindow()
        {
            if (Window.GetWindow(Tab) is { } window)
            {
                window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
            }
        }
    }
}
