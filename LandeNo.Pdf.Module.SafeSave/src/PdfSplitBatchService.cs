/*
 * Splits one source PDF into several new files as a single batch. Prepare checks the request and
 * gives each part a collision-free target name and a random hidden staging path in the output
 * folder. Each part is built into staging by the structure engine, flushed to disk and validated
 * against its expected page count. Targets are committed in turn only after every part validates
 * and no target has appeared since; a failed commit or any exception deletes the targets committed
 * so far. Journal appends come last, and staging files are deleted in the finally block.
 */
using System.Globalization;
using System.Security.Cryptography;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.Pdf.Module.SafeSave;

public sealed class PdfSplitBatchService(
    IPdfStructureEngine structureEngine,
    IOutputValidationService validator,
    IAtomicFileCommitter committer,
    ISaveCommitJournal journal)
{
    public async Task<Outcome<PdfSplitBatchResult, AppError>> SplitAsync(
        PdfSplitBatchRequest request,
        CancellationToken cancellationToken)
    {
        // Holds each validated part with its validation result, in plan order, so later steps can
        // pair it back to its part by index.
        var staged = new List<PreparedOutput>();
        // Targets committed during this call; only these are deleted on rollback, newest first.
        var committed = new List<string>();
        var stagingPaths = new List<string>();

        try
        {
            var prepared = Prepare(request);
            if (!prepared.IsSuccess)
                return Outcome<PdfSplitBatchResult, AppError>.Failure(prepared.Error!);
            // Staging paths are recorded before any build, so the finally block removes them even
            // if a later part fails or the call is cancelled midway.
            stagingPaths.AddRange(prepared.Value!.Parts.Select(part => part.StagingPath));

            foreach (var part in prepared.Value.Parts)
            {
                // Cancellation is checked once per part; if it throws here, nothing has been
                // committed yet.
                cancellationToken.ThrowIfCancellationRequested();
                var built = await structureEngine.BuildCopyAsync(
                    new BuildCopyRequest(
                        prepared.Value.SourcePath,
                        request.PasswordUtf8,
                        part.StagingPath,
                        request.Budget,
                        part.SourcePageIndices,
                        part.PageRotationsQuarterTurns),
                    cancellationToken)
                    .ConfigureAwait(false);
                // The engine's error code is translated by Map; any half-built staging file is
                // removed by the finally block.
                if (!built.IsSuccess)
                    return Fail(Map(built.Error!.Code), "A split output could not be built safely.");

                // Reopening the built file with write-through and flushing it to disk forces its
                // bytes to storage before the validator reads them back.
                await using (var stream = new FileStream(
                    part.StagingPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                    stream.Flush(flushToDisk: true);

                // The expected page count is the number of listed indices, so a part that lists a
                // page twice expects two pages.
                var validation = await validator.ValidateAsync(
                    part.StagingPath,
                    request.PasswordUtf8,
                    part.SourcePageIndices.Count,
                    cancellationToken)
                    .ConfigureAwait(false);
                if (!validation.IsSuccess)
                    return Outcome<PdfSplitBatchResult, AppError>.Failure(validation.Error!);
                staged.Add(new PreparedOutput(part, validation.Value!));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // A concurrent process can change the destination while the staging work
            // above is validated, so check again immediately before committing.
            foreach (var output in staged)
            {
                if (File.Exists(output.Part.TargetPath))
                    return Fail(
                        AppErrorCode.DestinationUnavailable,
                        "An output filename became unavailable before the split was committed.");
            }

            // Receipts are added in the same order as staged, which lets the result pair
            // receipts[i] with staged[i].
            var receipts = new List<CommitReceipt>(staged.Count);
            foreach (var output in staged)
            {
                // The caller's token is not passed here, so cancellation cannot stop a commit
                // midway.
                var committedFile = await committer
                    .CommitNewAsync(output.Validation, output.Part.TargetPath, CancellationToken.None)
                    .ConfigureAwait(false);
                if (!committedFile.IsSuccess)
                {
                    // Tries to delete every target already committed in this batch before
                    // returning the commit error.
                    RollBackCommitted(committed);
                    return Outcome<PdfSplitBatchResult, AppError>.Failure(committedFile.Error!);
                }

                committed.Add(output.Part.TargetPath);
                receipts.Add(committedFile.Value!);
            }

            // Committed files are intentionally never removed by journal failure;
            // the batch result reports this secondary local-history write separately.
            var journalPending = false;
            // Each receipt is appended on its own, so one failed append does not skip the rest; it
            // only marks the result as pending.
            foreach (var receipt in receipts)
            {
                try { await journal.AppendCommittedAsync(receipt, CancellationToken.None).ConfigureAwait(false); }
                catch { journalPending = true; }
            }

            return Outcome<PdfSplitBatchResult, AppError>.Success(new PdfSplitBatchResult(
                receipts.Select((receipt, index) => new PdfSplitOutput(
                    receipt.TargetPath,
                    staged[index].Part.SourcePageIndices.Count,
                    receipt.Sha256)).ToArray(),
                journalPending));
        }
        catch (OperationCanceledException)
        {
            // committed is normally still empty here, because the cancellation checks all run
            // before the commit loop.
            RollBackCommitted(committed);
            return Fail(
                AppErrorCode.Cancelled,
                "PDF splitting was cancelled; the original PDF was not changed.");
        }
        catch (UnauthorizedAccessException)
        {
            RollBackCommitted(committed);
            return Fail(AppErrorCode.AccessDenied, "The output folder is not writable.");
        }
        catch (IOException)
        {
            // This also catches the IOException that NextAvailablePath throws when it runs out of
            // names.
            RollBackCommitted(committed);
            return Fail(
                AppErrorCode.DestinationUnavailable,
                "The output folder or a generated filename is unavailable.");
        }
        catch
        {
            RollBackCommitted(committed);
            return Fail(
                AppErrorCode.SaveInterruptedOriginalUnchanged,
                "PDF splitting did not complete; the original PDF was not changed.");
        }
        finally
        {
            // Runs on every exit; deleting a staging file that was already committed or never
            // created is ignored by TryDelete.
            foreach (var path in stagingPaths)
                TryDelete(path);
        }
    }

    private static Outcome<PreparedRequest, AppError> Prepare(PdfSplitBatchRequest request)
    {
        // The signature check comes first, so an unconfirmed signed source is rejected before any
        // file system lookup.
        if (request.Signatures == SignaturePresence.Present && !request.SignatureRiskAcknowledged)
            return Invalid("Splitting a signed PDF requires explicit confirmation.");
        var source = Path.GetFullPath(request.SourcePath);
        if (!File.Exists(source))
            return Failure(AppErrorCode.FileNotFound, "The source PDF no longer exists.");
        var outputDirectory = Path.GetFullPath(request.OutputDirectory);
        if (!Directory.Exists(outputDirectory))
            return Failure(AppErrorCode.FileNotFound, "The output folder does not exist.");
        // A plan needs at least one part, and each part needs at least one non-negative index;
        // rotations are optional, but when given they must match the index count and lie between 0
        // and 3 quarter turns.
        if (request.Parts.Count == 0 || request.Parts.Any(part =>
                part.SourcePageIndices.Count == 0 ||
                part.SourcePageIndices.Any(index => index < 0) ||
                part.PageRotationsQuarterTurns is not null &&
                (part.PageRotationsQuarterTurns.Count != part.SourcePageIndices.Count ||
                 part.PageRotationsQuarterTurns.Any(turns => turns is < 0 or > 3))))
            return Invalid("The split plan is empty or invalid.");
        var baseName = SanitizeBaseName(request.SourceBaseName);
        // The sequence number is zero-padded to at least three digits, or wider for larger
        // batches: 12 parts gives width 3, so sequence 7 becomes "_007", while 1500 parts gives
        // width 4.
        var width = Math.Max(3, request.Parts.Count.ToString(CultureInfo.InvariantCulture).Length);
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prepared = new List<PreparedPart>(request.Parts.Count);
        foreach (var part in request.Parts)
        {
            // Names come from each part's own Sequence value, not its position in the list, so
            // equal sequences rely on NextAvailablePath to stay distinct.
            var stem = $"{baseName}_{part.Sequence.ToString($"D{width}", CultureInfo.InvariantCulture)}";
            var target = NextAvailablePath(outputDirectory, stem, reserved);
            // The staging file sits in the output folder with a leading dot, the target file name
            // and 16 random hex characters, so concurrent splits do not share staging paths.
            var stagingPath = Path.Combine(
                outputDirectory,
                $".{Path.GetFileName(target)}.{RandomNumberGenerator.GetHexString(16)}.split-staging");
            prepared.Add(new PreparedPart(
                target,
                stagingPath,
                part.SourcePageIndices.ToArray(),
                part.PageRotationsQuarterTurns?.ToArray()));
        }
        return Outcome<PreparedRequest, AppError>.Success(new PreparedRequest(source, prepared));
    }

    private static string NextAvailablePath(
        string directory,
        string stem,
        HashSet<string> reserved)
    {
        // The first try is the bare stem; if "Report_001.pdf" exists or is reserved, the next try
        // is "Report_001 (2).pdf", up to suffix 99999.
        for (var suffix = 1; suffix < 100000; suffix++)
        {
            var name = suffix == 1 ? stem + ".pdf" : $"{stem} ({suffix}).pdf";
            var candidate = Path.Combine(directory, name);
            // reserved compares case-insensitively, so two parts in the same batch cannot be given
            // names that differ only by case.
            if (!File.Exists(candidate) && reserved.Add(candidate))
                return candidate;
        }
        throw new IOException("No collision-free output filename is available.");
    }

    private static string SanitizeBaseName(string value)
    {
        // The extension and surrounding whitespace are dropped and each invalid file-name
        // character becomes '_'; an empty or blank result falls back to "PDF".
        var baseName = Path.GetFileNameWithoutExtension(value).Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(baseName) ? "PDF" : baseName;
    }

    private static void RollBackCommitted(IEnumerable<string> paths)
    {
        foreach (var path in paths.Reverse())
            TryDelete(path);
    }

    private static void TryDelete(string path)
    {
        // Blank paths are skipped.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { File.Delete(path); }
        catch { /* The primary result already owns cleanup. */ }
    }

    /// <summary>
    /// Engine codes not listed here are reported as an interrupted save.
    /// </summary>
    private static AppErrorCode Map(EngineErrorCode code) => code switch
    {
        EngineErrorCode.PasswordMismatch => AppErrorCode.IncorrectOrShiftedPassword,
        EngineErrorCode.PageIndexDrifted => AppErrorCode.PageStructureChanged,
        EngineErrorCode.UnsupportedOrUnsafeFeature => AppErrorCode.UnsupportedSaveFeature,
        EngineErrorCode.WorkBudgetExceeded => AppErrorCode.WorkBudgetExceeded,
        EngineErrorCode.Cancelled => AppErrorCode.Cancelled,
        _ => AppErrorCode.SaveInterruptedOriginalUnchanged
    };

    /// <summary>
    /// Each failure carries a new 32-character hex id ("N" format, without hyphens).
    /// </summary>
    private static Outcome<PdfSplitBatchResult, AppError> Fail(
        AppErrorCode code,
        string message) => Outcome<PdfSplitBatchResult, AppError>.Failure(
            new AppError(code, Guid.NewGuid().ToString("N"), message));

    private static Outcome<PreparedRequest, AppError> Invalid(string message)
        => Failure(AppErrorCode.InvalidInput, message);

    private static Outcome<PreparedRequest, AppError> Failure(
        AppErrorCode code,
        string message) => Outcome<PreparedRequest, AppError>.Failure(
            new AppError(code, Guid.NewGuid().ToString("N"), message));

    private sealed record PreparedRequest(
        string SourcePath,
        IReadOnlyList<PreparedPart> Parts);

    /// <summary>
    /// PageRotationsQuarterTurns is null when the plan gives no rotations; otherwise it has one
    /// entry per source index.
    /// </summary>
    private sealed record PreparedPart(
        string TargetPath,
        string StagingPath,
        IReadOnlyList<int> SourcePageIndices,
        IReadOnlyList<int>? PageRotationsQuarterTurns);

    /// <summary>
    /// Pairs a part with the validation result that its commit needs.
    /// </summary>
    private sealed record PreparedOutput(
        PreparedPart Part,
        ValidatedStagingFile Validation);
}
