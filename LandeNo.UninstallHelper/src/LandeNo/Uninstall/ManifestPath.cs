using System.Text.Json;
using System.Text.RegularExpressions;

namespace LandeNo.Uninstall;

/// <summary>
/// The trusted payload manifest's path contract: a flat JSON object of install-root-relative paths
/// ('/'-separated) to SHA-256 hex digests. Keys compare ordinally ignoring case, as Windows paths do.
/// </summary>
public static class ManifestPath
{
    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    public static string Canonicalize(string relativePath) => relativePath.Replace('\\', '/');

    public static Dictionary<string, string> Parse(string json, string installRoot)
    {
        var result = new Dictionary<string, string>(Comparer);
        using var d = JsonDocument.Parse(json);
        if (d.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("MANIFEST_OBJECT_REQUIRED");
        foreach (var e in d.RootElement.EnumerateObject())
        {
            var key = e.Name;
            if (e.Value.ValueKind != JsonValueKind.String || !Regex.IsMatch(e.Value.GetString()!, "^[0-9A-Fa-f]{64}$")) throw new ManifestPathException("HASH_FORMAT", key);
            Resolve(installRoot, key);
            if (!result.TryAdd(key, e.Value.GetString()!)) throw new ManifestPathException("DUPLICATE_PATH", key);
        }
        return result;
    }

    /// <summary>
    /// Maps a manifest key to its full path under root; empty, rooted, "." or ".." segments and
    /// colons (alternate data streams) are refused, so a key never leaves the root.
    /// </summary>
    public static string Resolve(string root, string key)
    {
        var segments = key.Split('/');
        if (key.Length == 0 || Path.IsPathRooted(key) || key.Contains(':') || key.Contains('\\') || segments.Any(s => s is "" or "." or ".." || s.EndsWith('.') || s.EndsWith(' ')))
            throw new ManifestPathException("UNSAFE_RELATIVE_PATH", key);
        var full = Path.GetFullPath(Path.Combine([root, .. segments]));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ManifestPathException("PATH_OUTSIDE_ROOT", key);
        return full;
    }
}

public sealed class ManifestPathException(string code, string relativePath) : Exception(code)
{
    public string Code { get; } = code;
    public string RelativePath { get; } = relativePath;
}
