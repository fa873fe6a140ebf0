/*
 * Runs the PDFium worker process through PdfiumEngineClient and checks each reader call:
 * capabilities, open, page info, rendering, text, search, bookmarks and close. TestPdfs, shared
 * across the class, supplies the sample files. Each test gets its own client, disposed afterwards
 * so its worker is ended. The last tests swap the worker for a /bin/sh script that hangs or exits
 * after reading a request, to check deadlines, restarts and crash reporting.
 */
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Client;

namespace LandeNo.Pdf.EngineHost.Tests;

/// <summary>
/// The PDFium worker program driven through PdfiumEngineClient, as the PDF app drives it.
/// </summary>
public sealed class PdfiumWorkerTests(TestPdfs pdfs) : IClassFixture<TestPdfs>, IAsyncLifetime
{
    /// <summary>
    /// A new client per test instance, so a worker started by one test never serves another.
    /// </summary>
    private readonly PdfiumEngineClient _engine = TestPdfs.Pdfium();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _engine.DisposeAsync();

    private async Task<EngineDocumentToken> OpenAsync(string path, string? password = null)
    {
        var opened = await _engine.OpenAsync(TestPdfs.Open(path, password), CancellationToken.None);
        // The error detail is read only when the open failed and serves as the assertion message.
        Assert.True(opened.IsSuccess, opened.IsSuccess ? null : opened.Error.SafeDetail);
        return opened.Value.Token;
    }

    [Fact]
    public async Task Capabilities_ListTheReaderJobs()
    {
        var capabilities = await _engine.GetCapabilitiesAsync(CancellationToken.None);

        Assert.Equal(1, capabilities.Value.ContractMajor);
        Assert.Superset(new HashSet<string> { CapabilityIds.Open, CapabilityIds.Render, CapabilityIds.Search, CapabilityIds.Bookmarks }, capabilities.Value.CapabilityIds.ToHashSet());
    }

    [Theory]
    [InlineData("pages", null, null)]
    [InlineData("encrypted", "user", null)]
    [InlineData("encrypted", null, EngineErrorCode.PasswordRequired)]
    [InlineData("encrypted", "wrong", EngineErrorCode.PasswordIncorrect)]
    [InlineData("not-a-pdf", null, EngineErrorCode.CorruptPdf)]
    [InlineData("missing", null, EngineErrorCode.FileNotFound)]
    public async Task Open_GivesPagesOrItsOwnError(string name, string? password, EngineErrorCode? expected)
    {
        var opened = await _engine.OpenAsync(TestPdfs.Open(Path.Combine(pdfs.Folder, name + ".pdf"), password), CancellationToken.None);

        if (expected is { } code)
        {
            Assert.Equal(code, opened.Error.Code);
            return;
        }

        Assert.Equal(3, opened.Value.PageCount);
        Assert.Equal(password is null ? EncryptionState.Unknown : EncryptionState.OpenedWithPassword, opened.Value.Encryption);
    }

    [Fact]
    public async Task PageInfo_GivesSizeAndRotation_AndRefusesAPageOutOfRange()
    {
        var document = await OpenAsync(pdfs.Pages);

        // PDFium gives the size as the page is shown, turned by its rotation.
        var page = await _engine.GetPageInfoAsync(document, 1, CancellationToken.None);
        // The sample has three pages, so index 3 is one past the end.
        var outside = await _engine.GetPageInfoAsync(document, 3, CancellationToken.None);

        Assert.Equal(new PdfPageInfo(1, 792, 612, 90), page.Value);
        Assert.Equal(EngineErrorCode.InvalidRequest, outside.Error.Code);
    }

    [Fact]
    public async Task Render_WritesBgraPixelsOfThePage()
    {
        var document = await OpenAsync(pdfs.Pages);

        // Asks for a 306 by 396 pixel bitmap of page 0.
        var rendered = await _engine.RenderPageAsync(new RenderPageRequest(document, 0, 306, 396, null!), CancellationToken.None);

        var bitmap = rendered.Value;
        // The stride is four bytes per BGRA pixel: 306 times 4 gives 1224.
        Assert.Equal((306, 396, 1224, "BGRA32"), (bitmap.Width, bitmap.Height, bitmap.Stride, bitmap.PixelFormat));
        // A pixel's offset is its row times the stride plus four bytes per column. Bytes come in
        // blue, green, red, alpha order, so opaque red reads 0, 0, 255, 255.
        byte[] Pixel(int x, int y) => bitmap.Pixels.AsSpan(y * bitmap.Stride + x * 4, 4).ToArray();
        // The red square sits at the lower left; the upper right is white paper.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(10, 390));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(300, 5));
        // At least one pixel is dark in all three colour channels.
        Assert.Contains(bitmap.Pixels.Chunk(4), pixel => pixel[0] < 100 && pixel[1] < 100 && pixel[2] < 100);
    }

    [Fact]
    public async Task Text_GivesThePageText()
    {
        var document = await OpenAsync(pdfs.Encrypted, "user");

        var text = await _engine.GetTextPageAsync(document, 2, CancellationToken.None);

        // The encrypted sample's page text is readable once opened with its user password.
        Assert.Equal(TestPdfs.PageTexts[2], text.Value.Text.Trim());
    }

