/*
 * String constants naming modules, each a lowercase area and name joined by one dot, such as
 * pdf.reader.
 */
namespace LandeNo.ProductManifest.Contracts;

public static class KnownModules
{
    /// <summary>
    /// These are const, so their values are compiled into referencing assemblies, which need
    /// rebuilding after any change.
    /// </summary>
    public const string Reader = "pdf.reader";
    public const string Organize = "pdf.organize";
    public const string SafeSave = "pdf.safe-save";
    public const string Recovery = "platform.recovery";
    public const string OfficeNativeConversion = "office.native-conversion";
    public const string ImageToPdf = "image.to-pdf";
    public const string Print = "pdf.print";
    public const string Entitlement = "security.entitlement";
}
