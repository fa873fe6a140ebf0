using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Domain;
using DomainBookmark = LandeNo.Pdf.Domain.Bookmark;
namespace LandeNo.Pdf.UI.Wpf;
public sealed partial class MainShellWindow : Window
{
    private void OnConvertToPdfClick(object sender, RoutedEventArgs e) => RequestConvertToPdf();
    private void OnRecentClick(object sender, RoutedEventArgs e) { RebuildRecentMenu(); _recentMenu.IsOpen = true; }
    private sealed partial class DocumentView : IDisposable
    {
        private const int PreloadPages = 1; private const int MaximumRealizedPages = 5; private const double ThumbnailItemHeight = 206;
        private readonly DocumentId _documentId; private readonly Action<ShellPageRequest> _requestPage; private readonly Action<ShellThumbnailRequest> _requestThumbnail; private readonly Action<ShellSearchRequest> _requestSearch; private readonly Action<ShellVisiblePageChanged> _visiblePageChanged; private readonly TextBlock _tabTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 230, TextTrimming = TextTrimming.CharacterEllipsis }; private readonly ReaderZoomController _zoom = new(); private readonly Button _previous; private readonly Button _next; private readonly TextBox _pageInput = new TextBox { Width = 64, Margin = new Thickness(8,3,3,3), VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, MinHeight = 30 }; private readonly Button _go; private readonly Button _zoomOut; private readonly Button _zoomIn; private readonly Button _fitPage; private readonly Button _fitWidth; private readonly Button _actualSize; private readonly Button _defaultZoom; private readonly TextBlock _pageTotal; private readonly TextBlock _zoomDisplay; private readonly TextBlock _metadata = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(88,97,109)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin=new Thickness(12,0,0,0) }; private readonly TextBlock _pageLabel = new TextBlock{Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center}; private readonly Button _closeButton; private readonly TabItem _pagesTab = new TabItem(); private readonly TabItem _bookmarksTab = new TabItem(); private readonly TabItem _searchTab = new TabItem(); private readonly Canvas _pageCanvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(221,225,229)) }; private readonly Grid _pageHost = new Grid { Background = new SolidColorBrush(Color.FromRgb(221,225,229)) };
        private readonly ScrollViewer _viewport; private readonly Canvas _thumbnailCanvas = new Canvas { Background=new SolidColorBrush(Color.FromRgb(243,244,245)),Width=208};
        /// <summary>
        /// _selectedSearchResult is -1 while no search result is selected. _searchGeneration
        /// increases with each search, so results from an older search can be told apart.
        /// </summary>
        private readonly ScrollViewer _thumbnailViewport; private readonly TreeView _bookmarkTree = new TreeView(); private readonly TextBlock _bookmarkStatus = new TextBlock { Text = "正在读取书签…", Margin = new Thickness(8), Foreground = Brushes.DimGray }; private readonly TextBox _searchInput = new TextBox { Margin=new Thickness(6),MinHeight=28}; private readonly Button _searchButton; private readonly Button _searchPrevious; private readonly Button _searchNext; private readonly Button _searchClear; private readonly TextBlock _searchStatus = new TextBlock { Text="输入关键词开始搜索",Margin=new Thickness(8),TextWrapping=TextWrapping.Wrap}; private readonly ListBox _searchResults = new ListBox { Margin=new Thickness(6)}; private readonly List<ShellSearchResult> _searchResultItems = new(); private long _searchGeneration; private int _selectedSearchResult = -1;
        /// <summary>
        /// Resize waits twice as long as scroll before reflowing, so a window drag produces one
        /// layout pass instead of many.
        /// </summary>
        private readonly DispatcherTimer _scrollDebounce = new() { Interval=TimeSpan.FromMilliseconds(90) }; private readonly DispatcherTimer _resizeDebounce = new() { Interval=TimeSpan.FromMilliseconds(180) };
        private readonly DispatcherTimer _thumbnailScrollDebounce = new() { Interval = TimeSpan.FromMilliseconds(80) }; private readonly Dictionary<int,PdfPageSize> _pageSizes = new(); private readonly Dictionary<int,RenderedPageCache> _renderedPages = new(); private readonly Dictionary<int,PageVisual> _realizedPages = new(); private readonly HashSet<int> _pendingPages = new(); private readonly ReaderRenderGenerationTracker _renderGeneration = new();
        /// <summary>
        /// _documentRevision starts at -1 so that no revision has been accepted before the first
        /// load. _currentPageIndex is zero-based.
        /// </summary>
        private readonly Dictionary<int,BitmapSource> _thumbnailCache = new(); private readonly Dictionary<int,ThumbnailVisual> _realizedThumbnails = new(); private readonly HashSet<int> _pendingThumbnails = new(); private readonly SortedSet<int> _selectedPageIndices = new(); private HashSet<int> _thumbnailWindow = new(); private ContinuousPageLayout? _layout; private int _pageCount=0; private long _documentRevision=-1; private int _currentPageIndex=0; private int? _selectionAnchor; private bool _loaded; private bool _suppressScrollTracking; private int? _pendingExplicitTopAlignmentPageIndex; private double _effectiveZoomPercent = 100; private long _thumbnailGeneration; private string _documentTitle = string.Empty; private ShellLanguage _language; public bool IsDirty { get; private set; } private bool _disposed;
        public DocumentView(DocumentId documentId, Action<ShellPageRequest> requestPage, Action<ShellThumbnailRequest> requestThumbnail, Action<ShellSearchRequest> requestSearch, Action<ShellVisiblePageChanged> visiblePageChanged, Action<DocumentId> closeRequested, ShellLanguage language) { _documentId=documentId;_requestPage=requestPage;_requestThumbnail=requestThumbnail;_requestSearch=requestSearch;_visiblePageChanged=visiblePageChanged;
            Tab = new TabItem { Tag = documentId, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            _closeButton = new Button { Content = "×", ToolTip = "关闭文档", Margin = new Thickness(9, 0, 0, 0), MinWidth = 28, MinHeight = 28, Padding = new Thickness(5, 0, 5, 0), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Focusable = false, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Embedding the document id gives each tab's close button a distinct automation id.
            AutomationProperties.SetAutomationId(_closeButton, $"DocumentClose-{documentId.Value:N}");
            AutomationProperties.SetName(_closeButton, "关闭文档");
            // The header TabItem can swallow mouse input for tab selection, so the release is
            // caught in the tunnelling phase with handledEventsToo. The source must lie inside the
            // close button, so a click elsewhere on the header only selects the tab. Marking it
            // handled keeps the button's own release handling from also acting on it.
            _closeButton.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, mouse) => { if (IsDescendantOf(mouse.OriginalSource as DependencyObject, _closeButton)) { closeRequested(_documentId); mouse.Handled = true; } }), handledEventsToo: true);
            // Covers invocations that do not come from a pointer release, such as raising Click
            // directly in RequestCloseForTest. The button is not focusable, so keyboard activation
            // does not reach it.
            _closeButton.Click += (_, _) => closeRequested(_documentId);
            var header = new Grid { MinWidth = 118, Background = Brushes.Transparent }; header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // These assignments run after the field initializer, so the title's effective MaxWidth
            // is 220, not 230. The title takes the star column and the close button the auto
            // column. The Z-index keeps the button above the title for hit testing.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); _tabTitle.VerticalAlignment = VerticalAlignment.Center; _tabTitle.TextTrimming = TextTrimming.CharacterEllipsis; _tabTitle.MaxWidth = 220; header.Children.Add(_tabTitle); Grid.SetColumn(_closeButton, 1); Panel.SetZIndex(_closeButton, 2); header.Children.Add(_closeButton); Tab.Header = header;
            // handledEventsToo lets a double-click toggle full window even when a child element
            // inside the tab has already handled it.
            Tab.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, _) => ToggleFullWindow()), handledEventsToo: true);
            _previous = NavButton("上一页"); _next = NavButton("下一页"); _go = NavButton("跳转"); _zoomOut = NavButton("缩小"); _zoomIn = NavButton("放大"); _fitPage = NavButton("适合页面"); _fitWidth = NavButton("适合宽度"); _actualSize = NavButton("100%"); _defaultZoom = NavButton("默认");
            _pageTotal = InlineText(); _zoomDisplay = InlineText();
            _previous.Click += (_, _) => Move(-1);_next.Click += (_, _) => Move(1);_go.Click += (_, _) => GoTo();_pageInput.KeyDown += (_, key) => { if (key.Key==Key.Enter) GoTo(); };_zoomOut.Click += (_, _) => Apply(() => _zoom.ZoomOut());_zoomIn.Click += (_, _) => Apply(() => _zoom.ZoomIn());_fitPage.Click += (_, _) => Apply(() => _zoom.FitPage());_fitWidth.Click += (_, _) => Apply(() => _zoom.FitWidth());_actualSize.Click += (_, _) => Apply(_zoom.SetActualSize);_defaultZoom.Click += (_, _) => Apply(_zoom.Reset);
            var toolbar = new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(14,8,14,8),VerticalAlignment=VerticalAlignment.Center};toolbar.Children.Add(_previous);toolbar.Children.Add(_next);_pageLabel.Text="页码";toolbar.Children.Add(_pageLabel);toolbar.Children.Add(_pageInput);toolbar.Children.Add(_go);toolbar.Children.Add(_pageTotal);toolbar.Children.Add(new Border{Width=1,Height=24,Background=new SolidColorBrush(Color.FromRgb(215,220,224)),Margin=new Thickness(10,4,10,4)});toolbar.Children.Add(_zoomOut);toolbar.Children.Add(_zoomIn);toolbar.Children.Add(_fitPage);toolbar.Children.Add(_fitWidth);toolbar.Children.Add(_actualSize);toolbar.Children.Add(_defaultZoom);toolbar.Children.Add(_zoomDisplay);toolbar.Children.Add(_metadata);_pageHost.Children.Add(_pageCanvas);
            // CanContentScroll=false makes the viewer scroll by pixels instead of by item, which
            // the continuous page canvas relies on for offsets.
            _viewport=new ScrollViewer{Content=_pageHost,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=new SolidColorBrush(Color.FromRgb(221,225,229)),Margin=new Thickness(0,0,0,0),CanContentScroll=false,PanningMode=PanningMode.Both};
            // Scroll tracking is suppressed during programmatic scrolls so they do not trigger a
            // reflow. Each scroll restarts the 90 ms timer, so a reflow runs only after scrolling
            // pauses. The Tick also skips hidden viewports, so background tabs do not realize
            // pages. Resize reflows run even when the viewport is not visible.
            _viewport.ScrollChanged += (_,_)=>{if(!_suppressScrollTracking){_scrollDebounce.Stop();_scrollDebounce.Start();}};_viewport.SizeChanged += (_,_)=>QueueResizeReflow();_viewport.Loaded+=(_,_)=>QueueResizeReflow();_scrollDebounce.Tick+=(_,_)=>{_scrollDebounce.Stop();if(!_suppressScrollTracking&&_viewport.IsVisible)ReflowContinuousPages();};_resizeDebounce.Tick+=(_,_)=>{_resizeDebounce.Stop();ReflowContinuousPages();};
            // With horizontal scrolling disabled, the 208-wide thumbnail canvas sits inside the
            // 216-wide viewport and only scrolls vertically.
            _thumbnailViewport = new ScrollViewer { Content = _thumbnailCanvas, Width = 216, Margin = new Thickness(0), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, CanContentScroll = false, Background = _thumbnailCanvas.Background };
            _thumbnailViewport.ScrollChanged += (_, _) => { _thumbnailScrollDebounce.Stop(); _thumbnailScrollDebounce.Start(); };
            // Only the thumbnail window around the current page is refreshed after scrolling
            // pauses for 80 ms. Passing satisfyExistingPage:false keeps this path from treating an
            // already shown page as enough.
            _thumbnailScrollDebounce.Tick += (_, _) => { _thumbnailScrollDebounce.Stop(); if (_thumbnailViewport.IsVisible) ShowThumbnailPage(_currentPageIndex, satisfyExistingPage:false); };
            _searchButton=NavButton("搜索");_searchPrevious=NavButton("上一结果");_searchNext=NavButton("下一结果");_searchClear=NavButton("清空");
            // The range check guards against SelectedIndex being -1 after the list is cleared, or
            // being out of step with _searchResultItems.
            _searchButton.Click += (_,_)=>StartSearch();_searchInput.KeyDown += (_,key)=>{if(key.Key==Key.Enter)StartSearch();};_searchPrevious.Click += (_,_)=>MoveSearch(-1);_searchNext.Click += (_,_)=>MoveSearch(1);_searchClear.Click += (_,_)=>ClearSearch();_searchResults.SelectionChanged += (_,_)=>{if(_searchResults.SelectedIndex>=0&&_searchResults.SelectedIndex<_searchResultItems.Count)ShowPage(_searchResultItems[_searchResults.SelectedIndex].PageIndex);};
            // Only bookmarks with a resolved page index navigate. A DocumentPage bookmark with no
            // page index does nothing. Other action kinds only update the status text with the
            // unsupported reason.
            _bookmarkTree.SelectedItemChanged += (_, _) => { if (_bookmarkTree.SelectedItem is BookmarkTreeItem bookmark && bookmark.Bookmark.PageIndex is int pageIndex) ShowPage(pageIndex); else if (_bookmarkTree.SelectedItem is BookmarkTreeItem unavailable && unavailable.Bookmark.ActionKind != BookmarkActionKind.DocumentPage) _bookmarkStatus.Text = $"当前版本不支持{BookmarkStatusReason(unavailable.Bookmark.ActionKind)}书签"; };
            var navigationTabs = new TabControl { Width = 224, Margin = new Thickness(0), BorderThickness=new Thickness(0,0,1,0) };
            _pagesTab.Content = _thumbnailViewport; navigationTabs.Items.Add(_pagesTab);
            var bookmarks = new DockPanel(); DockPanel.SetDock(_bookmarkStatus, Dock.Top); bookmarks.Children.Add(_bookmarkStatus); bookmarks.Children.Add(_bookmarkTree); _bookmarksTab.Content = bookmarks; navigationTabs.Items.Add(_bookmarksTab);
            var search = new DockPanel(); var searchControls = new StackPanel(); searchControls.Children.Add(_searchInput); var searchButtons = new WrapPanel(); searchButtons.Children.Add(_searchButton); searchButtons.Children.Add(_searchPrevious); searchButtons.Children.Add(_searchNext); searchButtons.Children.Add(_searchClear); searchControls.Children.Add(searchButtons); searchControls.Children.Add(_searchStatus); DockPanel.SetDock(searchControls, Dock.Top); search.Children.Add(searchControls); search.Children.Add(_searchResults); _searchTab.Content = search; navigationTabs.Items.Add(_searchTab);
            var concreteViewer = new Grid(); concreteViewer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); concreteViewer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); concreteViewer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); concreteViewer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); concreteViewer.Children.Add(toolbar);Grid.SetColumnSpan(toolbar,2);concreteViewer.Children.Add(navigationTabs);Grid.SetRow(navigationTabs,1);concreteViewer.Children.Add(_viewport);Grid.SetRow(_viewport,1);Grid.SetColumn(_viewport,1);
            Tab.Content = new Border { Margin=new Thickness(12,0,12,12),Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(215,220,224)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Child=concreteViewer};
            // Called last, because it updates text on controls that must all exist by this point.
            ApplyLanguage(language);
        }
        public TabItem Tab { get; }
        /// <summary>
        /// Returns a snapshot copy in ascending page order, because the backing set is a SortedSet.
        /// Later selection changes do not affect arrays already returned.
        /// </summary>
        public IReadOnlyList<int> SelectedPageIndices => _selectedPageIndices.ToArray();
        internal string CurrentPageMetadataForTest => _metadata.Text;
        internal void RequestCloseForTest() => _closeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        /// <summary>
        /// Uses a real hit test rather than raising Click. It returns false when the button is
        /// collapsed, has zero size, or is covered by another element at its centre.
        /// </summary>
        internal bool RequestCloseThroughVisibleHitTestForTest()
        {
            // Forces a layout pass so ActualWidth, ActualHeight and IsVisible are current before
            // they are read.
            Tab.UpdateLayout();
            if (!_closeButton.IsVisible || _closeButton.ActualWidth <= 0 || _closeButton.ActualHeight <= 0)
                return false;
            // The centre of the button is mapped into Tab coordinates because InputHitTest is
            // evaluated relative to Tab.
            var point = _closeButton.TranslatePoint(new Point(_closeButton.ActualWidth / 2, _closeButton.ActualHeight / 2), Tab);
            var target = Tab.InputHitTest(point);
            if (target is not DependencyObject targetObject || !IsDescendantOf(targetObject, _closeButton))
                return false;
            // InputHitTest returns an IInputElement, which may be a ContentElement rather than a
            // UIElement. Only a UIElement is used to raise the synthetic event here.
            if (target is not UIElement element)
                return false;
            // This raises the same tunnelling PreviewMouseUp that the real close handler listens
            // for, so it exercises that path and not Click.
            element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = Mouse.PreviewMouseUpEvent,
                Source = target
            });
            return true;
        }
    }
}
