using LandeNo.Uninstall;

namespace LandeNo.Uninstall.Tests;

public class ManifestPathTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "LandeNoPlayer");
    static readonly string Hash = new('a', 64);

    static string Code(string json) => Assert.Throws<ManifestPathException>(() => ManifestPath.Parse(json, Root)).Code;

    [Fact]
    public void ParseKeepsRelativePayloadPathsAndResolvesThemUnderTheRoot()
    {
        var m = ManifestPath.Parse($$"""{"LandeNo.Player.App.dll":"{{Hash}}","runtimes/win-x64/native/bass.dll":"{{Hash.ToUpperInvariant()}}"}""", Root);
        Assert.Equal(2, m.Count);
        Assert.True(m.ContainsKey("RUNTIMES/win-x64/native/BASS.dll"));
        Assert.Equal(Path.Combine(Root, "runtimes", "win-x64", "native", "bass.dll"), ManifestPath.Resolve(Root, "runtimes/win-x64/native/bass.dll"));
        Assert.Equal("a/b.dll", ManifestPath.Canonicalize("a\\b.dll"));
    }

    [Fact]
    public void ParseRefusesPathsThatLeaveTheRootAndMalformedEntries()
    {
        foreach (var key in new[] { "../evil.dll", "a/../../evil.dll", "/etc/passwd", "C:/x.dll", "a//b.dll", "./a.dll", "a.dll:stream", "a\\\\b.dll", "" })
            Assert.Equal("UNSAFE_RELATIVE_PATH", Code($$"""{"{{key}}":"{{Hash}}"}"""));
        Assert.Equal("HASH_FORMAT", Code("""{"a.dll":"abc"}"""));
        Assert.Equal("HASH_FORMAT", Code("""{"a.dll":5}"""));
        Assert.Equal("DUPLICATE_PATH", Code($$"""{"a.dll":"{{Hash}}","A.DLL":"{{Hash}}"}"""));
        Assert.Throws<InvalidDataException>(() => ManifestPath.Parse("[]", Root));
    }
}
