/*
 * Handles the document side of the application class: opening PDFs through PDFium into the
 * workspace, recent files and preferences, page delete, rotate, extract, undo and redo, printing,
 * and the installer and entitlement hooks. An open builds a DocumentState, may start a recovery
 * journal, and then registers the document under its DocumentId in several dictionaries (_opened,
 * _navigation, _recoverySessions, _recoveryLifetimes, _recoveryStartTasks) that the later
 * operations read. Edits and history go through the RecoverableDocumentSession when one exists, so
 * the journal records a change before the window shows it; otherwise they go through
 * OrganizeService or the DocumentSession. The awaits use ConfigureAwait(true), so the calls on the
 * WPF window that follow them run back on the UI thread.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Module.Organize;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Pdf.UI.Wpf;
using LandeNo.Platform.Windows;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using Microsoft.Win32;

namespace LandeNo.PdfMaster.Windows;

/// <summary>
/// Opening documents, recent files and preferences, page edits and history, extract and print,
/// the installer hooks and the commercial checks that run beside the licence gate.
/// </summary>
public sealed partial class App : System.Windows.Application
{
    /// <summary>
    /// This is a path under HKEY_CURRENT_USER that both the read and the clear of the installer's
    /// language handoff use.
    /// </summary>
    private const string InstallerRegistryKey = "Software\\landeNo\\PDF Master";
    private const string InstallerLanguageValue = "InstallerLanguage";
    /// <summary>
    /// One OrganizeService serves every open document.
    /// </summary>
    private readonly OrganizeService _organize = new();

    /// <summary>
    /// Passing no presentation means the defaults apply: annotations are restored and the file is
    /// added to the recent list.
    /// </summary>
    private Task<DocumentId?> OpenPathAsync(string path) => OpenPathAsync(path, null);

    /// <summary>
    /// Creates the document state from what PDFium reports, starts its recovery journal and adds it
    /// to the workspace and the window. A file that is already open is only activated.
    /// </summary>
    private async Task<DocumentId?> OpenPathAsync(string path, OpenPathPresentation? presentation)
    {
        // The method returns null until the window, the engine and the password helper all exist.
        if (_window is null || _pdfium is null || _passwordRetry is null)
        {
            return null;
        }
        // The drop policy checks this single path, and the full path it returns is used from here
        // on.
        var decision = PdfDropPolicy.Evaluate([path]);
        if (!decision.Accepted || decision.PdfPath is not { } fullPath)
        {
            _window.SetStatus(LocalizePdfDropMessage(decision.UserMessage));
            return null;
        }
        // A duplicate is found by comparing the first source's local path of each workspace
        // document with PathsEqual.
        var existing = _workspace.Snapshot().Documents.FirstOrDefault(document =>
            PathsEqual(document.Current.Sources.Values.First().Source.LocalPath, fullPath));
        if (existing is not null)
        {
            _workspace.Activate(existing.Id);
            // The window is refreshed with the existing document's current dirty flag, page count,
            // revision and page index. The page index is 0 when the document has no navigator.
            _window.UpsertDocument(new ShellDocument(existing.Id, existing.Current.Sources.Values.First().Source.DisplayName,
                existing.Current.Pages.Length, existing.IsDirty,
                _navigation.TryGetValue(existing.Id, out var navigator) ? navigator.CurrentPageIndex : 0, existing.Current.Revision.Value));
            _window.SetStatus(T("该 PDF 已经打开。", "This PDF is already open."));
            return existing.Id;
        }
        var displayName = presentation?.Title ?? Path.GetFileName(fullPath);
        // The open runs through _passwordRetry, which supplies the password for each attempt on an
        // encrypted file.
        var opened = await _passwordRetry.ExecuteEngineAsync(
            displayName,
            (password, token) => _pdfium.OpenAsync(new PdfOpenRequest(fullPath, password, ResourceBudget.PdfiumDefault, "open"), token),
            CancellationToken.None).ConfigureAwait(true);
        if (!opened.IsSuccess)
        {
            _window.SetStatus(FriendlyOpenError(opened.Error.Code));
            return null;
        }
        DocumentState state;
        try
        {
            // The state is built after PDFium has opened the file. If building it throws, the
            // engine handle is closed so that it does not stay open without a document.
            state = await CreateDocumentStateAsync(fullPath, displayName, opened.Value).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            LogException("DOCUMENT_STATE_FAILED", exception);
            await _pdfium.CloseAsync(opened.Value.Token, CancellationToken.None).ConfigureAwait(true);
            _window.SetStatus(FriendlyOpenError(EngineErrorCode.Unexpected));
            return null;
        }
        var session = new DocumentSession(state);
        RecoverableDocumentSession? recoverable = null;
        // A missing presentation counts as RestoreAnnotations being true.
        if (_recoveryLifecycle is not null && (presentation?.RestoreAnnotations ?? true))
        {
            var lifetime = new CancellationTokenSource();
            // The cancellation source and the start task are stored under the document id before
            // the await. The path that loses the race below removes both of them again.
            _recoveryLifetimes[state.Id] = lifetime;
            var start = _recoveryLifecycle.StartAsync(state, lifetime.Token);
            _recoveryStartTasks[state.Id] = start;
            try
            {
                var started = await start.ConfigureAwait(true);
                // When the start result is a failure, the plain session is kept and the document
                // opens without a journal.
                if (started.IsSuccess)
                {
                    recoverable = started.Value;
                    session = recoverable.Session;
                }
            }
            catch (Exception exception)
            {
                // The document still opens; only its crash recovery is unavailable.
                LogException("RECOVERY_START_FAILED", exception);
            }
        }
        // A second open of the same file that finished first wins; this one is released.
        if (!ReferenceEquals(_workspace.Add(session), session))
        {
            // The losing open gives everything back: the engine handle, the journal (marked
            // clean), the lifetime source and the start task. It then returns whichever document
            // the workspace now has active.
            await _pdfium.CloseAsync(opened.Value.Token, CancellationToken.None).ConfigureAwait(true);
            if (recoverable is not null)
            {
                await recoverable.MarkCleanAsync(CancellationToken.None).ConfigureAwait(true);
            }
            if (_recoveryLifetimes.Remove(state.Id, out var unused))
            {
                unused.Dispose();
            }
            _recoveryStartTasks.Remove(state.Id);
            return _workspace.Snapshot().ActiveDocumentId;
        }
        if (recoverable is not null)
        {
            _recoverySessions[state.Id] = recoverable;
        }
        // The engine token kept here is the one that printing later renders with.
        _opened[state.Id] = new OpenedDocument(state, opened.Value.Token);
        // Navigation starts at the first page.
        _navigation[state.Id] = new DocumentPageNavigator(state.Current.Pages.Length, 0);
        // A newly opened document is reported as not dirty.
        _window.UpsertDocument(new ShellDocument(state.Id, displayName, state.Current.Pages.Length, false, 0, state.Current.Revision.Value));
        _window.RequestInitialPages(state.Id);
        UpdateHistoryAvailability(state.Id);
        // A missing presentation counts as Reset being true, so a plain open adds the file to the
        // recent list.
        if (presentation?.Reset ?? true)
        {
            await UpdateSettingsAsync(_settings.AddRecent(fullPath)).ConfigureAwait(true);
        }
        _window.SetStatus(T($"已打开 {displayName}", $"Opened {displayName}"));
        return state.Id;
    }

    /// <summary>
    /// One source asset covering every page PDFium reported, in order and unrotated, fingerprinted
    /// by the file's length, write time and SHA-256.
    /// </summary>
    private static async Task<DocumentState> CreateDocumentStateAsync(string path, string displayName, PdfOpenResult opened)
    {
        // FileInfo supplies the length and the last write time for the fingerprint.
        var file = new FileInfo(path);
        string sha256;
        // FileShare.Read lets other readers keep the file open while it is hashed.
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Convert.ToHexString produces uppercase hex.
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
        }
        var source = new SourceAsset(
            SourceAssetId.New(),
            new DocumentSource(displayName, file.FullName, file.FullName, new SourceFingerprint(file.Length, file.LastWriteTimeUtc, sha256)),
            opened.PageCount,
            opened.Encryption,
            opened.Signatures);
        var id = DocumentId.New();
        var revision = new DocumentRevision(0);
        var snapshot = DocumentSnapshot.Create(
            id,
            revision,
            Enumerable.Range(0, opened.PageCount).Select(index => new PageRef(PageId.New(), new PageOrigin(source.Id, index), new PageTransform(0))),
            [source]);
        // The state starts at revision 0 in the Editing lifecycle, with a fresh RecoveryIdentity.
        return new DocumentState(id, DocumentLifecycle.Editing, snapshot, revision, null, RecoveryIdentity.New());
    }

    private async Task OpenRecentAsync(string path)
    {
        // A file that has disappeared is dropped from the recent list instead of being opened.
        if (!File.Exists(path))
        {
            await UpdateSettingsAsync(_settings.RemoveRecent(path)).ConfigureAwait(true);
            _window?.SetStatus(T("该文件已不存在，已从最近文件中移除。", "The file no longer exists and was removed from recent files."));
            return;
        }
        await OpenPathAsync(path).ConfigureAwait(true);
    }

    /// <summary>
    /// The window shows the new settings at once; a failed save is logged and reported, and the
    /// settings stay in effect for this session.
    /// </summary>
    private async Task UpdateSettingsAsync(UserSettings updated)
    {
        // The new settings are held in memory before the save, so they apply even if the save
        // fails or there is no store.
        _settings = updated;
        _window?.SetRecentFiles(updated.RecentFilesEnabled, updated.RecentFiles);
        if (_settingsStore is null)
        {
            return;
        }
        try
        {
            await _settingsStore.SaveAsync(updated, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            LogException("SETTINGS_SAVE_FAILED", exception);
            _window?.SetStatus(T("设置未能保存；本次运行仍按新设置使用。", "Settings could not be saved; they apply until the app closes."));
        }
    }

    private async Task ApplyPreferencesAsync(ShellPreferences preferences)
    {
        // SimplifiedChinese, and any value not listed, maps to "zh-CN".
        var language = preferences.Language switch
        {
            ShellLanguage.TraditionalChinese => "zh-Hant",
            ShellLanguage.English => "en",
            _ => "zh-CN",
        };
        // LanguagePreferenceExplicit only ever turns on. If the stored language is "en" and the
        // user picks English, the flag stays as it was; picking Traditional Chinese sets it, and
        // it stays set after that.
        var updated = (preferences.RecentFilesEnabled ? _settings.EnableRecent() : _settings.DisableRecent()) with
        {
            Language = language,
            Appearance = preferences.Appearance.ToString(),
            LanguagePreferenceExplicit = _settings.LanguagePreferenceExplicit || language != _settings.Language,
        };
        await UpdateSettingsAsync(updated).ConfigureAwait(true);
        // The window is given preferences rebuilt from the stored settings, so it shows what was
        // actually saved.
        _window?.SetPreferences(ToShellPreferences(_settings), ProductVersion());
    }

    /// <summary>
    /// An unknown language string becomes SimplifiedChinese. The appearance is parsed without
    /// regard to case, and an unknown appearance falls back to System.
    /// </summary>
    private static ShellPreferences ToShellPreferences(UserSettings settings) => new(
        settings.Language switch
        {
            "zh-Hant" => ShellLanguage.TraditionalChinese,
            "en" => ShellLanguage.English,
            _ => ShellLanguage.SimplifiedChinese,
        },
        Enum.TryParse<ShellAppearance>(settings.Appearance, true, out var appearance) ? appearance : ShellAppearance.System,
        settings.RecentFilesEnabled);

    /// <summary>
    /// The installer leaves the language the user picked (a name or an LCID) under the product's
    /// key in HKCU; it is read once and cleared after the settings accepted it.
    /// </summary>
    private static string? ReadInstallerLanguageHandoff()
    {
        // Only security, access and IO errors become null; any other exception reaches the caller.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallerRegistryKey);
            // ToString turns the stored value into text whether it holds a string or a number. A
            // missing key or value gives null.
            return key?.GetValue(InstallerLanguageValue)?.ToString();
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static void ClearInstallerLanguageHandoff()
    {
        // Nothing happens when the key is missing. An absent value is not an error, but exceptions
        // from the registry are not caught here.
        using var key = Registry.CurrentUser.OpenSubKey(InstallerRegistryKey, writable: true);
        key?.DeleteValue(InstallerLanguageValue, throwOnMissingValue: false);
    }

    private static string ProductVersion()
    {
        // The informational version is preferred, then the assembly version, then "0.0.0".
        var version = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(App).Assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        // The build metadata after '+' (a commit id) is not shown to the user.
        return version.Split('+')[0];
    }

    /// <summary>
    /// After the user agrees, the app closes through its normal close path, and OnExit starts the
    /// uninstaller once every document has been closed.
    /// </summary>
    private void RequestUninstall()
    {
        if (_window is null)
        {
            return;
        }
        // The uninstaller is looked for next to the application's own binaries.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe")))
        {
            _window.SetStatus(T("未找到卸载程序；请在 Windows 设置的“应用”中卸载。", "The uninstaller was not found; uninstall from Apps in Windows Settings."));
            return;
        }
        if (MessageBox.Show(
                _window,
                T("将关闭 LandeNo PDF Master 并启动卸载程序。是否继续？", "LandeNo PDF Master will close and start the uninstaller. Continue?"),
                T("卸载", "Uninstall"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The flag is set before Close, so that OnExit sees it when the app shuts down.
        _launchUninstallerAfterExit = true;
        _window.Close();
    }

    private async Task ApplyHistoryAsync(DocumentId? id, bool undo)
    {
        // The method returns quietly when there is no id, the document is not in the workspace, or
        // there is nothing to undo or redo.
        if (id is not { } documentId || !_workspace.TryGet(documentId, out var session) ||
            (undo ? !session.CanUndo : !session.CanRedo))
        {
            return;
        }
        DocumentState state;
        if (_recoverySessions.TryGetValue(documentId, out var recoverable))
        {
            var result = undo
                ? await recoverable.UndoAsync(CancellationToken.None).ConfigureAwait(true)
                : await recoverable.RedoAsync(CancellationToken.None).ConfigureAwait(true);
            // When the journal step fails, the method stops before refreshing, so the window keeps
            // showing the earlier state.
            if (!result.IsSuccess)
            {
                _window?.SetStatus(T("更改未能记录到自动恢复，文档未改变。", "The change could not be recorded for recovery; the document is unchanged."));
                return;
            }
            state = result.Value;
        }
        else
        {
            // Without a journal, the session undoes or redoes the step directly.
            state = undo ? session.Undo() : session.Redo();
        }
        RefreshEditedDocument(state);
        _window?.SetDocumentDirtyState(documentId, state.IsDirty);
    }

    /// <summary>
    /// Each handler passes two builders. The journaled path uses only the operation, and the other
    /// path uses only the OrganizeService call.
    /// </summary>
    private Task DeletePagesAsync(ShellPageSelectionRequest request)
        => EditSelectedPagesAsync(request.DocumentId, request.PageIndices,
            (state, pages) => new DeletePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. pages]),
            (session, pages) => _organize.Delete(session, pages));

    private Task RotatePagesAsync(ShellPageRotationRequest request)
        => EditSelectedPagesAsync(request.DocumentId, request.PageIndices,
            (state, pages) => new RotatePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. pages], request.ClockwiseQuarterTurns),
            (session, pages) => _organize.Rotate(session, pages, request.ClockwiseQuarterTurns));

    /// <summary>
    /// With a recovery journal the edit is journaled before it applies; without one it goes
    /// straight through OrganizeService. Either way the window is refreshed from the new state.
    /// </summary>
    private async Task EditSelectedPagesAsync(
        DocumentId id,
        IReadOnlyList<int> pageIndices,
        Func<DocumentState, PageId[], DocumentOperation> operation,
        Func<DocumentSession, PageId[], DocumentState> organize)
    {
        if (!_workspace.TryGet(id, out var session))
        {
            return;
        }
        var current = session.Snapshot();
        // Indices are kept only if they are in range, then deduplicated and sorted. With six
        // pages, [5, 2, 2, -1, 9] becomes [2, 5].
        var pages = pageIndices.Where(index => index >= 0 && index < current.Current.Pages.Length)
            .Distinct().Order().ToArray();
        if (pages.Length == 0)
        {
            return;
        }
        // Indices are turned into PageIds while the snapshot taken above is still current. The
        // operation also carries that snapshot's revision.
        var pageIds = pages.Select(index => current.Current.Pages[index].Id).ToArray();
        try
        {
            DocumentState state;
            if (_recoverySessions.TryGetValue(id, out var recoverable))
            {
                // The journal records the operation before it applies. On failure the document is
                // left unchanged.
                var applied = await recoverable.ApplyAsync(operation(current, pageIds), CancellationToken.None).ConfigureAwait(true);
                if (!applied.IsSuccess)
                {
                    _window?.SetStatus(T("更改未能记录到自动恢复，文档未改变。", "The change could not be recorded for recovery; the document is unchanged."));
                    return;
                }
                state = applied.Value;
            }
            else
            {
                state = organize(session, pageIds);
            }
            // The lowest selected index is passed to the refresh together with the new state.
            RefreshEditedDocument(state, pages[0]);
            _window?.SetDocumentDirtyState(id, state.IsDirty);
        }
        catch (DomainInvariantException)
        {
            // A DomainInvariantException from either path is reported with the message that a
            // document must keep at least one page.
            _window?.SetStatus(T("无法完成此页面操作；文档至少需要保留一页。", "This page operation cannot be completed; a document must keep at least one page."));
        }
    }

    /// <summary>
    /// Writes the selected pages, in document order and with their added rotation, to a new PDF
    /// through the safe-save pipeline; the open document is not changed.
    /// </summary>
    private async Task ExtractPagesAsync(ShellPageSelectionRequest request)
    {
        if (_window is null || _pdfium is null || _qpdf is null || _passwordRetry is null ||
            !_workspace.TryGet(request.DocumentId, out var session))
        {
            return;
        }
        var document = session.Snapshot();
        // The indices are filtered and sorted the same way as for edits, but here the PageRefs are
        // kept, so each page's source index and rotation travel with it.
        var pages = request.PageIndices.Where(index => index >= 0 && index < document.Current.Pages.Length)
            .Distinct().Order().Select(index => document.Current.Pages[index]).ToArray();
        if (pages.Length == 0)
        {
            return;
        }
        // The first selected page's source supplies the path, the suggested file name, the
        // password prompt and the signature state.
        var source = document.Current.Sources[pages[0].Origin.SourceId];
        var dialog = new SaveFileDialog
        {
            Filter = T("PDF 文件 (*.pdf)|*.pdf", "PDF files (*.pdf)|*.pdf"),
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(source.Source.LocalPath) + T("-提取.pdf", "-extract.pdf"),
            Title = T("提取页面", "Extract Pages")
        };
        if (dialog.ShowDialog(_window) != true)
        {
            return;
        }
        // The target may not be the source file itself.
        if (PathsEqual(source.Source.LocalPath, dialog.FileName))
        {
            _window.SetStatus(T("提取不会覆盖原始 PDF；请选择其他文件名或位置。",
                "Extract preserves the original PDF; choose another name or location."));
            return;
        }
        // The warning is shown only for a signed source. An unsigned source counts as acknowledged
        // without any dialog.
        var acknowledgedSignatureRisk = source.Signatures != SignaturePresence.Signed ||
            MessageBox.Show(_window,
                T("提取会创建不含原数字签名的新 PDF。是否继续？",
                  "Extracting creates a new PDF without the original digital signature. Continue?"),
                T("数字签名提示", "Digital Signature Notice"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!acknowledgedSignatureRisk)
        {
            return;
        }
        var target = dialog.FileName;
        // The overwrite flag records whether the target exists once the dialog, which already
        // asked about overwriting, has closed.
        var overwrite = File.Exists(target);
        // The commit journal lives under the user's LocalApplicationData folder.
        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landeNo", "PDF Master");
        var service = new SafeSaveService(_qpdf, new EngineOutputValidationService(_qpdf, _pdfium), new WindowsAtomicFileCommitter(),
            new FileSaveCommitJournal(Path.Combine(dataRoot, "SaveJournal", "commits.jsonl")));
        // The busy state is always cleared in the finally block below, even if the save throws.
        _window.SetDocumentSaveBusy(true);
        try
        {
            // The source page indices and their quarter turns are passed as two arrays in the same
            // page order.
            var result = await _passwordRetry.ExecuteApplicationAsync(source.Source.DisplayName, (password, token) =>
                service.SaveAsync(new SafeSaveRequest(
                    source.Source.LocalPath, password, target, overwrite, pages.Length, source.Signatures,
                    acknowledgedSignatureRisk, ResourceBudget.QpdfDefault,
                    pages.Select(page => page.Origin.SourcePageIndex).ToArray(),
                    pages.Select(page => page.Transform.ClockwiseQuarterTurns).ToArray()), token),
                CancellationToken.None).ConfigureAwait(true);
            // There are three outcomes: success with the page count and target, a cancellation, or
            // a generic failure.
            _window.SetStatus(result.IsSuccess
                ? T($"已提取 {pages.Length} 页：{target}", $"Extracted {pages.Length} page(s): {target}")
                : result.Error.Code == AppErrorCode.Cancelled
                    ? T("已取消提取。", "Extract cancelled.")
                    : T("页面提取未完成，请检查目标位置后重试。", "Extracting pages did not complete. Check the target location and try again."));
        }
        finally
        {
            _window.SetDocumentSaveBusy(false);
        }
    }

    /// <summary>
    /// The user picks printer, copies and pages in the Windows print dialog; each page of the
    /// working document is then rendered by PDFium at the size the print layout asks for, turned by
    /// its added rotation, and spooled. The document's pages and engine handle are captured first,
    /// so an edit made while printing does not change the job.
    /// </summary>
    private async Task PrintPdfAsync(DocumentId? id)
    {
        // Printing does not start while a print operation for the same document is still running.
        if (_window is null || _pdfium is null || id is not { } documentId ||
            !_workspace.TryGet(documentId, out var session) ||
            !_opened.TryGetValue(documentId, out var opened) || _printOperations.ContainsKey(documentId))
        {
            return;
        }
        var document = session.Snapshot();
        var pages = document.Current.Pages;
        // The current page comes from the navigator and is 0 when there is none. The Current
        // choice in the dialog uses it.
        var currentIndex = _navigation.TryGetValue(documentId, out var navigator) ? navigator.CurrentPageIndex : 0;
        // The dialog counts pages from one and offers the whole document as its default range.
        var dialog = new System.Windows.Controls.PrintDialog
        {
            UserPageRangeEnabled = true,
            CurrentPageEnabled = true,
            MinPage = 1,
            MaxPage = (uint)pages.Length,
            PageRange = new System.Windows.Controls.PageRange(1, pages.Length),
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        WindowsPdfPrintResult result;
        try
        {
            // The user's choice is mapped to a selection. For example, pages 2 to 4 become
            // Range(count, 2, 4), and any choice not listed means all pages.
            var selection = dialog.PageRangeSelection switch
            {
                System.Windows.Controls.PageRangeSelection.UserPages => PdfPrintPageSelection.Range(pages.Length, dialog.PageRange.PageFrom, dialog.PageRange.PageTo),
                System.Windows.Controls.PageRangeSelection.CurrentPage => PdfPrintPageSelection.Current(pages.Length, currentIndex),
                _ => PdfPrintPageSelection.All(pages.Length),
            };
            var prepared = _printService.Prepare(
                pages.Length,
                selection,
                dialog.PrintQueue?.FullName,
                (short)Math.Clamp(dialog.PrintTicket?.CopyCount ?? 1, 1, short.MaxValue),
                documentName: document.Current.Sources.Values.First().Source.DisplayName);
            if (!prepared.IsSuccess)
            {
                ShowPrintFailure(prepared.Error);
                return;
            }
            // The plan is disposed when this block ends, which is after the print task has been
            // awaited.
            using var plan = prepared.Value;
            var cancellation = new CancellationTokenSource();
            // The engine and its token are copied into locals, so the local functions below use
            // these captured values.
            var pdfium = _pdfium;
            var token = opened.EngineToken;
            async Task<PdfPrintPageDescriptor?> DescribeAsync(int index, CancellationToken cancellationToken)
            {
                // A page whose info cannot be read gives null. Otherwise its size is turned by its
                // added rotation.
                var info = await pdfium.GetPageInfoAsync(token, pages[index].Origin.SourcePageIndex, cancellationToken).ConfigureAwait(false);
                if (!info.IsSuccess)
                {
                    return null;
                }
                var size = PageRotationGeometry.Apply(new PdfPageSize(info.Value.WidthPoints, info.Value.HeightPoints), pages[index].Transform.ClockwiseQuarterTurns);
                return new PdfPrintPageDescriptor(size.WidthPoints, size.HeightPoints);
            }
            async Task<PdfPrintRaster?> RenderAsync(int index, int width, int height, CancellationToken cancellationToken)
            {
                // The engine renders the unrotated page, so an odd quarter turn swaps the sides.
                var turns = pages[index].Transform.ClockwiseQuarterTurns;
                // For one quarter turn with 800×600 asked, the engine renders 600×800 and the
                // rotation turns the result back to 800×600.
                var (renderWidth, renderHeight) = turns % 2 != 0 ? (height, width) : (width, height);
                var rendered = await pdfium.RenderPageAsync(new RenderPageRequest(
                    token, pages[index].Origin.SourcePageIndex, renderWidth, renderHeight,
                    new SharedBitmapDescriptor("client-print", checked((long)renderWidth * renderHeight * 4), renderWidth, renderHeight, renderWidth * 4, "BGRA32")),
                    cancellationToken).ConfigureAwait(false);
                if (!rendered.IsSuccess)
                {
                    return null;
                }
                var bitmap = MainShellWindow.RotateBitmap(
                    MainShellWindow.ToBitmap(rendered.Value.Width, rendered.Value.Height, rendered.Value.Stride, rendered.Value.Pixels),
                    turns);
                // The pixels are copied out with a row stride of exactly the width times 4 bytes.
                var stride = bitmap.PixelWidth * 4;
                var pixels = new byte[stride * bitmap.PixelHeight];
                bitmap.CopyPixels(pixels, stride, 0);
                return new PdfPrintRaster(bitmap.PixelWidth, bitmap.PixelHeight, stride, pixels);
            }
            var task = _printService.PrintAsync(plan, DescribeAsync, RenderAsync, cancellation.Token);
            // Registering the operation makes the check at the top refuse a second print. The
            // finally block removes it again.
            _printOperations[documentId] = new PrintOperation(cancellation, task);
            _window.SetStatus(T($"正在打印到 {plan.PrinterName}…", $"Printing to {plan.PrinterName}…"));
            try
            {
                result = await task.ConfigureAwait(true);
            }
            finally
            {
                _printOperations.Remove(documentId);
                cancellation.Dispose();
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // An ArgumentOutOfRangeException from anywhere in this block is reported as invalid
            // pages.
            result = new WindowsPdfPrintResult(WindowsPdfPrintStatus.InvalidPages);
        }
        if (result.Status == WindowsPdfPrintStatus.Printed)
        {
            _window.SetStatus(T("已发送到打印机。", "Sent to the printer."));
        }
        else if (result.Status == WindowsPdfPrintStatus.Cancelled)
        {
            _window.SetStatus(T("已取消打印。", "Printing cancelled."));
        }
        else
        {
            ShowPrintFailure(result);
        }
    }

    /// <summary>
    /// Asks the licensing authority for a fresh signed entitlement and hands it to the provider,
    /// which verifies it before anything changes. Any failure leaves the local state as it is.
    /// </summary>
    private async Task SynchronizeAuthorityEntitlementAsync()
    {
        // The method does nothing without both the commercial client and the production provider.
        if (_commercialClient is null || _productionEntitlementProvider is null)
        {
            return;
        }
        try
        {
            var response = await _commercialClient.RefreshEntitlementAsync(CancellationToken.None).ConfigureAwait(true);
            var result = await _productionEntitlementProvider.AcceptResponseAsync(response, CancellationToken.None).ConfigureAwait(true);
            // When the provider returns no entitlement, the current one is applied again.
            ApplyEntitlementSnapshot(result.Entitlement ?? _entitlement);
        }
        catch (Exception exception)
        {
            // Every exception is logged and swallowed, so the entitlement in effect stays as it
            // was.
            LogException("ENTITLEMENT_SYNC_FAILED", exception);
        }
    }

    /// <summary>
    /// An order left pending by an earlier run is checked once at startup, so a payment made
    /// while the app was closed is claimed.
    /// </summary>
    private async Task ReconcileCommercialStateAsync()
    {
        if (_commercialClient is null || _productionEntitlementProvider is null)
        {
            return;
        }
        try
        {
            var state = await _commercialClient.LoadStateAsync(CancellationToken.None).ConfigureAwait(true);
            // A check runs only when the stored state holds an order.
            if (state?.Order is { } order)
            {
                ApplyPurchaseStep(await new PublicPurchaseActivation(_commercialClient, _productionEntitlementProvider.AcceptResponseAsync)
                    .CheckOnceAsync(order, CancellationToken.None).ConfigureAwait(true));
            }
        }
        catch (Exception exception)
        {
            LogException("COMMERCIAL_RECONCILE_FAILED", exception);
        }
    }

    /// <summary>
    /// Polls the order every few seconds until it is licensed, closes unpaid, expires or the app
    /// shuts down. Only a separately signed entitlement the provider accepts counts as paid.
    /// </summary>
    private async Task MonitorPurchaseAsync(PublicOrder order, CancellationToken cancellationToken)
    {
        if (_commercialClient is null || _productionEntitlementProvider is null)
        {
            return;
        }
        var activation = new PublicPurchaseActivation(_commercialClient, _productionEntitlementProvider.AcceptResponseAsync);
        try
        {
            // The loop ends when the safe clock reaches the order's expiry, when a step reaches an
            // end, or when cancellation is requested.
            while (_clockSafeUtc() < order.ExpiresUtc)
            {
                // The first check comes after the first delay, not immediately.
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(true);
                try
                {
                    if (ApplyPurchaseStep(await activation.CheckOnceAsync(order, cancellationToken).ConfigureAwait(true)))
                    {
                        return;
                    }
                }
                catch (PublicCommercialException exception)
                {
                    // Only PublicCommercialException is logged and retried. Other exceptions,
                    // apart from cancellation, leave the method.
                    LogException("PURCHASE_STATUS_FAILED", exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns true once the order has reached an end: licensed, or closed without payment.
    /// </summary>
    private bool ApplyPurchaseStep(PurchaseActivationStep step)
    {
        // Any other step kind means the order is still open, so polling continues.
        switch (step.Kind)
        {
            case PurchaseActivationStepKind.Licensed:
                // The confirmation is shown even when the step carries no entitlement.
                if (step.LicensedEntitlement is { } licensed)
                {
                    ApplyEntitlementSnapshot(licensed);
                }
                var confirmed = T("付款已确认，永久授权已激活。", "Payment confirmed; the perpetual license is active.");
                _purchaseWindow?.PaymentConfirmed(confirmed);
                _window?.SetStatus(confirmed);
                return true;
            case PurchaseActivationStepKind.TerminalUnpaid:
                _window?.SetStatus(T("订单已关闭，未完成付款。", "The order closed without payment."));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Installer hook (`--initialize-installation-trial`): establishes the installation's trial
    /// through the licensing authority. 0 means an entitlement is established; 2 means the
    /// authority did not grant one; 1 means setup failed.
    /// </summary>
    private static async Task<int> InitializeInstallationEntitlementAsync()
    {
        try
        {
            // A new entitlement foundation is built for this hook, and its client is disposed when
            // the method ends.
            var (provider, _, client) = CreateEntitlementFoundation();
            using var commercialClient = client;
            var current = await provider.GetCurrentAsync(CancellationToken.None).ConfigureAwait(false);
            // An installation that is already complete returns 0 without contacting the authority.
            if (IsInstallationEntitlementComplete(current.State))
            {
                return 0;
            }
            var response = await commercialClient.ResolveTrialAsync(CancellationToken.None).ConfigureAwait(false);
            // If the cast or the call throws, the catch below turns it into 1.
            var result = await ((ProductionEntitlementProvider)provider).AcceptResponseAsync(response, CancellationToken.None).ConfigureAwait(false);
            return result.Entitlement is { } entitlement && IsInstallationEntitlementComplete(entitlement.State) ? 0 : 2;
        }
        catch
        {
            // Every exception, of any type, becomes exit code 1.
            return 1;
        }
    }
}
