namespace LandeNo.Pdf.Engine.Abstractions;

/// <param name="OpenTimeout">Maximum document-open duration.</param>
/// <param name="OperationTimeout">Maximum per-operation duration.</param>
/// <param name="SoftWorkerWorkingSetBytes">Soft worker memory threshold.</param>
/// <param name="HardWorkerWorkingSetBytes">Hard worker memory threshold.</param>
/// <param name="MaxRenderPixels">Maximum render surface pixels; zero when not applicable.</param>
/// <param name="MaxConcurrentRenders">Maximum simultaneous render operations.</param>
/// <param name="MaxTemporaryBytes">Maximum temporary bytes for the operation.</param>
/// <param name="MaxIpcPayloadBytes">Maximum binary payload over IPC.</param>
public sealed record ResourceBudget(
    TimeSpan OpenTimeout,
    TimeSpan OperationTimeout,
    long SoftWorkerWorkingSetBytes,
    long HardWorkerWorkingSetBytes,
    long MaxRenderPixels,
    int MaxConcurrentRenders,
    long MaxTemporaryBytes,
    long MaxIpcPayloadBytes)
{
    /// <summary>
    /// Each access builds a new instance, so callers can modify copies with a with-expression
    /// without affecting others. Here the soft limit is 512 MiB and the hard limit is 768 MiB, 64
    /// Mi pixels (about 8192 by 8192), two concurrent renders, 2 GiB temporary storage and a 4 MiB
    /// IPC payload.
    /// </summary>
    public static ResourceBudget PdfiumDefault =>
        new(
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
            512L * 1024 * 1024,
            768L * 1024 * 1024,
            64L * 1024 * 1024,
            2,
            2L * 1024 * 1024 * 1024,
            4L * 1024 * 1024);

    /// <summary>
    /// Zero render pixels means rendering is not applicable for this engine. It allows two minutes
    /// per operation, 256/512 MiB soft and hard memory limits, one concurrent operation and 4 GiB
    /// temporary storage.
    /// </summary>
    public static ResourceBudget QpdfDefault =>
        new(
            TimeSpan.FromSeconds(15),
            TimeSpan.FromMinutes(2),
            256L * 1024 * 1024,
            512L * 1024 * 1024,
            0,
            1,
            4L * 1024 * 1024 * 1024,
            4L * 1024 * 1024);
}
