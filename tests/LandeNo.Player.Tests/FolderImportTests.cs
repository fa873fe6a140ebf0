/*
 * Checks that FolderImport.Files returns .wav files of any extension case, including those in
 * subfolders, and skips other files. Results are sorted ignoring case first, then ordinally, so
 * "B.wav" precedes "b.wav". The folder is deleted even when the assertion fails.
 */
using LandeNo.Player.Controller;

namespace LandeNo.Player.Tests;

public sealed class FolderImportTests
{
    [Fact]
    public void A_folder_gives_its_wav_files_and_its_subfolders_ordered_ignoring_case_then_ordinally()
    {
        var folder = Directory.CreateTempSubdirectory("player-import").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "disc"));
            foreach (var name in new[] { "b.wav", "B.wav", "a.WAV", "notes.txt", "disc/c.wav" }) File.WriteAllText(Path.Combine(folder, name), "");
            var files = FolderImport.Files(folder).Select(path => Path.GetRelativePath(folder, path).Replace('\\', '/'));
            Assert.Equal(["a.WAV", "B.wav", "b.wav", "disc/c.wav"], files);
        }
        finally { Directory.Delete(folder, true); }
    }
}
