/*
 * Stores UserSettings as indented web-style JSON at a single path. Loading falls back to defaults
 * when the file is missing, the schema version is not 1, or JSON, I/O or access errors occur, and
 * it also cleans the recent-file list. Saving writes a temporary sibling file and then moves it
 * over the target. The initial-language methods create the file on first run, and
 * ApplyInitialLanguageAsync also lets an installer choice override a stored language that was not
 * set explicitly.
 */
using System.Text.Json;
namespace LandeNo.Infrastructure.Settings.Json;

public sealed class JsonSettingsStore(string path)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public bool Exists => File.Exists(path);

    public async Task<bool> InitializeLanguageIfMissingAsync(string language, CancellationToken cancellationToken)
    {
        if (File.Exists(path)) return false;
        await SaveAsync(UserSettings.Default with { Language = language }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<UserSettings> ApplyInitialLanguageAsync(string initialLanguage, bool hasInstallerSelection, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            var created = UserSettings.Default with { Language = initialLanguage };
            await SaveAsync(created, cancellationToken).ConfigureAwait(false);
            return created;
        }

        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // If there is no installer selection, or the user set the language explicitly, the loaded
        // settings are returned without being saved.
        if (!hasInstallerSelection || current.LanguagePreferenceExplicit)
            return current;

        var updated = current with { Language = initialLanguage };
        await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    public async Task<UserSettings> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return UserSettings.Default;
        try
        {
            var settings = JsonSerializer.Deserialize<UserSettings>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), Json);
            if (settings is not { SchemaVersion: 1 }) return UserSettings.Default;
            // Keeps only non-blank, fully qualified paths, drops case-insensitive duplicates while
            // keeping the first, and caps the list at 100. For example, ["C:\a", "c:\A", "rel"]
            // becomes ["C:\a"].
            var recent = (settings.RecentFiles ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToArray();
            // A stored limit of 250 becomes 100, and -3 becomes 0. The list itself is not cut down
            // to this limit here.
            return settings with { RecentFileLimit = Math.Clamp(settings.RecentFileLimit, 0, 100), RecentFiles = recent };
        }
        catch (JsonException)
        {
            return UserSettings.Default;
        }
        catch (IOException)
        {
            return UserSettings.Default;
        }
        catch (UnauthorizedAccessException)
        {
            return UserSettings.Default;
        }
    }

    public async Task SaveAsync(UserSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException());
        // The unique temporary name keeps concurrent saves from colliding, and CreateNew fails
        // rather than overwrite an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // The target is replaced only after the bytes are flushed to disk, so a failed write
            // leaves the previous file intact.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Deletes any leftover temporary file if writing or moving threw, including on
            // cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
