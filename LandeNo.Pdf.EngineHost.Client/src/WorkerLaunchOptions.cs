/*
 * Settings for launching the worker process and bounding its memory use.
 */
namespace LandeNo.Pdf.EngineHost.Client;

public sealed record WorkerLaunchOptions(
    string ExecutablePath,
    IReadOnlyList<string> Arguments,
    TimeSpan StartupTimeout,
    long SoftMemoryBudgetBytes,
    long HardMemoryBudgetBytes);
