// Stand-in for WindowsJobSandbox (LandeNo.Platform.Windows) where Job Objects do not exist, as on Linux: it checks each
// attached worker's working set every 100 ms and kills a worker above the hard budget, and kills
// the workers still running when it is disposed, as closing the job does.
using System.Diagnostics;
using LandeNo.Pdf.EngineHost.Client;

namespace LandeNo.Pdf.EngineHost.Stubs;

public sealed class PollingWorkerSandbox : IWorkerSandbox
{
    private readonly List<(Process Process, Timer Timer)> _attached = [];

    public void Attach(Process process, long hardMemoryBudgetBytes)
    {
        var timer = new Timer(_ =>
        {
            try
            {
                process.Refresh();
                if (!process.HasExited && process.WorkingSet64 > hardMemoryBudgetBytes) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The process has already exited or was disposed by its client.
            }
        }, null, 100, 100);
        lock (_attached) _attached.Add((process, timer));
    }

    public void Dispose()
    {
        lock (_attached)
        {
            foreach (var (process, timer) in _attached)
            {
                timer.Dispose();
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            }

            _attached.Clear();
        }
    }
}
