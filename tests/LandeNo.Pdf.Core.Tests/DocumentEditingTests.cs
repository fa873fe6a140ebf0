/*
 * Tests the document editing model: DocumentSession applies revisioned operations with undo and
 * redo, and OrganizeService builds rotate, delete and move operations against it. Each operation
 * carries the document id and the revision it was built for. Rejected operations throw
 * DomainInvariantException with a code and leave state unchanged. Further tests cover snapshot
 * validation, the save state machine, overwrite rebasing, the per-document save coordinator,
 * workspace tabs and page navigation.
 */
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Module.Organize;

namespace LandeNo.Pdf.Core.Tests;

public class DocumentEditingTests
{
    private readonly OrganizeService _organize = new();

    [Fact]
    public void Rotate_delete_move_and_insert_with_undo_and_redo()
    {
        // The page ids are captured once, before any edit, and used to target pages after
        // reordering.
        var session = new DocumentSession(Docs.State(4));
        var pages = session.Snapshot().Current.Pages;

        // Rotation is given in quarter turns, so -1 wraps to 270 degrees; this edit makes revision
        // 1.
        var rotated = _organize.Rotate(session, [pages[1].Id], -1);
        Assert.Equal(270, rotated.Current.Pages[1].Transform.Degrees);
        Assert.True(rotated.IsDirty);

        Assert.Equal([0, 1, 3], Docs.Order(_organize.Delete(session, [pages[2].Id])));
        // Moved pages keep document order and the index counts among the pages that stay.
        Assert.Equal([1, 0, 3], Docs.Order(_organize.Move(session, [pages[1].Id], 0)));

        var state = session.Snapshot();
        var extra = Docs.Source("/tmp/landeno-test/b.pdf", 2);
        // Inserts source page index 1 twice from a second, two-page source at position 3. That
        // gives five pages and two sources, and the fourth edit makes revision 4.
        var inserted = session.Apply(new InsertSourcePagesOperation(OperationId.New(), state.Id, state.Current.Revision, extra, [1, 1], 3));
        Assert.Equal(5, inserted.Current.Pages.Length);
        Assert.Equal(2, inserted.Current.Sources.Count);
        Assert.Equal(4, inserted.Current.Revision.Value);

        // Undo restores both the earlier page order and the earlier revision number.
        var undone = session.Undo();
        Assert.Equal([1, 0, 3], Docs.Order(undone));
        Assert.Equal(3, undone.Current.Revision.Value);
        Assert.Equal(5, session.Redo().Current.Pages.Length);
        // After the redo, four undos reach the original state at revision 0, which is clean and
        // has nothing left to undo.
        session.Undo(); session.Undo(); session.Undo(); session.Undo();
        Assert.False(session.Snapshot().IsDirty);
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void Edit_after_undo_drops_the_redo_branch()
    {
        var session = new DocumentSession(Docs.State(3));
        var pages = session.Snapshot().Current.Pages;
        _organize.Rotate(session, [pages[0].Id], 1);
        session.Undo();
        // Any new edit after an undo discards the redo history.
        _organize.Rotate(session, [pages[2].Id], 2);
        Assert.False(session.CanRedo);
        Assert.Throws<InvalidOperationException>(() => session.Redo());
    }

    [Fact]
    public void Reducer_refuses_invalid_operations_and_leaves_state_unchanged()
    {
        var session = new DocumentSession(Docs.State(3));
        var state = session.Snapshot();
        var pages = state.Current.Pages;
        // Returns the error code of the invariant exception the action must throw.
        DomainErrorCode Code(Action act) => Assert.Throws<DomainInvariantException>(act).Code;

        Assert.Equal(DomainErrorCode.DocumentMustContainPage, Code(() => _organize.Delete(session, pages.Select(p => p.Id))));
        // Only two pages remain besides the moved one, so target index 3 is out of range.
        Assert.Equal(DomainErrorCode.InvalidTargetIndex, Code(() => _organize.Move(session, [pages[0].Id], 3)));
        Assert.Equal(DomainErrorCode.UnknownPage, Code(() => _organize.Rotate(session, [PageId.New()], 1)));
        // A selection that names the same page twice is refused as a whole.
        Assert.Equal(DomainErrorCode.InvalidOperation, Code(() => _organize.Rotate(session, [pages[0].Id, pages[0].Id], 1)));
        // The added source has one page, so zero-based source page 1 does not exist.
        Assert.Equal(DomainErrorCode.SourcePageOutOfRange, Code(() => session.Apply(new InsertSourcePagesOperation(OperationId.New(), state.Id, state.Current.Revision, Docs.Source("/tmp/x.pdf", 1), [1], 0))));
        // An operation built against an older revision is stale.
        _organize.Rotate(session, [pages[0].Id], 1);
        // The operation still carries revision 0 while the session is at 1, and the refused
        // operation does not advance the revision.
        Assert.Equal(DomainErrorCode.RevisionConflict, Code(() => session.Apply(new DeletePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [pages[1].Id]))));
        Assert.Equal(1, session.Snapshot().Current.Revision.Value);
    }

