/*
 * Converts a list of image files into a PDF in which each decoded frame becomes one page. The
 * nested writer builds the PDF in a dot-prefixed staging file next to the target. The service then
 * flushes that file to disk, validates it against the expected page count and commits it through
 * the committer, either as a new file or as a replacement that keeps a backup. After the commit,
 * the target is validated again and its SHA-256 must match the commit receipt; otherwise the
 * previous file is restored or the new one is deleted. Exceptions become failure outcomes, and the
 * finally block removes whatever staging or backup file the method still owns.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Module.ImageToPdf;

/// <summary>Creates a validated, non-editable image PDF.</summary>
public sealed class ImageToPdfService
{
    /// <summary>
    /// Validates twice: first the staging file before the commit, then the committed target
    /// afterwards.
    /// </summary>
    private readonly IOutputValidationService _validator;
    private readonly IAtomicFileCommitter _committer;

    /// <summary>
    /// Caps both the number of source paths and the total number of decoded frames across all
    /// sources.
    /// </summary>
    public const int MaximumInputFiles = 500;
    /// <summary>
    /// Upper bound on width times height for one frame: 10,000 x 10,000 is accepted, and one more
    /// pixel is rejected.
    /// </summary>
    public const long MaximumPixelsPerFrame = 100_000_000;
    /// <summary>
    /// Checks only the extension, ignoring case; whether the content really decodes is found out
    /// later by the writer.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(
        [".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"],
        StringComparer.OrdinalIgnoreCase);

    public ImageToPdfService(
        IOutputValidationService validator,
        IAtomicFileCommitter committer)
    {
        _validator = validator;
        _committer = committer;
    }

    /// <summary>
    /// Runs the checks, the staged write, the commit and the final check in that order; each early
    /// return happens before anything is written except the target directory.
    /// </summary>
    public async Task<Outcome<ImageToPdfResult, AppError>> ConvertAsync(
        ImageToPdfRequest request,
        CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        // staging and backup name the files the finally block deletes; setting either to null
        // hands that file over so cleanup leaves it alone.
        string? staging = null;
        string? backup = null;

        try
        {
            // Accepts 1 to 500 paths, so an empty list or 501 paths fails before any file is
            // touched.
            if (request.SourcePaths.Count is < 1 or > MaximumInputFiles)
            {
                return Fail(AppErrorCode.ValidationFailed, $"请选择 1 至 {MaximumInputFiles} 个图像文件。");
            }

            var target = Path.GetFullPath(request.TargetPath);
            // GetDirectoryName returns null for a root path; the resulting exception lands in the
            // bare catch as InternalError.
            var directory = Path.GetDirectoryName(target)
                ?? throw new InvalidOperationException();
            // The directory must exist before the staging file is created in it.
            Directory.CreateDirectory(directory);

            // Resolved once so that the checks below and the writer see the same absolute paths.
            var sources = request.SourcePaths.Select(Path.GetFullPath).ToArray();
            foreach (var source in sources)
            {
                if (!File.Exists(source))
                {
                    return Fail(AppErrorCode.InputUnavailable, "有图像文件已不存在。");
                }

                if (!SupportedExtensions.Contains(Path.GetExtension(source)))
                {
                    return Fail(AppErrorCode.ValidationFailed, "仅支持 JPG、PNG、BMP 和 TIFF 图像。");
                }
            }

            var targetExists = File.Exists(target);
            if (targetExists && !request.OverwriteExisting)
            {
                return Fail(AppErrorCode.ValidationFailed, "目标 PDF 已存在。");
            }

            // An existing target is overwritten only when the committer reports same-volume atomic
            // replacement for it.
            if (targetExists && _committer.InspectCapabilities(target).Level != AtomicityLevel.SameVolumeAtomic)
            {
                return Fail(AppErrorCode.AtomicCapabilityUnavailable, "该位置无法证明安全覆盖，请另存为新的本机文件。");
            }

            // Same directory as the target, so staging stays on the target's volume, e.g.
            // ".report.pdf.<16 hex chars>.staging".
            staging = Path.Combine(
                directory,
                $".{Path.GetFileName(target)}.{RandomNumberGenerator.GetHexString(16)}.staging");

            // The writer runs on the thread pool and returns the number of pages, which equals the
            // number of frames.
            var pageCount = await Task.Run(
                () => ManagedImagePdfWriter.Write(staging, sources, cancellationToken),
                cancellationToken).ConfigureAwait(false);

            // Reopening with Open does not truncate; the flush with flushToDisk pushes the written
            // bytes to storage before validation and commit.
            await using (var stream = new FileStream(
                staging,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.Read,
                4096,
                FileOptions.WriteThrough))
            {
                stream.Flush(flushToDisk: true);
            }

            // The page count from the writer becomes the expected count; the validated value is
            // what the committer receives.
            var staged = await _validator.ValidateAsync(staging, null, pageCount, cancellationToken).ConfigureAwait(false);
            if (!staged.IsSuccess)
            {
                return Outcome<ImageToPdfResult, AppError>.Failure(staged.Error!);
            }

            Outcome<CommitReceipt, AppError> committed;
            if (targetExists)
            {
                backup = Path.Combine(
                    directory,
                    $".{Path.GetFileName(target)}.{RandomNumberGenerator.GetHexString(16)}.backup");
                // The backup name follows the staging pattern, and the committer moves the current
                // target there during the replace.
                committed = await _committer.ReplaceExistingAsync(staged.Value, target, backup, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                committed = await _committer.CommitNewAsync(staged.Value, target, cancellationToken).ConfigureAwait(false);
            }

            if (!committed.IsSuccess)
            {
                return Outcome<ImageToPdfResult, AppError>.Failure(committed.Error!);
            }

            // After a successful commit the staged data lives at the target, so the finally block
            // must not delete anything at the staging path.
            staging = null;
            // Uses CancellationToken.None so the target, once changed, is always checked rather
            // than abandoned halfway.
            var final = await _validator.ValidateAsync(target, null, pageCount, CancellationToken.None).ConfigureAwait(false);
            // Hashes are compared ignoring case, so upper- and lower-case hex spellings of the
            // same digest count as equal.
            if (!final.IsSuccess || !StringComparer.OrdinalIgnoreCase.Equals(
                    final.Value.Sha256,
                    committed.Value.Sha256))
            {
                // A replaced target is rolled back from the backup; a newly created target, or one
                // whose backup is gone, is deleted instead.
                if (targetExists && backup is not null && File.Exists(backup))
                {
                    // Restores the previous target from the backup taken during the replace. The
                    // field is cleared first, so a restore that throws leaves the backup on disk.
                    var previous = backup;
                    backup = null;
                    File.Replace(previous, target, null, ignoreMetadataErrors: true);
                }
                else
                {
                    TryDelete(target);
                }

                // Cleared on both branches so that the finally block never deletes a backup path
                // after this point.
                backup = null;
                return Fail(AppErrorCode.OutputValidationFailed, "生成的 PDF 未通过最终验证。");
            }

            // On success the backup of the old file is no longer needed; for a new target it is
            // null and TryDelete returns at once.
            TryDelete(backup);
            backup = null;
            return Outcome<ImageToPdfResult, AppError>.Success(
                new ImageToPdfResult(target, pageCount, final.Value.Length, timer.Elapsed));
        }
        catch (OperationCanceledException)
        {
            return Fail(AppErrorCode.OperationCanceled, "已取消图片转 PDF。");
        }
        catch (UnauthorizedAccessException)
        {
            return Fail(AppErrorCode.PermissionDenied, "无法写入所选位置。");
        }
        catch (IOException)
        {
            // Also catches IOException subclasses, such as a source file that vanished after the
            // existence check.
            return Fail(AppErrorCode.FileLocked, "图像或目标文件正在使用，或存储空间不可用。");
        }
        catch (NotSupportedException exception)
        {
            // The writer raises this with its own user-facing text (unreadable image, too large,
            // too many pages, no pages), which is passed through unchanged.
            return Fail(AppErrorCode.ValidationFailed, exception.Message);
        }
        catch
        {
            // Any other exception, including the one for a root target path, becomes
            // InternalError.
            return Fail(AppErrorCode.InternalError, "图片转 PDF 未能完成。");
        }
        finally
        {
            // Runs on every exit; null paths are skipped.
            TryDelete(staging);
            TryDelete(backup);
        }
    }

    /// <summary>
    /// Each failure gets a fresh 32-digit hex id from the "N" format.
    /// </summary>
    private static Outcome<ImageToPdfResult, AppError> Fail(AppErrorCode code, string message) =>
        Outcome<ImageToPdfResult, AppError>.Failure(
            new AppError(code, Guid.NewGuid().ToString("N"), message));

    /// <summary>
    /// Best-effort cleanup: every error is swallowed, so a failed delete never replaces the outcome
    /// being returned.
    /// </summary>
    private static void TryDelete(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deterministically writes each decoded source frame as one PDF page. No external
    /// imaging or PDF dependency is required.
    /// </summary>
    private static class ManagedImagePdfWriter
    {
        /// <summary>
        /// Records where to find a frame again and the page size in points that its pixels will be
        /// drawn at.
        /// </summary>
        private sealed record Frame(
            string SourcePath,
            int FrameIndex,
            int PixelWidth,
            int PixelHeight,
            double WidthPoints,
            double HeightPoints);

        /// <summary>
        /// First pass: decodes every source only to collect frame sizes, then hands the list to
        /// WritePdf, which decodes each image again for its pixels, so only one image's pixels are
        /// held at a time.
        /// </summary>
        public static int Write(
            string path,
            IReadOnlyList<string> sources,
            CancellationToken token)
        {
            var frames = new List<Frame>();

            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                using var input = new FileStream(
                    source,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                BitmapDecoder decoder;
                try
                {
                    // Any decoder failure is reported as NotSupportedException naming the file.
                    decoder = BitmapDecoder.Create(
                        input,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                }
                catch
                {
                    throw new NotSupportedException("无法读取图像：" + Path.GetFileName(source));
                }

                // Index of the frame inside this source's decoder, used by WritePdf to pick the
                // same frame on the second decode.
                var decodedPage = 0;
                foreach (var bitmapFrame in decoder.Frames)
                {
                    // The product is computed in long, so 50,000 x 50,000 = 2,500,000,000 does not
                    // wrap and is rejected by the limit.
                    var pixelCount = checked((long)bitmapFrame.PixelWidth * bitmapFrame.PixelHeight);
                    if (bitmapFrame.PixelWidth <= 0 ||
                        bitmapFrame.PixelHeight <= 0 ||
                        pixelCount > MaximumPixelsPerFrame)
                    {
                        throw new NotSupportedException(
                            "图像尺寸过大：" + Path.GetFileName(source));
                    }

                    // A DPI outside 36 to 1200, such as 0 from missing metadata, falls back to 96.
                    var sourceDpiX = bitmapFrame.DpiX >= 36 && bitmapFrame.DpiX <= 1200
                        ? bitmapFrame.DpiX
                        : 96;
                    var sourceDpiY = bitmapFrame.DpiY >= 36 && bitmapFrame.DpiY <= 1200
                        ? bitmapFrame.DpiY
                        : 96;

                    // PDF user-space units are points (1/72 inch). Only the floor is applied here;
                    // the scale below keeps both sides within 14,400 at the image's aspect ratio.
                    var naturalWidth = Math.Max(
                        bitmapFrame.PixelWidth * 72.0 / sourceDpiX,
                        1);
                    // 1920 pixels at 96 DPI give 1920 x 72 / 96 = 1440 points.
                    var naturalHeight = Math.Max(
                        bitmapFrame.PixelHeight * 72.0 / sourceDpiY,
                        1);

                    // Scale never exceeds 1; a frame 300,000 px wide and 300 px high at 96 DPI is
                    // 225,000 x 225 points, scale 14,400 / 225,000 = 0.064, so the page is 14,400
                    // x 14.4 points.
                    var scale = Math.Min(
                        1.0,
                        Math.Min(14_400 / naturalWidth, 14_400 / naturalHeight));

                    frames.Add(new Frame(
                        source,
                        decodedPage,
                        bitmapFrame.PixelWidth,
                        bitmapFrame.PixelHeight,
                        naturalWidth * scale,
                        naturalHeight * scale));
                    decodedPage++;

                    // Counts frames, not files, and is checked after each add: a 3-frame TIFF adds
                    // 3, and the 501st frame throws.
                    if (frames.Count > MaximumInputFiles)
                    {
                        throw new NotSupportedException(
                            $"图像页面总数不能超过 {MaximumInputFiles} 页。");
                    }
                }
            }

            // Reached when the decoders yielded no frames at all.
            if (frames.Count == 0)
            {
                throw new NotSupportedException("所选文件没有可转换的图像页面。");
            }

            WritePdf(path, frames, token);
            return frames.Count;
        }

        private static void WritePdf(
            string path,
            IReadOnlyList<Frame> frames,
            CancellationToken token)
        {
            // CreateNew throws IOException if the staging path already exists rather than
            // overwriting it.
            using var output = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.SequentialScan);

            // Object numbering:
            // 1 = Catalog, 2 = Pages. Each image uses four consecutive objects:
            // Page, Image, Content, Length.
            var objectCount = 2 + frames.Count * 4;
            // Indexed by object id; slot 0 stays unused because xref entry 0 is the free-list
            // head.
            var offsets = new long[objectCount + 1];

            static void Text(FileStream stream, string value)
            {
                stream.Write(System.Text.Encoding.ASCII.GetBytes(value));
            }

            // Records each object's byte offset for the xref table, so it must be called right
            // before that object's text.
            void Begin(int id)
            {
                offsets[id] = output.Position;
                Text(output, $"{id} 0 obj\n");
            }

            output.Write(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x37, 0x0A, 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

            Begin(1);
            Text(output, "<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

            Begin(2);
            // Kids lists the page objects 3, 7, 11, and so on, one per frame in order.
            Text(output,
                $"<< /Type /Pages /Count {frames.Count} /Kids [" +
                $"{string.Join(' ', Enumerable.Range(0, frames.Count).Select(i => $"{3 + i * 4} 0 R"))}" +
                "] >>\nendobj\n");

            for (var index = 0; index < frames.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var frame = frames[index];
                // For index 1 the page is object 7, the image 8, the content 9 and the length 10.
                var page = 3 + index * 4;
                var imageObject = page + 1;
                var contentObject = page + 2;
                var lengthObject = page + 3;
                // The invariant culture keeps '.' as the decimal point; "0.###" gives "1440" for
                // 1440 and "14.4" for 14.4.
                var width = frame.WidthPoints.ToString("0.###", CultureInfo.InvariantCulture);
                var height = frame.HeightPoints.ToString("0.###", CultureInfo.InvariantCulture);

                Begin(page);
                Text(output,
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] " +
                    $"/Resources << /XObject << /Im0 {imageObject} 0 R >> >> /Contents {contentObject} 0 R >>\nendobj\n");

                Begin(imageObject);
                // /Length refers to a later object because the compressed size is only known after
                // the stream has been written.
                Text(output,
                    $"<< /Type /XObject /Subtype /Image /Width {frame.PixelWidth} /Height {frame.PixelHeight} " +
                    $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {lengthObject} 0 R >>\nstream\n");

                var dataStart = output.Position;
                using (var input = new FileStream(
                    frame.SourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    var decoder = BitmapDecoder.Create(
                        input,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    // Converting to Bgra32 lets WriteRgb assume four bytes per pixel in B, G, R, A
                    // order.
                    var bitmap = new FormatConvertedBitmap(
                        decoder.Frames[frame.FrameIndex],
                        PixelFormats.Bgra32,
                        null,
                        0);
                    bitmap.Freeze();

                    // ZLibStream writes zlib-wrapped deflate data as FlateDecode expects;
                    // leaveOpen keeps output open, and disposing at the end of this block flushes
                    // the final compressed bytes before dataLength is measured.
                    using var deflate = new ZLibStream(
                        output,
                        CompressionLevel.Fastest,
                        leaveOpen: true);
                    WriteRgb(bitmap, deflate, token);
                }

                // Measured after the deflate stream is disposed, so it covers every compressed
                // byte.
                var dataLength = output.Position - dataStart;
                Text(output, "\nendstream\nendobj\n");

                // q width 0 0 height 0 0 cm /Im0 Do Q
                var imageCommand = System.Text.Encoding.ASCII.GetBytes(
                    $"q {width} 0 0 {height} 0 0 cm /Im0 Do Q\n");

                Begin(contentObject);
                // The length is the exact ASCII byte count of the drawing command.
                Text(output, $"<< /Length {imageCommand.Length} >>\nstream\n");
                output.Write(imageCommand);
                Text(output, "endstream\nendobj\n");

                Begin(lengthObject);
                Text(output, $"{dataLength}\nendobj\n");
            }

            var xrefOffset = output.Position;
            // The count includes free entry 0, and each entry is exactly 20 bytes including its
            // trailing space and newline.
            Text(output, $"xref\n0 {objectCount + 1}\n0000000000 65535 f \n");
            for (var objectId = 1; objectId <= objectCount; objectId++)
            {
                // D10 zero-pads the offset to ten digits, e.g. 15 becomes 0000000015.
                Text(output, $"{offsets[objectId]:D10} 00000 n \n");
            }

            Text(output, $"trailer\n<< /Size {objectCount + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        }

        private static void WriteRgb(
            BitmapSource bitmap,
            Stream output,
            CancellationToken token)
        {
            var rowBytes = checked(bitmap.PixelWidth * 4);
            var rgbRowBytes = checked(bitmap.PixelWidth * 3);
            // Copies pixels in bands of 32 rows with reused buffers; a 1000-pixel-wide image uses
            // 128,000 BGRA bytes and 96,000 RGB bytes per band.
            const int rows = 32;
            var buffer = new byte[checked(rowBytes * rows)];
            var rgb = new byte[checked(rgbRowBytes * rows)];

            for (var y = 0; y < bitmap.PixelHeight; y += rows)
            {
                token.ThrowIfCancellationRequested();
                // The last band can be shorter: a height of 100 gives bands of 32, 32, 32 and 4
                // rows.
                var currentRows = Math.Min(rows, bitmap.PixelHeight - y);
                bitmap.CopyPixels(new Int32Rect(0, y, bitmap.PixelWidth, currentRows), buffer, rowBytes, 0);
                var pixels = checked(bitmap.PixelWidth * currentRows);

                for (var pixel = 0; pixel < pixels; pixel++)
                {
                    var source = pixel * 4;
                    var destination = pixel * 3;
                    // With integer division, red 200 at alpha 128 gives (25,600 + 32,385) / 255 =
                    // 227; alpha 255 keeps the channel and alpha 0 gives 255.
                    var alpha = buffer[source + 3];

                    // Transparent pixels are composited over a white background.
                    rgb[destination] = (byte)((buffer[source + 2] * alpha + 255 * (255 - alpha)) / 255);
                    rgb[destination + 1] = (byte)((buffer[source + 1] * alpha + 255 * (255 - alpha)) / 255);
                    // The BGRA order is reversed here, so the output bytes run R, G, B.
                    rgb[destination + 2] = (byte)((buffer[source] * alpha + 255 * (255 - alpha)) / 255);
                }

                // Writes only the bytes for the rows actually copied in this band.
                output.Write(rgb, 0, rgbRowBytes * currentRows);
            }
        }
    }
}
