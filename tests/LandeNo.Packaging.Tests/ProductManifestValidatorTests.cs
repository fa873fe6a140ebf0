/*
 * Checks the packaging manifest validator against the JSON example in the repository README, so
 * the documentation and the validator are tested together. Each test parses that example. It then
 * validates it as is, derives broken copies with record `with` expressions, or injects an extra
 * property into the raw JSON text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeNo.Packaging.Validation;

namespace LandeNo.Packaging.Tests;

public class ProductManifestValidatorTests
{
    static string ReadmeManifest()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "README.md"))) dir = dir.Parent;
        var readme = File.ReadAllText(Path.Combine(dir.FullName, "README.md"));
        // Slicing from the validator heading makes the first json fence after it the one picked; a
        // missing heading gives -1 and the range throws.
        var section = readme[readme.IndexOf("## Packaging manifest validator", StringComparison.Ordinal)..];
        // Singleline lets the lazy group span lines up to the first closing fence; the pattern
        // needs a plain \n after the opening fence.
        return Regex.Match(section, "```json\n(.*?)```", RegexOptions.Singleline).Groups[1].Value;
    }

    [Fact]
    public void ReadmeExampleParsesAndValidates()
    {
        var manifest = ProductManifestValidator.Parse(ReadmeManifest());
        var result = ProductManifestValidator.Validate(manifest);
        Assert.True(result.IsValid, string.Join(Environment.NewLine, result.Errors));
        Assert.Equal("landeno.pdf-master", manifest.ProductId);
        Assert.Equal(new[] { "pdfium", "qpdf", "office-native" }, manifest.NativeWorkers);
    }

    [Fact]
    public void EveryBrokenRuleIsReportedTogether()
    {
        var good = ProductManifestValidator.Parse(ReadmeManifest());
        // Changes ten fields at once, each broken in exactly one way, including a duplicate module
        // and a malformed upgrade code.
        var bad = good with
        {
            SchemaVersion = 1, ProductId = "9pdf", ProductName = " ", ProductVersion = "1.4.0-rc0",
            Architecture = "win-arm64", MinimumWindowsBuild = "22631",
            Modules = ["pdf.print", "pdf.print"], NativeWorkers = ["ghostscript"], Capabilities = [""],
            Installer = good.Installer with { UpgradeCode = "not-a-guid" },
        };
        var result = ProductManifestValidator.Validate(bad);
        Assert.False(result.IsValid);
        // One error per broken field shows that Validate collects every failure instead of
        // stopping at the first.
        Assert.Equal(10, result.Errors.Count);
        // A pre-release suffix such as rc2 passes, while a leading zero in the major number fails.
        Assert.True(ProductManifestValidator.Validate(good with { ProductVersion = "1.4.0-rc2" }).IsValid);
        Assert.False(ProductManifestValidator.Validate(good with { ProductVersion = "01.4.0" }).IsValid);
    }

    [Fact]
    public void UnknownPropertyIsRefusedByParse()
    {
        // The replacement only works while the README keeps this exact spacing; the injected
        // unknown property must make Parse throw rather than be ignored.
        var json = ReadmeManifest().Replace("\"schemaVersion\": 2,", "\"schemaVersion\": 2, \"autoUpdate\": true,");
        Assert.Throws<JsonException>(() => ProductManifestValidator.Parse(json));
    }
}
