/*
 * Linear undo and redo over applied operations: entries before the cursor are done, and entries at
 * or after it can be redone. Undo and redo only step when the caller's current snapshot equals the
 * entry's After or Before, and otherwise throw RevisionConflict, so callers must pass back the
 * snapshot from the previous step.
 */
namespace LandeNo.Pdf.Domain;

public sealed class UndoRedoHistory
{
    private readonly List<OperationApplyResult> _entries = [];
    private int _cursor;

    public bool CanUndo => _cursor > 0;
    public bool CanRedo => _cursor < _entries.Count;
    public int Count => _entries.Count;

    public void Clear()
    {
        _entries.Clear();
        _cursor = 0;
    }

    public void Record(OperationApplyResult entry)
    {
        // Recording after undos drops the redoable tail; for example, with three entries and the
        // cursor at 1, entries 1 and 2 are removed before the new one is added.
        if (_cursor < _entries.Count)
            _entries.RemoveRange(_cursor, _entries.Count - _cursor);

        _entries.Add(entry);
        _cursor++;
    }

    public DocumentSnapshot Undo(DocumentSnapshot current)
    {
        if (!CanUndo)
            throw new InvalidOperationException("No operation to undo.");

        var entry = _entries[_cursor - 1];
        // A snapshot changed outside this history cannot be undone through it.
        if (entry.After != current)
            throw new DomainInvariantException(
                DomainErrorCode.RevisionConflict
            );

        _cursor--;
        return entry.Before;
    }

    public DocumentSnapshot Redo(DocumentSnapshot current)
    {
        if (!CanRedo)
            throw new InvalidOperationException("No operation to redo.");

        var entry = _entries[_cursor];
        if (entry.Before != current)
            throw new DomainInvariantException(
                DomainErrorCode.RevisionConflict
            );

        _cursor++;
        return entry.After;
    }
}
