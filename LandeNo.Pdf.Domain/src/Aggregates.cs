/*
 * Holds an immutable snapshot of a document: its ordered pages and the source assets they draw
 * from. Create turns the inputs into immutable collections, checks them against the document
 * rules, and only then builds the snapshot. Next builds the following snapshot through the same
 * path, with the revision's Next value, so every snapshot is checked. A broken rule throws
 * DomainInvariantException carrying the matching DomainErrorCode.
 */
using System.Collections.Immutable;

namespace LandeNo.Pdf.Domain;

public sealed record PageRef(
    PageId Id,
    PageOrigin Origin,
    PageTransform Transform);

public sealed record DocumentSnapshot
{
    public DocumentId DocumentId { get; }
    public DocumentRevision Revision { get; }
    public ImmutableArray<PageRef> Pages { get; }
    public ImmutableDictionary<SourceAssetId, SourceAsset> Sources { get; }

    private DocumentSnapshot(
        DocumentId documentId,
        DocumentRevision revision,
        ImmutableArray<PageRef> pages,
        ImmutableDictionary<SourceAssetId, SourceAsset> sources)
    {
        DocumentId = documentId;
        Revision = revision;
        Pages = pages;
        Sources = sources;
    }

    public static DocumentSnapshot Create(
        DocumentId documentId,
        DocumentRevision revision,
        IEnumerable<PageRef> pages,
        IEnumerable<SourceAsset> sources)
    {
        var pageArray = pages.ToImmutableArray();
        // Keyed by asset Id, so two sources with the same Id make ToImmutableDictionary throw an
        // ArgumentException before validation runs.
        var sourceMap = sources.ToImmutableDictionary(static x => x.Id);

        Validate(pageArray, sourceMap);
        return new DocumentSnapshot(documentId, revision, pageArray, sourceMap);
    }

    /// <summary>
    /// When no sources are given, the current assets are carried over, and the new page list is
    /// still checked against them.
    /// </summary>
    internal DocumentSnapshot Next(
        IEnumerable<PageRef> pages,
        IEnumerable<SourceAsset>? sources = null)
        => Create(DocumentId, Revision.Next(), pages, sources ?? Sources.Values);

    private static void Validate(
        ImmutableArray<PageRef> pages,
        ImmutableDictionary<SourceAssetId, SourceAsset> sources)
    {
        if (pages.IsDefaultOrEmpty)
        {
            throw new DomainInvariantException(DomainErrorCode.DocumentMustContainPage);
        }

        // Ids [a, b, a] give 2 distinct against a length of 3, so the check fails.
        if (pages.Select(static x => x.Id).Distinct().Count() != pages.Length)
        {
            throw new DomainInvariantException(DomainErrorCode.DuplicatePageId);
        }

        // Sources that no page refers to are allowed and kept.
        foreach (var page in pages)
        {
            if (!sources.TryGetValue(page.Origin.SourceId, out var source))
            {
                throw new DomainInvariantException(DomainErrorCode.UnknownSourceAsset);
            }

            // Source page indexes are zero-based: an asset with PageCount 3 accepts 0 to 2, and 3
            // is rejected.
            if (page.Origin.SourcePageIndex < 0 ||
                page.Origin.SourcePageIndex >= source.PageCount)
            {
                throw new DomainInvariantException(DomainErrorCode.SourcePageOutOfRange);
            }
        }
    }
}

public sealed class DomainInvariantException : Exception
{
    public DomainInvariantException(DomainErrorCode code)
        : base($"Domain invariant violated: {code}.") => Code = code;

    public DomainErrorCode Code { get; }
}

public sealed record SaveTarget(
    string Path,
    bool IsExplicitOverwrite);
