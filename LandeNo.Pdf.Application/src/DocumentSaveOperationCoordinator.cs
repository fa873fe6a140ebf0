/*
 * Lets only one save run at a time for each document. Callers that arrive while a save is in
 * flight get the same task back instead of starting their own, and the entry is dropped once that
 * save finishes, so the next call runs a fresh one.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

public sealed class DocumentSaveOperationCoordinator
{
    private readonly object _gate = new();
    private readonly Dictionary<DocumentId, Task<bool>> _active = [];

    public Task<bool> RunAsync(DocumentId documentId, Func<Task<bool>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            // A later caller's operation is never invoked; that caller shares the first caller's
            // result, cancellation or exception.
            if (_active.TryGetValue(documentId, out var existing))
            {
                return existing;
            }
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _active.Add(documentId, completion.Task);
            // CompleteAsync starts right away, so the operation runs synchronously up to its first
            // await while _gate is still held.
            _ = CompleteAsync(documentId, operation, completion);
            return completion.Task;
        }
    }

    public Task WaitForCompletionAsync(DocumentId documentId)
    {
        lock (_gate)
        {
            return _active.TryGetValue(documentId, out var task) ? task : Task.CompletedTask;
        }
    }

    private async Task CompleteAsync(
        DocumentId documentId,
        Func<Task<bool>> operation,
        TaskCompletionSource<bool> completion)
    {
        try
        {
            completion.TrySetResult(await operation().ConfigureAwait(false));
        }
        catch (OperationCanceledException ex)
        {
            completion.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            lock (_gate)
            {
                // Only the entry created for this run is removed, so a newer entry stored under
                // the same document id is never dropped.
                if (_active.TryGetValue(documentId, out var active)
                    && ReferenceEquals(active, completion.Task))
                {
                    _active.Remove(documentId);
                }
            }
        }
    }
}
