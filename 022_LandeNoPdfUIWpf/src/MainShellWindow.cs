using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.UI.Wpf;

public sealed partial class MainShellWindow : Window
{
    /// <summary>
    /// Document tabs sit in this control; the zero margin and border with a transparent background
    /// let the workspace host's own background show through.
    /// </summary>
    private readonly TabControl _tabs = new()
    {
        Margin = new Thickness(0),
        BorderThickness = new Thickness(0),
        Background = System.Windows.Media.Brushes.Transparent
    };
    private readonly Grid _workspaceHost = new();
    private readonly DockPanel _rootPanel = new();
    /// <summary>
    /// Assigned once in the constructor, which is why no initializer is given here.
    /// </summary>
    private readonly Border _commandBar;
    private readonly Border _statusBar;
    private readonly Border _emptyWorkspace = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// One view per open document, keyed by id, so a document id maps to at most one view.
    /// </summary>
    private readonly Dictionary<DocumentId, DocumentView> _views = [];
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
    private readonly StackPanel _pdfReadingCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly StackPanel _pdfToolsCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly StackPanel _convertCommandGroup = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly Button _settingsButton = new();
    private readonly Button _activateButton = new();
    private readonly Button _purchaseButton = new();
    private readonly TextBlock _entitlementText = new();
    private readonly TextBlock _emptyTitle = new();
    private readonly TextBlock _emptySubtitle = new();
    private readonly System.Collections.Generic.List<Button> _homeButtons = [];
    private readonly Button _recentButton = new();
    private readonly Button _convertToPdfButton = new();
    private Button _convertToPdfHomeButton = new();
    /// <summary>
    /// The two cancel buttons are readonly without initializers, so the constructor must create
    /// both before any busy-state update touches them.
    /// </summary>
    private readonly Button _cancelImageButton;
    private readonly Button _cancelOfficeButton;
    private readonly ContextMenu _recentMenu = new();
    private readonly Border _dropOverlay = new();
    private readonly TextBlock _dropOverlayText = new();
    private ScrollViewer _documentTabScrollViewer = new();
    private Button _documentTabScrollLeftButton = new();
    private Button _documentTabScrollRightButton = new();
    /// <summary>
    /// Stays false until recent files are enabled, and the recent paths start empty, so the recent
    /// menu has nothing to show at first.
    /// </summary>
    private bool _recentEnabled;
    private IReadOnlyList<string> _recentPaths = [];
    private ShellLanguage _language = ShellLanguage.ChineseTraditional;
    private ShellAppearance _appearance = ShellAppearance.Light;
    private string _productVersion = "0.3.0";
    private bool _wordConversionAvailable;
    private bool _excelConversionAvailable;
    /// <summary>
    /// Office and image conversions are tracked separately, so one can be running while the other
    /// is idle.
    /// </summary>
    private bool _officeConversionBusy;
    private bool _imageConversionBusy;
    private ShellConvertToPdfContext _convertToPdfContext;
    private bool _commercialOperationsEnabled;
    private bool _canUndo;
    private bool _canRedo;
    private bool _saveInProgress;
    /// <summary>
    /// Until a status is supplied the licence state reads "not_configured", with an empty string
    /// and null detail.
    /// </summary>
    private ShellEntitlementStatus _entitlementStatus = new(false, "not_configured", string.Empty, null);
}
