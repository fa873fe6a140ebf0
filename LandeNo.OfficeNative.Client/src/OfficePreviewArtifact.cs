/*
 * Gives each preview its own randomly named working folder inside a per-process session folder
 * under the given root, and removes those folders afterwards. Delete drops one artifact's folder,
 * and DeleteSession drops the whole session.
 */
using System.Security.Cryptography;
using LandeNo.OfficeNative.Contracts;

namespace LandeNo.OfficeNative.Client;

public sealed record OfficePreviewArtifact(OfficeFamily Family, string SourcePath, string WorkingDirectory, string PreviewPdfPath);

public sealed class OfficePreviewTempStore
{
    private readonly string _sessionRoot;

    public OfficePreviewTempStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Only computes the path; CreateDirectory in Create makes the folders on first use.
        _sessionRoot = Path.Combine(Path.GetFullPath(root), "session-" + Environment.ProcessId + "-" + RandomNumberGenerator.GetHexString(8));
    }

    public OfficePreviewArtifact Create(OfficeFamily family, string sourcePath)
    {
        var source = Path.GetFullPath(sourcePath);
        var directory = Path.Combine(_sessionRoot, RandomNumberGenerator.GetHexString(12));
        Directory.CreateDirectory(directory);
        return new(family, source, directory, Path.Combine(directory, "preview.pdf"));
    }

    public bool Delete(OfficePreviewArtifact artifact) => DeleteDirectory(artifact.WorkingDirectory);

    public bool DeleteSession()
    {
        var deleted = DeleteDirectory(_sessionRoot);
        var parent = Path.GetDirectoryName(_sessionRoot);
        // The root is removed only after the session folder is gone and only if the root is empty,
        // so other sessions' entries stay.
        if (deleted && parent is not null)
        {
            try { if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent); }
            catch { }
        }
        return deleted;
    }

    private static bool DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            // An already missing folder also counts as deleted; any exception yields false.
            return !Directory.Exists(path);
        }
        catch { return false; }
    }
}
