/*
 * Handles splitting a working PDF into several new files, saving it in place or under a new name,
 * switching the active document, and starting searches. A split or save first checks that the
 * engine clients and the document session exist. It maps each page of the working document back to
 * its page index and rotation in the source file, then runs the split or save service inside the
 * password-retry wrapper. An in-flight split is tracked per document in _splitOperations. A save
 * that overwrites the file the preview reads from closes that preview first, then reopens the new
 * file and rebinds the session to it. Searches are keyed per document in _searchGenerations, and
 * activating one document cancels the searches of all others.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.Module.SafeSave;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;
using LandeNo.Platform.Windows;
using LandeNo.Pdf.UI.Wpf;

namespace LandeNo.PdfMaster.Windows;

public sealed partial class App : System.Windows.Application
{
    /// <summary>
    /// Builds new PDFs from one source file, one per part of the plan the user picks. It returns
    /// without a status message when a dependency or the session is missing, or when this document
    /// already has a split running.
    /// </summary>
    private async Task SplitPdfAsync(DocumentId? documentId)
    {
        if (_window is null || _pdfium is null || _qpdf is null || _passwordRetry is null ||
            documentId is null || !_workspace.TryGet(documentId.Value, out var session) ||
            _splitOperations.ContainsKey(documentId.Value))
        {
            return;
        }

        var document = session.Snapshot();
        // A split reads straight from a single source file, so every page must come from the same
        // source. For example, a document merged from two files yields two distinct ids and is
        // refused.
        var sourceIds = document.Current.Pages.Select(page => page.Origin.SourceId).Distinct().ToArray();
        if (sourceIds.Length != 1)
        {
            _window.SetStatus(T("当前工作文档包含多个页面来源，暂时无法分割。",
                "This working document has multiple page sources and cannot be split yet."));
            return;
        }

        var source = document.Current.Sources[sourceIds[0]];
        var options = _window.PromptForPdfSplit(document.Current.Pages.Length, source.Source.DisplayName);
        if (options is null)
        {
            return;
        }

        // Unsigned sources short-circuit past the dialog and count as acknowledged. A signed
        // source continues only on Yes, and the flag is then passed into the request.
        var acknowledgedSignatureRisk = source.Signatures != SignaturePresence.Signed ||
            MessageBox.Show(_window,
                T("分割会创建不含原数字签名的新 PDF。是否继续？",
                  "Splitting creates new PDFs without the original digital signature. Continue?"),
                T("数字签名提示", "Digital Signature Notice"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!acknowledgedSignatureRisk)
        {
            return;
        }

        // Plan indices are positions in the working document, so each is translated to the source
        // page and its rotation. For example, if working page 0 is source page 3 turned once
        // clockwise, it contributes index 3 with 1 quarter turn.
        var parts = options.Plan.Parts.Select(part => new PdfSplitBatchPart(
            part.Sequence,
            part.ZeroBasedPageIndices.Select(index => document.Current.Pages[index].Origin.SourcePageIndex).ToArray(),
            part.ZeroBasedPageIndices.Select(index => document.Current.Pages[index].Transform.ClockwiseQuarterTurns).ToArray())).ToArray();
        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landeNo", "PDF Master");
        var service = new PdfSplitBatchService(
            _qpdf, new EngineOutputValidationService(_qpdf, _pdfium), new WindowsAtomicFileCommitter(),
            new FileSaveCommitJournal(Path.Combine(dataRoot, "SaveJournal", "commits.jsonl")));

        // The token source is stored with the task in _splitOperations so the operation can be
        // cancelled from outside this method. It is disposed only in the finally block below.
        var cancellation = new CancellationTokenSource();
        _window.SetStatus(T($"正在生成 {parts.Length} 个 PDF…",
            $"Creating {parts.Length} PDF file(s)…"));
        // The delegate may run more than once if a password is retried. Each run builds a fresh
        // request with that password, and output files are named from the source file name without
        // its extension.
        var operationTask = _passwordRetry.ExecuteApplicationAsync(source.Source.DisplayName, async (password, token) =>
            await service.SplitAsync(new PdfSplitBatchRequest(
                source.Source.LocalPath, password, options.OutputFolder,
                Path.GetFileNameWithoutExtension(source.Source.LocalPath), source.Signatures,
                acknowledgedSignatureRisk, ResourceBudget.QpdfDefault, parts), token), cancellation.Token);
        // Registering the entry makes the ContainsKey guard at the top reject a second split of
        // the same document until this one finishes.
        _splitOperations[documentId.Value] = new SplitOperation(cancellation, operationTask);

        try
        {
            var result = await operationTask;
            if (result.IsSuccess)
            {
                // JournalPending means the output files exist but the commit journal record has
                // not been written yet. The note is appended to the status rather than treated as
                // a failure.
                var commitNote = result.Value.JournalPending
                    ? T(" 文件已生成；保存记录稍后补写。", " Files were created; the save record is pending.")
                    : string.Empty;
                _window.SetStatus(T($"已分割为 {result.Value.Outputs.Count} 个 PDF：{options.OutputFolder}",
                    $"Split into {result.Value.Outputs.Count} PDF file(s): {options.OutputFolder}") + commitNote);
            }
            else
            {
                // Both failure messages report the original as unchanged, since a split writes
                // only new files into the chosen output folder.
                _window.SetStatus(result.Error.Code == AppErrorCode.Cancelled
                    ? T("已取消分割，原 PDF 未改变。", "Split cancelled; the original PDF was unchanged.")
                    : T("PDF 分割未完成，原 PDF 未改变。",
                        "PDF splitting did not complete; the original PDF was unchanged."));
            }
        }
        finally
        {
            // The entry is removed, and its token source disposed, only if it still holds this
            // task. An entry that now belongs to another operation is left alone.
            if (_splitOperations.TryGetValue(documentId.Value, out var current) &&
                ReferenceEquals(current.Task, operationTask))
            {
                _splitOperations.Remove(documentId.Value);
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Asks for a new file name and saves there. For an Office preview, the suggested name comes
    /// from the converted artifact's source path. Otherwise it comes from the first source file,
    /// with a fixed suffix added unless an Office conversion is being completed.
    /// </summary>
    private async Task<bool> SaveAsAsync(DocumentId? id, bool completingOfficeConversion = false)
    {
        if (_window is null || id is null || !_workspace.TryGet(id.Value, out var session))
        {
            return false;
        }

        var document = session.Snapshot();
        var currentPath = _officePreviewDocuments.TryGetValue(id.Value, out var officePreview)
            ? officePreview.Artifact.SourcePath
            : document.Current.Sources.Values.First().Source.LocalPath;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = T("PDF 文件 (*.pdf)|*.pdf", "PDF files (*.pdf)|*.pdf"),
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(currentPath)
                + (completingOfficeConversion ? ".pdf" : "-副本.pdf"),
            Title = completingOfficeConversion
                ? T("保存 Office 转 PDF 结果", "Save Office PDF result")
                : T("另存为 PDF", "Save PDF As")
        };
        if (dialog.ShowDialog(_window) != true)
        {
            return false;
        }

        var originalPath = document.Current.Sources.Values.First().Source.LocalPath;
        // Save As must not target the original source; comparison goes through PathsEqual.
        // Completing an Office conversion is exempt from this check.
        if (!completingOfficeConversion && PathsEqual(originalPath, dialog.FileName))
        {
            _window.SetStatus(T("另存为不会覆盖原始 PDF；请选择其他文件名或位置。",
                "Save As preserves the original PDF; choose another name or location."));
            return false;
        }

        // An existing target counts as an explicit overwrite because the dialog's OverwritePrompt
        // has already asked the user to confirm it.
        return await SaveDocumentAsync(id.Value, dialog.FileName, File.Exists(dialog.FileName), completingOfficeConversion);
    }

    /// <summary>
    /// Saves back to the current target, and does nothing beyond a status message when the document
    /// has no unsaved changes.
    /// </summary>
    private async Task<bool> SaveAsync(DocumentId? id)
    {
        if (_window is null || id is null || !_workspace.TryGet(id.Value, out var session))
        {
            return false;
        }

        var document = session.Snapshot();
        if (!document.IsDirty)
        {
            _window.SetStatus(T("当前 PDF 没有需要保存的更改。", "The current PDF has no changes to save."));
            return false;
        }

        // The last save target wins; a document never saved writes over its first source file.
        // Either way the overwrite is treated as explicit.
        var targetPath = document.SaveTarget?.Path ?? document.Current.Sources.Values.First().Source.LocalPath;
        return await SaveDocumentAsync(id.Value, targetPath, explicitOverwrite: true,
            completingOfficeConversion: false);
    }

    /// <summary>
    /// Shared save path for Save and Save As; it returns true only when the file was committed. The
    /// entitlement check runs before the window null check, which is why it uses ?. on _window.
    /// </summary>
    private async Task<bool> SaveDocumentAsync(
        DocumentId id,
        string targetPath,
        bool explicitOverwrite,
        bool completingOfficeConversion)
    {
        await RefreshEntitlementAsync();
        if (!_entitlement.Allows(Security.Contracts.CommercialCapability.SaveAndExport))
        {
            _window?.SetStatus(T("试用期已结束；保存和输出需要激活。",
                "The trial has expired; saving and output require activation."));
            return false;
        }

        if (_window is null || _pdfium is null || _qpdf is null || _passwordRetry is null ||
            !_workspace.TryGet(id, out var session))
        {
            return false;
        }

        var current = session.Snapshot();
        // Only the first source is saved, and the page indices built below refer to that file.
        var source = current.Current.Sources.Values.First();
        var acknowledgedSignatureRisk = source.Signatures != SignaturePresence.Signed ||
            MessageBox.Show(_window,
                T("保存更改可能使当前 PDF 的数字签名失效。是否继续？",
                  "Saving changes may invalidate this PDF's digital signature. Continue?"),
                T("数字签名提示", "Digital Signature Notice"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!acknowledgedSignatureRisk)
        {
            return false;
        }

        // The busy flag is cleared in the finally block on every exit after this point, including
        // exceptions.
        _window.SetDocumentSaveBusy(true);
        try
        {
            var dataRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landeNo", "PDF Master");
            var journal = new FileSaveCommitJournal(Path.Combine(dataRoot, "SaveJournal", "commits.jsonl"));
            var acceptanceValidator = new EngineOutputValidationService(_qpdf, _pdfium);
            var service = new SafeSaveService(_qpdf, acceptanceValidator, new WindowsAtomicFileCommitter(), journal);
            var sourcePath = source.Source.LocalPath;
            // Rebinding is needed only when the target is the very file being read. For example,
            // Save on a never-saved document targets the source path and gives true, while Save As
            // to a new name gives false.
            var rebaseAfterOverwrite = explicitOverwrite && PathsEqual(sourcePath, targetPath);
            // These locals are set inside the retry delegate and read after it returns, so their
            // values carry from the last attempt out to the UI update.
            DocumentState? persistedState = null;
            DocumentState? reboundState = null;
            EngineDocumentToken? replacementToken = null;
            EngineDocumentToken? failedSaveRecoveryToken = null;
            // Keeps a retried attempt from detaching the viewer a second time once it has already
            // released the file.
            var activeViewerDetached = false;
            var reopenWarning = string.Empty;
            var result = await _passwordRetry.ExecuteApplicationAsync(source.Source.DisplayName, async (password, token) =>
            {
                // Each attempt opens a save against the revision captured earlier. Every failure
                // path inside the delegate calls FailSave before returning.
                session.BeginSave(current.Current.Revision);
                // The open preview holds the destination file, so it has to be closed before the
                // atomic file committer can replace it.
                if (rebaseAfterOverwrite && !activeViewerDetached)
                {
                    if (!_opened.TryGetValue(id, out var activeDocument))
                    {
                        session.FailSave();
                        return Outcome<SafeSaveResult, AppError>.Failure(new AppError(
                            AppErrorCode.Unknown, Guid.NewGuid().ToString("N"),
                            "The active PDF preview is unavailable."));
                    }

                    // The entry is removed before closing and put back if the close fails, so
                    // _opened never points at a handle that was closed.
                    _opened.Remove(id);
                    var closed = await _pdfium.CloseAsync(activeDocument.EngineToken, CancellationToken.None);
                    if (!closed.IsSuccess)
                    {
                        _opened[id] = activeDocument;
                        session.FailSave();
                        return Outcome<SafeSaveResult, AppError>.Failure(new AppError(
                            AppErrorCode.PersistenceFailure, Guid.NewGuid().ToString("N"),
                            "The active PDF preview could not release the destination."));
                    }

                    activeViewerDetached = true;
                    LogSaveState("SAVE_VIEWER_DETACHED_FOR_ATOMIC_REPLACE", id, session.Snapshot(), true);
                }

                var sourcePageIndices = current.Current.Pages.Select(page => page.Origin.SourcePageIndex).ToArray();
                var quarterTurns = current.Current.Pages.Select(page => page.Transform.ClockwiseQuarterTurns).ToArray();
                var attempt = await service.SaveAsync(new SafeSaveRequest(
                    sourcePath, password, targetPath, explicitOverwrite, current.Current.Pages.Length,
                    source.Signatures, acknowledgedSignatureRisk, ResourceBudget.QpdfDefault,
                    sourcePageIndices, quarterTurns), token);
                // On failure the original source is reopened so the preview can be rebuilt after
                // the delegate returns. The new handle is only stored here and installed later in
                // the failure branch.
                if (!attempt.IsSuccess)
                {
                    session.FailSave();
                    if (activeViewerDetached)
                    {
                        var restored = await _pdfium.OpenAsync(new PdfOpenRequest(
                            sourcePath, password, ResourceBudget.PdfiumDefault, "failed-save-restore"), CancellationToken.None);
                        if (restored.IsSuccess)
                        {
                            failedSaveRecoveryToken = restored.Value.Token;
                        }
                        else
                        {
                            LogSaveState("SAVE_FAILED_VIEWER_RESTORE_FAILED", id, session.Snapshot(), true);
                        }
                    }

                    return attempt;
                }

                // Completion uses the revision from the start of the save. Edits made while the
                // save ran therefore leave the state dirty, which the dirtyNote below reports.
                persistedState = session.CompleteSave(
                    current.Current.Revision,
                    new SaveTarget(targetPath, explicitOverwrite));
                LogSaveState("SAVE_PERSISTED_BASELINE_COMMITTED", id, persistedState, rebaseAfterOverwrite);
                // After an in-place overwrite, the saved file is reopened and the session is
                // rebased onto it. If this fails, the save still counts as successful and only a
                // warning is added to the status.
                if (rebaseAfterOverwrite)
                {
                    try
                    {
                        var reopened = await _pdfium.OpenAsync(new PdfOpenRequest(
                            targetPath, password, ResourceBudget.PdfiumDefault, "post-save-rebase"), token);
                        if (reopened.IsSuccess)
                        {
                            replacementToken = reopened.Value.Token;
                            reboundState = session.RebasePersistedOverwrite(new SaveTarget(targetPath, true));
                            LogSaveState("SAVE_VIEWER_REBASE_COMPLETED", id, reboundState, true);
                        }
                        else
                        {
                            reopenWarning = T("；文件已保存，但当前预览未能重新载入，请关闭后重新打开",
                                "; the file was saved, but the current preview could not reload; close and reopen it");
                            LogSaveState("SAVE_VIEWER_REBASE_SKIPPED", id, persistedState, true);
                        }
                    }
                    catch (Exception exception)
                    {
                        reopenWarning = T("；文件已保存，但当前预览未能重新载入，请关闭后重新打开",
                            "; the file was saved, but the current preview could not reload; close and reopen it");
                        LogException("SAVE_VIEWER_REBASE_FAILED", exception);
                        LogSaveState("SAVE_VIEWER_REBASE_SKIPPED", id, session.Snapshot(), true);
                        // An exception after a successful reopen would otherwise leave that engine
                        // handle open, so it is closed and cleared here.
                        if (replacementToken is not null)
                        {
                            await _pdfium.CloseAsync(replacementToken.Value, CancellationToken.None);
                            replacementToken = null;
                        }
                    }
                }

                return attempt;
            }, CancellationToken.None);

            if (result.IsSuccess)
            {
                // Prefers the rebased state, then the persisted one, and falls back to a fresh
                // snapshot.
                var savedState = reboundState ?? persistedState ?? session.Snapshot();
                // When a new handle exists, any entry still in _opened is closed before the
                // replacement is installed under the same id.
                if (replacementToken is not null)
                {
                    if (_opened.TryGetValue(id, out var detached))
                    {
                        await _pdfium.CloseAsync(detached.EngineToken, CancellationToken.None);
                    }

                    _opened[id] = new OpenedDocument(savedState, replacementToken.Value);
                }
                else if (_opened.TryGetValue(id, out var retained))
                {
                    // Without a reopened handle, the viewer keeps its handle and only its state is
                    // updated.
                    _opened[id] = retained with { State = savedState };
                }
                _window.SetDocumentDirtyState(id, savedState.IsDirty);
                // Recovery data is cleared only when the saved state is fully clean. A failure
                // here is logged but does not change the save result.
                if (!savedState.IsDirty && _recoverySessions.TryGetValue(id, out var recovery))
                {
                    try
                    {
                        if (!(await recovery.MarkCleanAsync(CancellationToken.None)).IsSuccess)
                        {
                            LogSaveState("SAVE_RECOVERY_CLEANUP_DEFERRED", id, savedState, rebaseAfterOverwrite);
                        }
                    }
                    catch (Exception exception)
                    {
                        LogException("SAVE_RECOVERY_CLEANUP_FAILED", exception);
                    }
                }

                // Rebasing can change the session's undo and redo stacks, so the toolbar is
                // refreshed only in that case.
                if (reboundState is not null)
                {
                    UpdateHistoryAvailability(id);
                }

                var commitNote = result.Value.CommitStatus == SaveCommitStatus.CommittedAuditPending
                    ? T("；文件已提交，保存日志待补记", "; the file was committed and the save journal is pending")
                    : string.Empty;
                var dirtyNote = savedState.IsDirty
                    ? T("；保存期间产生了新的更改，这些更改仍未保存",
                        "; newer edits made during the save remain unsaved")
                    : string.Empty;
                // "Saved as" wording is used for Office conversions and for any save that is not
                // an explicit overwrite.
                var savedVerb = completingOfficeConversion || !explicitOverwrite
                    ? T("已安全另存为", "Safely saved as")
                    : T("已安全保存", "Safely saved");
                _window.SetStatus($"{savedVerb}：{targetPath}{commitNote}{reopenWarning}{dirtyNote}");
                return true;
            }

            // Reached when the retry wrapper returns a failure, including a cancelled password
            // prompt, so the session is marked failed here as well.
            session.FailSave();
            if (failedSaveRecoveryToken is { } restoredToken)
            {
                var restoredState = session.Snapshot();
                _opened[id] = new OpenedDocument(restoredState, restoredToken);
                _window.RequestInitialPages(id);
                LogSaveState("SAVE_FAILED_VIEWER_RESTORED", id, restoredState, true);
            }

            _window.SetStatus(result.Error.Code == AppErrorCode.Cancelled
                ? T("已取消保存。", "Save cancelled.")
                : T("保存失败，请检查目标位置后重试。", "Save failed. Check the target location and try again."));
            return false;
        }
        finally
        {
            _window.SetDocumentSaveBusy(false);
        }
    }

    /// <summary>
    /// Compares full paths without regard to case. For example, "a.pdf" and ".\A.PDF" resolved from
    /// the same working folder are equal.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(left), Path.GetFullPath(right));

    /// <summary>
    /// Activates the document if the workspace knows it. It then cancels the search of every other
    /// document, or of every document when id is null.
    /// </summary>
    private void ActivateDocument(DocumentId? id)
    {
        if (id is { } activeId && _workspace.TryGet(activeId, out _))
        {
            _workspace.Activate(activeId);
        }

        // Entries are only cancelled here, not removed from _searchGenerations.
        foreach (var (documentId, state) in _searchGenerations)
        {
            if (id is not { } keptId || documentId != keptId)
            {
                state.Cancellation.Cancel();
                _window?.CancelSearch(documentId);
            }
        }
    }

    private void UpdateHistoryAvailability(DocumentId? id)
    {
        // Both flags are false when id is null or no longer in the workspace.
        var canUndo = id is { } undoId && _workspace.TryGet(undoId, out var undoSession) && undoSession.CanUndo;
        var canRedo = id is { } redoId && _workspace.TryGet(redoId, out var redoSession) && redoSession.CanRedo;
        _window?.SetHistoryAvailability(canUndo, canRedo);
    }

    private async Task SearchAsync(ShellSearchRequest request)
    {
        // The generation begins before the text check, so an empty query still supersedes and
        // cancels an earlier search for this document.
        var token = BeginGeneration(_searchGenerations, request.DocumentId, request.Generation);
        if (string.IsNullOrEmpty(request.Text))
        {
            return;
        }

        try
        {
            // Queued at Search priority, with the actual search marshalled onto the UI thread.
            // Cancellation by a newer generation is swallowed silently.
            await _readerWorkScheduler.EnqueueAsync(
                ReaderWorkPriority.Search,
                _ => RunOnUiAsync(() => SearchCoreAsync(request)),
                token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
