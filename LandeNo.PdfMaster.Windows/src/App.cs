/*
 * Runs the WPF PDF reader either as a headless installation step or as the full desktop app. When
 * Main sees the installation flag, it initializes the trial entitlement, sets the process exit
 * code and returns without any window. Otherwise OnStartup picks a language from the installer
 * handoff and saved settings, builds the main shell window and wires its events to async handlers.
 * It shows the window and only then creates the entitlement, recovery, PDF worker and Office
 * conversion services. Handlers that fire before that sequence finishes see the service fields
 * still null, and entitlement is re-read every thirty minutes on the dispatcher.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandeNo.Infrastructure.Logging;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Module.ImageToPdf;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Pdf.UI.Wpf;
using LandeNo.Platform.Windows;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.PdfMaster.Windows;

public sealed partial class App : Application
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment, so Main carries STAThread; the
    /// installation branch runs on that thread too.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The flag may appear anywhere among the arguments and is matched ignoring case, so
        // "--Initialize-Installation-Trial" also takes this branch.
        if (args.Any(argument => string.Equals(argument, "--initialize-installation-trial", StringComparison.OrdinalIgnoreCase)))
        {
            // Main is synchronous, so the task is blocked on; GetResult rethrows the original
            // exception rather than an AggregateException.
            Environment.ExitCode = InitializeInstallationEntitlementAsync().GetAwaiter().GetResult();
            return;
        }

        var application = new App();
        // This is the class's own InitializeComponent, which attaches Startup, Exit and the
        // exception hooks; it must run before Run so that OnStartup fires.
        application.InitializeComponent();
        application.Run();
    }

    /// <summary>
    /// Counts trial active or expired, activated, DTimeAuthorized and tester states as initialized;
    /// NotInitialized, VerificationRequired, RevokedOrBlocked and LifetimeOffline all return false.
    /// </summary>
    private static bool IsInstallationEntitlementComplete(EntitlementLifecycleState state)
        => state is EntitlementLifecycleState.TrialActive
            or EntitlementLifecycleState.TrialExpired
            or EntitlementLifecycleState.Activated
            or EntitlementLifecycleState.DTimeAuthorized
            or EntitlementLifecycleState.TesterActivated;

    private MainShellWindow? _window;
    private PdfiumEngineClient? _pdfium;
    private QpdfEngineClient? _qpdf;
    private FileRecoveryStore? _recoveryStore;
    private RecoveryLifecycleService? _recoveryLifecycle;
    private PasswordRetryCoordinator? _passwordRetry;
    private JsonSettingsStore? _settingsStore;
    private OfficeNativeProvider? _officeProvider;
    private OfficePreviewTempStore? _officePreviewTempStore;
    private ImageToPdfService? _imageToPdfService;
    /// <summary>
    /// The source and task belong to the current image conversion; the cancel event only signals
    /// the source, and the task is kept rather than awaited by the drop handler.
    /// </summary>
    private CancellationTokenSource? _imageConversionCancellation;
    private Task? _imageConversionTask;
    private IAppLogger? _logger;
    /// <summary>
    /// These flags coordinate application shutdown and whether the uninstaller is started once the
    /// process exits.
    /// </summary>
    private bool _launchUninstallerAfterExit;
    private bool _applicationCloseInProgress;
    private bool _applicationCloseApproved;
    /// <summary>
    /// Filled from Office detection during startup; both stay false if startup fails before
    /// detection runs.
    /// </summary>
    private bool _wordConversionAvailable;
    private bool _excelConversionAvailable;
    private string? _officeAvailabilityMessage;
    private IEntitlementProvider? _entitlementProvider;
    private IActivationService? _activationService;
    /// <summary>
    /// The same object as _entitlementProvider, kept with its concrete type for members the
    /// interface does not expose.
    /// </summary>
    private ProductionEntitlementProvider? _productionEntitlementProvider;
    private PublicCommercialClient? _commercialClient;
    private DispatcherTimer? _entitlementTimer;
    private PurchaseWindow? _purchaseWindow;
    private Task? _purchaseMonitorTask;
    /// <summary>
    /// Marks a purchase window that is being opened, together with _purchaseWindow and
    /// _purchaseMonitorTask.
    /// </summary>
    private bool _purchaseOpening;

    /// <summary>
    /// Closing MainWindow ends the process. The three hooks only log: none sets Handled or calls
    /// SetObserved, so the runtime's default outcome for each exception still follows.
    /// </summary>
    private void InitializeComponent()
    {
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Startup += OnStartup;
        Exit += OnExit;
        DispatcherUnhandledException += (_, e) =>
        {
            LogException("UI_UNHANDLED", e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            LogException("PROCESS_UNHANDLED", e.ExceptionObject as Exception ?? new InvalidOperationException("Unknown unhandled exception."));
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogException("TASK_UNOBSERVED", e.Exception);
        };
    }

    private async void OnStartup(object? sender, StartupEventArgs e)
    {
        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "landeNo",
            "PDF Master");
        // The logger is created first so that later failures, including settings loading, can be
        // logged.
        _logger = new RedactingFileLogger(Path.Combine(dataRoot, "Logs"));
        _settingsStore = new JsonSettingsStore(Path.Combine(dataRoot, "Settings", "settings.json"));
        var installerLanguage = ReadInstallerLanguageHandoff();
        // An installer-chosen language wins; otherwise the current UI culture decides, giving a
        // default that does not depend on the settings file.
        var safeDefault = InitialApplicationLanguage.Resolve(
            installerLanguage,
            CultureInfo.CurrentUICulture);
        // Seeds _settings before the await so that the window still gets a usable language if the
        // settings store throws.
        _settings = UserSettings.Default with { Language = safeDefault };
        try
        {
            // The boolean tells the store whether the language came from the installer handoff, so
            // it can decide whether to override a stored language.
            _settings = await _settingsStore.ApplyInitialLanguageAsync(
                safeDefault,
                !string.IsNullOrWhiteSpace(installerLanguage),
                CancellationToken.None).ConfigureAwait(true);
            // Runs only after settings were applied, so a failed load leaves the handoff in place
            // for the next launch.
            ClearInstallerLanguageHandoff();
        }
        catch (Exception exception)
        {
            LogException("SETTINGS_INITIALIZATION_FAILED", exception);
        }

        _window = new MainShellWindow
        {
            Icon = BitmapFrame.Create(new Uri(
                "pack://application:,,,/Resources/landeno-pdf-master.ico",
                UriKind.Absolute)),
        };
        _window.SetPreferences(
            ToShellPreferences(_settings),
            ProductVersion());
        _window.SetRecentFiles(_settings.RecentFilesEnabled, _settings.RecentFiles);
        // Assigning MainWindow ties the window's closing to application shutdown under
        // OnMainWindowClose.
        MainWindow = _window;
        _window.Closing += OnMainWindowClosing;
        // The language is passed as a delegate, so the password prompt reads the language current
        // when it appears, not the one at startup.
        _passwordRetry = new PasswordRetryCoordinator(new WpfPasswordPrompt(_window, () => CurrentLanguage));
        _window.OpenRequested += async (_, _) => await OpenAsync().ConfigureAwait(true);
        // Dropped PDFs open one after another, each awaited, so with three files the second starts
        // only after the first has finished opening.
        _window.PdfDropped += async (_, request) =>
        {
            LogDropAccepted("pdf", request.PdfPaths.Count);
            foreach (var path in request.PdfPaths)
            {
                await OpenPathAsync(path).ConfigureAwait(true);
            }
        };
        // Commands like this pass through ExecuteCommercialAsync and are not awaited; the discard
        // lets the handler return at once.
        _window.ConvertToPdfRequested += (_, request) => _ = ExecuteCommercialAsync(() =>
        {
            HandleConvertToPdfRequested(request);
            return Task.CompletedTask;
        });
        _window.ImagesDropped += (_, request) =>
        {
            LogDropAccepted("images", request.ImagePaths.Count);
            _ = ExecuteCommercialAsync(() =>
            {
                // The delegate stores the conversion task and completes immediately, so a long
                // conversion does not hold the gate's task open.
                _imageConversionTask = ConvertImagesAsync(request.ImagePaths);
                return Task.CompletedTask;
            });
        };
        // Does nothing when no conversion has created a cancellation source.
        _window.ImageConversionCancelRequested += (_, _) => _imageConversionCancellation?.Cancel();
        _window.UndoRequested += (_, request) => _ = ExecuteCommercialAsync(() => ApplyHistoryAsync(request.DocumentId, undo: true));
        _window.RedoRequested += (_, request) => _ = ExecuteCommercialAsync(() => ApplyHistoryAsync(request.DocumentId, undo: false));
        // Save and Save As go through ExecuteTrackedSaveCommandAsync, keyed by document id, not
        // through the commercial gate.
        _window.SaveRequested += (_, request) => _ = ExecuteTrackedSaveCommandAsync(
            request.DocumentId, () => SaveAsync(request.DocumentId));
        _window.SaveAsRequested += (_, request) => _ = ExecuteTrackedSaveCommandAsync(
            request.DocumentId, () => SaveAsAsync(request.DocumentId, completingOfficeConversion: false));
        _window.PrintRequested += (_, request) => _ = ExecuteCommercialAsync(() => PrintPdfAsync(request.DocumentId));
        _window.DeletePagesRequested += (_, request) => _ = ExecuteCommercialAsync(() => DeletePagesAsync(request));
        _window.ExtractPagesRequested += (_, request) => _ = ExecuteCommercialAsync(() => ExtractPagesAsync(request));
        _window.SplitPdfRequested += (_, request) => _ = ExecuteCommercialAsync(() => SplitPdfAsync(request.DocumentId));
        _window.RotatePagesRequested += (_, request) => _ = ExecuteCommercialAsync(() => RotatePagesAsync(request));
        // Closing a document is not gated, so it works in any entitlement state.
        _window.DocumentCloseRequested += (_, request) => _ = CloseDocumentSafelyAsync(request.DocumentId);
        _window.ActiveDocumentChanged += (_, request) =>
        {
            // The document is activated before the Convert-to-PDF context and undo/redo
            // availability are recomputed for it.
            ActivateDocument(request.DocumentId);
            UpdateConvertToPdfContext(request.DocumentId);
            UpdateHistoryAvailability(request.DocumentId);
        };
        _window.PageRequested += async (_, request) => await RenderDocumentPageAsync(request).ConfigureAwait(true);
        _window.ThumbnailRequested += async (_, request) => await RenderThumbnailAsync(request).ConfigureAwait(true);
        _window.SearchRequested += async (_, request) => await SearchAsync(request).ConfigureAwait(true);
        _window.PagePresented += (_, presented) =>
        {
            // Bookmarks load the first time any page of a document is presented; after
            // _bookmarkGenerations holds the id, later pages skip the load.
            if (!_bookmarkGenerations.ContainsKey(presented.DocumentId))
            {
                _ = LoadBookmarksAsync(presented.DocumentId);
            }
        };
        _window.RecentFileOpenRequested += async (_, request) => await OpenRecentAsync(request.Path).ConfigureAwait(true);
        _window.RecentFilesClearRequested += async (_, _) => await UpdateSettingsAsync(_settings.ClearRecent()).ConfigureAwait(true);
        // Each recent-files change builds a new settings value from the current _settings and
        // hands it to UpdateSettingsAsync.
        _window.RecentFilesEnabledChanged += async (_, enabled) => await UpdateSettingsAsync(enabled ? _settings.EnableRecent() : _settings.DisableRecent()).ConfigureAwait(true);
        _window.PreferencesChanged += async (_, preferences) => await ApplyPreferencesAsync(preferences).ConfigureAwait(true);
        _window.UninstallRequested += (_, _) => RequestUninstall();
        _window.ActivationRequested += async (_, _) => await ActivateTesterLicenseAsync().ConfigureAwait(true);
        _window.PurchaseRequested += async (_, _) => await PurchaseAsync().ConfigureAwait(true);
        _window.OfficeFileDropped += (_, request) =>
        {
            LogDropAccepted(request.Family == ShellOfficeFamily.Word ? "word" : "excel", request.SourcePaths.Count);
            _ = ExecuteCommercialAsync(() =>
            {
                StartOfficeConversions(request.Family, request.SourcePaths);
                return Task.CompletedTask;
            });
        };
        _window.OfficeConversionCancelRequested += (_, _) => CancelPendingOfficePreviews();
        _window.VisiblePageChanged += (_, change) => OnVisiblePageChanged(change);

        // The window appears before the slow service setup below, so events raised meanwhile find
        // _pdfium, _qpdf and the other services still null.
        _window.Show();

        try
        {
            (_entitlementProvider, _activationService, _commercialClient) = CreateEntitlementFoundation();
            // CreateEntitlementFoundation returns one ProductionEntitlementProvider as both
            // provider and activation service, so this cast matches the object it built.
            _productionEntitlementProvider = (ProductionEntitlementProvider)_entitlementProvider;
            await RefreshEntitlementAsync().ConfigureAwait(true);
            await SynchronizeAuthorityEntitlementAsync().ConfigureAwait(true);
            // Every 30 minutes at Background priority on the app's dispatcher, the entitlement is
            // refreshed and then synchronized, the same order as the startup calls just above.
            _entitlementTimer = new DispatcherTimer(
                TimeSpan.FromMinutes(30),
                DispatcherPriority.Background,
                async (_, _) =>
                {
                    await RefreshEntitlementAsync().ConfigureAwait(true);
                    await SynchronizeAuthorityEntitlementAsync().ConfigureAwait(true);
                },
                Dispatcher);
            _entitlementTimer.Start();
            _recoveryStore = new FileRecoveryStore(Path.Combine(dataRoot, "Recovery"));
            _recoveryLifecycle = new RecoveryLifecycleService(_recoveryStore, new WindowsDpapiProtector());
            // Removes recovery data older than seven days before RestoreRecoveryAsync runs, so
            // stale sessions are not offered for restore.
            await _recoveryStore.DeleteExpiredAsync(TimeSpan.FromDays(7), CancellationToken.None).ConfigureAwait(true);
            // PDFium and qpdf each run in their own worker process with their own resource budget;
            // only PDFium also gets a shared-memory lease factory.
            _pdfium = new PdfiumEngineClient(
                CreateWorker("LandeNo.Pdf.Worker.Pdfium.exe", ResourceBudget.PdfiumDefault),
                new WindowsSharedMemoryLeaseFactory());
            _qpdf = new QpdfEngineClient(
                CreateWorker("LandeNo.Pdf.Worker.Qpdf.exe", ResourceBudget.QpdfDefault));
            // Image conversion output is checked by both engines and written through an atomic
            // committer.
            _imageToPdfService = new ImageToPdfService(
                new EngineOutputValidationService(_qpdf, _pdfium),
                new WindowsAtomicFileCommitter());
            _officeProvider = new OfficeNativeProvider(
                Path.Combine(AppContext.BaseDirectory, "LandeNo.OfficeNative.Worker.exe"),
                new OfficePdfValidator(_qpdf, _pdfium));
            _officePreviewTempStore = new OfficePreviewTempStore(
                Path.Combine(dataRoot, "Temp", "OfficePreview"));
            var officeInstallation = _officeProvider.Detect();
            var officeSupported = officeInstallation.Status == OfficeSupportStatus.Supported;
            // Word or Excel counts as available only when the installation status is Supported and
            // that program was detected; an unsupported install disables both.
            _wordConversionAvailable = officeSupported && officeInstallation.WordAvailable;
            _excelConversionAvailable = officeSupported && officeInstallation.ExcelAvailable;
            _officeAvailabilityMessage = officeInstallation.UserMessage;
            _window.SetOfficeConversionAvailability(
                _wordConversionAvailable,
                _excelConversionAvailable,
                officeInstallation.UserMessage);
            _window.SetOfficeConversionCapabilities(_wordConversionAvailable, _excelConversionAvailable);
            // Recomputes the Convert-to-PDF context now that Office availability is known, for
            // whichever document is already active.
            UpdateConvertToPdfContext(_window.ActiveDocumentId);
            // Only TrialExpired, NotInitialized and VerificationRequired get their own status
            // message; every other state shows the generic prompt to open a PDF.
            _window.SetStatus(_entitlement.State switch
            {
                EntitlementLifecycleState.TrialExpired => T(
                    "试用期已结束。购买或激活后可恢复完整功能。",
                    "Trial expired. Purchase or activate to restore the full feature set."),
                EntitlementLifecycleState.NotInitialized => T(
                    "试用状态尚未初始化；阅读功能仍可使用。",
                    "The trial is not initialized; reading remains available."),
                EntitlementLifecycleState.VerificationRequired => T(
                    "阅读功能可用；请联网刷新授权。",
                    "Reading is available; connect to refresh entitlement."),
                _ => T(
                    "可以打开 PDF 开始阅读。",
                    "Open or drop a PDF to begin."),
            });
            // The commercial state is reconciled before recovery runs, so restored documents are
            // opened under the reconciled entitlement.
            await ReconcileCommercialStateAsync().ConfigureAwait(true);
            await RestoreRecoveryAsync().ConfigureAwait(true);
            // A fresh random id tags this single startup log entry.
            _logger.Info("STARTUP_READY", Guid.NewGuid().ToString("N"), new Dictionary<string, object?>
            {
                ["entitlementState"] = _entitlement.State.ToString(),
                ["officeSupported"] = _wordConversionAvailable || _excelConversionAvailable,
            });
        }
        catch (Exception exception)
        {
            // Any failure stops the remaining setup, so services created after the failing step
            // stay null for the rest of the session.
            LogException("STARTUP_FAILED", exception);
            _window.SetStatus(T(
                "PDF 功能暂时无法启动，请重新打开应用。",
                "PDF features could not start. Please reopen the app."));
        }
    }

    private async Task RefreshEntitlementAsync()
    {
        // Returns without change when startup never got as far as creating the provider or the
        // window.
        if (_entitlementProvider is null || _window is null)
        {
            return;
        }
        // The snapshot is stored here and again in ApplyEntitlementSnapshot, which is also the
        // entry point for snapshots obtained in other ways.
        _entitlement = await _entitlementProvider.GetCurrentAsync(CancellationToken.None).ConfigureAwait(true);
        ApplyEntitlementSnapshot(_entitlement);
    }

    private void ApplyEntitlementSnapshot(EntitlementSnapshot snapshot)
    {
        if (_window is null)
        {
            return;
        }
        _entitlement = snapshot;
        // LifetimeOffline is shown as Activated, and any value not listed falls back to
        // TrialExpired.
        var state = snapshot.State switch
        {
            EntitlementLifecycleState.TrialActive => ShellEntitlementState.TrialActive,
            EntitlementLifecycleState.TrialExpired => ShellEntitlementState.TrialExpired,
            EntitlementLifecycleState.Activated => ShellEntitlementState.Activated,
            EntitlementLifecycleState.LifetimeOffline => ShellEntitlementState.Activated,
            EntitlementLifecycleState.DTimeAuthorized => ShellEntitlementState.DTimeAuthorized,
            EntitlementLifecycleState.TesterActivated => ShellEntitlementState.TesterActivated,
            EntitlementLifecycleState.NotInitialized => ShellEntitlementState.NotInitialized,
            EntitlementLifecycleState.VerificationRequired => ShellEntitlementState.VerificationRequired,
            EntitlementLifecycleState.RevokedOrBlocked => ShellEntitlementState.RevokedOrBlocked,
            _ => ShellEntitlementState.TrialExpired,
        };
        // Besides the mapped state, the window receives the remaining days and the clock-rollback
        // and invalid-local-state flags unchanged.
        _window.SetEntitlementStatus(new ShellEntitlementStatus(
            state,
            snapshot.RemainingDays,
            snapshot.MaterialClockRollbackDetected,
            snapshot.LocalStateInvalid));
    }

    private static (
        IEntitlementProvider Provider,
        IActivationService ActivationService,
        PublicCommercialClient CommercialClient) CreateEntitlementFoundation()
    {
        // The public key ring must sit beside the executable; when it is missing the exception
        // ends this method, and OnStartup's catch logs STARTUP_FAILED.
        var keyPath = Path.Combine(AppContext.BaseDirectory, "licensing-public-key-ring.json");
        if (!File.Exists(keyPath))
        {
            throw new InvalidOperationException("Production licensing key ring is missing.");
        }
        // The entitlement cache and the commercial state live in separate files in the same
        // per-user folder, each with a version in its name.
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "landeNo",
            "Licensing",
            "PDFMaster",
            "entitlement-cache.v2.bin");
        var commercialStatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "landeNo",
            "Licensing",
            "PDFMaster",
            "commercial-state.v1.bin");
        // These identification and device-proof key instances are shared by the entitlement
        // provider and the commercial client, so both present the same device.
        var systemIdentificationProvider = new WindowsSystemIdentificationProvider();
        var deviceProofKeyProvider = new WindowsCngDeviceProofKeyProvider();
        var dataProtector = new WindowsDpapiProtector();
        var provider = new ProductionEntitlementProvider(
            new DisabledDirectLicensingApiClient(),
            systemIdentificationProvider,
            deviceProofKeyProvider,
            new ProtectedFileEntitlementCache(cachePath, new WindowsDpapiProtector()),
            TrustKeyRingLoader.LoadLicenseKeys(keyPath),
            rollbackStore: new WindowsEntitlementRollbackStore(
                new WindowsDpapiProtector(),
                "Software\\landeNo\\PDF Master\\Security",
                "EntitlementFloorV1"),
            applicationId: "landeno.pdf-master");
        // Payment and licensing use separate HttpClients with their own base addresses and a
        // 15-second timeout each, so a stalled server cannot hold startup indefinitely.
        // LANDENO_COMMERCE_STUB_URL, the local stand-in server's own setting, points both at it.
        Uri.TryCreate(Environment.GetEnvironmentVariable("LANDENO_COMMERCE_STUB_URL"), UriKind.Absolute, out var stubServer);
        var commercialClient = new PublicCommercialClient(
            new HttpClient
            {
                BaseAddress = stubServer ?? ProductionPublicEndpoints.Payment,
                Timeout = TimeSpan.FromSeconds(15),
            },
            new HttpClient
            {
                BaseAddress = stubServer ?? ProductionPublicEndpoints.Licensing,
                Timeout = TimeSpan.FromSeconds(15),
            },
            systemIdentificationProvider,
            deviceProofKeyProvider,
            new ProtectedPublicCommercialStateStore(commercialStatePath, dataProtector));
        // The provider fills two tuple slots, as IEntitlementProvider and as IActivationService.
        return (provider, provider, commercialClient);
    }
}
