/*
 * Keeps one document's editable state behind a single lock, sending each edit through a reducer
 * and recording it in an undo/redo history. Saving follows a fixed order: BeginSave moves Editing
 * to Saving, and then CompleteSave, CompleteOverwriteAndRebase or FailSave returns the session to
 * Editing. The overwrite paths rebuild the snapshot so the saved file becomes its only source.
 * Every method swaps in a new state record with `with` and never mutates the old one.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

public sealed class DocumentSession
{
    /// <summary>
    /// Every member takes this lock, so the reducer, the history and _state always change together.
    /// </summary>
    private readonly object _gate = new();
    private readonly DocumentOperationReducer _reducer = new();
    private readonly UndoRedoHistory _history = new();
    private DocumentState _state;

    public DocumentSession(DocumentState initialState) => _state = initialState;

    public DocumentState Snapshot() { lock (_gate) return _state; }
    public bool CanUndo { get { lock (_gate) return _history.CanUndo; } }
    public bool CanRedo { get { lock (_gate) return _history.CanRedo; } }

    public DocumentState Apply(DocumentOperation operation)
    {
        lock (_gate)
        {
            // If the reducer throws, neither the history nor the state changes, because both
            // updates come after this call.
            var result = _reducer.Apply(_state.Current, operation);
            _history.Record(result);
            _state = _state with { Current = result.After };
            return _state;
        }
    }

    public DocumentState Undo()
    {
        // The history is given the current snapshot and returns the snapshot to show next.
        lock (_gate) { _state = _state with { Current = _history.Undo(_state.Current) }; return _state; }
    }

    public DocumentState Redo()
    {
        lock (_gate) { _state = _state with { Current = _history.Redo(_state.Current) }; return _state; }
    }

    public DocumentState BeginSave(DocumentRevision revision)
    {
        lock (_gate)
        {
            // A requested revision newer than the current one is rejected; with a current revision
            // of 5, asking for 6 throws, while 5 or lower passes.
            if (_state.Lifecycle != DocumentLifecycle.Editing || revision.Value > _state.Current.Revision.Value) throw new DomainInvariantException(DomainErrorCode.InvalidTransition);
            _state = _state with { Lifecycle = DocumentLifecycle.Saving };
            return _state;
        }
    }

    public DocumentState CompleteSave(DocumentRevision savedRevision, SaveTarget target)
    {
        lock (_gate)
        {
            // Same check as BeginSave, but the session must be in Saving, so a save cannot
            // complete twice without a new BeginSave.
            if (_state.Lifecycle != DocumentLifecycle.Saving || savedRevision.Value > _state.Current.Revision.Value) throw new DomainInvariantException(DomainErrorCode.InvalidTransition);
            _state = _state with { Lifecycle = DocumentLifecycle.Editing, SavedRevision = savedRevision, SaveTarget = target };
            return _state;
        }
    }

    public DocumentState CompleteOverwriteAndRebase(DocumentRevision savedRevision, SaveTarget target)
    {
        lock (_gate)
        {
            if (_state.Lifecycle != DocumentLifecycle.Saving || savedRevision.Value > _state.Current.Revision.Value) throw new DomainInvariantException(DomainErrorCode.InvalidTransition);
            // Single() throws unless there is exactly one source, so only single-source documents
            // can be rebased.
            var originalSource = _state.Current.Sources.Values.Single();
            // The size and write time come from the file on disk at the target path, and
            // FileInfo.Length throws if that file does not exist.
            var file = new System.IO.FileInfo(target.Path);
            var rebasedSource = new SourceAsset(
                originalSource.Id,
                new DocumentSource(
                    file.Name,
                    file.FullName,
                    originalSource.Source.FileIdentityToken,
                    new SourceFingerprint(file.Length, file.LastWriteTimeUtc, null)),
                _state.Current.Pages.Length,
                originalSource.Encryption,
                SignaturePresence.Unknown);
            var rebasedSnapshot = DocumentSnapshot.Create(
                _state.Id,
                _state.Current.Revision,
                _state.Current.Pages.Select((page, index) => new PageRef(page.Id, new PageOrigin(rebasedSource.Id, index), new PageTransform(0))),
                [rebasedSource]);
            _history.Clear(); // A saved overwrite becomes the new base for Undo/Redo.
            _state = _state with { Lifecycle = DocumentLifecycle.Editing, Current = rebasedSnapshot, SavedRevision = savedRevision, SaveTarget = target };
            return _state;
        }
    }

    public DocumentState RebasePersistedOverwrite(SaveTarget target)
    {
        lock (_gate)
        {
            // This path needs a clean, explicitly overwritten document, and it leaves Lifecycle
            // and SavedRevision unchanged.
            if (_state.Lifecycle != DocumentLifecycle.Editing || _state.IsDirty || !target.IsExplicitOverwrite) throw new DomainInvariantException(DomainErrorCode.InvalidTransition);
            var originalSource = _state.Current.Sources.Values.Single();
            var file = new System.IO.FileInfo(target.Path);
            var rebasedSource = new SourceAsset(
                originalSource.Id,
                new DocumentSource(file.Name, file.FullName, originalSource.Source.FileIdentityToken, new SourceFingerprint(file.Length, file.LastWriteTimeUtc, null)),
                _state.Current.Pages.Length,
                originalSource.Encryption,
                SignaturePresence.Unknown);
            var rebasedSnapshot = DocumentSnapshot.Create(_state.Id, _state.Current.Revision, _state.Current.Pages.Select((page, index) => new PageRef(page.Id, new PageOrigin(rebasedSource.Id, index), new PageTransform(0))), [rebasedSource]);
            _history.Clear();
            _state = _state with { Current = rebasedSnapshot, SaveTarget = target };
            return _state;
        }
    }

    public DocumentState FailSave()
    {
        // Outside Saving, this returns the state untouched, so a repeated or late call has no
        // effect.
        lock (_gate) { if (_state.Lifecycle == DocumentLifecycle.Saving) _state = _state with { Lifecycle = DocumentLifecycle.Editing }; return _state; }
    }
}
