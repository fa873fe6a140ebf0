/*
 * Positional record holding publisher and product slugs plus an upgrade code.
 */
namespace LandeNo.ProductManifest.Contracts;

public sealed record InstallerIdentity(
    string PublisherSlug,
    string ProductSlug,
    string UpgradeCode);
