/*
 * Input for one conversion job, from a source file to an output path.
 */
namespace LandeNo.OfficeNative.Contracts;

public sealed record OfficeConversionRequest(
    OfficeFamily Family,
    string InputPath,
    string OutputPath,
    bool OverwriteExisting,
    string? Password,
    TimeSpan Timeout);
