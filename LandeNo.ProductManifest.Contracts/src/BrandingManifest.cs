/*
 * Positional record pairing a resource assembly name with a theme identifier.
 */
namespace LandeNo.ProductManifest.Contracts;

public sealed record BrandingManifest(
    string ResourceAssembly,
    string ThemeId);
