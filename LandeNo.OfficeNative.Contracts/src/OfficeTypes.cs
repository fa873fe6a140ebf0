/*
 * Office families and support statuses serialized by name, a PDF check result, and interfaces for
 * reading the Office environment and validating a produced PDF.
 */
using System.Text.Json.Serialization;

namespace LandeNo.OfficeNative.Contracts;

/// <summary>
/// Written to JSON as the names "Word" and "Excel" rather than as numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OfficeFamily>))]
public enum OfficeFamily
{
    Word,
    Excel,
}

[JsonConverter(typeof(JsonStringEnumConverter<OfficeSupportStatus>))]
public enum OfficeSupportStatus
{
    Supported,
    Conditional,
    Unsupported,
    NotDetected,
}

public sealed record PdfValidationResult(
    bool IsValid,
    int? PageCount,
    string? ErrorCode);

public interface IOfficeEnvironmentProbe
{
    OfficeEnvironmentSnapshot Read();
}

public interface IProducedPdfValidator
{
    Task<PdfValidationResult> ValidateAsync(string path, CancellationToken cancellationToken);
}
