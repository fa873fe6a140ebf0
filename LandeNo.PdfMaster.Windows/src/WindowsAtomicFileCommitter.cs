using System.IO;
using System.Security.Cryptography;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.PdfMaster.Windows;

/// <summary>
/// Commits a validated staging file that sits beside its target. A new file is moved into place;
/// an existing one is swapped with File.Replace, which keeps the old file as the backup. Only a
/// local fixed or RAM NTFS drive counts as atomic, and the staged bytes are hashed again before
/// the commit so a file changed after validation is never committed.
/// </summary>
public sealed class WindowsAtomicFileCommitter : IAtomicFileCommitter
{
    public AtomicReplaceCapabilities InspectCapabilities(string targetPath)
    {
        try
        {
            var full = Path.GetFullPath(targetPath);
            var root = Path.GetPathRoot(full);
            if (new Uri(full).IsUnc || root is null)
            {
                return new AtomicReplaceCapabilities(AtomicityLevel.BestEffortCopyOnly);
            }
            var drive = new DriveInfo(root);
            return new AtomicReplaceCapabilities(
                drive.DriveType is DriveType.Fixed or DriveType.Ram &&
                drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                    ? AtomicityLevel.Atomic
                    : AtomicityLevel.BestEffortCopyOnly);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or UriFormatException)
        {
            return new AtomicReplaceCapabilities(AtomicityLevel.Unsupported);
        }
    }

    public Task<Outcome<CommitReceipt, AppError>> CommitNewAsync(ValidatedStagingFile staging, string targetPath, CancellationToken cancellationToken)
        => CommitAsync(staging, targetPath, cancellationToken, target => File.Move(staging.StagingPath, target, overwrite: false));

    public Task<Outcome<CommitReceipt, AppError>> ReplaceExistingAsync(ValidatedStagingFile staging, string targetPath, string backupPath, CancellationToken cancellationToken)
        => CommitAsync(staging, targetPath, cancellationToken, target => File.Replace(staging.StagingPath, target, backupPath, ignoreMetadataErrors: false));

    private static async Task<Outcome<CommitReceipt, AppError>> CommitAsync(
        ValidatedStagingFile staging,
        string targetPath,
        CancellationToken cancellationToken,
        Action<string> commit)
    {
        try
        {
            var target = Path.GetFullPath(targetPath);
            string sha256;
            await using (var stream = new FileStream(staging.StagingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length != staging.Length)
                {
                    return Fail(AppErrorCode.VerificationFailed, "The staged file changed after validation.");
                }
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            }
            if (!StringComparer.OrdinalIgnoreCase.Equals(sha256, staging.Sha256))
            {
                return Fail(AppErrorCode.VerificationFailed, "The staged file changed after validation.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            commit(target);
            return Outcome<CommitReceipt, AppError>.Success(new CommitReceipt(target, staging.Length, sha256, DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException)
        {
            return Fail(AppErrorCode.Cancelled, "The commit was cancelled before the target changed.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Fail(AppErrorCode.CommitFailed, "The file could not be committed to its target.");
        }
    }

    private static Outcome<CommitReceipt, AppError> Fail(AppErrorCode code, string message)
        => Outcome<CommitReceipt, AppError>.Failure(new AppError(code, Guid.NewGuid().ToString("N"), message));
}
