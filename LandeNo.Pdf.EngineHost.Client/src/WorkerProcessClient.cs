/*
 * Runs one worker child process at a time and exchanges JSON lines with it over redirected stdin
 * and stdout. SendAsync starts the worker on demand, registers a completion under a new request
 * id, and writes one line. It then waits until the background reader completes that entry, the
 * timeout expires, the caller cancels, or the soft-memory monitor trips. Each start bumps a
 * generation number that pending entries, the writer and the reader all check, so one worker's
 * replies or failures never reach requests sent to another. Timeouts, cancellation, budget
 * breaches and malformed output kill the worker and fail its pending requests, and the next send
 * starts a replacement.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Client;

/// <summary>
/// Code tells timeouts, cancellation, crashes and budget breaches apart, or carries the error code
/// from a failed worker response.
/// </summary>
public sealed class WorkerTransportException(WorkerErrorCode code, string message) : Exception(message)
{
    public WorkerErrorCode Code { get; } = code;
}

/// <summary>
/// Attach is given each newly started worker and the hard budget before any request is written to
/// it; the client disposes the sandbox in DisposeAsync.
/// </summary>
public interface IWorkerSandbox : IDisposable
{
    void Attach(Process process, long hardMemoryBudgetBytes);
}

public interface ISharedMemoryLease : IDisposable
{
    SharedBitmapPayload Descriptor { get; }

    ReadOnlyMemory<byte> ReadPixels();
}

public interface ISharedMemoryLeaseFactory
{
    ISharedMemoryLease Create(int width, int height);
}

public sealed class WorkerProcessClient : IAsyncDisposable
{
    /// <summary>
    /// Caps both outgoing request lines, checked before writing, and incoming response lines,
    /// checked while reading.
    /// </summary>
    private const int MaximumLineBytes = WorkerProtocol.MaxControlLineBytes;

    /// <summary>
    /// Serializes starting and aborting, so _process, _stdin and _generation change together.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Keeps concurrent sends from interleaving bytes on stdin.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Entries record the generation they were sent to.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingRequest> _pending = new();
    private readonly StringBuilder _stderrTail = new();
    private readonly WorkerLaunchOptions _options;
    private readonly IWorkerSandbox _sandbox;
    private Process? _process;
    private StreamWriter? _stdin;
    private Task? _readerTask;
    private Task? _stderrTask;
    /// <summary>
    /// Bumped under _lifecycle on each start; 0 means no worker has started yet.
    /// </summary>
    private long _generation;
    private bool _disposed;

    public WorkerProcessClient(WorkerLaunchOptions options, IWorkerSandbox sandbox)
    {
        _options = options;
        _sandbox = sandbox;
    }

    public bool IsRunning => _process is { HasExited: false };

    public async Task<TResponse> SendAsync<TRequest, TResponse>(
        string operation,
        TRequest payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The captured generation binds this request to the current worker; if another worker
        // starts before the write, the check under _writeGate refuses the send.
        var generation = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var requestId = Guid.NewGuid();
        var request = new WorkerRequest(
            ProtocolVersion.Current,
            requestId,
            operation,
            ProtocolJson.ToElement(payload));
        ProtocolValidator.Validate(request);
        var completion = new TaskCompletionSource<WorkerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before writing means even an immediate reply finds its entry.
        if (!_pending.TryAdd(requestId, new PendingRequest(generation, completion)))
        {
            throw new InvalidOperationException("Duplicate request id.");
        }

        try
        {
            var line = JsonSerializer.Serialize(request, ProtocolJson.Options);
            // Measured in UTF-8 bytes, as sent over the pipe: ten characters including one 'é'
            // count as eleven.
            if (Encoding.UTF8.GetByteCount(line) > MaximumLineBytes)
            {
                throw new WorkerTransportException(WorkerErrorCode.InvalidRequest, "Request exceeds control limit.");
            }

            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // _stdin is null after an abort; a newer generation's reader would reject this
                // reply as unsolicited and kill that worker.
                if (_stdin is null || generation != Volatile.Read(ref _generation))
                {
                    throw new WorkerTransportException(WorkerErrorCode.WorkerCrashed, "Worker connection changed before the request was sent.");
                }

                await _stdin.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
                await _stdin.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }

            // The timeout starts after the write, so startup and waiting for _writeGate are not
            // counted.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using var monitorStop = new CancellationTokenSource();
            deadline.CancelAfter(timeout);
            WorkerResponse response;
            try
            {
                // The monitor finishes on its own only by throwing the soft-budget error or by
                // returning once the worker is gone; in the second case the response alone is
                // awaited.
                var responseTask = completion.Task.WaitAsync(deadline.Token);
                var monitorTask = MonitorSoftBudgetAsync(monitorStop.Token);
                var completed = await Task.WhenAny(responseTask, monitorTask).ConfigureAwait(false);
                if (completed == monitorTask)
                {
                    await monitorTask.ConfigureAwait(false);
                }

                response = await responseTask.ConfigureAwait(false);
                monitorStop.Cancel();
                await IgnoreFailure(monitorTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await AbortWorkerAsync().ConfigureAwait(false);
                throw new WorkerTransportException(
                    cancellationToken.IsCancellationRequested ? WorkerErrorCode.Cancelled : WorkerErrorCode.Timeout,
                    cancellationToken.IsCancellationRequested ? "Worker request cancelled." : "Worker request timed out.");
            }
            catch (WorkerTransportException exception) when (exception.Code == WorkerErrorCode.SoftMemoryBudgetExceeded)
            {
                await AbortWorkerAsync().ConfigureAwait(false);
                throw;
            }

            ProtocolValidator.Validate(response, requestId);
            return response.Success
                ? ProtocolJson.DeserializePayload<TResponse>(response.Payload!.Value)
                : throw new WorkerTransportException(response.Error!.ErrorCode, response.Error.SafeDetail ?? response.Error.ErrorCode.ToString());
        }
        finally
        {
            // Runs on every path, so a late reply for this id finds no entry and the reader treats
            // it as unsolicited.
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Samples the working set every 250 ms and throws after three consecutive samples over the
    /// soft budget; the sequence over, over, under, over, over, over throws on the sixth sample.
    /// </summary>
    private async Task MonitorSoftBudgetAsync(CancellationToken cancellationToken)
    {
        var consecutiveExceeded = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            var process = _process;
            if (process is null || process.HasExited)
            {
                return;
            }

            // Process caches WorkingSet64 until Refresh, so without it every sample would repeat
            // the first.
            process.Refresh();
            consecutiveExceeded = process.WorkingSet64 > _options.SoftMemoryBudgetBytes
                ? consecutiveExceeded + 1
                : 0;
            if (consecutiveExceeded >= 3)
            {
                throw new WorkerTransportException(WorkerErrorCode.SoftMemoryBudgetExceeded, "Worker exceeded its adjustable soft memory budget.");
            }
        }
    }

    public async Task AbortWorkerAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            var process = _process;
            // Clearing these first makes IsRunning false and makes a send waiting on _writeGate
            // refuse its line.
            _process = null;
            _stdin = null;
            if (process is not null && !process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }

            if (process is not null)
            {
                try
                {
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // The child was replaced or reaped after the in-lock observation.
                }

                process.Dispose();
            }

            // The generation cannot change here, since only EnsureStartedAsync bumps it and that
            // also holds _lifecycle.
            FailPendingGeneration(Volatile.Read(ref _generation), new WorkerTransportException(WorkerErrorCode.WorkerCrashed, "Worker terminated."));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// The unlocked IsRunning check is a fast path; the repeat under _lifecycle keeps two
    /// concurrent callers from both launching a worker.
    /// </summary>
    private async Task<long> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        if (IsRunning)
        {
            return Volatile.Read(ref _generation);
        }

        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsRunning)
            {
                return Volatile.Read(ref _generation);
            }

            var startInfo = new ProcessStartInfo(_options.ExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var argument in _options.Arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            var process = Process.Start(startInfo) ?? throw new WorkerTransportException(WorkerErrorCode.WorkerCrashed, "Unable to start worker.");
            _sandbox.Attach(process, _options.HardMemoryBudgetBytes);
            // checked throws on overflow rather than wrapping to a value that stale entries could
            // match.
            var generation = checked(Volatile.Read(ref _generation) + 1);
            Volatile.Write(ref _generation, generation);
            // A worker that exited on its own is released here, as Abort releases a killed one.
            _process?.Dispose();
            _process = process;
            _stdin = process.StandardInput;
            _stdin.AutoFlush = true;
            _readerTask = ReadResponsesAsync(process, generation);
            _stderrTask = ReadStderrAsync(process);
            return generation;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// A clean end of output fails this generation with WorkerCrashed; any exception while reading
    /// or parsing, including an unsolicited reply, kills the worker and fails the generation with
    /// InvalidRequest.
    /// </summary>
    private async Task ReadResponsesAsync(Process process, long generation)
    {
        try
        {
            while (!process.HasExited)
            {
                var line = await BoundedJsonLines.ReadLineAsync(
                    process.StandardOutput,
                    MaximumLineBytes,
                    CancellationToken.None).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                var response = JsonSerializer.Deserialize<WorkerResponse>(line, ProtocolJson.Options)
                    ?? throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Response was null.");
                if (_pending.TryGetValue(response.RequestId, out var pending) && pending.Generation == generation)
                {
                    // TrySetResult ignores a duplicate reply for an already completed id.
                    pending.Completion.TrySetResult(response);
                }
                else
                {
                    throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Unsolicited response.");
                }
            }

            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }

            FailPendingGeneration(generation, new WorkerTransportException(WorkerErrorCode.WorkerCrashed, "Worker output closed."));
        }
        catch (Exception exception)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }

            FailPendingGeneration(generation, new WorkerTransportException(WorkerErrorCode.InvalidRequest, "Malformed worker response: " + exception.GetType().Name));
        }
    }

    /// <summary>
    /// Drains stderr in 1024-character chunks, keeping the newest 65,536 characters: with 65,000
    /// held and 1,024 read, the oldest 488 are dropped.
    /// </summary>
    private async Task ReadStderrAsync(Process process) 
    {
        var buffer = new char[1024];
        while (true)
        {
            var count = await process.StandardError.ReadAsync(buffer).ConfigureAwait(false);
            if (count == 0)
            {
                return;
            }

            lock (_stderrTail)
            {
                _stderrTail.Append(buffer, 0, count);
                if (_stderrTail.Length > 64 * 1024)
                {
                    _stderrTail.Remove(0, _stderrTail.Length - 64 * 1024);
                }
            }
        }
    }

    /// <summary>
    /// Entries stay in _pending until their own SendAsync removes them; TrySetException leaves
    /// already completed ones unchanged.
    /// </summary>
    private void FailPendingGeneration(long generation, Exception exception)
    {
        foreach (var pending in _pending.Values.Where(value => value.Generation == generation))
        {
            pending.Completion.TrySetException(exception);
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// A second call returns at once; background task failures are swallowed after the worker is
    /// killed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await AbortWorkerAsync().ConfigureAwait(false);
        _sandbox.Dispose();
        _lifecycle.Dispose();
        _writeGate.Dispose();
        if (_readerTask is not null)
        {
            await IgnoreFailure(_readerTask).ConfigureAwait(false);
        }

        if (_stderrTask is not null)
        {
            await IgnoreFailure(_stderrTask).ConfigureAwait(false);
        }
    }

    private static async Task IgnoreFailure(Task task) 
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
            // Lifecycle cancellations and process termination are reported
            // directly by the operation or bounded-pipe failure that caused them.
        }
    }

    /// <summary>
    /// Completion is set by the reader or faulted by FailPendingGeneration, in both cases only for
    /// a matching Generation.
    /// </summary>
    private sealed record PendingRequest(long Generation, TaskCompletionSource<WorkerResponse> Completion);
}
