/*
 * Supplies test data and helpers shared by the core tests: documents backed by one source file, a
 * reversible protector and a self-deleting temp folder.
 */
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Core.Tests;

internal static class Docs
{
    public static SourceAsset Source(string path, int pages, SignaturePresence signatures = SignaturePresence.None) =>
        new(SourceAssetId.New(), new DocumentSource(Path.GetFileName(path), path, "id", new SourceFingerprint(1, DateTimeOffset.UnixEpoch, "00")), pages, EncryptionState.None, signatures);

    public static DocumentState State(int pages, string path = "/tmp/landeno-test/a.pdf")
    {
        var source = Source(path, pages);
        var id = DocumentId.New();
        // Each page takes its own source index with no rotation, and the snapshot starts at
        // revision 0.
        var snapshot = DocumentSnapshot.Create(id, new DocumentRevision(0),
            Enumerable.Range(0, pages).Select(i => new PageRef(PageId.New(), new PageOrigin(source.Id, i), new PageTransform(0))), [source]);
        // A new RecoveryIdentity on each call keeps journals from different states apart.
        return new DocumentState(id, DocumentLifecycle.Editing, snapshot, snapshot.Revision, null, RecoveryIdentity.New());
    }

    /// <summary>
    /// Source page index of each page in current order, for checking moves.
    /// </summary>
    public static int[] Order(DocumentState state) => [.. state.Current.Pages.Select(p => p.Origin.SourcePageIndex)];
}

/// <summary>Test-only protector: reversible, and bound to the entropy like the real one.</summary>
internal sealed class FakeProtector : ILocalDataProtector
{
    /// <summary>
    /// Output is the entropy followed by the XORed plaintext. Unprotect checks that prefix, so data
    /// read with other entropy fails with RecoveryCorrupt, and XOR with the same constant restores
    /// the bytes.
    /// </summary>
    public Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy) =>
        Outcome<byte[], AppError>.Success([.. entropy, .. plaintext.ToArray().Select(b => (byte)(b ^ 0x5A))]);

    public Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> data, ReadOnlySpan<byte> entropy) =>
        data.StartsWith(entropy)
            ? Outcome<byte[], AppError>.Success([.. data[entropy.Length..].ToArray().Select(b => (byte)(b ^ 0x5A))])
            : Outcome<byte[], AppError>.Failure(new AppError(AppErrorCode.RecoveryCorrupt, "x", "entropy"));
}

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("landeno-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Cleanup errors are swallowed so a failed delete cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
