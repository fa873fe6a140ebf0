/*
 * Drives the qpdf worker through QpdfEngineClient for validation and page-copy builds, and checks
 * each built file by reopening it with a PDFium client. IClassFixture shares one TestPdfs across
 * the class for its input files and fresh output paths. xUnit builds a new instance, and so new
 * clients, for every test, and DisposeAsync releases both clients.
 */
using System.Security.Cryptography;
using System.Text;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Client;

namespace LandeNo.Pdf.EngineHost.Tests;

/// <summary>
/// The qpdf worker program and its native bridge driven through QpdfEngineClient; built files are
/// read back with the PDFium worker.
/// </summary>
public sealed class QpdfWorkerTests(TestPdfs pdfs) : IClassFixture<TestPdfs>, IAsyncLifetime
{
    private readonly QpdfEngineClient _engine = TestPdfs.Qpdf();
    private readonly PdfiumEngineClient _reader = TestPdfs.Pdfium();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _engine.DisposeAsync();
        await _reader.DisposeAsync();
    }

    /// <summary>
    /// Null stays null, so the request carries no password at all rather than an empty one.
    /// </summary>
    private static ReadOnlyMemory<byte>? Password(string? text) => text is null ? null : Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Pages and turns pass through unchanged. With no page list the whole document is copied, as
    /// the all-pages test shows.
    /// </summary>
    private Task<Outcome<OutputArtifact, EngineError>> BuildAsync(string source, string output, int[]? pages = null, int[]? turns = null, string? password = null) =>
        _engine.BuildCopyAsync(new BuildCopyRequest(source, Password(password), output, ResourceBudget.QpdfDefault, pages, turns), CancellationToken.None);

    [Fact]
    public async Task Capabilities_ListTheStructureJobs()
    {
        var capabilities = await _engine.GetCapabilitiesAsync(CancellationToken.None);

        // Superset rather than equality, so the worker may advertise more capabilities without
        // failing this test.
        Assert.Superset(new HashSet<string> { CapabilityIds.Validate, CapabilityIds.BuildCopy, CapabilityIds.BuildPages, CapabilityIds.BuildRotatedPages }, capabilities.Value.CapabilityIds.ToHashSet());
    }

    [Theory]
    [InlineData("pages", null, true, null)]
    [InlineData("encrypted", "user", true, null)]
    [InlineData("damaged", null, false, null)]
    [InlineData("encrypted", null, false, EngineErrorCode.PasswordRequired)]
    [InlineData("encrypted", "wrong", false, EngineErrorCode.PasswordIncorrect)]
    [InlineData("not-a-pdf", null, false, EngineErrorCode.CorruptPdf)]
    public async Task Validate_PassesSoundFiles_FlagsRepairedOnes_AndNamesRefusals(string name, string? password, bool valid, EngineErrorCode? expected)
    {
        var result = await _engine.ValidateAsync(Path.Combine(pdfs.Folder, name + ".pdf"), Password(password), ResourceBudget.QpdfDefault, CancellationToken.None);

        // Refusals come back as an error outcome, so only the code is checked and Value is never
        // read.
        if (expected is { } code)
        {
            Assert.Equal(code, result.Error.Code);
            return;
        }

        Assert.Equal(valid, result.Value.IsValid);
        // A damaged file still produces a report, marked invalid with exactly one finding. Sound
        // files have none.
        Assert.Equal(valid ? 0 : 1, result.Value.Findings.Count);
    }

    [Fact]
    public async Task BuildCopy_OfAllPages_KeepsTheEncryption_AndReportsTheFileItWrote()
    {
        var output = pdfs.NewOutput();

        var artifact = (await BuildAsync(pdfs.Encrypted, output, password: "user")).Value;

        // The reported staging path and length must match the file on disk. The hash is the
        // upper-case hex SHA-256 of its bytes, as Convert.ToHexString produces.
        Assert.Equal((output, new FileInfo(output).Length), (artifact.StagingPath, artifact.Length));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))), artifact.Sha256);
        // Failing with PasswordRequired without a password shows the copy kept its encryption. The
        // user password then opens all three pages.
        Assert.Equal(EngineErrorCode.PasswordRequired, (await _reader.OpenAsync(TestPdfs.Open(output), CancellationToken.None)).Error.Code);
        Assert.Equal(3, (await _reader.OpenAsync(TestPdfs.Open(output, "user"), CancellationToken.None)).Value.PageCount);
    }

    [Fact]
    public async Task BuildCopy_OfChosenPages_HoldsOnlyThosePagesInOrder()
    {
        var output = pdfs.NewOutput();

        // Indices are zero-based: source pages 0 and 2 become output pages 0 and 1.
        Assert.True((await BuildAsync(pdfs.Pages, output, [0, 2])).IsSuccess);

        var opened = (await _reader.OpenAsync(TestPdfs.Open(output), CancellationToken.None)).Value;
        Assert.Equal(2, opened.PageCount);
        // Output page 1 must hold the text of source page 2, which proves the middle page was
        // dropped and the order kept.
        Assert.Equal(TestPdfs.PageTexts[2], (await _reader.GetTextPageAsync(opened.Token, 1, CancellationToken.None)).Value.Text.Trim());
    }

    [Fact]
    public async Task BuildCopy_WithRotations_TurnsEachPageOnTopOfItsOwnRotation()
    {
        var output = pdfs.NewOutput();

        // Turns are quarter turns per selected page. Page 0 has no rotation, so 1 turn gives 90.
        // Page 1 already has /Rotate 90, so 2 turns give 90 + 180 = 270.
        Assert.True((await BuildAsync(pdfs.Pages, output, [0, 1], [1, 2])).IsSuccess);

        var opened = (await _reader.OpenAsync(TestPdfs.Open(output), CancellationToken.None)).Value;
        Assert.Equal(90, (await _reader.GetPageInfoAsync(opened.Token, 0, CancellationToken.None)).Value.InherentRotation);
        Assert.Equal(270, (await _reader.GetPageInfoAsync(opened.Token, 1, CancellationToken.None)).Value.InherentRotation);
    }

    [Fact]
    public async Task BuildCopy_RefusesBadSelections_AndAnExistingOutput_WithoutWriting()
    {
        var output = pdfs.NewOutput();

        // Refused here: rotations without a page list, a descending list, and index 3 of a
        // three-page file. The last call names an existing file as its output.
        var rotationsAlone = await BuildAsync(pdfs.Pages, output, turns: [1]);
        var unordered = await BuildAsync(pdfs.Pages, output, [2, 0]);
        var beyondTheEnd = await BuildAsync(pdfs.Pages, output, [0, 3]);
        var existing = await BuildAsync(pdfs.Pages, pdfs.Damaged);

        Assert.All([rotationsAlone, unordered, beyondTheEnd, existing], result => Assert.Equal(EngineErrorCode.InvalidRequest, result.Error.Code));
        // The first three calls share one output path, so its absence shows none of them wrote
        // before refusing.
        Assert.False(File.Exists(output));
    }
}
