using System;
using System.IO;
using System.Linq;

namespace LandeNo.Player.Controller;

public static class FolderImport
{
    private static readonly Comparison<string> PathOrder = (a, b) =>
    {
        int c = StringComparer.OrdinalIgnoreCase.Compare(a, b);
        // Case-insensitive ties fall back to ordinal, so paths differing only by case get a fixed
        // order.
        if (c == 0)
        {
            return StringComparer.Ordinal.Compare(a, b);
        }
        return c;
    };

    /// <summary>
    /// The WAV files under folder and its subfolders, in PathOrder; folders that cannot be read are
    /// skipped.
    /// </summary>
    public static string[] Files(string folder)
    {
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(path => string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Array.Sort(files, PathOrder);
        return files;
    }
}
