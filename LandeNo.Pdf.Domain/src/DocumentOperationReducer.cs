/*
 * Applies page-editing operations to an immutable document snapshot and builds the next snapshot
 * without changing the input. Apply checks that the operation targets this document and revision,
 * then dispatches by operation type. Each handler validates its arguments, throws
 * DomainInvariantException with a specific code, and builds its result through snapshot.Next.
 * Move, delete and rotate share RequireKnownDistinct to check their page id lists.
 */
using System.Collections.Immutable;

namespace LandeNo.Pdf.Domain;

public sealed class DocumentOperationReducer
{
    public OperationApplyResult Apply(
        DocumentSnapshot snapshot,
        DocumentOperation operation
    )
    {
        // An operation built against another document or an older revision is rejected, not
        // rebased.
        if (
            snapshot.DocumentId != operation.DocumentId
            || snapshot.Revision != operation.BaseRevision
        )
            throw new DomainInvariantException(DomainErrorCode.RevisionConflict);

        var after = operation switch
        {
            MovePagesOperation move => Move(snapshot, move),
            DeletePagesOperation delete => Delete(snapshot, delete),
            RotatePagesOperation rotate => Rotate(snapshot, rotate),
            InsertSourcePagesOperation insert => Insert(
                snapshot,
                insert
            ),
            _ => throw new DomainInvariantException(
                DomainErrorCode.InvalidOperation
            ),
        };

        // Keeping both snapshots lets UndoRedoHistory restore either side.
        return new(snapshot, after, operation);
    }

    private static DocumentSnapshot Move(
        DocumentSnapshot snapshot,
        MovePagesOperation operation
    )
    {
        var selected = RequireKnownDistinct(snapshot, operation.PageIds);
        // Selected pages keep their document order, not the order of PageIds; for example, moving
        // D,B to index 1 in A,B,C,D gives selected B,D, remaining A,C, and then A,B,D,C.
        var selectedPages = snapshot
            .Pages.Where(x => selected.Contains(x.Id))
            .ToList();
        var remaining = snapshot
            .Pages.Where(x => !selected.Contains(x.Id))
            .ToList();

        // TargetIndex counts positions among the unselected pages, so remaining.Count means
        // append.
        if (
            operation.TargetIndex < 0
            || operation.TargetIndex > remaining.Count
        )
            throw new DomainInvariantException(
                DomainErrorCode.InvalidTargetIndex
            );

        remaining.InsertRange(operation.TargetIndex, selectedPages);
        return snapshot.Next([.. remaining]);
    }

    private static DocumentSnapshot Delete(
        DocumentSnapshot snapshot,
        DeletePagesOperation operation
    )
    {
        var selected = RequireKnownDistinct(snapshot, operation.PageIds);
        // The ids are distinct and known, so a count equal to the page total means every page
        // would be removed.
        if (selected.Count >= snapshot.Pages.Length)
            throw new DomainInvariantException(
                DomainErrorCode.DocumentMustContainPage
            );
        return snapshot.Next(
            [.. snapshot.Pages.Where(x => !selected.Contains(x.Id))]
        );
    }

    private static DocumentSnapshot Rotate(
        DocumentSnapshot snapshot,
        RotatePagesOperation operation
    )
    {
        var selected = RequireKnownDistinct(snapshot, operation.PageIds);
        // Unselected pages pass through unchanged, and selected ones get a copy with the turns
        // added to their transform.
        return snapshot.Next(
            [
                .. snapshot.Pages.Select(page =>
                    selected.Contains(page.Id)
                        ? page with
                        {
                            Transform = page.Transform.Add(
                                operation.AddedQuarterTurns
                            ),
                        }
                        : page
                ),
            ]
        );
    }

    private static DocumentSnapshot Insert(
        DocumentSnapshot snapshot,
        InsertSourcePagesOperation operation
    )
    {
        // Here TargetIndex counts positions in the full page list, and Length means append.
        if (operation.TargetIndex < 0 || operation.TargetIndex > snapshot.Pages.Length)
            throw new DomainInvariantException(DomainErrorCode.InvalidTargetIndex);
        if (operation.SourcePageIndices.IsDefaultOrEmpty)
            throw new DomainInvariantException(DomainErrorCode.InvalidOperation);
        // Every requested index must exist in the source, and the same index may appear more than
        // once.
        foreach (var index in operation.SourcePageIndices)
            if (index < 0 || index >= operation.Source.PageCount)
                throw new DomainInvariantException(DomainErrorCode.SourcePageOutOfRange);

        var pages = snapshot.Pages.ToList();
        // Each inserted page gets a fresh PageId, so inserting one source page twice yields two
        // distinct pages.
        pages.InsertRange(
            operation.TargetIndex,
            operation.SourcePageIndices.Select(
                (index) => new PageRef(
                    PageId.New(), new(operation.Source.Id, index), new(0)
                )
            )
        );

        // DistinctBy keeps the first entry per Id, so a source already registered under this Id
        // wins over the operation's.
        return snapshot.Next(
            [.. pages],
            [.. snapshot.Sources.Values.Append(operation.Source).DistinctBy(x => x.Id)]
        );
    }

    private static ImmutableHashSet<PageId> RequireKnownDistinct(
        DocumentSnapshot snapshot,
        ImmutableArray<PageId> pageIds
    )
    {
        // Empty, default or repeated ids are rejected before they are checked against the
        // document.
        if (
            pageIds.IsDefaultOrEmpty
            || pageIds.Distinct().Count() != pageIds.Length
        )
            throw new DomainInvariantException(
                DomainErrorCode.InvalidOperation
            );

        var known = snapshot.Pages.Select(x => x.Id).ToImmutableHashSet();
        if (pageIds.Any(x => !known.Contains(x)))
            throw new DomainInvariantException(
                DomainErrorCode.UnknownPage
            );

        return pageIds.ToImmutableHashSet();
    }
}