    [Fact]
    public void Snapshot_validation_rejects_broken_documents()
    {
        var source = Docs.Source("/tmp/a.pdf", 1);
        // References zero-based page 0 of a one-page source, so only its origin decides validity.
        var page = new PageRef(PageId.New(), new PageOrigin(source.Id, 0), default);
        DomainErrorCode Create(PageRef[] pages, SourceAsset[] sources) =>
            Assert.Throws<DomainInvariantException>(() => DocumentSnapshot.Create(DocumentId.New(), default, pages, sources)).Code;

        Assert.Equal(DomainErrorCode.DocumentMustContainPage, Create([], [source]));
        Assert.Equal(DomainErrorCode.DuplicatePageId, Create([page, page], [source]));
        Assert.Equal(DomainErrorCode.UnknownSourceAsset, Create([page], []));
        // Origin page 1 is past the end of a one-page source.
        Assert.Equal(DomainErrorCode.SourcePageOutOfRange, Create([page with { Origin = new(source.Id, 1) }], [source]));
    }

    [Fact]
    public void Save_state_machine_allows_one_save_from_editing_or_a_restored_state()
    {
        var session = new DocumentSession(Docs.State(2));
        var pages = session.Snapshot().Current.Pages;
        _organize.Rotate(session, [pages[0].Id], 1);
        var revision = session.Snapshot().Current.Revision;

        // Only the current revision can start a save, and the lifecycle moves to Saving.
        Assert.Equal(DocumentLifecycle.Saving, session.BeginSave(revision).Lifecycle);
        // A second BeginSave during a save is an invalid transition.
        Assert.Equal(DomainErrorCode.InvalidTransition, Assert.Throws<DomainInvariantException>(() => session.BeginSave(revision)).Code);
        // Completing the save returns to Editing and clears the dirty flag.
        var saved = session.CompleteSave(revision, new SaveTarget("/tmp/out.pdf", false));
        Assert.Equal(DocumentLifecycle.Editing, saved.Lifecycle);
        Assert.False(saved.IsDirty);
        // CompleteSave without a save in progress throws, and BeginSave with a revision that is
        // not current throws too.
        Assert.Throws<DomainInvariantException>(() => session.CompleteSave(revision, saved.SaveTarget!));
        Assert.Throws<DomainInvariantException>(() => session.BeginSave(revision.Next()));

        session.BeginSave(revision);
        // FailSave returns to Editing and, as the second call shows, also succeeds when no save is
        // in progress.
        Assert.Equal(DocumentLifecycle.Editing, session.FailSave().Lifecycle);
        Assert.Equal(DocumentLifecycle.Editing, session.FailSave().Lifecycle);
    }

