/*
 * Tests infrastructure pieces. The JSON settings store keeps its file in a given path, repairs bad
 * values on load and applies the first language once. Immutable UserSettings manages the
 * recent-file list. A file logger drops sensitive properties. Drop policies decide which dropped
 * paths a workflow accepts.
 */
using System.Globalization;
using LandeNo.Infrastructure.Logging;
using LandeNo.Infrastructure.Settings.Json;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;

namespace LandeNo.Pdf.Core.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task Settings_save_and_load_round_trip_and_sanitize_recent_files()
    {
        using var dir = new TempDir();
        // The store is given a path inside a folder that does not exist yet; loading with no file
        // returns defaults.
        var store = new JsonSettingsStore(dir.File("Settings/settings.json"));
        Assert.Equal(UserSettings.Default.RecentFileLimit, (await store.LoadAsync(CancellationToken.None)).RecentFileLimit);

        // The list holds an absolute path, a relative path and a case-only duplicate, and the
        // limit is above the allowed range.
        var settings = UserSettings.Default with { Language = "en", RecentFiles = [dir.File("a.pdf"), "relative.pdf", dir.File("A.PDF")], RecentFileLimit = 500 };
        await store.SaveAsync(settings, CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);
        Assert.Equal("en", loaded.Language);
        // After the round trip only the first absolute path is left, and the limit is clamped to
        // 100.
        Assert.Equal([dir.File("a.pdf")], loaded.RecentFiles);
        Assert.Equal(100, loaded.RecentFileLimit);
        // Exactly one file in the folder means the save leaves no side files behind.
        Assert.Single(Directory.GetFiles(dir.File("Settings")));

        File.WriteAllText(dir.File("Settings/settings.json"), "{ not json");
        // Unparseable content loads as defaults instead of throwing.
        Assert.Empty((await store.LoadAsync(CancellationToken.None)).RecentFiles);
        File.WriteAllText(dir.File("Settings/settings.json"), "{\"schemaVersion\":2,\"language\":\"en\"}");
        // The stored "en" is not used: a file with this content loads with zh-CN.
        Assert.Equal("zh-CN", (await store.LoadAsync(CancellationToken.None)).Language);
    }

    [Fact]
    public void Recent_files_move_to_front_without_duplicates_and_respect_limit_and_switch()
    {
        var settings = UserSettings.Default with { RecentFileLimit = 2 };
        // With a limit of 2, re-adding a path that differs only in case moves it to the front and
        // keeps the new spelling.
        settings = settings.AddRecent("/tmp/a.pdf").AddRecent("/tmp/b.pdf").AddRecent("/TMP/A.pdf");
        Assert.Equal(["/TMP/A.pdf", "/tmp/b.pdf"], settings.RecentFiles);
        settings = settings.AddRecent("/tmp/c.pdf");
        // Adding a third path drops the oldest entry.
        Assert.Equal(["/tmp/c.pdf", "/TMP/A.pdf"], settings.RecentFiles);
        // RemoveRecent also matches case-insensitively.
        Assert.Equal(["/tmp/c.pdf"], settings.RemoveRecent("/tmp/a.pdf").RecentFiles);
        // Disabling clears the list, and later adds are ignored until EnableRecent.
        var disabled = settings.DisableRecent();
        Assert.Empty(disabled.RecentFiles);
        Assert.Empty(disabled.AddRecent("/tmp/d.pdf").RecentFiles);
        Assert.Single(disabled.EnableRecent().AddRecent("/tmp/d.pdf").RecentFiles);
        Assert.Empty(settings.ClearRecent().RecentFiles);
    }

    [Fact]
    public async Task First_language_comes_from_installer_then_windows_then_english()
    {
        // The installer value is trimmed and takes precedence over the Windows culture; an unknown
        // value falls back to the culture.
        Assert.Equal("zh-Hant", InitialApplicationLanguage.Resolve(" 1028 ", CultureInfo.GetCultureInfo("en-US")));
        Assert.Equal("zh-CN", InitialApplicationLanguage.Resolve("unknown", CultureInfo.GetCultureInfo("zh-SG")));
        Assert.Equal("zh-Hant", InitialApplicationLanguage.Resolve(null, CultureInfo.GetCultureInfo("zh-HK")));
        // A culture with no specific mapping falls back to en.
        Assert.Equal("en", InitialApplicationLanguage.Resolve(null, CultureInfo.GetCultureInfo("fr-FR")));

        using var dir = new TempDir();
        var store = new JsonSettingsStore(dir.File("settings.json"));
        // Returns true only when it writes a language, so the second call leaves "en" untouched.
        Assert.True(await store.InitializeLanguageIfMissingAsync("en", CancellationToken.None));
        Assert.False(await store.InitializeLanguageIfMissingAsync("zh-CN", CancellationToken.None));
        // An installer choice replaces the language unless the user chose one explicitly.
        Assert.Equal("zh-Hant", (await store.ApplyInitialLanguageAsync("zh-Hant", true, CancellationToken.None)).Language);
        // Without the replace flag, the stored language stays.
        Assert.Equal("zh-Hant", (await store.ApplyInitialLanguageAsync("en", false, CancellationToken.None)).Language);
        await store.SaveAsync((await store.LoadAsync(CancellationToken.None)) with { LanguagePreferenceExplicit = true }, CancellationToken.None);
        // Once the user's choice is marked explicit, even a replacing installer value is ignored.
        Assert.Equal("zh-Hant", (await store.ApplyInitialLanguageAsync("en", true, CancellationToken.None)).Language);
    }

    [Fact]
    public void Logger_drops_sensitive_property_names()
    {
        using var dir = new TempDir();
        IAppLogger logger = new RedactingFileLogger(dir.Path);
        // Sensitive property names are matched regardless of case; harmless values such as
        // pageCount and the event name are written.
        logger.Error("save.failed", "c1", AppErrorCode.FileInUse, new Dictionary<string, object?> { ["sourcePath"] = "/secret/a.pdf", ["UserEmail"] = "a@b", ["pageCount"] = 3 });
        var line = File.ReadAllText(Assert.Single(Directory.GetFiles(dir.Path, "app-*.jsonl")));
        Assert.Contains("\"pageCount\":3", line);
        Assert.Contains("save.failed", line);
        Assert.DoesNotContain("secret", line);
        Assert.DoesNotContain("a@b", line);
    }

    [Fact]
    public void Drop_policies_accept_one_kind_of_existing_file()
    {
        using var dir = new TempDir();
        foreach (var name in new[] { "a.pdf", "b.PDF", "c.docx", "d.png", "e.txt" }) File.WriteAllText(dir.File(name), "x");

        // Blank entries are skipped and extension matching ignores case.
        var pdfs = FileDropPolicy.Evaluate([dir.File("a.pdf"), " ", dir.File("b.PDF")]);
        Assert.True(pdfs.Accepted);
        Assert.Equal(FileDropWorkflow.Pdf, pdfs.Workflow);
        Assert.Equal(2, pdfs.Paths.Count);
        Assert.Equal(FileDropWorkflow.Images, FileDropPolicy.Evaluate([dir.File("d.png")]).Workflow);
        // Mixing workflows in one drop is refused as a whole.
        Assert.False(FileDropPolicy.Evaluate([dir.File("a.pdf"), dir.File("c.docx")]).Accepted);
        // An unsupported file type yields this fixed user message.
        Assert.Equal("其中包含暂不支持的文件类型。", FileDropPolicy.Evaluate([dir.File("a.pdf"), dir.File("e.txt")]).UserMessage);
        Assert.False(FileDropPolicy.Evaluate([dir.File("missing.pdf")]).Accepted);
        // A missing file or a null list is refused.
        Assert.False(FileDropPolicy.Evaluate(null).Accepted);

        // PdfDropPolicy accepts exactly one existing PDF and rejects several, another type, or a
        // missing file.
        Assert.Equal(dir.File("a.pdf"), PdfDropPolicy.Evaluate([dir.File("a.pdf")]).PdfPath);
        Assert.False(PdfDropPolicy.Evaluate([dir.File("a.pdf"), dir.File("b.PDF")]).Accepted);
        Assert.False(PdfDropPolicy.Evaluate([dir.File("c.docx")]).Accepted);
        Assert.False(PdfDropPolicy.Evaluate([dir.File("missing.pdf")]).Accepted);
    }
}
