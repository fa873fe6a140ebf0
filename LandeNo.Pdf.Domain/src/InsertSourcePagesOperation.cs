/*
 * Request to copy chosen source-asset pages into the document at TargetIndex, validated by the
 * reducer.
 */
using System.Collections.Immutable;

namespace LandeNo.Pdf.Domain;

public sealed record InsertSourcePagesOperation(
    OperationId Id,
    DocumentId DocumentId,
    DocumentRevision BaseRevision,
    SourceAsset Source,
    ImmutableArray<int> SourcePageIndices,
    int TargetIndex
) : DocumentOperation(Id, DocumentId, BaseRevision);