    [Fact]
    public void Overwrite_rebases_the_document_onto_the_written_file()
    {
        using var dir = new TempDir();
        // The overwrite target must exist on disk before the rebase is completed.
        File.WriteAllText(dir.File("out.pdf"), "%PDF");
        var session = new DocumentSession(Docs.State(3));
        var pages = session.Snapshot().Current.Pages;
        _organize.Rotate(session, [pages[2].Id], 1);
        _organize.Move(session, [pages[2].Id], 0);
        var revision = session.Snapshot().Current.Revision;
        session.BeginSave(revision);

        // Rebasing swaps the sources for the single written file. Page order resets to 0..n-1,
        // rotations read 0 and undo history is cleared.
        var rebased = session.CompleteOverwriteAndRebase(revision, new SaveTarget(dir.File("out.pdf"), true));
        Assert.Equal(dir.File("out.pdf"), rebased.Current.Sources.Values.Single().Source.LocalPath);
        Assert.Equal([0, 1, 2], Docs.Order(rebased));
        Assert.All(rebased.Current.Pages, p => Assert.Equal(0, p.Transform.Degrees));
        Assert.False(rebased.IsDirty);
        Assert.False(session.CanUndo);
    }

    [Fact]
    public async Task Save_coordinator_runs_one_save_per_document_at_a_time()
    {
        var coordinator = new DocumentSaveOperationCoordinator();
        var id = DocumentId.New();
        var gate = new TaskCompletionSource<bool>();
        var runs = 0;
        Task<bool> Save() { runs++; return gate.Task; }

        // A second run for the same document returns the same task, and the save delegate is not
        // called again.
        var first = coordinator.RunAsync(id, Save);
        var second = coordinator.RunAsync(id, Save);
        Assert.Same(first, second);
        Assert.False(coordinator.WaitForCompletionAsync(id).IsCompleted);
        gate.SetResult(true);
        Assert.True(await first);
        // A delegate that throws surfaces the exception through the returned task.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RunAsync(DocumentId.New(), () => throw new InvalidOperationException()));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void Workspace_tabs_add_switch_and_remove()
    {
        var workspace = new WorkspaceSession();
        var a = workspace.Add(Docs.State(1, "/tmp/a.pdf")).Snapshot().Id;
        var b = workspace.Add(Docs.State(1, "/tmp/b.pdf")).Snapshot().Id;
        var c = workspace.Add(Docs.State(1, "/tmp/c.pdf")).Snapshot().Id;
        // Reopening an open path switches to it instead of adding a tab.
        Assert.Equal(a, workspace.Add(Docs.State(1, "/TMP/A.pdf")).Snapshot().Id);
        Assert.Equal(a, workspace.Snapshot().ActiveDocumentId);
        Assert.Equal(3, workspace.Snapshot().Documents.Count);

        workspace.Activate(b);
        // Removing the active tab activates the tab after it.
        Assert.True(workspace.Remove(b));
        Assert.Equal(c, workspace.Snapshot().ActiveDocumentId);
        workspace.Activate(c);
        workspace.Remove(c);
        // With no tab after the removed one, the tab before it becomes active.
        Assert.Equal(a, workspace.Snapshot().ActiveDocumentId);
        Assert.False(workspace.Remove(c));
        // Remove reports a missing tab with false, but Activate throws.
        Assert.Throws<KeyNotFoundException>(() => workspace.Activate(c));
        workspace.Remove(a);
        // Removing the last tab leaves no active document.
        Assert.Null(workspace.Snapshot().ActiveDocumentId);
    }

    [Fact]
    public void Page_navigation_stays_within_the_document()
    {
        // Three pages starting on the last one, index 2.
        var navigator = new DocumentPageNavigator(3, 2);
        Assert.False(navigator.CanMoveNext);
        // Moves clamp at both ends instead of throwing, while MoveTo outside 0..2 and a page count
        // of 0 throw.
        Assert.Equal(2, navigator.MoveNext());
        Assert.Equal(1, navigator.MovePrevious());
        Assert.Equal(0, navigator.MovePrevious());
        Assert.Equal(0, navigator.MovePrevious());
        Assert.Throws<ArgumentOutOfRangeException>(() => navigator.MoveTo(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DocumentPageNavigator(0));
    }
}