    [Fact]
    public async Task Search_FindsHitsOnEveryPage_AndHonoursCaseAndWholeWord()
    {
        var document = await OpenAsync(pdfs.Pages);

        var loose = await _engine.FindAsync(document, new SearchQuery("hello", false, false), CancellationToken.None);
        var strict = await _engine.FindAsync(document, new SearchQuery("hello", true, true), CancellationToken.None);

        // A search that ignores case and word bounds finds hits on all three pages, in page order.
        Assert.Equal([0, 1, 2], loose.Value.Select(hit => hit.PageIndex));
        Assert.Equal(new SearchHit(0, 15, 5, TestPdfs.PageTexts[0]), Assert.Single(strict.Value));
    }

    [Fact]
    public async Task Bookmarks_GiveTheOutlineTreeWithTargetPages()
    {
        var document = await OpenAsync(pdfs.Outline);

        var bookmarks = await _engine.GetBookmarksAsync(document, CancellationToken.None);

        // Renders the tree as Title:page[children], with - for a bookmark without a target page,
        // so one string compares the whole outline.
        string Show(BookmarkNode node) => $"{node.Title}:{node.PageIndex?.ToString() ?? "-"}[{string.Join(",", node.Children.Select(Show))}]";
        // The long title comes back cut to its first 1023 characters.
        Assert.Equal($"Part One:0[Section Two:1[],{TestPdfs.LongTitle[..1023]}:-[]],Part Three:2[]", string.Join(",", bookmarks.Value.Select(Show)));
    }

    [Fact]
    public async Task Close_ForgetsTheDocument()
    {
        var document = await OpenAsync(pdfs.Pages);

        var closed = await _engine.CloseAsync(document, CancellationToken.None);
        // Once closed, the token is no longer known to the worker.
        var after = await _engine.GetPageInfoAsync(document, 0, CancellationToken.None);

        Assert.True(closed.IsSuccess);
        Assert.Equal(EngineErrorCode.InvalidRequest, after.Error.Code);
    }

    [Fact]
    public async Task Shutdown_EndsTheWorker_AndStartsNoneWhenNoneRuns()
    {
        var worker = TestPdfs.Worker(TestPdfs.WorkerPath("LandeNo.Pdf.Worker.Pdfium", "LandeNo.Pdf.Worker.Pdfium"), ResourceBudget.PdfiumDefault);
        await using var engine = new PdfiumEngineClient(worker, null!);
        // Shutting down before any call succeeds and starts no worker. The capabilities call then
        // starts one for the second shutdown to end.
        Assert.True((await engine.ShutdownAsync()).IsSuccess);
        Assert.False(worker.IsRunning);
        await engine.GetCapabilitiesAsync(CancellationToken.None);

        var shutdown = await engine.ShutdownAsync();

        Assert.True(shutdown.IsSuccess);
        // The process may take a moment to exit, so this polls up to 50 times at 100 ms, five
        // seconds in all.
        for (var i = 0; i < 50 && worker.IsRunning; i++) await Task.Delay(100);
        Assert.False(worker.IsRunning);
    }

    [Fact]
    public async Task Deadline_AbortsTheWorker_AndTheNextCallStartsANewOne()
    {
        // The first worker reads the request and never answers; the one started after it is the
        // real worker.
        var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var real = TestPdfs.WorkerPath("LandeNo.Pdf.Worker.Pdfium", "LandeNo.Pdf.Worker.Pdfium");
        // On its first run the script finds no marker, creates it, reads the request and sleeps
        // without answering. On the next start the marker exists, and the script execs the real
        // worker.
        await using var engine = new PdfiumEngineClient(TestPdfs.Worker("/bin/sh", ResourceBudget.PdfiumDefault, "-c", $"if [ -e '{marker}' ]; then exec '{real}'; fi; touch '{marker}'; read line; exec sleep 30"), null!);
        // Only this open gets a 300 ms deadline, which the silent first worker is bound to exceed.
        var late = TestPdfs.Open(pdfs.Pages) with { Budget = ResourceBudget.PdfiumDefault with { OpenTimeout = TimeSpan.FromMilliseconds(300) } };

        var timedOut = await engine.OpenAsync(late, CancellationToken.None);
        // This open must start a new worker, which is now the real one.
        var restarted = await engine.OpenAsync(TestPdfs.Open(pdfs.Pages), CancellationToken.None);
        // Deleting the marker keeps a later run from skipping straight to the real worker.
        File.Delete(marker);

        Assert.Equal(EngineErrorCode.DeadlineExceeded, timedOut.Error.Code);
        Assert.True(restarted.IsSuccess);
    }

    [Fact]
    public async Task WorkerThatDiesMidRequest_IsReportedAsCrashed()
    {
        // The script reads one request line and exits with status 3 without replying.
        await using var engine = new PdfiumEngineClient(TestPdfs.Worker("/bin/sh", ResourceBudget.PdfiumDefault, "-c", "read line; exit 3"), null!);

        var result = await engine.GetCapabilitiesAsync(CancellationToken.None);

        Assert.Equal(EngineErrorCode.WorkerCrashed, result.Error.Code);
    }
}
