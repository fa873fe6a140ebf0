/*
 * Request to add AddedQuarterTurns to the transform of each listed page.
 */
using System.Collections.Immutable;

namespace LandeNo.Pdf.Domain;

public sealed record RotatePagesOperation(
    OperationId Id,
    DocumentId DocumentId,
    DocumentRevision BaseRevision,
    ImmutableArray<PageId> PageIds,
    int AddedQuarterTurns
) : DocumentOperation(Id, DocumentId, BaseRevision);
