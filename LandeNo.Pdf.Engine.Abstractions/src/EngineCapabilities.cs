/*
 * Immutable record pairing a major and minor contract version with a set of capability
 * identifiers, an engine version string and an optional build id.
 */
namespace LandeNo.Pdf.Engine.Abstractions;

public sealed record EngineCapabilities(
    int ContractMajor,
    int ContractMinor,
    IReadOnlySet<string> CapabilityIds,
    string EngineVersion,
    string? BuildId);
