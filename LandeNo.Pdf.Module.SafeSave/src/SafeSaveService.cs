/*
 * Saves a PDF copy in a fixed order: request checks, building into a random staging file beside
 * the target, flushing, validating, committing (new file or replace with backup), re-verifying the
 * target against the committed hash, journaling and cleanup. SaveAsync time-stamps each step into
 * the returned trace. EngineOutputValidationService supplies validation as a structural check, a
 * page-count reopen and a SHA-256.
 */
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using System.Security.Cryptography;

namespace LandeNo.Pdf.Module.SafeSave;

public sealed class SafeSaveService
{
    private readonly IPdfStructureEngine _structureEngine;
    private readonly IOutputValidationService _validator;
    private readonly IAtomicFileCommitter _committer;
    private readonly ISaveCommitJournal _journal;

    public SafeSaveService(IPdfStructureEngine structureEngine, IOutputValidationService validator, IAtomicFileCommitter committer, ISaveCommitJournal journal)
    {
        _structureEngine = structureEngine;
        _validator = validator;
        _committer = committer;
        _journal = journal;
    }

    public async Task<Outcome<SafeSaveResult, AppError>> SaveAsync(SafeSaveRequest request, CancellationToken cancellationToken)
    {
        var trace = new List<SaveTrace>();
        string? staging = null;
        // Set only after the committer succeeds; the catch filters use it to split failures that
        // left the original alone from those after commit.
        var targetCommitted = false;
        void Record(SaveStep step) => trace.Add(new(step, DateTimeOffset.UtcNow));
        try
        {
            Record(SaveStep.Prepare);
            var target = Path.GetFullPath(request.TargetPath);
            var source = Path.GetFullPath(request.SourcePath);
            // Signed documents need acknowledgement before anything is written, since the rebuilt
            // copy may break the signature.
            if (request.Signatures == SignaturePresence.SignaturesPresent && !request.SignatureRiskAcknowledged)
                return Error(AppErrorCode.ConfirmationRequired, "Saving may invalidate a digital signature and requires explicit confirmation.");
            // Overwrite demands an existing target and Save As a missing one, so each mismatch
            // fails before any I/O.
            if (request.ExplicitOverwrite && !File.Exists(target))
                return Error(AppErrorCode.DestinationMissing, "The overwrite target does not exist.");
            if (!request.ExplicitOverwrite && File.Exists(target))
                return Error(AppErrorCode.ConfirmationRequired, "Save As will not overwrite an existing file without confirmation.");
            var capability = _committer.InspectCapabilities(target);
            // Overwrite needs full atomicity from the committer; new-file saves proceed at any
            // level.
            if (request.ExplicitOverwrite && capability.Level != AtomicityLevel.Atomic)
                return Error(AppErrorCode.AtomicOverwriteUnsupported, "This location cannot prove safe atomic overwrite. Use Save As to a new file.");
            var directory = Path.GetDirectoryName(target) ?? throw new InvalidOperationException();
            Directory.CreateDirectory(directory);
            // Staging and backup are hidden dot-files in the target's directory with a
            // 16-hex-character random part, keeping the final move on one volume.
            staging = Path.Combine(directory, $".{Path.GetFileName(target)}.{RandomNumberGenerator.GetHexString(16)}.staging");
            var backup = Path.Combine(directory, $".{Path.GetFileName(target)}.{RandomNumberGenerator.GetHexString(16)}.backup");
            Record(SaveStep.WriteSameVolumeTemp);
            var built = await _structureEngine.BuildCopyAsync(new BuildCopyRequest(source, request.PasswordUtf8, staging, request.Budget, request.SourcePageIndices, request.PageRotationsQuarterTurns), cancellationToken).ConfigureAwait(false);
            if (!built.IsSuccess) return Error(Map(built.Error.Code), "PDF output could not be built safely.");
            Record(SaveStep.FlushToDisk);
            // WriteThrough plus Flush(true) pushes the staging bytes through OS caches before
            // validation reads them back.
            await using (var fs = new FileStream(staging, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough)) fs.Flush(true);
            Record(SaveStep.ReopenAndValidate);
            // Yields the hash and length handed to the committer; a failure returns the
            // validator's own error unchanged.
            var validation = await _validator.ValidateAsync(staging, request.PasswordUtf8, request.ExpectedPageCount, cancellationToken).ConfigureAwait(false);
            if (!validation.IsSuccess) return Outcome<SafeSaveResult, AppError>.Failure(validation.Error);
            Record(SaveStep.ReplaceAtomically);
            var committed = request.ExplicitOverwrite
                ? await _committer.ReplaceExistingAsync(validation.Value, target, backup, cancellationToken).ConfigureAwait(false)
                : await _committer.CommitNewAsync(validation.Value, target, cancellationToken).ConfigureAwait(false);
            if (!committed.IsSuccess) return Outcome<SafeSaveResult, AppError>.Failure(committed.Error);
            // Cleared so the finally block stops deleting that path once the commit has succeeded.
            staging = null;
            targetCommitted = true;
            Record(SaveStep.VerifyTarget);
            // CancellationToken.None keeps a late cancellation from abandoning the check of the
            // file now in place.
            var targetValidation = await _validator.ValidateAsync(target, request.PasswordUtf8, request.ExpectedPageCount, CancellationToken.None).ConfigureAwait(false);
            // The target must validate and its SHA-256 must match the committed one; hex digests
            // are compared ignoring case.
            if (!targetValidation.IsSuccess || !StringComparer.OrdinalIgnoreCase.Equals(targetValidation.Value.Sha256, committed.Value.Sha256))
            {
                // Rollback restores the prior file from the backup on overwrite, or removes a new
                // target; rollback errors are ignored.
                if (request.ExplicitOverwrite && backup is not null && File.Exists(backup))
                    try { File.Replace(backup, target, null, true); } catch { }
                else TryDelete(target);
                targetCommitted = false;
                return Error(AppErrorCode.VerificationFailed, "The written target did not pass verification. A backup may be available.");
            }
            Record(SaveStep.CommitJournal);
            var commitStatus = SaveCommitStatus.CommittedAndJournaled;
            string? journalWarning = null;
            // A journal failure keeps the save: the result reports CommittedJournalPending with a
            // fresh diagnostic id.
            try { await _journal.AppendCommittedAsync(committed.Value, CancellationToken.None).ConfigureAwait(false); }
            catch { commitStatus = SaveCommitStatus.CommittedJournalPending; journalWarning = Guid.NewGuid().ToString("N"); }
            Record(SaveStep.Cleanup);
            // Removed only after verification and journaling, so the backup stays available for
            // the rollback above.
            TryDelete(backup);
            return Outcome<SafeSaveResult, AppError>.Success(new(committed.Value, trace, commitStatus, journalWarning));
        }
        catch (OperationCanceledException) when (!targetCommitted)
        {
            return Error(AppErrorCode.Cancelled, "Save was cancelled before commit; the original file was not changed.");
        }
        catch (IOException) when (!targetCommitted)
        {
            return Error(AppErrorCode.StorageUnavailable, "Save failed before commit because a file is in use or storage is unavailable.");
        }
        catch (UnauthorizedAccessException) when (!targetCommitted)
        {
            return Error(AppErrorCode.AccessDenied, "Save failed before commit because the destination is read-only.");
        }
        catch when (targetCommitted)
        {
            return Error(AppErrorCode.CommitFailed, "The target was committed, but final verification did not complete. Check the target and any backup before retrying.");
        }
        catch
        {
            return Error(AppErrorCode.UnknownFailure, "Save failed before commit; the original file was not changed.");
        }
        finally { TryDelete(staging); }
    }
    /// <summary>
    /// Password, format, limit and cancel codes map one to one; any other engine code becomes
    /// SafeSaveFailed.
    /// </summary>
    private static AppErrorCode Map(EngineErrorCode code) => code switch { EngineErrorCode.InvalidPassword => AppErrorCode.InvalidPassword, EngineErrorCode.PasswordRequired => AppErrorCode.PasswordRequired, EngineErrorCode.NotPdf => AppErrorCode.NotPdf, EngineErrorCode.ResourceLimitExceeded => AppErrorCode.ResourceLimitExceeded, EngineErrorCode.Cancelled => AppErrorCode.Cancelled, _ => AppErrorCode.SafeSaveFailed };
    /// <summary>
    /// Best-effort delete for cleanup; null means nothing to delete and exceptions are swallowed.
    /// </summary>
    private static void TryDelete(string? path) { if (path is not null) try { File.Delete(path); } catch { } }
    /// <summary>
    /// Each failure carries a fresh 32-digit GUID id with its code and message.
    /// </summary>
    internal static Outcome<SafeSaveResult, AppError> Error(AppErrorCode code, string message) => Outcome<SafeSaveResult, AppError>.Failure(new(code, Guid.NewGuid().ToString("N"), message));
}
/// <summary>
/// Accepts a file only if the structure engine validates it under QpdfDefault and the read engine
/// reopens it with exactly the expected page count; it then returns path, byte length and uppercase
/// hex SHA-256.
/// </summary>
public sealed class EngineOutputValidationService : IOutputValidationService
{
    private readonly IPdfStructureEngine _qpdf; private readonly IPdfReadEngine _pdfium;
    public EngineOutputValidationService(IPdfStructureEngine qpdf, IPdfReadEngine pdfium) { _qpdf = qpdf; _pdfium = pdfium; }
    public async Task<Outcome<ValidatedStagingFile, AppError>> ValidateAsync(string stagingPath, ReadOnlyMemory<byte>? passwordUtf8, int expectedPageCount, CancellationToken cancellationToken)
    {
        var structure = await _qpdf.ValidateAsync(stagingPath, passwordUtf8, ResourceBudget.QpdfDefault, cancellationToken).ConfigureAwait(false);
        if (!structure.IsSuccess || !structure.Value.IsValid) return Fail("qpdf validation failed.");
        var opened = await _pdfium.OpenAsync(new PdfOpenRequest(stagingPath, passwordUtf8, ResourceBudget.PdfiumDefault, Guid.NewGuid().ToString("N")), cancellationToken).ConfigureAwait(false);
        if (!opened.IsSuccess || opened.Value.PageCount != expectedPageCount)
        {
            // The opened document is closed on the mismatch path too, so a failed check leaves no
            // handle open.
            if (opened.IsSuccess) await _pdfium.CloseAsync(opened.Value.Token, cancellationToken).ConfigureAwait(false);
            return Fail("PDFium reopen/page-count validation failed.");
        }
        await _pdfium.CloseAsync(opened.Value.Token, cancellationToken).ConfigureAwait(false);
        await using var stream = new FileStream(stagingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Hashing runs after the read engine closes the file; a 32-byte digest becomes 64 hex
        // characters.
        return Outcome<ValidatedStagingFile, AppError>.Success(new(stagingPath, stream.Length, Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))));
    }
    private static Outcome<ValidatedStagingFile, AppError> Fail(string message) => Outcome<ValidatedStagingFile, AppError>.Failure(new(AppErrorCode.VerificationFailed, Guid.NewGuid().ToString("N"), message));
}
