#nullable enable
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace LandeNo.Pdf.UI.Wpf;

public sealed partial class MainShellWindow : Window
{
    public MainShellWindow()
    {
        // The theme must be merged before anything else. Every Brush(...) call and the
        // FindResource("DocumentTabControl") below resolve against it, and FindResource throws if
        // the key cannot be found.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "/LandeNo.Pdf.UI.Wpf;component/Themes/LandeNoTheme.xaml",
                UriKind.Relative)
        });

        // MinWidth and MinHeight stop the layout from collapsing below the size where the command
        // bar and home screen stay usable.
        Title = "LandeNo PDF Master";
        Width = 1280;
        Height = 820;
        MinWidth = 800;
        MinHeight = 520;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AllowDrop = true;
        // The trailing true registers the handler with handledEventsToo, so drag feedback still
        // runs when a child control, such as a document view, has already marked the event
        // handled. DragEnter and DragOver share one handler so the first frame of a drag gets the
        // same feedback as later frames.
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
        AddHandler(System.Windows.DragDrop.PreviewDropEvent,
            new System.Windows.DragEventHandler(OnDrop), true);

        _rootPanel.Background = Brush("Background");

        var identityBar = BuildIdentityBar();
        DockPanel.SetDock(identityBar, System.Windows.Controls.Dock.Top);
        _rootPanel.Children.Add(identityBar);

        var commandBarContent = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(8, 9, 8, 9),
            VerticalAlignment = VerticalAlignment.Center
        };

        // These names are what UI Automation and screen readers announce for each group.
        AutomationProperties.SetName(_pdfReadingCommandGroup, "PDF 阅读");
        AutomationProperties.SetName(_pdfToolsCommandGroup, "PDF 处理");
        AutomationProperties.SetName(_convertCommandGroup, "转换为 PDF");

        _openButton = CommandButton(
            "打开文件",
            "M4,2 L16,2 L19,6 L19,18 L4,18 Z M4,6 L19,6",
            "打开支持的文件",
            (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty),
            true);
        _pdfReadingCommandGroup.Children.Add(_openButton);
        // The menu is rebuilt on every click so it lists the current recent files rather than
        // those from when the window opened.
        _recentButton.Click += (_, _) =>
        {
            RebuildRecentMenu();
            _recentMenu.IsOpen = true;
        };
        _recentButton.ContextMenu = _recentMenu;
        DecorateCommandButton(
            _recentButton,
            "M3,5 L17,5 L17,17 L3,17 Z M6,2 L14,2 M6,9 L14,9 M6,13 L11,13",
            "最近文件",
            null);
        _pdfReadingCommandGroup.Children.Add(_recentButton);
        _printButton = CommandButton(
            "打印",
            "M5,2 L15,2 L15,7 L18,7 L18,15 L15,15 L15,19 L5,19 L5,15 L2,15 L2,7 L5,7 Z M6,11 L14,11 L14,18 L6,18 Z",
            "打印当前 PDF",
            (_, _) => RequestPrint(),
            false);
        _pdfReadingCommandGroup.Children.Add(_printButton);
        // Ctrl+P reaches printing through ApplicationCommands.Print. CanPrint controls whether the
        // key gesture is enabled. The Print button calls RequestPrint directly.
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Print,
            (_, _) => RequestPrint(),
            (_, e) => e.CanExecute = CanPrint));
        InputBindings.Add(new KeyBinding(
            ApplicationCommands.Print,
            new KeyGesture(Key.P, ModifierKeys.Control)));
        // Undo and redo are allowed only when commercial operations are enabled, a document is
        // active and the matching flag is set. With no active document, the request would carry a
        // null id.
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
        // Ctrl+S and the Save button both go through ApplicationCommands.Save, so CanSave enables
        // or disables both together.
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
        _saveAsButton = CommandButton(
            "另存为",
            "M4,3 L15,3 L18,6 L18,18 L3,18 L3,3 Z M7,3 L7,8 L14,8 M10,13 L17,13 M14,10 L17,13 L14,16",
            "将当前 PDF 另存为新文件",
            (_, _) => RequestSaveAs(),
            false);
        _pdfReadingCommandGroup.Children.Add(_saveButton);
        _pdfReadingCommandGroup.Children.Add(_saveAsButton);
        _pdfReadingCommandGroup.Margin = new Thickness(0, 0, 5, 0);
        commandBarContent.Children.Add(_pdfReadingCommandGroup);
        commandBarContent.Children.Add(CommandSeparator());

        // true selects deletion. The extract button below passes false into the same method.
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
        // -1 turns the selection left and 1 turns it right, each by 90° as the tooltips say.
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
        _pdfToolsCommandGroup.Margin = new Thickness(5, 0, 5, 0);
        _pdfToolsCommandGroup.Children.Add(_deletePagesButton);
        _pdfToolsCommandGroup.Children.Add(_extractPagesButton);
        _pdfToolsCommandGroup.Children.Add(_splitPdfButton);
        _pdfToolsCommandGroup.Children.Add(_rotateLeftButton);
        _pdfToolsCommandGroup.Children.Add(_rotateRightButton);
        commandBarContent.Children.Add(_pdfToolsCommandGroup);

        commandBarContent.Children.Add(CommandSeparator());
        _convertToPdfButton.Click += (_, _) => RequestConvertToPdf();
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
        // With a minimum width of 800, the command groups can be wider than the window. They
        // scroll horizontally instead of being clipped. Vertical scrolling is disabled so the bar
        // keeps a single row's height.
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

        _tabs.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        _tabs.VerticalContentAlignment = VerticalAlignment.Stretch;
        // The "as Style" cast leaves Style null if the resource is not a Style, which falls back
        // to the default TabControl look.
        _tabs.Style = FindResource("DocumentTabControl") as Style;
        // Tab navigation is set up once the control is loaded. It is rescheduled on every resize
        // because the number of tabs that fit changes with the width.
        _tabs.Loaded += (_, _) => EnsureDocumentTabNavigation();
        _tabs.SizeChanged += (_, _) => ScheduleDocumentTabNavigationUpdate();
        // Order matters here. The new view is activated and scrolled into the tab strip before
        // listeners hear about the change. Save state is refreshed last so it reflects the newly
        // active document.
        _tabs.SelectionChanged += (_, _) =>
        {
            if (ActiveDocumentId is { } id && _views.TryGetValue(id, out var newView))
            {
                newView.Activate();
                BringDocumentTabIntoView(newView.Tab);
            }
            ActiveDocumentChanged?.Invoke(this, new ShellCommandRequest(ActiveDocumentId));
            UpdateSaveState();
        };
        _emptyWorkspace.Background = Brush("Background");
        _emptySubtitle.Foreground = Brush("Muted");
        var emptyActions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // This is the same open request as the toolbar's Open button, repeated on the home screen
        // for when no document is open.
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
        // Tabs are added after the empty home screen so they draw above it where both overlap.
        // UpdateEmptyWorkspace decides which one is visible.
        _workspaceHost.Children.Add(_tabs);
        // The root is a DockPanel. The workspace is added last, after the top bars and the bottom
        // status bar, so that by default it fills whatever space they leave. Docked children added
        // after it would not get that space.
        _rootPanel.Children.Add(_workspaceHost);
        // The initial call chooses between the home screen and the tabs before any document is
        // opened.
        UpdateEmptyWorkspace();

        _dropOverlay.Child = _dropOverlayText;
        var rootShell = new Grid();
        // The overlay is added after the root panel so it draws on top of the whole window while a
        // file is dragged over it.
        rootShell.Children.Add(_rootPanel);
        rootShell.Children.Add(_dropOverlay);

        // These state updates run only after Content is set and every button exists. Each one
        // reads or changes controls built above.
        Content = rootShell;
        ApplyLanguage();
        UpdatePrintState();
        UpdatePdfToolsState();
        UpdateSaveState();
    }
}
