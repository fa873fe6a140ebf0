/*
 * Keeps the shell's per-document state, all keyed by DocumentId, and the code that starts and
 * retires render and thumbnail generations, reopens a document after an engine failure, and
 * restores recovery sessions at startup. On exit it runs a fixed order: cancel work, wait for
 * outstanding print, split, Office and image tasks, dispose the reader scheduler, mark unchanged
 * recovery sessions clean, close and dispose the engines, delete preview temp files, then dispose
 * cancellation sources. AppDocumentCloseRuntime lets the close coordinator do one document's close
 * steps through App's private state. It can query dirtiness, prompt, save, clear recovery, cancel
 * work, close the engine handle and release local state.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.UI.Wpf;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Module.ImageToPdf;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Platform.Windows;
using LandeNo.Pdf.Module.Organize;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.PdfMaster.Windows;

public sealed partial class App : System.Windows.Application
{
    /// <summary>
    /// Open sessions. RestoreRecoveryAsync uses the instance that Add returns to detect a file that
    /// is already open.
    /// </summary>
    private readonly WorkspaceSession _workspace = new();
    /// <summary>
    /// Pairs each document's state with its engine handle. ReopenAfterWorkerRestartAsync replaces
    /// the entry, and OnExit closes every handle still stored here.
    /// </summary>
    private readonly Dictionary<DocumentId, OpenedDocument> _opened = new();
    private readonly Dictionary<DocumentId, DocumentPageNavigator> _navigation = new();
    private readonly Dictionary<DocumentId, RecoverableDocumentSession> _recoverySessions = new();
    /// <summary>
    /// Latest page-render generation per document and the source that cancels its work. A newer
    /// generation cancels and replaces the older one.
    /// </summary>
    private readonly Dictionary<DocumentId, RenderGenerationState> _renderGenerations = new();
    private readonly Dictionary<DocumentId, RenderGenerationState> _thumbnailGenerations = new();
    private readonly Dictionary<DocumentId, RenderGenerationState> _searchGenerations = new();
    private readonly Dictionary<DocumentId, RenderGenerationState> _bookmarkGenerations = new();
    /// <summary>
    /// Cancelled by ClearRecoveryAsync before recovery data is cleared, and cancelled and disposed
    /// on exit.
    /// </summary>
    private readonly Dictionary<DocumentId, CancellationTokenSource> _recoveryLifetimes = new();
    /// <summary>
    /// Awaited by ClearRecoveryAsync so a recovery start that is still running finishes before the
    /// session is marked clean or deleted.
    /// </summary>
    private readonly Dictionary<DocumentId, Task> _recoveryStartTasks = new();
    private readonly Dictionary<DocumentId, PendingOfficePreview> _pendingOfficePreviews = new();
    private readonly Dictionary<DocumentId, OfficePreviewDocument> _officePreviewDocuments = new();
    private readonly Dictionary<DocumentId, PrintOperation> _printOperations = new();
    private readonly Dictionary<DocumentId, SplitOperation> _splitOperations = new();
    /// <summary>
    /// Collected so OnExit can wait for every Office conversion still in flight before disposing
    /// the engines.
    /// </summary>
    private readonly HashSet<Task> _officeConversionTasks = [];
    /// <summary>
    /// Initial and maximum count of 1: at most one holder passes the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _officePreviewConversionGate = new(1, 1);
    private readonly HashSet<DocumentId> _closingDocuments = [];
    private readonly ReaderWorkScheduler _readerWorkScheduler = new();
    private readonly DocumentCloseCoordinator _closeCoordinator = new();
    private readonly DocumentSaveOperationCoordinator _saveOperations = new();
    private UserSettings _settings = UserSettings.Default;
    private readonly WindowsPdfPrintService _printService = new();
    /// <summary>
    /// Placeholder until entitlement is evaluated: NotInitialized, no time (MinValue) and every
    /// flag false.
    /// </summary>
    private EntitlementSnapshot _entitlement = new(
        EntitlementLifecycleState.NotInitialized,
        null,
        null,
        DateTimeOffset.MinValue,
        0,
        false,
        false,
        "NOT_INITIALIZED");
    /// <summary>
    /// Cancelled first thing in OnExit.
    /// </summary>
    private readonly CancellationTokenSource _purchaseLifetime = new();
    /// <summary>
    /// Returns false when there is no window. On the dispatcher thread the operation runs inline.
    /// Otherwise it is queued at Background priority, and Unwrap turns the resulting
    /// Task&lt;Task&lt;bool&gt;&gt; into the operation's own Task&lt;bool&gt;.
    /// </summary>
    private Task<bool> RunOnUiAsync(Func<Task<bool>> operation)
    {
        if (_window is null) { return Task.FromResult(false); }
        return _window.Dispatcher.CheckAccess()
            ? operation()
            : _window.Dispatcher.InvokeAsync(operation, DispatcherPriority.Background).Task.Unwrap();
    }
    /// <summary>
    /// Example with stored generation 5: a request for 4 gets an already-cancelled token, a request
    /// for 5 shares the stored token, and a request for 6 cancels and disposes 5's source and
    /// stores a new one. The first request for a document just creates the state.
    /// </summary>
    private CancellationToken BeginRenderGeneration(ShellPageRequest request)
    {
        if (_renderGenerations.TryGetValue(request.DocumentId, out var existing))
        {
            if (request.Generation < existing.Generation) { return new CancellationToken(true); }
            if (request.Generation == existing.Generation) { return existing.Cancellation.Token; }
            existing.Cancellation.Cancel();
            existing.Cancellation.Dispose();
        }

        var next = new RenderGenerationState(request.Generation, new CancellationTokenSource());
        _renderGenerations[request.DocumentId] = next;
        return next.Cancellation.Token;
    }
    /// <summary>
    /// False once a newer generation has been stored or the document's state has been released.
    /// </summary>
    private bool IsCurrentGeneration(ShellPageRequest request)
        => _renderGenerations.TryGetValue(request.DocumentId, out var state) && state.Generation == request.Generation;

    /// <summary>
    /// Same rules as BeginRenderGeneration, but on a separate dictionary, so thumbnail generations
    /// never cancel page renders or the reverse.
    /// </summary>
    private CancellationToken BeginThumbnailGeneration(ShellThumbnailRequest request)
    {
        if (_thumbnailGenerations.TryGetValue(request.DocumentId, out var existing))
        {
            if (request.Generation < existing.Generation) { return new CancellationToken(true); }
            if (request.Generation == existing.Generation) { return existing.Cancellation.Token; }
            existing.Cancellation.Cancel();
            existing.Cancellation.Dispose();
        }

        var next = new RenderGenerationState(request.Generation, new CancellationTokenSource());
        _thumbnailGenerations[request.DocumentId] = next;
        return next.Cancellation.Token;
    }

    private bool IsCurrentThumbnailGeneration(ShellThumbnailRequest request)
        => _thumbnailGenerations.TryGetValue(request.DocumentId, out var state) && state.Generation == request.Generation;

    /// <summary>
    /// Opens the first source's local path again through the password retry wrapper. On success it
    /// stores a new OpenedDocument with the same state and the new engine token, replacing the old
    /// entry. Throws InvalidOperationException when either the engine or the retry wrapper has not
    /// been set up.
    /// </summary>
    private async Task<Outcome<OpenedDocument, EngineError>> ReopenAfterWorkerRestartAsync(OpenedDocument opened)
    {
        if (_pdfium is null) { throw new InvalidOperationException(); }
        var source = opened.State.Current.Sources.Values.First().Source.LocalPath;
        if (_passwordRetry is null) { throw new InvalidOperationException(); }
        var reopened = await _passwordRetry.ExecuteEngineAsync(
            opened.State.Current.Sources.Values.First().Source.DisplayName,
            (password, token) => _pdfium.OpenAsync(new PdfOpenRequest(source, password, ResourceBudget.PdfiumDefault, "worker-restart"), token),
            CancellationToken.None).ConfigureAwait(true);
        if (!reopened.IsSuccess)
        {
            return Outcome<OpenedDocument, EngineError>.Failure(reopened.Error);
        }

        var replacement = new OpenedDocument(opened.State, reopened.Value.Token);
        _opened[opened.State.Id] = replacement;
        return Outcome<OpenedDocument, EngineError>.Success(replacement);
    }

    /// <summary>
    /// Only a crashed worker, an exceeded deadline or an exceeded memory limit return true. Any
    /// other code, such as CorruptPdf, returns false.
    /// </summary>
    private static bool ShouldReopen(EngineErrorCode code) => code is EngineErrorCode.WorkerCrashed or EngineErrorCode.DeadlineExceeded or EngineErrorCode.MemoryLimitExceeded;

    /// <summary>
    /// Quits without work if the recovery lifecycle, engine or window is missing. When the restore
    /// itself fails, only a status message is shown and reading stays usable.
    /// </summary>
    private async Task RestoreRecoveryAsync()
    {
        if (_recoveryLifecycle is null || _pdfium is null || _window is null) { return; }
        var restored = await _recoveryLifecycle.RestoreAsync(CancellationToken.None).ConfigureAwait(true);
        if (!restored.IsSuccess)
        {
            _window.SetStatus(T("自动恢复暂不可用；PDF 阅读仍可正常使用。", "Automatic recovery is unavailable; PDF reading remains available."));
            return;
        }

        // Counts sessions actually reopened and shown. The final status message reports it.
        var recovered = 0;
        foreach (var recoverable in restored.Value.Sessions)
        {
            var state = recoverable.Session.Snapshot();
            var source = state.Current.Sources.Values.First().Source.LocalPath;
            // A recovery entry whose source file is gone is skipped silently and not counted.
            if (!File.Exists(source)) { continue; }
            // This returns from the whole method, so later sessions are not processed either.
            if (_passwordRetry is null) { return; }
            var opened = await _passwordRetry.ExecuteEngineAsync(
                state.Current.Sources.Values.First().Source.DisplayName,
                (password, token) => _pdfium.OpenAsync(new PdfOpenRequest(source, password, ResourceBudget.PdfiumDefault, "recovery"), token),
                CancellationToken.None).ConfigureAwait(true);
            // The reopened file must still have the page count recorded for its first source. For
            // example, a journal recorded with 12 pages is skipped if the file now opens with 10.
            // A handle that opened successfully is closed before skipping.
            if (!opened.IsSuccess || opened.Value.PageCount != state.Current.Sources.Values.First().PageCount)
            {
                if (opened.IsSuccess) { await _pdfium.CloseAsync(opened.Value.Token, CancellationToken.None).ConfigureAwait(true); }
                continue;
            }
            // A file already open keeps its session; the duplicate's engine handle is released
            // instead of being stored under a second id.
            if (!ReferenceEquals(_workspace.Add(recoverable.Session), recoverable.Session))
            {
                await _pdfium.CloseAsync(opened.Value.Token, CancellationToken.None).ConfigureAwait(true);
                continue;
            }
            _recoverySessions[state.Id] = recoverable;
            _opened[state.Id] = new OpenedDocument(state, opened.Value.Token);
            // Navigation starts on the first page (index 0) over the session's current page list.
            _navigation[state.Id] = new DocumentPageNavigator(state.Current.Pages.Length, 0);
            _window.UpsertDocument(new ShellDocument(state.Id, state.Current.Sources.Values.First().Source.DisplayName, state.Current.Pages.Length, state.IsDirty, 0, state.Current.Revision.Value));
            _window.RequestInitialPages(state.Id);
            recovered++;
        }

        // Says nothing when no session was restored and no entry was ignored.
        if (recovered > 0 || restored.Value.IgnoredEntries > 0)
        {
            _window.SetStatus(T($"已恢复 {recovered} 个异常退出会话；安全忽略 {restored.Value.IgnoredEntries} 个无效恢复项。",
                $"Restored {recovered} interrupted session(s); safely ignored {restored.Value.IgnoredEntries} invalid recovery item(s)."));
        }
    }

    /// <summary>
    /// Stops the entitlement timer and cancels purchase work before the async shutdown body runs.
    /// Disposes the entitlement provider and commercial client afterwards, then optionally launches
    /// the uninstaller.
    /// </summary>
    private void OnExit(object sender, ExitEventArgs e)
    {
        _entitlementTimer?.Stop();
        _purchaseLifetime.Cancel();
        AsyncShutdownBridge.Run(async () =>
        {
            CancelPendingOfficePreviews();
            _imageConversionCancellation?.Cancel();
            foreach (var print in _printOperations.Values) { print.Cancellation.Cancel(); }
            foreach (var split in _splitOperations.Values) { split.Cancellation.Cancel(); }
            // Each task group is copied to an array and awaited with every exception swallowed, so
            // one failed print, split or conversion cannot stop shutdown.
            var operations = _printOperations.Values.Select(static print => print.Task).ToArray();
            if (operations.Length > 0) { try { await System.Threading.Tasks.Task.WhenAll(operations).ConfigureAwait(false); } catch { } }
            var splits = _splitOperations.Values.Select(static split => split.Task).ToArray();
            if (splits.Length > 0) { try { await System.Threading.Tasks.Task.WhenAll(splits).ConfigureAwait(false); } catch { } }
            var officeTasks = _officeConversionTasks.ToArray();
            if (officeTasks.Length > 0) { try { await System.Threading.Tasks.Task.WhenAll(officeTasks).ConfigureAwait(false); } catch { } }
            if (_imageConversionTask is not null)
            {
                try { await _imageConversionTask.ConfigureAwait(false); } catch { }
            }
            foreach (var pending in _pendingOfficePreviews.Values) { pending.Cancellation.Cancel(); }
            // Generation tokens are cancelled before the reader scheduler is disposed. Their
            // sources are disposed only at the end, after the engines are gone.
            foreach (var generation in _renderGenerations.Values) { generation.Cancellation.Cancel(); }
            foreach (var generation in _thumbnailGenerations.Values) { generation.Cancellation.Cancel(); }
            foreach (var generation in _searchGenerations.Values) { generation.Cancellation.Cancel(); }
            foreach (var generation in _bookmarkGenerations.Values) { generation.Cancellation.Cancel(); }
            await _readerWorkScheduler.DisposeAsync().ConfigureAwait(false);
            foreach (var recoverable in _recoverySessions.Values.Where(static r => !r.Session.Snapshot().IsDirty))
            {
                // Sessions without unsaved changes are marked clean on a normal exit, so they are
                // not offered for recovery on the next start; the rest keep their journal.
                try { await recoverable.MarkCleanAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            }
            if (_pdfium is not null)
            {
                // The try/finally makes sure the engine is disposed even if closing one of the
                // handles throws.
                try
                {
                    foreach (var opened in _opened.Values)
                    {
                        await _pdfium.CloseAsync(opened.EngineToken, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                finally { await _pdfium.DisposeAsync().ConfigureAwait(false); }
            }
            if (_qpdf is not null)
            {
                await _qpdf.DisposeAsync().ConfigureAwait(false);
            }
            // Removes the Office preview temp files for this run, if a temp store exists.
            _officePreviewTempStore?.DeleteSession();
            foreach (var generation in _renderGenerations.Values) { generation.Cancellation.Dispose(); }
            foreach (var generation in _thumbnailGenerations.Values) { generation.Cancellation.Dispose(); }
            foreach (var generation in _searchGenerations.Values) { generation.Cancellation.Dispose(); }
            foreach (var generation in _bookmarkGenerations.Values) { generation.Cancellation.Dispose(); }
            foreach (var lifetime in _recoveryLifetimes.Values) { lifetime.Cancel(); lifetime.Dispose(); }
        });
        (_entitlementProvider as IDisposable)?.Dispose();
        _commercialClient?.Dispose();
        // Runs only when the flag is set and Uninstall.exe exists in the application's base
        // directory. It is started through the shell and not awaited.
        if (_launchUninstallerAfterExit)
        {
            var uninstaller = Path.Combine(AppContext.BaseDirectory, "Uninstall.exe");
            if (File.Exists(uninstaller)) { System.Diagnostics.Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = true }); }
        }
    }
    /// <summary>
    /// Read from the current settings on every call, so a language change takes effect immediately.
    /// </summary>
    private ShellLanguage CurrentLanguage => ToShellPreferences(_settings).Language;
    /// <summary>
    /// Returns the Chinese or English text according to CurrentLanguage.
    /// </summary>
    private string T(string chinese, string english) => ShellLocalization.Text(CurrentLanguage, chinese, english);
    /// <summary>
    /// Matches the decision's exact Chinese message. Any message not listed falls back to the
    /// generic cannot-process text.
    /// </summary>
    private string LocalizeFileDropMessage(FileDropDecision decision) => decision.UserMessage switch
    {
        "其中包含无法识别的文件路径。" => T("其中包含无法识别的文件路径。", "One or more file paths could not be recognized."),
        "请拖入 PDF、Word、Excel 或图片文件。" => T("请拖入 PDF、Word、Excel 或图片文件。", "Drop PDF, Word, Excel, or image files."),
        "有文件不存在或当前无法访问。" => T("有文件不存在或当前无法访问。", "One or more files do not exist or cannot be accessed."),
        "其中包含暂不支持的文件类型。" => T("其中包含暂不支持的文件类型。", "One or more file types are not supported."),
        "请将 PDF、Word、Excel 和图片分别拖入处理。" => T("请将 PDF、Word、Excel 和图片分别拖入处理。", "Process PDF, Word, Excel, and image files separately."),
        _ => T("无法处理这些文件。", "These files cannot be processed.")
    };
    /// <summary>
    /// Same exact-text matching for single-PDF drop messages. Unknown messages become the generic
    /// could-not-open text.
    /// </summary>
    private string LocalizePdfDropMessage(string message) => message switch
    {
        "请一次拖入一个 PDF 文件。" => T("请一次拖入一个 PDF 文件。", "Drop one PDF file at a time."),
        "只能拖入 PDF 文件。" => T("只能拖入 PDF 文件。", "Only PDF files can be dropped here."),
        "拖入的 PDF 文件不存在或不可访问。" => T("拖入的 PDF 文件不存在或不可访问。", "The dropped PDF does not exist or cannot be accessed."),
        _ => T("无法打开这个 PDF，请检查文件后重试。", "This PDF could not be opened. Check the file and try again.")
    };
    /// <summary>
    /// Four codes get specific text; every other code, including worker failures, gets the generic
    /// message.
    /// </summary>
    private string FriendlyOpenError(EngineErrorCode code) => code switch
    {
        EngineErrorCode.PasswordRequired => T("此 PDF 需要密码。", "This PDF requires a password."),
        EngineErrorCode.PasswordIncorrect => T("密码不正确，请重试。", "The password is incorrect. Please try again."),
        EngineErrorCode.CorruptPdf => T("这个 PDF 已损坏或不是有效的 PDF 文件。", "This file is damaged or is not a valid PDF."),
        EngineErrorCode.FileNotFound => T("找不到该文件，它可能已被移动或删除。", "The file could not be found. It may have been moved or deleted."),
        _ => T("无法打开这个 PDF，请检查文件后重试。", "This PDF could not be opened. Check the file and try again.")
    };
    /// <summary>
    /// Bound to one document id. Every member works through App's private dictionaries, so its
    /// behaviour follows whatever state App holds for that id at the time of the call.
    /// </summary>
    private sealed class AppDocumentCloseRuntime(App app, DocumentId id) : IDocumentCloseRuntime
    {
        /// <summary>
        /// False when the session is no longer in the workspace.
        /// </summary>
        public bool IsDirty => app._workspace.TryGet(id, out var session) && session.Snapshot().IsDirty;
        public DocumentCloseDecision PromptForDirtyDocument()
        {
            // With no window or no session the close is cancelled. A shell answer other than Save
            // or Discard also maps to Cancel.
            if (app._window is null || !app._workspace.TryGet(id, out var session)) { return DocumentCloseDecision.Cancel; }
            var name = session.Snapshot().Current.Sources.Values.First().Source.DisplayName;
            return app._window.PromptForDirtyClose(name) switch
            {
                ShellDirtyCloseDecision.Save => DocumentCloseDecision.Save,
                ShellDirtyCloseDecision.Discard => DocumentCloseDecision.Discard,
                _ => DocumentCloseDecision.Cancel
            };
        }

        /// <summary>
        /// Runs SaveAsAsync(id, false) through the save coordinator for this document.
        /// </summary>
        public Task<bool> SaveAsync(CancellationToken cancellationToken)
            => app._saveOperations.RunAsync(id, () => app.SaveAsAsync(id, false));

        /// <summary>
        /// Cancels the recovery lifetime first, then waits for any recovery start so it cannot
        /// write again after the cleanup. Cancellation from that start is ignored, but other
        /// exceptions propagate. A recoverable session is marked clean. Otherwise stored data is
        /// deleted by recovery identity, and the result counts as success when there is no store or
        /// no session.
        /// </summary>
        public async Task<bool> ClearRecoveryAsync(CancellationToken cancellationToken)
        {
            if (app._recoveryLifetimes.TryGetValue(id, out var lifetime)) { lifetime.Cancel(); }
            if (app._recoveryStartTasks.TryGetValue(id, out var start))
            {
                try { await start.ConfigureAwait(true); } catch (OperationCanceledException) { }
            }

            if (app._recoverySessions.TryGetValue(id, out var recoverable))
            {
                return (await recoverable.MarkCleanAsync(cancellationToken)).IsSuccess;
            }

            return app._recoveryStore is null
                || !app._workspace.TryGet(id, out var session)
                || (await app._recoveryStore.DeleteAsync(session.Snapshot().RecoveryIdentity, cancellationToken)).IsSuccess;
        }

        /// <summary>
        /// Only cancels. The sources are disposed later in ReleaseLocalState, so tokens already
        /// handed out stay usable until then.
        /// </summary>
        public void CancelPendingWork()
        {
            if (app._renderGenerations.TryGetValue(id, out var state)) { state.Cancellation.Cancel(); }
            if (app._thumbnailGenerations.TryGetValue(id, out var thumbnailState)) { thumbnailState.Cancellation.Cancel(); }
            if (app._searchGenerations.TryGetValue(id, out var searchState)) { searchState.Cancellation.Cancel(); }
            if (app._bookmarkGenerations.TryGetValue(id, out var bookmarkState)) { bookmarkState.Cancellation.Cancel(); }
            if (app._printOperations.TryGetValue(id, out var print)) { print.Cancellation.Cancel(); }
            if (app._splitOperations.TryGetValue(id, out var split)) { split.Cancellation.Cancel(); }
        }

        /// <summary>
        /// Waits for this document's print and split tasks, up to the token, and swallows any
        /// exception from them so the close can go on. Returns true when there is no engine or no
        /// handle to close.
        /// </summary>
        public async Task<bool> CloseEngineAsync(CancellationToken cancellationToken)
        {
            if (app._printOperations.TryGetValue(id, out var print))
            {
                try { await print.Task.WaitAsync(cancellationToken); } catch (OperationCanceledException) { } catch { }
            }
            if (app._splitOperations.TryGetValue(id, out var split))
            {
                try { await split.Task.WaitAsync(cancellationToken); } catch (OperationCanceledException) { } catch { }
            }

            if (app._pdfium is null || !app._opened.TryGetValue(id, out var opened))
            {
                return true;
            }

            return (await app._pdfium.CloseAsync(opened.EngineToken, cancellationToken)).IsSuccess;
        }

        /// <summary>
        /// Removes the id from every per-document map, disposes its cancellation sources, deletes
        /// its Office preview artifact and removes its tab. If called off the dispatcher thread it
        /// runs there synchronously with Invoke; with no window it runs inline.
        /// </summary>
        public void ReleaseLocalState()
        {
            void Release()
            {
                if (app._renderGenerations.Remove(id, out var state)) { state.Cancellation.Dispose(); }
                if (app._thumbnailGenerations.Remove(id, out var thumbnailState)) { thumbnailState.Cancellation.Dispose(); }
                if (app._searchGenerations.Remove(id, out var searchState)) { searchState.Cancellation.Dispose(); }
                if (app._bookmarkGenerations.Remove(id, out var bookmarkState)) { bookmarkState.Cancellation.Dispose(); }
                if (app._recoveryLifetimes.Remove(id, out var lifetime)) { lifetime.Dispose(); }
                app._recoveryStartTasks.Remove(id);
                app._recoverySessions.Remove(id);
                app._navigation.Remove(id);
                app._opened.Remove(id);
                app._workspace.Remove(id);
                if (app._officePreviewDocuments.Remove(id, out var preview))
                {
                    app._officePreviewTempStore?.Delete(preview.Artifact);
                }
                app._window?.RemoveDocument(id);
            }

            if (app._window is not null && !app._window.Dispatcher.CheckAccess())
            {
                app._window.Dispatcher.Invoke(Release);
            }
            else
            {
                Release();
            }
        }
    }

    /// <summary>
    /// Generation number and the source whose token is given to work for that generation.
    /// </summary>
    private sealed record RenderGenerationState(long Generation, CancellationTokenSource Cancellation);
}
