/*
 * Exercises the worker line protocol at three levels: BoundedJsonLines reading from a TextReader,
 * ProtocolValidator checking a shared-bitmap description, and a real PDFium worker process fed raw
 * lines on standard input. Each test builds its own input, so the tests share nothing and can run
 * in any order.
 */
using System.Diagnostics;
using System.Text.Json;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Tests;

/// <summary>
/// The line protocol's own rules: bounded lines, bitmap bounds, and a worker that outlives a bad
/// line.
/// </summary>
public sealed class ProtocolTests
{
    [Fact]
    public async Task ReadLine_RefusesALineOverTheLimit_ThenReadsTheNextOne()
    {
        // The 20-character line is over the 10-character limit used below. The second line ends in
        // CRLF, so the reader must strip the carriage return to return exactly the JSON text.
        var reader = new StringReader(new string('x', 20) + "\n{\"a\":1}\r\n");

        // After refusing, the reader must already have consumed the rest of the oversized line.
        // Otherwise the next call would return the tail of x characters instead of the JSON line.
        await Assert.ThrowsAsync<ProtocolValidationException>(() => BoundedJsonLines.ReadLineAsync(reader, 10, CancellationToken.None));
        Assert.Equal("{\"a\":1}", await BoundedJsonLines.ReadLineAsync(reader, 10, CancellationToken.None));
        // End of input yields null, not an empty string or an exception.
        Assert.Null(await BoundedJsonLines.ReadLineAsync(reader, 10, CancellationToken.None));
    }

    /// <summary>
    /// Each row traces the rule. 100 pixels at four bytes need a stride of at least 400, and 400 ×
    /// 50 rows need a capacity of at least 20,000 bytes. One byte short on either value fails.
    /// </summary>
    [Theory]
    [InlineData(100, 50, 400, 20_000, true)]
    [InlineData(100, 50, 399, 20_000, false)]
    [InlineData(100, 50, 400, 19_999, false)]
    public void ValidateBitmap_NeedsFourBytesAPixelWithinTheCapacity(int width, int height, int stride, long capacity, bool valid)
    {
        var bitmap = new SharedBitmapPayload("/tmp/map", capacity, width, height, stride, "BGRA32");

        var error = Record.Exception(() => ProtocolValidator.ValidateBitmap(bitmap));

        Assert.Equal(valid, error is null);
    }

    [Fact]
    public async Task Worker_AnswersABadLineAndATestOperationWithErrors_AndKeepsServing()
    {
        var start = new ProcessStartInfo(TestPdfs.WorkerPath("LandeNo.Pdf.Worker.Pdfium", "LandeNo.Pdf.Worker.Pdfium")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var worker = Process.Start(start)!;
        string Line(string operation) => JsonSerializer.Serialize(new WorkerRequest(ProtocolVersion.Current, Guid.NewGuid(), operation, ProtocolJson.ToElement(new EmptyPayload())), ProtocolJson.Options);
        // Three lines go in one write: an unparsable one, an unknown operation, then shutdown.
        // Only the shutdown reply is expected to succeed, and it ends the worker, so the read loop
        // below reaches end of stream.
        await worker.StandardInput.WriteAsync("not json\n" + Line("crash-test") + "\n" + Line("shutdown") + "\n");
        await worker.StandardInput.FlushAsync();

        var replies = new List<WorkerResponse>();
        while (await worker.StandardOutput.ReadLineAsync() is { } line) replies.Add(JsonSerializer.Deserialize<WorkerResponse>(line, ProtocolJson.Options)!);
        await worker.WaitForExitAsync();

        Assert.Equal([false, false, true], replies.Select(reply => reply.Success));
        // A line that fails to parse has no request id to echo, so its reply carries Guid.Empty.
        Assert.Equal(Guid.Empty, replies[0].RequestId);
        Assert.Equal(WorkerErrorCode.UnsupportedOperation, replies[1].Error!.ErrorCode);
        Assert.Equal(0, worker.ExitCode);
    }
}
