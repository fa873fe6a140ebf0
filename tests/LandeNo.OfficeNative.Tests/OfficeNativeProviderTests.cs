/*
 * Tests OfficeNativeProvider using throwaway shell-script workers in a per-test temp folder, a
 * fixed Office snapshot and a fake PDF validator. Each test builds a provider from a worker path,
 * the validator and an OfficeDetector over FixedProbe, then calls ConvertAsync or Detect. It
 * checks the result code and the files left behind: the target, staging files named ".ro-*", and
 * requests.log, which every script appends to. xUnit makes a new instance per test, so dir and
 * validator start fresh, and Dispose removes the folder.
 */
using LandeNo.OfficeNative.Client;
using LandeNo.OfficeNative.Contracts;

namespace LandeNo.OfficeNative.Tests;

/// <summary>Test double for Office's registry probe: a fixed snapshot.</summary>
sealed class FixedProbe(OfficeEnvironmentSnapshot snapshot) : IOfficeEnvironmentProbe
{
    /// <summary>
    /// Returns the snapshot given at construction on every call.
    /// </summary>
    public OfficeEnvironmentSnapshot Read() => snapshot;
}

/// <summary>Test double for the PDF engines: a PDF is a file starting with "%PDF-"; answers can be overridden per path.</summary>
sealed class FakeValidator : IProducedPdfValidator
{
    /// <summary>
    /// Every path asked about, in call order; the tests inspect the first and last entries.
    /// </summary>
    public readonly List<string> Paths = new();
    /// <summary>
    /// Returning null leaves the decision to the file's content, while a non-null result replaces
    /// the answer for that path.
    /// </summary>
    public Func<string, PdfValidationResult?> Override = _ => null;
    public Task<PdfValidationResult> ValidateAsync(string path, CancellationToken cancellationToken)
    {
        Paths.Add(path);
        // A file counts as a PDF only if its text starts with "%PDF-". That gives 1 as the second
        // value and no error code; anything else gives null and NOT_PDF.
        var isPdf = File.ReadAllText(path).StartsWith("%PDF-", StringComparison.Ordinal);
        return Task.FromResult(Override(path) ?? new PdfValidationResult(isPdf, isPdf ? 1 : null, isPdf ? null : "NOT_PDF"));
    }
}

