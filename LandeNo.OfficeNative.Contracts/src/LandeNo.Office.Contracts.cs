/*
 * Immutable records describe an Office installation and its environment, a worker conversion
 * request, and the events reported back for it, where a request and its events share a RequestId
 * and carry a ProtocolVersion.
 */
using System;

namespace LandeNo.OfficeNative.Contracts;

public sealed record OfficeInstallation(
    string ProductIds,
    string Version,
    string Architecture,
    bool WordAvailable,
    bool ExcelAvailable,
    OfficeSupportStatus Status,
    string UserMessage,
    string ActivationState);

public sealed record OfficeEnvironmentSnapshot(
    string ProductIds,
    string Version,
    string Architecture,
    bool WordAvailable,
    bool ExcelAvailable);

public sealed record WorkerConversionRequest(
    int ProtocolVersion,
    Guid RequestId,
    OfficeFamily Family,
    string InputPath,
    string StagingPath,
    string? Password,
    int[] PreexistingOfficeProcessIds);

/// <summary>
/// The last three parameters default to null, so an event without an owned process or output size
/// can leave them out.
/// </summary>
public sealed record WorkerEvent(
    int ProtocolVersion,
    Guid RequestId,
    string Event,
    bool Success,
    string? ErrorCode,
    string? SafeMessage,
    int? OwnedOfficeProcessId = null,
    long? OwnedOfficeProcessStartTimeUtcTicks = null,
    long? OutputBytes = null)
{
    public const int CurrentProtocolVersion = OfficeProtocol.Version;
}
