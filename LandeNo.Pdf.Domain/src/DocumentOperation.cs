using System.Collections.Immutable;

namespace LandeNo.Pdf.Domain;

/// <summary>
/// An edit built against one revision of one document; the reducer refuses it on any other.
/// </summary>
public abstract record DocumentOperation(
    OperationId Id,
    DocumentId DocumentId,
    DocumentRevision BaseRevision);

/// <summary>
/// TargetIndex counts positions among the pages that are not moved.
/// </summary>
public sealed record MovePagesOperation(
    OperationId Id,
    DocumentId DocumentId,
    DocumentRevision BaseRevision,
    ImmutableArray<PageId> PageIds,
    int TargetIndex
) : DocumentOperation(Id, DocumentId, BaseRevision);

public sealed record DeletePagesOperation(
    OperationId Id,
    DocumentId DocumentId,
    DocumentRevision BaseRevision,
    ImmutableArray<PageId> PageIds
) : DocumentOperation(Id, DocumentId, BaseRevision);
