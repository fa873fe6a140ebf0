/*
 * Runs queued reader work one item at a time on a single background pump that the constructor
 * starts. EnqueueAsync puts an item into a priority queue keyed by priority and arrival sequence,
 * releases one semaphore count and returns the item's task. The pump waits on that semaphore,
 * dequeues under the shared lock and runs the item. It then completes the item's task with a
 * result, a fault or cancellation. Counters and the active priority live under the same lock, so
 * Snapshot reads a consistent set. DisposeAsync stops the pump, which cancels whatever is still
 * queued.
 */
namespace LandeNo.Pdf.Application;

public sealed class ReaderWorkScheduler : IAsyncDisposable
{
    /// <summary>
    /// PriorityQueue dequeues the smallest key first, so lower numeric priority values run earlier;
    /// the sequence breaks ties so equal priorities run in arrival order, e.g. key (1,5) before
    /// (1,7).
    /// </summary>
    private readonly PriorityQueue<WorkItem, (int Priority, long Sequence)> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _pump;
    private readonly object _gate = new();
    private long _sequence;
    private long _enqueued;
    private long _completed;
    /// <summary>
    /// Counts items finished as cancelled, both those cancelled before running and those whose
    /// operation threw OperationCanceledException.
    /// </summary>
    private long _cancelled;
    private ReaderWorkPriority? _activePriority;
    private bool _disposed;

    public ReaderWorkScheduler() => _pump = Task.Run(PumpAsync);

    public Task<T> EnqueueAsync<T>(ReaderWorkPriority priority, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            // Checked under the same lock DisposeAsync uses to set the flag, so no item can be
            // queued once disposal has begun.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var item = new WorkItem<T>(priority, operation, cancellationToken);
            _queue.Enqueue(item, ((int)priority, _sequence++));
            _enqueued++;
            // One semaphore count per queued item is what wakes the pump.
            _signal.Release();
            return item.Task;
        }
    }

    public ReaderWorkSchedulerSnapshot Snapshot()
    {
        lock (_gate) return new(_enqueued, _completed, _cancelled, _queue.Count, _activePriority);
    }

    private async Task PumpAsync()
    {
        try
        {
            while (true)
            {
                await _signal.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                WorkItem item;
                lock (_gate)
                {
                    // A count with no matching item just loops back to wait.
                    if (!_queue.TryDequeue(out item!, out _)) continue;
                    _activePriority = item.Priority;
                }
                // An item whose caller already cancelled is completed as cancelled without running
                // its operation.
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Cancel();
                    lock (_gate)
                    {
                        _cancelled++;
                        _activePriority = null;
                    }
                    continue;
                }
                try
                {
                    // The item links the shutdown token with the caller's token, so either one
                    // cancels the running operation.
                    await item.ExecuteAsync(_shutdown.Token).ConfigureAwait(false);
                    lock (_gate) _completed++;
                }
                catch (OperationCanceledException)
                {
                    item.Cancel();
                    lock (_gate) _cancelled++;
                }
                catch (Exception exception)
                {
                    // Any other exception is passed to the caller's task, and the item still
                    // counts as completed.
                    item.Fail(exception);
                    lock (_gate) _completed++;
                }
                finally { lock (_gate) _activePriority = null; }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        finally
        {
            // Items still in the queue when the pump stops are completed as cancelled, so their
            // callers' tasks do not stay pending.
            lock (_gate)
            {
                while (_queue.TryDequeue(out var item, out _)) item.Cancel();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // Cancelling wakes the pump out of WaitAsync or the running operation; the pump is awaited
        // before the token source and semaphore are disposed, since it still uses both.
        _shutdown.Cancel();
        try { await _pump.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _shutdown.Dispose();
        _signal.Dispose();
    }

    private abstract class WorkItem(ReaderWorkPriority priority, CancellationToken cancellationToken)
    {
        public ReaderWorkPriority Priority { get; } = priority;
        public CancellationToken CancellationToken { get; } = cancellationToken;
        public abstract Task ExecuteAsync(CancellationToken schedulerToken);
        public abstract void Cancel();
        public abstract void Fail(Exception exception);
    }

    private sealed class WorkItem<T> : WorkItem
    {
        /// <summary>
        /// Asynchronous continuations keep code awaiting the task from running inline on the pump
        /// when the task is completed.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Func<CancellationToken, Task<T>>? _operation;

        public WorkItem(ReaderWorkPriority priority, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
            : base(priority, cancellationToken) => _operation = operation;

        public Task<T> Task => _completion.Task;

        public override async Task ExecuteAsync(CancellationToken schedulerToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, schedulerToken);
            // If the operation throws, no result is set and the exception reaches the pump, which
            // chooses between Cancel and Fail.
            _completion.TrySetResult(await _operation!(linked.Token).ConfigureAwait(false));
        }

        /// <summary>
        /// The Try forms make a second completion a no-op; cancellation carries the caller's token
        /// even when shutdown caused it.
        /// </summary>
        public override void Cancel() => _completion.TrySetCanceled(CancellationToken);
        public override void Fail(Exception exception) => _completion.TrySetException(exception);
    }
}

public readonly record struct ReaderWorkSchedulerSnapshot(
    long Enqueued,
    long Completed,
    long CancelledBeforeExecution,
    int Queued,
    ReaderWorkPriority? ActivePriority);
