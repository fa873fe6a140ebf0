/*
 * Positional record of product metadata with nested branding and installer records; record
 * equality compares its string arrays by reference, not contents.
 */
namespace LandeNo.ProductManifest.Contracts;

public sealed record ProductManifest(
    int SchemaVersion,
    string ProductId,
    string ProductName,
    string ProductVersion,
    string Architecture,
    string MinimumWindowsBuild,
    string UpdateChannel,
    string[] Modules,
    string[] Capabilities,
    BrandingManifest Branding,
    InstallerIdentity Installer,
    string[] NativeWorkers);
