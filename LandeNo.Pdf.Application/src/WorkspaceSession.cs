/*
 * Tracks a workspace's open documents: sessions keyed by id, their display order and the active
 * id, all read and changed under one lock. If a new document's first source path matches an open
 * one, Add activates and returns the open session instead. Removing the active document moves
 * activation to a neighbour.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

public sealed record WorkspaceState(IReadOnlyList<DocumentState> Documents, DocumentId? ActiveDocumentId);

public sealed class WorkspaceSession
{
    private readonly object _gate = new();
    private readonly List<DocumentId> _order = [];
    private readonly Dictionary<DocumentId, DocumentSession> _documents = [];
    private DocumentId? _active;

    public WorkspaceState Snapshot()
    {
        lock (_gate)
        {
            return new WorkspaceState(_order.Select(id => _documents[id].Snapshot()).ToArray(), _active);
        }
    }

    public DocumentSession Add(DocumentState state)
    {
        return Add(new DocumentSession(state));
    }

    public DocumentSession Add(DocumentSession session)
    {
        lock (_gate)
        {
            var state = session.Snapshot();
            // The match is by each state's first source local path, compared ordinally and
            // ignoring case, and First throws if a state has no sources.
            var existing = _documents.Values.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Snapshot().Current.Sources.Values.First().Source.LocalPath, state.Current.Sources.Values.First().Source.LocalPath));
            if (existing is not null) { _active = existing.Snapshot().Id; return existing; }
            _documents.Add(state.Id, session);
            _order.Add(state.Id);
            _active = state.Id;
            return session;
        }
    }

    public bool TryGet(DocumentId id, out DocumentSession session)
    {
        lock (_gate) return _documents.TryGetValue(id, out session!);
    }

    public void Activate(DocumentId id)
    {
        lock (_gate)
        {
            if (!_documents.ContainsKey(id)) throw new KeyNotFoundException();
            _active = id;
        }
    }

    public bool Remove(DocumentId id)
    {
        lock (_gate)
        {
            var index = _order.IndexOf(id);
            if (!_documents.Remove(id)) return false;
            _order.Remove(id);
            // For example, removing B (index 1) from A,B,C leaves A,C and activates C, while
            // removing C (index 2) clamps to index 1 and activates B.
            if (_active == id) _active = _order.Count == 0 ? null : _order[Math.Min(Math.Max(0, index), _order.Count - 1)];
            return true;
        }
    }
}
