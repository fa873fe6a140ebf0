/*
 * Writes the test PDFs into a fresh temporary folder on construction and deletes the folder on
 * Dispose. It also supplies helpers that locate and start the worker programs. The PDFs are built
 * as ASCII text with a hand-computed cross-reference table, so character offsets equal byte
 * offsets. The damaged file reuses that text with its startxref value replaced. The encrypted file
 * is made from pages.pdf by running qpdf, which must be on the path. NewOutput gives each test a
 * unique file name in the same folder.
 */
using System.Diagnostics;
using System.Text;
using LandeNo.Pdf.Engine.Abstractions;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.EngineHost.Stubs;

namespace LandeNo.Pdf.EngineHost.Tests;

/// <summary>
/// PDFs written for the tests into a temporary folder: three pages (the second turned 90°, the
/// first with a red square at its lower left), the same with an outline, an encrypted copy (user
/// password "user", made with qpdf's command line), one with a broken xref offset and a non-PDF.
/// </summary>
public sealed class TestPdfs : IDisposable
{
    /// <summary>The outline's last title: longer than the 1023 characters a title is cut to.</summary>
    public static readonly string LongTitle = "No Target " + new string('x', 1100);
    /// <summary>
    /// These are written unescaped into PDF string literals and compared against extracted text, so
    /// they must stay ASCII without parentheses or backslashes.
    /// </summary>
    public static readonly string[] PageTexts = ["Alpha page one hello", "Beta page two Hello", "Gamma page three helloworld"];
    public string Folder { get; } = Directory.CreateTempSubdirectory("landeno-pdf-tests-").FullName;
    public string Pages => Path.Combine(Folder, "pages.pdf");
    public string Outline => Path.Combine(Folder, "outline.pdf");
    public string Encrypted => Path.Combine(Folder, "encrypted.pdf");
    public string Damaged => Path.Combine(Folder, "damaged.pdf");
    public string NotPdf => Path.Combine(Folder, "not-a-pdf.pdf");

    public TestPdfs()
    {
        File.WriteAllBytes(Pages, Build(outline: false));
        File.WriteAllBytes(Outline, Build(outline: true));
        // The ASCII round trip is exact because Build emits only ASCII.
        var damaged = Encoding.ASCII.GetString(Build(outline: false));
        // The index lands just past "startxref\n", where the real offset starts. Everything after
        // it is replaced with 17, which falls on the first object's dictionary (after the 9-byte
        // header and "1 0 obj\n") and not on the xref keyword.
        var at = damaged.LastIndexOf("startxref\n", StringComparison.Ordinal) + "startxref\n".Length;
        File.WriteAllText(Damaged, damaged[..at] + "17\n%%EOF\n");
        File.WriteAllText(NotPdf, "This is plain text, not a PDF.");
        // Encrypts with user password "user" and owner password "owner" at a 256-bit key. The
        // constructor fails if qpdf exits non-zero.
        using var qpdf = Process.Start("qpdf", ["--encrypt", "user", "owner", "256", "--", Pages, Encrypted])!;
        qpdf.WaitForExit();
        Assert.Equal(0, qpdf.ExitCode);
    }

    public string NewOutput() => Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");

    private static byte[] Build(bool outline)
    {
        // Object numbers are list position plus one: 1 is the catalog, 2 the page tree, 3–5 the
        // pages, 6–8 their contents, 9 the font, 10–11 null, 12 the outline root and 13–16 the
        // items. The references inside these strings depend on this order.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R" + (outline ? " /Outlines 12 0 R" : "") + " >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >>",
        };
        for (var i = 0; i < 3; i++)
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792]{(i == 1 ? " /Rotate 90" : "")} /Contents {6 + i} 0 R /Resources << /Font << /F1 9 0 R >> >> >>");
        for (var i = 0; i < 3; i++)
        {
            // Page 0's stream first fills a red 200 × 200 rectangle at the origin, then sets the
            // fill back to black. /Length counts characters, which equal bytes here.
            var content = (i == 0 ? "1 0 0 rg 0 0 200 200 re f 0 g " : "") + $"BT /F1 24 Tf 72 700 Td ({PageTexts[i]}) Tj ET";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        objects.Add("null");
        objects.Add("null");
        // Part One (13) has children Section Two (15) and the long title (16), followed by Part
        // Three (14). Count 4 covers all open items at every level.
        objects.Add("<< /Type /Outlines /First 13 0 R /Last 14 0 R /Count 4 >>");
        objects.Add("<< /Title (Part One) /Parent 12 0 R /Next 14 0 R /First 15 0 R /Last 16 0 R /Count 2 /Dest [3 0 R /Fit] >>");
        objects.Add("<< /Title (Part Three) /Parent 12 0 R /Prev 13 0 R /A << /S /GoTo /D [5 0 R /Fit] >> >>");
        objects.Add("<< /Title (Section Two) /Parent 13 0 R /Next 16 0 R /Dest [4 0 R /XYZ 0 792 0] >>");
        // LongTitle goes into a literal string raw, which works only because it has no parentheses
        // or backslashes.
        objects.Add("<< /Title (" + LongTitle + ") /Parent 13 0 R /Prev 15 0 R >>");

        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is recorded before appending, so it marks where "N 0 obj" begins.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 heads the free list. Every entry is exactly 20 bytes including its space-newline
        // ending, as the xref format requires.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // /Size counts object 0 too, hence Count + 1.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    /// <summary>
    /// The worker program in its own build output (bin/&lt;Configuration&gt;/net10.0), found from
    /// this test's output folder.
    /// </summary>
    public static string WorkerPath(string folder, string program)
    {
        // Trimming the trailing separator makes the DirectoryInfo name the framework folder, not
        // an empty last segment.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "LandeNo.slnx"))) root = root.Parent!;
        // Reuses the test's own configuration and framework folder names, for example
        // bin/Debug/net10.0 under the worker project. The worker must therefore be built with the
        // same configuration as the tests.
        return Path.Combine(root.FullName, folder, "bin", output.Parent!.Name, output.Name, program + (OperatingSystem.IsWindows() ? ".exe" : ""));
    }

    /// <summary>
    /// Launch settings as the app's CreateWorker makes them, with the Linux stand-in sandbox.
    /// </summary>
    public static WorkerProcessClient Worker(string path, ResourceBudget budget, params string[] arguments) =>
        new(new WorkerLaunchOptions(path, arguments, TimeSpan.FromSeconds(10), budget.SoftWorkerWorkingSetBytes, budget.HardWorkerWorkingSetBytes), new PollingWorkerSandbox());

    public static PdfiumEngineClient Pdfium() =>
        new(Worker(WorkerPath("LandeNo.Pdf.Worker.Pdfium", "LandeNo.Pdf.Worker.Pdfium"), ResourceBudget.PdfiumDefault), new FileBackedSharedMemoryLeaseFactory());

    public static QpdfEngineClient Qpdf() => new(Worker(WorkerPath("LandeNo.Pdf.Worker.Qpdf", "LandeNo.Pdf.Worker.Qpdf"), ResourceBudget.QpdfDefault));

    public static PdfOpenRequest Open(string path, string? password = null) =>
        new(path, password is null ? null : Encoding.UTF8.GetBytes(password), ResourceBudget.PdfiumDefault, "test");
}
