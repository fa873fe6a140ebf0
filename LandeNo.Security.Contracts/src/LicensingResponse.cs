/*
 * Response record whose Entitlement is nullable, so a result code can arrive without one.
 */
namespace LandeNo.Security.Contracts;

public sealed record LicensingResponse(
    int ProtocolVersion,
    LicensingResultCode Code,
    EntitlementEnvelope? Entitlement,
    DateTimeOffset ServerUtc,
    string DiagnosticCode);
