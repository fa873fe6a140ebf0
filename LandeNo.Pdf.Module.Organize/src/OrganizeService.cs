/*
 * Turns move, delete and rotate requests into session operations: each method snapshots the
 * session, stamps a new operation with the document id and current revision, then applies it and
 * returns the resulting state.
 */
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Module.Organize;

public sealed class OrganizeService
{
    public DocumentState Move(DocumentSession session, IEnumerable<PageId> pages, int targetIndex)
    {
        var state = session.Snapshot();
        // The page sequence is copied into a collection here, so a lazy sequence is enumerated
        // once, before Apply runs.
        return session.Apply(new MovePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. pages], targetIndex));
    }

    public DocumentState Delete(DocumentSession session, IEnumerable<PageId> pages)
    {
        var state = session.Snapshot();
        return session.Apply(new DeletePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. pages]));
    }

    public DocumentState Rotate(DocumentSession session, IEnumerable<PageId> pages, int quarterTurns)
    {
        var state = session.Snapshot();
        return session.Apply(new RotatePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. pages], quarterTurns));
    }
}
