/*
 * Converts a Word or Excel document to PDF by running a separate worker executable, then commits
 * the PDF to the target path. ConvertAsync allows one conversion per family at a time, re-checks
 * the Office installation and validates the request. RunWorkerAsync then sends the worker one JSON
 * request line and reads JSON event lines until a completed event, sampling the memory of the
 * Office process the worker reports owning. The worker writes a hidden staging file beside the
 * target, which is flushed, validated and moved or replaced onto the target, then validated again
 * with rollback from a backup. A leftover owned Office process is killed only after checks on its
 * identity.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LandeNo.OfficeNative.Contracts;

namespace LandeNo.OfficeNative.Client;

public sealed class OfficeNativeProvider
{
    /// <summary>
    /// The gates are static, so all provider instances in the process share them: at most one Word
    /// and one Excel conversion run at once, and neither waits for the other.
    /// </summary>
    private static readonly SemaphoreSlim WordGate = new(1, 1);
    private static readonly SemaphoreSlim ExcelGate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, used both for the
    /// request sent and for the events read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _workerPath;
    private readonly IProducedPdfValidator _validator;
    private readonly OfficeDetector _detector;

    public OfficeNativeProvider(
        string workerPath,
        IProducedPdfValidator validator,
        OfficeDetector? detector = null)
    {
        // Resolved once to an absolute path, so the existence check and the process start refer to
        // the same file even if the working directory changes later.
        _workerPath = Path.GetFullPath(workerPath);
        _validator = validator;
        _detector = detector ?? new OfficeDetector();
    }

    public OfficeInstallation Detect() => _detector.Detect();

    public async Task<OfficeConversionResult> ConvertAsync(
        OfficeConversionRequest request,
        CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        string? staging = null;
        int? officePid = null;
        long peak = 0;
        var forcedCleanup = false;
        // Any family other than Word uses the Excel gate.
        var gate = request.Family == OfficeFamily.Word ? WordGate : ExcelGate;
        // Set only after WaitAsync succeeds, so finally releases the gate only when this call
        // holds it; cancellation while waiting skips the release.
        var gateEntered = false;

        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            // Detection runs inside the gate on every call, so an installation change is seen by
            // the next conversion.
            var installation = _detector.Detect();
            if (installation.Status != OfficeSupportStatus.Supported ||
                (request.Family == OfficeFamily.Word ? !installation.WordAvailable : !installation.ExcelAvailable))
            {
                return Fail("OFFICE_UNSUPPORTED", installation.UserMessage, elapsed, peak, officePid, forcedCleanup);
            }

            if (!File.Exists(_workerPath))
                return Fail("WORKER_NOT_FOUND", "Office 转换组件不可用。", elapsed, 0, null, false);
            if (!ValidateRequest(request, out var source, out var target, out var code, out var message))
                return Fail(code, message, elapsed, 0, null, false);

            // The staging file sits in the target's own directory, so the later move or replace
            // stays on one volume.
            var directory = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(directory);
            // While staging is non-null, the finally block deletes this file, which covers every
            // failure before the commit.
            staging = Path.Combine(directory, ".ro-" + RandomNumberGenerator.GetHexString(8) + ".pdf");

            // The PIDs of Office processes of this family that are already running are captured
            // before the worker starts, so cleanup never kills one of them.
            var worker = await RunWorkerAsync(new WorkerConversionRequest(
                OfficeProtocol.Version, Guid.NewGuid(), request.Family,
                source, staging, request.Password, SnapshotOfficePids(request.Family)), request.Timeout,
                cancellationToken).ConfigureAwait(false);
            // These are copied before the success check, so failure results still report
            // ownership, peak memory and cleanup.
            officePid = worker.OwnedOfficeProcessId;
            peak = worker.PeakOfficeWorkingSetBytes;
            forcedCleanup = worker.ForcedCleanupApplied;
            if (!worker.Success)
                return Fail(worker.ErrorCode, worker.UserMessage, elapsed, peak, officePid, forcedCleanup);

            await FlushAsync(staging, cancellationToken).ConfigureAwait(false);
            var produced = await _validator.ValidateAsync(staging, cancellationToken).ConfigureAwait(false);
            // A page count of zero or less rejects the file even when the validator marked it
            // valid.
            if (!produced.IsValid || produced.PageCount is <= 0)
                return Fail("OUTPUT_VALIDATION_FAILED", "生成的 PDF 未通过安全验证。", elapsed, peak, officePid, forcedCleanup);

            string? backup = null;
            var targetExisted = File.Exists(target);
            try
            {
                if (targetExisted)
                {
                    if (!request.OverwriteExisting)
                        return Fail("TARGET_EXISTS", "目标文件已经存在。", elapsed, peak, officePid, forcedCleanup);
                    if (!IsSafeLocalAtomicReplace(target))
                        return Fail("ATOMIC_REPLACE_UNAVAILABLE", "请另存到本机 NTFS 磁盘的新文件。", elapsed, peak, officePid, forcedCleanup);
                    backup = Path.Combine(directory, ".ro-" + RandomNumberGenerator.GetHexString(8) + ".bak");
                    // The old target content becomes the backup file, so it can be restored if the
                    // committed file fails validation.
                    File.Replace(staging, target, backup, false);
                    // Cleared so that finally does not try to delete a path whose content is now
                    // the target.
                    staging = null;
                }
                else
                {
                    // Move without overwrite throws if a file appeared at the target after the
                    // existence check; that lands in COMMIT_FAILED.
                    File.Move(staging, target);
                    staging = null;
                }

                // The committed file is validated again because the move or replace could leave
                // different content at the target. No cancellation token is passed: once the
                // target is replaced, the check and any rollback must finish.
                var committed = await _validator.ValidateAsync(target, CancellationToken.None).ConfigureAwait(false);
                if (!committed.IsValid || committed.PageCount is <= 0)
                {
                    // With a backup, the previous content is restored over the target; a newly
                    // created target is deleted instead.
                    if (targetExisted && backup is not null && File.Exists(backup))
                        File.Replace(backup, target, null);
                    else TryDelete(target);
                    return Fail("TARGET_VALIDATION_FAILED", "PDF 未能安全保存。", elapsed, peak, officePid, forcedCleanup);
                }

                if (backup is not null) TryDelete(backup);
                return new OfficeConversionResult(true, "NONE", "转换完成。", target,
                    new FileInfo(target).Length, elapsed.Elapsed, peak, officePid, forcedCleanup);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the outer handler reports CANCELLED rather than COMMIT_FAILED.
                throw;
            }
            catch
            {
                // The backup is restored only when both files exist; if the restore itself throws,
                // the target is left as it is.
                if (backup is not null && File.Exists(backup) && File.Exists(target))
                {
                    try { File.Replace(backup, target, null); }
                    catch { /* preserve target */ }
                }
                return Fail("COMMIT_FAILED", "PDF 未能安全保存。", elapsed, peak, officePid, forcedCleanup);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached by cancellation during the gate wait, the flush or the first validation;
            // cancellation inside the worker run comes back as a result instead.
            return Fail("CANCELLED", "已取消转换。", elapsed, peak, officePid, forcedCleanup);
        }
        catch
        {
            return Fail("UNEXPECTED_FAILURE", "Office 转换失败。", elapsed, peak, officePid, forcedCleanup);
        }
        finally
        {
            // Runs after every return above, so staging cleanup and the gate release happen on
            // each path.
            if (staging is not null) TryDelete(staging);
            if (gateEntered) gate.Release();
        }
    }

    /// <summary>
    /// Runs one worker process per conversion. The request is written as a single JSON line, and
    /// closing stdin marks its end. Stdout is then read line by line: an ownership event records
    /// the Office PID and start time, a completed event ends the loop, and other event names are
    /// read and ignored.
    /// </summary>
    private async Task<WorkerRunResult> RunWorkerAsync(
        WorkerConversionRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var process = new Process();
        var startInfo = new ProcessStartInfo(_workerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        process.StartInfo = startInfo;
        process.EnableRaisingEvents = true;
        if (!process.Start())
            return new WorkerRunResult(false, "WORKER_START_FAILED", "Office 转换未能启动。", null, false, 0);

        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions))
            .ConfigureAwait(false);
        process.StandardInput.Close();

        int? ownedPid = null;
        long? ownedStartTicks = null;
        var ownedName = request.Family == OfficeFamily.Word ? "WINWORD" : "EXCEL";
        long peak = 0;
        // The caller's timeout starts here and covers both the read loop and the wait for exit; it
        // is linked with the caller's token.
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, timeoutSource.Token);
        // This 15-second budget is used only until an ownership event arrives; after that, reads
        // use the linked token. A worker that reports no ownership within 15 s gets
        // OFFICE_START_TIMEOUT even when the caller allowed an hour.
        using var startup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            WorkerEvent value;
            while (true)
            {
                var activeToken = ownedPid is null ? startup.Token : linked.Token;
                var readTask = process.StandardOutput.ReadLineAsync(activeToken).AsTask();
                while (!readTask.IsCompleted)
                {
                    // The working set is sampled only after ownership is known, and the largest
                    // value seen is kept as the peak.
                    if (ownedPid is int currentOwnedPid)
                    {
                        try
                        {
                            using var currentOwned = Process.GetProcessById(currentOwnedPid);
                            currentOwned.Refresh();
                            peak = Math.Max(peak, currentOwned.WorkingSet64);
                        }
                        catch { /* exited while sampling */ }
                    }
                    // Waiting on the read or a 25 ms delay, whichever finishes first, lets the
                    // loop keep sampling memory while the worker is silent.
                    await Task.WhenAny(readTask, Task.Delay(25, activeToken)).ConfigureAwait(false);
                }
                var line = await readTask.ConfigureAwait(false);
                // A null line means stdout closed before a completed event arrived.
                if (line is null)
                    return new WorkerRunResult(false, "WORKER_PROTOCOL_FAILURE", "Office 转换失败。", ownedPid, false, peak);
                // An overlong line is rejected before parsing and reaches the generic catch as
                // WORKER_PROTOCOL_FAILURE.
                if (line.Length > OfficeProtocol.MaxJsonCharacters) throw new InvalidDataException();
                value = JsonSerializer.Deserialize<WorkerEvent>(line, JsonOptions)
                        ?? throw new InvalidDataException();
                // An event with another protocol version or another request id counts as a
                // protocol failure.
                if (value.ProtocolVersion != OfficeProtocol.Version || value.RequestId != request.RequestId)
                    throw new InvalidDataException();
                if (value.Event == "ownership")
                {
                    ownedPid = value.OwnedOfficeProcessId;
                    ownedStartTicks = value.OwnedOfficeProcessStartTimeUtcTicks;
                }
                else if (value.Event == "completed")
                {
                    break;
                }
            }

            // After the completed event the worker is allowed to exit within the caller's timeout
            // and cancellation, and then an owned Office process that is still running is killed.
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            // Whether an owned process was killed here is reported as ForcedCleanupApplied.
            var cleanup = TryKillOwnedOffice(ownedPid, ownedStartTicks, ownedName, request.PreexistingOfficeProcessIds);
            // Success comes from the completed event, not from the worker's exit code.
            return new WorkerRunResult(value.Success, value.ErrorCode, value.SafeMessage, ownedPid, cleanup, peak);
        }
        catch (OperationCanceledException)
        {
            // The worker is killed along with its process tree first, then the owned Office
            // process after its identity is checked.
            TryKill(process);
            var cleanup = TryKillOwnedOffice(ownedPid, ownedStartTicks, ownedName, request.PreexistingOfficeProcessIds);
            // If startup expired with no ownership, the code is OFFICE_START_TIMEOUT. If the
            // caller's timeout fired while the caller's token did not, it is TIMEOUT. Every other
            // case is CANCELLED, including a caller cancel after ownership.
            var code = startup.IsCancellationRequested && ownedPid is null
                ? "OFFICE_START_TIMEOUT"
                : timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested
                    ? "TIMEOUT" : "CANCELLED";
            return new WorkerRunResult(false, code, code == "CANCELLED" ? "已取消转换。" : "Office 转换超时。", ownedPid, cleanup, peak);
        }
        catch
        {
            TryKill(process);
            var cleanup = TryKillOwnedOffice(ownedPid, ownedStartTicks, ownedName, request.PreexistingOfficeProcessIds);
            return new WorkerRunResult(false, "WORKER_PROTOCOL_FAILURE", "Office 转换失败。", ownedPid, cleanup, peak);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets code and message. The out paths are
    /// full paths only when it returns true. For example, a 50 ms timeout gives INVALID_TIMEOUT
    /// before any path is looked at.
    /// </summary>
    private static bool ValidateRequest(
        OfficeConversionRequest request,
        out string source,
        out string target,
        out string code,
        out string message)
    {
        source = target = code = message = "";
        // The accepted range is 100 ms to 1 hour, both ends inclusive.
        if (request.Timeout < TimeSpan.FromMilliseconds(100) || request.Timeout > TimeSpan.FromHours(1))
        {
            code = "INVALID_TIMEOUT";
            message = "转换时限无效。";
            return false;
        }
        // A null password passes; only one longer than the protocol limit is rejected.
        if (request.Password is { Length: > OfficeProtocol.MaxPasswordCharacters })
        {
            code = "INVALID_PASSWORD";
            message = "密码过长。";
            return false;
        }
        try
        {
            source = Path.GetFullPath(request.InputPath);
            target = Path.GetFullPath(request.OutputPath);
        }
        catch
        {
            code = "INVALID_PATH";
            message = "所选路径无效。";
            return false;
        }
        if (source.Length > OfficeProtocol.MaxPathCharacters || target.Length > OfficeProtocol.MaxPathCharacters)
        {
            code = "PATH_TOO_LONG";
            message = "所选路径过长。";
            return false;
        }
        if (!File.Exists(source))
        {
            code = "INPUT_NOT_FOUND";
            message = "源文档不存在。";
            return false;
        }
        // The extension is lowercased first, so "Report.DOCX" is accepted for Word; the Excel
        // family accepts only .xls and .xlsx.
        var extension = Path.GetExtension(source).ToLowerInvariant();
        var typeValid = request.Family == OfficeFamily.Word
            ? extension is ".doc" or ".docx"
            : extension is ".xls" or ".xlsx";
        if (!typeValid)
        {
            code = "UNSUPPORTED_FORMAT";
            message = "所选文件格式不受支持。";
            return false;
        }
        // The comparison ignores case, so an output path that differs from the input only in
        // letter case is rejected as the same file.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            code = "INVALID_TARGET";
            message = "请选择不同的 PDF 保存位置。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only processes running at this moment are listed; Office processes started later are not
    /// treated as preexisting.
    /// </summary>
    private static int[] SnapshotOfficePids(OfficeFamily family) =>
        Process.GetProcessesByName(family == OfficeFamily.Word ? "WINWORD" : "EXCEL")
            .Select(p => p.Id).ToArray();

    /// <summary>
    /// FileShare.Read makes the open fail while another handle still has the staging file open for
    /// writing. Flush(true) then asks the OS to write its buffers for the file to disk.
    /// </summary>
    private static async Task FlushAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
            FileShare.Read, 4096, FileOptions.Asynchronous);
        await stream.FlushAsync(token);
        stream.Flush(true);
    }

    /// <summary>
    /// Only a local fixed or RAM drive formatted as NTFS qualifies. UNC paths, other drive types
    /// and other file systems make an overwrite fail with ATOMIC_REPLACE_UNAVAILABLE; new targets
    /// skip this check.
    /// </summary>
    private static bool IsSafeLocalAtomicReplace(string target)
    {
        if (new Uri(target).IsUnc) return false;
        var root = Path.GetPathRoot(target);
        if (root is null) return false;
        var drive = new DriveInfo(root);
        return drive.DriveType is DriveType.Fixed or DriveType.Ram &&
               drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(true);
            // Waits up to 5 s for exit; any exception from an already exited or inaccessible
            // process is swallowed.
            process.WaitForExit(5_000);
        }
        catch { /* already gone or inaccessible */ }
    }

    /// <summary>
    /// Kills only when every check holds. The worker must have reported both a PID and start ticks,
    /// and the PID must not be in the preexisting snapshot. The live process must have the expected
    /// name and the exact UTC start ticks, which rules out a reused PID. Returns true only when the
    /// kill was issued.
    /// </summary>
    private static bool TryKillOwnedOffice(
        int? pid,
        long? startTicks,
        string expectedName,
        int[] preexisting)
    {
        if (pid is null || startTicks is null ||
            preexisting.Contains(pid.Value))
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(pid.Value);
            if (!process.ProcessName.Equals(expectedName, StringComparison.OrdinalIgnoreCase) ||
                process.StartTime.ToUniversalTime().Ticks != startTicks.Value)
            {
                return false;
            }
            process.Kill(true);
            process.WaitForExit(5_000);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A failure result has no output path and a length of 0, but keeps the elapsed time, peak
    /// memory, owned PID and cleanup flag.
    /// </summary>
    private static OfficeConversionResult Fail(
        string code,
        string message,
        Stopwatch elapsed,
        long peak,
        int? pid,
        bool cleanup) =>
        new(false, code, message, null, 0, elapsed.Elapsed, peak, pid, cleanup);

    private sealed record WorkerRunResult(
        bool Success,
        string ErrorCode,
        string UserMessage,
        int? OwnedOfficeProcessId,
        bool ForcedCleanupApplied,
        long PeakOfficeWorkingSetBytes);
}
