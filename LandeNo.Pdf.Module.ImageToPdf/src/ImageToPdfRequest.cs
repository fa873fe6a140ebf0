/*
 * Immutable input record holding a list of source paths, one target path, and a flag for
 * overwriting an existing target.
 */
namespace LandeNo.Pdf.Module.ImageToPdf;

public sealed record ImageToPdfRequest(
    IReadOnlyList<string> SourcePaths,
    string TargetPath,
    bool OverwriteExisting);
