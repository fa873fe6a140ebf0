/*
 * Immutable positional request records for trial, refresh, activation, deactivation and status
 * calls; every one carries a protocol version and the device enrollment.
 */
namespace LandeNo.Security.Contracts;

public sealed record TrialResolveRequest(int ProtocolVersion, DeviceEnrollment Device);
/// <summary>
/// Sealed records compare by value, so requests with equal fields are equal.
/// </summary>
public sealed record EntitlementRefreshRequest(int ProtocolVersion, DeviceEnrollment Device, string TokenId, long LastSequence);
public sealed record LicenseActivateRequest(int ProtocolVersion, DeviceEnrollment Device, string LicenseCode, bool RecoverOrTransfer);
public sealed record DeviceDeactivateRequest(int ProtocolVersion, DeviceEnrollment Device, string LicenseCode);
public sealed record EntitlementStatusRequest(int ProtocolVersion, DeviceEnrollment Device);