public sealed class OfficeNativeProviderTests : IDisposable
{
    /// <summary>
    /// The baseline installation, which detection rates Supported; refused cases derive variants of
    /// it with `with`.
    /// </summary>
    static readonly OfficeEnvironmentSnapshot SupportedOffice = new("O365ProPlusRetail", "16.0.20430.20092", "x64", true, true);
    readonly string dir = Directory.CreateTempSubdirectory("office-tests-").FullName;
    readonly FakeValidator validator = new();

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The default content is plain text, not a PDF.
    /// </summary>
    string Doc(string name, string text = "document")
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Writes a stand-in worker (shell script) that reads the request line into $line, $id and
    /// $staging, then runs body; every request line is appended to requests.log.
    /// </summary>
    string Worker(string body)
    {
        // The random name keeps several workers in one test apart.
        var path = Path.Combine(dir, "worker-" + Guid.NewGuid().ToString("N") + ".sh");
        // The script reads one request line from stdin and logs it, pulls requestId and
        // stagingPath out with sed, and defines ev. ev prints one JSON event whose name, success
        // flag and error code are its three arguments.
        File.WriteAllText(path, "#!/bin/sh\nread -r line\necho \"$line\" >> '" + dir + "/requests.log'\n" +
            "id=$(printf '%s' \"$line\" | sed -E 's/.*\"requestId\":\"([^\"]+)\".*/\\1/')\n" +
            "staging=$(printf '%s' \"$line\" | sed -E 's/.*\"stagingPath\":\"([^\"]+)\".*/\\1/')\n" +
            "ev() { echo \"{\\\"protocolVersion\\\":1,\\\"requestId\\\":\\\"$id\\\",\\\"event\\\":\\\"$1\\\",\\\"success\\\":$2,\\\"errorCode\\\":\\\"$3\\\",\\\"safeMessage\\\":\\\"m\\\"}\"; }\n" +
            body + "\n");
        // 0b111_101_101 is Unix mode 755: the owner may read, write and execute, and group and
        // others may read and execute, so the provider can launch the script.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>
    /// A worker that behaves: it sends an ownership event, writes to the staging path, then sends
    /// completed. In the printf format "%%" prints one "%", so the staged file starts with
    /// "%PDF-1.7".
    /// </summary>
    const string Converts = "ev ownership true NONE\nprintf '%%PDF-1.7 converted' > \"$staging\"\nev completed true NONE";

    /// <summary>
    /// A null office means the supported baseline.
    /// </summary>
    OfficeNativeProvider Provider(string worker, OfficeEnvironmentSnapshot? office = null) =>
        new(worker, validator, new OfficeDetector(new FixedProbe(office ?? SupportedOffice)));

    static OfficeConversionRequest Request(string input, string output, OfficeFamily family = OfficeFamily.Word,
        bool overwrite = false, double seconds = 30, string? password = null) =>
        new(family, input, output, overwrite, password, TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Lists only staging files in the top folder; a target in a subfolder needs its own check.
    /// </summary>
    string[] Leftovers() => Directory.GetFiles(dir, ".ro-*");

    [Fact]
    public async Task ConvertsThroughTheWorkerAndCommitsTheValidatedPdf()
    {
        var target = Path.Combine(dir, "out", "report.pdf");
        // The password is given so the test can show that it reaches the worker in the request
        // line.
        var result = await Provider(Worker(Converts)).ConvertAsync(Request(Doc("report.docx"), target, password: "secret"), CancellationToken.None);
        Assert.True(result.Success, result.ErrorCode);
        Assert.Equal(("NONE", target), (result.ErrorCode, result.OutputPath));
        Assert.Equal("%PDF-1.7 converted", File.ReadAllText(target));
        Assert.Equal(new FileInfo(target).Length, result.OutputBytes);
        // The validator sees the staging file (inside the target's folder) first and the committed
        // target last, so both are checked.
        Assert.Equal(target, validator.Paths[^1]);
        Assert.StartsWith(Path.Combine(dir, "out", ".ro-"), validator.Paths[0]);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "out"), ".ro-*"));
        var sent = File.ReadAllText(Path.Combine(dir, "requests.log"));
        Assert.Contains("\"protocolVersion\":1", sent);
        Assert.Contains("\"family\":\"Word\"", sent);
        Assert.Contains("\"password\":\"secret\"", sent);
    }

    [Fact]
    public async Task RealWorkerAnswersOverTheLineProtocolAndReportsOfficeFailure()
    {
        // The built worker binary from the test output folder; its file name depends on the OS.
        var worker = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LandeNo.OfficeNative.Worker.exe" : "LandeNo.OfficeNative.Worker");
        var target = Path.Combine(dir, "book.pdf");
        var result = await Provider(worker).ConvertAsync(Request(Doc("book.xlsx"), target, OfficeFamily.Excel), CancellationToken.None);
        // No Office here: the worker's COM start fails and it says so in its completed event.
        Assert.Equal("OFFICE_CONVERSION_FAILED", result.ErrorCode);
        // A failed conversion leaves neither a target nor staging files.
        Assert.False(File.Exists(target));
        Assert.Empty(Leftovers());
    }

    [Fact]
    public void DetectionClassifiesTheProbedInstallation()
    {
        OfficeSupportStatus Status(string version, string arch, bool word = true, bool excel = true) =>
            Provider("w", new("ids", version, arch, word, excel)).Detect().Status;
        // The cases are traced as follows. Build 20326 on x64 is Supported. Build 19999 is
        // Conditional, and "X64" in upper case is still accepted. x86 and major version 15 are
        // Unsupported. With neither Word nor Excel available, the status is NotDetected.
        Assert.Equal(OfficeSupportStatus.Supported, Status("16.0.20326.20144", "x64"));
        Assert.Equal(OfficeSupportStatus.Conditional, Status("16.0.19999.20000", "X64"));
        Assert.Equal(OfficeSupportStatus.Unsupported, Status("16.0.20326.20144", "x86"));
        Assert.Equal(OfficeSupportStatus.Unsupported, Status("15.0.5000.1000", "x64"));
        Assert.Equal(OfficeSupportStatus.NotDetected, Status("16.0.20326.20144", "x64", false, false));
        // Having only Excel still rates Supported, and the availability flags come back unchanged.
        var partial = Provider("w", new("ids", "16.0.20326.20144", "x64", false, true)).Detect();
        Assert.Equal((false, true, OfficeSupportStatus.Supported), (partial.WordAvailable, partial.ExcelAvailable, partial.Status));
    }

    [Fact]
    public async Task RefusedRequestsNeverStartTheWorker()
    {
        var worker = Worker(Converts);
        var docx = Doc("a.docx");
        // Every case must be refused before a worker runs. The refusals are: an old build, or
        // Excel missing for an Excel file; a missing worker; timeouts of 0.05 s and 3601 s; a
        // 1025-character password; a missing input; a .docx sent as Excel; a .txt file; and a
        // target that is the input path again with only the file name's case changed.
        var cases = new (OfficeConversionRequest Request, OfficeEnvironmentSnapshot? Office, string Worker, string Code)[]
        {
            (Request(docx, Path.Combine(dir, "a.pdf")), SupportedOffice with { Version = "16.0.1.1" }, worker, "OFFICE_UNSUPPORTED"),
            (Request(Doc("b.xlsx"), Path.Combine(dir, "b.pdf"), OfficeFamily.Excel), SupportedOffice with { ExcelAvailable = false }, worker, "OFFICE_UNSUPPORTED"),
            (Request(docx, Path.Combine(dir, "a.pdf")), null, Path.Combine(dir, "missing-worker"), "WORKER_NOT_FOUND"),
            (Request(docx, Path.Combine(dir, "a.pdf"), seconds: 0.05), null, worker, "INVALID_TIMEOUT"),
            (Request(docx, Path.Combine(dir, "a.pdf"), seconds: 3601), null, worker, "INVALID_TIMEOUT"),
            (Request(docx, Path.Combine(dir, "a.pdf"), password: new string('p', 1025)), null, worker, "INVALID_PASSWORD"),
            (Request(Path.Combine(dir, "none.docx"), Path.Combine(dir, "a.pdf")), null, worker, "INPUT_NOT_FOUND"),
            (Request(docx, Path.Combine(dir, "a.pdf"), OfficeFamily.Excel), null, worker, "UNSUPPORTED_FORMAT"),
            (Request(Doc("c.txt"), Path.Combine(dir, "c.pdf")), null, worker, "UNSUPPORTED_FORMAT"),
            (Request(docx, docx.ToUpperInvariant().Replace(dir.ToUpperInvariant(), dir)), null, worker, "INVALID_TARGET"),
        };
        foreach (var c in cases)
        {
            var result = await Provider(c.Worker, c.Office).ConvertAsync(c.Request, CancellationToken.None);
            Assert.Equal((false, c.Code), (result.Success, result.ErrorCode));
        }
        // No script ever ran, because any run would have created requests.log.
        Assert.False(File.Exists(Path.Combine(dir, "requests.log")));
        Assert.Empty(Directory.GetFiles(dir, "*.pdf"));
    }

    [Fact]
    public async Task WorkerFailuresAndProtocolBreachesLeaveNoOutput()
    {
        var target = Path.Combine(dir, "r.pdf");
        var docx = Doc("r.docx");
        // The cases are traced as follows. An explicit failed completion passes its code through.
        // Changing id before completing sends an event for another request, which is a protocol
        // failure. Output that is not JSON, or an exit with no events, is also a protocol failure.
        // A worker that hangs after ownership, or after completing, past 0.5 s gives TIMEOUT.
        // Staged content that is not a PDF gives OUTPUT_VALIDATION_FAILED.
        var cases = new (string Body, double Seconds, string Code)[]
        {
            ("ev completed false OFFICE_CONVERSION_FAILED", 30, "OFFICE_CONVERSION_FAILED"),
            ("ev ownership true NONE\nprintf '%%PDF-1.7' > \"$staging\"\nid=00000000-0000-0000-0000-000000000001\nev completed true NONE", 30, "WORKER_PROTOCOL_FAILURE"),
            ("echo 'not json'", 30, "WORKER_PROTOCOL_FAILURE"),
            ("exit 64", 30, "WORKER_PROTOCOL_FAILURE"),
            ("echo \"{\\\"protocolVersion\\\":1,\\\"requestId\\\":\\\"$id\\\",\\\"event\\\":\\\"ownership\\\",\\\"success\\\":true,\\\"ownedOfficeProcessId\\\":$$}\"\nprintf '%%PDF-1.7' > \"$staging\"\nsleep 10\nev completed true NONE", 0.5, "TIMEOUT"),
            ("ev ownership true NONE\nprintf 'garbage' > \"$staging\"\nev completed true NONE", 30, "OUTPUT_VALIDATION_FAILED"),
            (Converts + "\nsleep 10", 0.5, "TIMEOUT"),
        };
        foreach (var c in cases)
        {
            var result = await Provider(Worker(c.Body)).ConvertAsync(Request(docx, target, seconds: c.Seconds), CancellationToken.None);
            Assert.Equal((false, c.Code), (result.Success, result.ErrorCode));
            // Every failure must leave neither a target nor staging files.
            Assert.False(File.Exists(target));
            Assert.Empty(Leftovers());
        }
    }

    [Fact]
    public async Task CommitKeepsAnExistingTargetUnlessItCanBeReplacedSafely()
    {
        var docx = Doc("k.docx");
        var target = Doc("k.pdf", "%PDF-1.4 previous");
        var kept = await Provider(Worker(Converts)).ConvertAsync(Request(docx, target), CancellationToken.None);
        // Without overwrite, an existing target is kept and the conversion fails.
        Assert.Equal("TARGET_EXISTS", kept.ErrorCode);
        // On non-Windows systems, asking to overwrite is refused rather than done non-atomically.
        if (!OperatingSystem.IsWindows())
        {
            // Not an NTFS fixed drive: File.Replace is not attempted.
            var replaced = await Provider(Worker(Converts)).ConvertAsync(Request(docx, target, overwrite: true), CancellationToken.None);
            Assert.Equal("ATOMIC_REPLACE_UNAVAILABLE", replaced.ErrorCode);
        }
        // The previous content survived both attempts.
        Assert.Equal("%PDF-1.4 previous", File.ReadAllText(target));
        Assert.Empty(Leftovers());

        var fresh = Path.Combine(dir, "fresh.pdf");
        // Only the committed target is answered with a valid result and 0 as its second value. The
        // staging file is still judged by content, so the conversion reaches the commit, and that
        // answer for the target is enough to make the provider reject it and remove it.
        validator.Override = path => path == fresh ? new PdfValidationResult(true, 0, null) : null;
        var rejected = await Provider(Worker(Converts)).ConvertAsync(Request(docx, fresh), CancellationToken.None);
        Assert.Equal("TARGET_VALIDATION_FAILED", rejected.ErrorCode);
        Assert.False(File.Exists(fresh));
    }

    [Fact]
    public async Task OneConversionPerFamilyAtATime()
    {
        // Each run logs its start and end with its family, and sleeps 0.5 s between them, so the
        // order shows any overlap.
        var slow = Worker("case \"$line\" in *'\"family\":\"Excel\"'*) family=Excel;; *) family=Word;; esac\necho \"start $family\" >> '" + dir + "/order.log'\nev ownership true NONE\nsleep 0.5\nprintf '%%PDF-1.7' > \"$staging\"\necho \"end $family\" >> '" + dir + "/order.log'\nev completed true NONE");
        var provider = Provider(slow);
        // Three conversions start together on one provider: two Word and one Excel.
        var results = await Task.WhenAll(
            provider.ConvertAsync(Request(Doc("1.docx"), Path.Combine(dir, "1.pdf")), CancellationToken.None),
            provider.ConvertAsync(Request(Doc("2.docx"), Path.Combine(dir, "2.pdf")), CancellationToken.None),
            provider.ConvertAsync(Request(Doc("3.xlsx"), Path.Combine(dir, "3.pdf"), OfficeFamily.Excel), CancellationToken.None));
        Assert.All(results, r => Assert.True(r.Success, r.ErrorCode));
        var order = File.ReadAllLines(Path.Combine(dir, "order.log"));
        // Word runs one after another; Excel runs beside the first Word conversion.
        Assert.Equal(new[] { "start Word", "end Word", "start Word", "end Word" }, order.Where(l => l.EndsWith(" Word")));
        // Excel started before the first Word run ended, so different families run side by side.
        Assert.True(Array.IndexOf(order, "start Excel") < Array.IndexOf(order, "end Word"), string.Join(", ", order));
    }
}
