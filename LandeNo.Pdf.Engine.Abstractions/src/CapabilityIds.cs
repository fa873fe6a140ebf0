/*
 * Capability identifiers as string constants: read operations use the pdf.reader prefix and
 * document-building operations use pdf.structure.
 */
namespace LandeNo.Pdf.Engine.Abstractions;

public static class CapabilityIds
{
    /// <summary>
    /// Being const, each string is copied into calling assemblies at compile time, so changing one
    /// means rebuilding every assembly that uses it.
    /// </summary>
    public const string Open = "pdf.reader.open";
    public const string PageMetadata = "pdf.reader.page-metadata";
    public const string Render = "pdf.reader.render";
    public const string Text = "pdf.reader.text";
    public const string Search = "pdf.reader.search";
    public const string Bookmarks = "pdf.reader.bookmarks";
    public const string BuildCopy = "pdf.structure.build-copy";
    public const string BuildPages = "pdf.structure.build-pages";
    public const string BuildRotatedPages = "pdf.structure.build-rotated-pages";
    public const string Validate = "pdf.structure.validate";
}
