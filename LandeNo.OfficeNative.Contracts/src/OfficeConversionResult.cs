/*
 * Outcome of one conversion: error details, output size, timing, peak Office memory and cleanup
 * facts.
 */
namespace LandeNo.OfficeNative.Contracts;

public sealed record OfficeConversionResult(
    bool Success,
    string ErrorCode,
    string UserMessage,
    string? OutputPath,
    long OutputBytes,
    TimeSpan Elapsed,
    long PeakOfficeWorkingSetBytes,
    int? OwnedOfficeProcessId,
    bool ForcedCleanupApplied);
