/*
 * Immutable settings whose helper methods return changed copies. Recent paths are stored fully
 * qualified and newest first, and they are compared case-insensitively.
 */
namespace LandeNo.Infrastructure.Settings.Json;

public sealed record UserSettings(int SchemaVersion, bool RecentFilesEnabled, int RecentFileLimit, IReadOnlyList<string> RecentFiles, string Language = "zh-CN", string Appearance = "System", string? LastUsefulFolder = null, bool LanguagePreferenceExplicit = false)
{
    public static UserSettings Default => new(1, true, 10, Array.Empty<string>());
    public UserSettings ClearRecent() => this with { RecentFiles = Array.Empty<string>() };
    /// <summary>
    /// Disabling clears the list, while enabling leaves it empty.
    /// </summary>
    public UserSettings DisableRecent() => this with { RecentFilesEnabled = false, RecentFiles = Array.Empty<string>() };
    public UserSettings EnableRecent() => this with { RecentFilesEnabled = true };
    public UserSettings RemoveRecent(string path)
    {
        var full = Path.GetFullPath(path);
        return this with { RecentFiles = RecentFiles.Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x, full)).ToArray() };
    }
    public UserSettings AddRecent(string path)
    {
        if (!RecentFilesEnabled) return this;
        var full = Path.GetFullPath(path);
        // Moves the path to the front and trims to the clamped limit. With limit 2 and [B, A],
        // adding A gives [A, B] and adding C gives [C, B].
        var updated = RecentFiles.Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x, full)).Prepend(full).Take(Math.Clamp(RecentFileLimit, 0, 100)).ToArray();
        return this with { RecentFiles = updated };
    }
}
