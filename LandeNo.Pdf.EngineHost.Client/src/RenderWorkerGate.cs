/*
 * Limits how many render operations run at once with a semaphore. Each RunAsync waits for a slot,
 * runs the operation and returns the slot even if the operation throws.
 */
namespace LandeNo.Pdf.EngineHost.Client;

public sealed class RenderWorkerGate
{
    private readonly SemaphoreSlim _gate;

    public RenderWorkerGate(int maximumActiveWorkers)
    {
        // Only 1 to 16 slots are accepted; zero, negatives and values above 16 throw.
        if (maximumActiveWorkers is <= 0 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumActiveWorkers));
        }

        _gate = new SemaphoreSlim(maximumActiveWorkers, maximumActiveWorkers);
    }

    public static RenderWorkerGate Default { get; } = new(maximumActiveWorkers: 2);

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        // The wait happens before try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await operation(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
