/*
 * Describes an imported source file and how pages point into it. SourceAsset records one file with
 * its fingerprint, page count and security state, and rejects a non-positive page count or a blank
 * local path. PageOrigin names an asset and a zero-based page in it. PageTransform keeps a page's
 * rotation as clockwise quarter turns from 0 to 3.
 */
namespace LandeNo.Pdf.Domain;

public sealed record SourceFingerprint(
    long Length,
    DateTimeOffset LastWriteUtc,
    string Sha256);

public sealed record DocumentSource(
    string DisplayName,
    string LocalPath,
    string FileIdentityToken,
    SourceFingerprint Fingerprint);

public sealed record SourceAsset
{
    public SourceAssetId Id { get; }
    public DocumentSource Source { get; }
    public int PageCount { get; }
    public EncryptionState Encryption { get; }
    public SignaturePresence Signatures { get; }

    public SourceAsset(
        SourceAssetId id,
        DocumentSource source,
        int pageCount,
        EncryptionState encryption,
        SignaturePresence signatures)
    {
        // Checked before the null check on source, so a bad count is reported first.
        if (pageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        }

        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.LocalPath);

        Id = id;
        Source = source;
        PageCount = pageCount;
        Encryption = encryption;
        Signatures = signatures;
    }
}

public sealed record PageOrigin(
    SourceAssetId SourceId,
    int SourcePageIndex);

public readonly record struct PageTransform
{
    public PageTransform(int clockwiseQuarterTurns)
    {
        // C# % keeps the sign of the dividend, so 4 is added before the second %: -1 becomes 3
        // (270 degrees) and 5 becomes 1.
        ClockwiseQuarterTurns = ((clockwiseQuarterTurns % 4) + 4) % 4;
    }

    public int ClockwiseQuarterTurns { get; }

    public int Degrees => ClockwiseQuarterTurns * 90;

    /// <summary>
    /// The sum goes back through the constructor, so adding -1 to 0 gives 3.
    /// </summary>
    public PageTransform Add(int quarterTurns) => new(ClockwiseQuarterTurns + quarterTurns);
}
