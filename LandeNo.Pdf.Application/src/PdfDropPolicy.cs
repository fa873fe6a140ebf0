/*
 * Checks paths dropped onto the window and decides whether and how they can be handled.
 * FileDropPolicy accepts one or more existing files that all share a single supported kind (PDF,
 * Word, Excel or image) and reports that kind with absolute paths and a message. PdfDropPolicy is
 * narrower: it takes exactly one existing PDF. Neither method throws on bad input; every rejection
 * comes back as a decision with Accepted false and a message.
 */
namespace LandeNo.Pdf.Application;

public sealed record PdfDropDecision(bool Accepted, string? PdfPath, string UserMessage);

public sealed record FileDropDecision(
    bool Accepted,
    FileDropWorkflow Workflow,
    IReadOnlyList<string> Paths,
    string UserMessage);

public static class FileDropPolicy
{
    private static readonly HashSet<string> WordExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx"
    };

    private static readonly HashSet<string> ExcelExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls", ".xlsx"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"
    };

    public static FileDropDecision Evaluate(IEnumerable<string>? paths)
    {
        string[] normalized;
        try
        {
            // Blank entries are dropped before paths are made absolute, and a null sequence is
            // treated as empty. A path that GetFullPath cannot parse rejects the whole drop.
            normalized = (paths ?? Array.Empty<string>())
                .Where(static path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .ToArray();
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Reject("其中包含无法识别的文件路径。");
        }
        if (normalized.Length == 0)
        {
            return Reject("请拖入 PDF、Word、Excel 或图片文件。");
        }
        // File.Exists is false for a directory too, so a dropped folder is rejected here.
        if (normalized.Any(static path => !File.Exists(path)))
        {
            return Reject("有文件不存在或当前无法访问。");
        }

        // Classification is by extension alone, without regard to case, so a.docx and b.DOC
        // collapse to a single Word workflow.
        var workflows = normalized.Select(Classify).Distinct().ToArray();
        // An unsupported file is reported before a mix of kinds, so unknown files plus PDFs yield
        // the unsupported-type message.
        if (workflows.Contains(FileDropWorkflow.None))
        {
            return Reject("其中包含暂不支持的文件类型。");
        }
        // Kinds may not be mixed: a PDF dropped together with a PNG gives two workflows and is
        // rejected.
        if (workflows.Length != 1)
        {
            return Reject("请将 PDF、Word、Excel 和图片分别拖入处理。");
        }

        var workflow = workflows[0];
        var message = workflow switch
        {
            FileDropWorkflow.Pdf => $"释放后打开 {normalized.Length} 个 PDF。",
            FileDropWorkflow.Word => $"释放后分别生成 {normalized.Length} 个 Word PDF 预览。",
            FileDropWorkflow.Excel => $"释放后分别生成 {normalized.Length} 个 Excel PDF 预览。",
            FileDropWorkflow.Images => $"释放后预览 {normalized.Length} 张图片及页面顺序。",
            _ => string.Empty
        };
        // An accepted decision carries the absolute paths in the order they were dropped.
        return new FileDropDecision(true, workflow, normalized, message);
    }

    private static FileDropWorkflow Classify(string path)
    {
        // A path without an extension gives an empty string, which matches no set and classifies
        // as None.
        var extension = Path.GetExtension(path);
        if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return FileDropWorkflow.Pdf;
        }
        if (WordExtensions.Contains(extension))
        {
            return FileDropWorkflow.Word;
        }
        if (ExcelExtensions.Contains(extension))
        {
            return FileDropWorkflow.Excel;
        }
        return ImageExtensions.Contains(extension)
            ? FileDropWorkflow.Images
            : FileDropWorkflow.None;
    }

    /// <summary>
    /// A rejection always has workflow None and an empty path list, so callers never receive
    /// partial paths.
    /// </summary>
    private static FileDropDecision Reject(string message)
    {
        return new FileDropDecision(
            false,
            FileDropWorkflow.None,
            Array.Empty<string>(),
            message);
    }
}

public static class PdfDropPolicy
{
    public static PdfDropDecision Evaluate(IEnumerable<string>? paths)
    {
        // Blank entries are removed before counting, so a drop of one PDF plus an empty string
        // still counts as a single file.
        var fileList = (paths ?? Array.Empty<string>())
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        if (fileList.Length != 1)
        {
            return new PdfDropDecision(false, null, "请一次拖入一个 PDF 文件。");
        }

        var path = fileList[0];
        // The extension check runs before the disk check, so a non-PDF file is rejected by name
        // even if it does not exist.
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return new PdfDropDecision(false, null, "只能拖入 PDF 文件。");
        }
        if (!File.Exists(path))
        {
            return new PdfDropDecision(false, null, "拖入的 PDF 文件不存在或不可访问。");
        }

        // Unlike FileDropPolicy, this makes the path absolute only after the path has passed both
        // checks.
        return new PdfDropDecision(
            true,
            Path.GetFullPath(path),
            "正在打开拖入的 PDF…");
    }
}
