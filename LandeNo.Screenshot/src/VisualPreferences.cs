/*
 * Holds the UI language, theme, save folder and image format, and reads and writes them as JSON
 * under the user's local application data. Load falls back to defaults on a missing, unreadable or
 * invalid file, Validate enforces the allowed values, and Save validates before writing through a
 * temporary file that then replaces the real one.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LandeNo.Screenshot.App;

public sealed record VisualPreferences(string Language = "zh-CN", string Theme = "light", string SaveDirectory = "", string Format = "png")
{
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brightfield", "Screenshot", "preferences.json");
    public static VisualPreferences Load()
    {
        try
        {
            // A file holding JSON null yields defaults; a failed Validate throws
            // ArgumentException, which the filter below also turns into defaults.
            return Validate(JsonSerializer.Deserialize<VisualPreferences>(File.ReadAllText(FilePath)) ?? new VisualPreferences());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new VisualPreferences();
        }
    }
    public static VisualPreferences Validate(VisualPreferences value)
    {
        if (value.Language is not ("zh-CN" or "en") || value.Theme is not ("light" or "dark") || value.Format is not ("png" or "jpg"))
            throw new ArgumentException("无效的界面设置 / Invalid preferences.");
        // Empty means no folder chosen and passes; otherwise the path must be absolute and exist,
        // so C:\Shots passes only if present and Shots fails.
        if (value.SaveDirectory is null || value.SaveDirectory.Length > 0 && (!Path.IsPathFullyQualified(value.SaveDirectory) || !Directory.Exists(value.SaveDirectory)))
            throw new ArgumentException("请选择已有的保存文件夹 / Choose an existing folder.");
        return value;
    }
    public static void Save(VisualPreferences value)
    {
        Validate(value);
        string directory = Path.GetDirectoryName(FilePath)!; Directory.CreateDirectory(directory);
        // A unique name in the same folder, opened with CreateNew, never overwrites an existing
        // file, and Flush(true) pushes the bytes to disk before the swap.
        string temporary = Path.Combine(directory, ".preferences-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, value); stream.Flush(true); }
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null); else File.Move(temporary, FilePath);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
