/*
 * Request record for issuing a staging license; ActivationLimit is 1 when the caller omits it.
 */
namespace LandeNo.Security.Contracts;

public sealed record StagingLicenseIssueRequest(
    int ProtocolVersion,
    string ProductId,
    EntitlementKind Kind,
    int ActivationLimit = 1);
