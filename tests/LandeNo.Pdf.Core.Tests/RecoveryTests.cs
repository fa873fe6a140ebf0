/*
 * Exercises crash recovery end to end. Start wires a FileRecoveryStore under the temp folder's
 * Recovery directory to a RecoveryLifecycleService using FakeProtector, then opens a recoverable
 * three-page session whose edits are journaled. Each test keeps the store and service that Start
 * returns, so a later RestoreAsync reads back exactly what the session wrote. Some tests reach
 * into the store's files on disk to alter a journal or manifest. Restores are checked for replayed
 * page order and revision, lifecycle, undo state and the count of ignored entries.
 */
using System.Text.Json;
using LandeNo.Infrastructure.Recovery;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Core.Tests;

public class RecoveryTests
{
    /// <summary>
    /// Returns the session with the store and service it writes through, so a test can restore from
    /// the same journal through the same protector.
    /// </summary>
    private static async Task<(RecoverableDocumentSession Session, FileRecoveryStore Store, RecoveryLifecycleService Service)> Start(TempDir dir, int pages = 3)
    {
        var store = new FileRecoveryStore(dir.File("Recovery"));
        var service = new RecoveryLifecycleService(store, new FakeProtector());
        var started = await service.StartAsync(Docs.State(pages, dir.File("a.pdf")), CancellationToken.None);
        // Failing here stops the test before anything relies on started.Value.
        Assert.True(started.IsSuccess);
        return (started.Value, store, service);
    }

    /// <summary>
    /// Rotates one page by one quarter turn. It is built against the state's current revision so
    /// the session accepts it as the next edit.
    /// </summary>
    private static DocumentOperation Rotate(DocumentState state, int page) =>
        new RotatePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [state.Current.Pages[page].Id], 1);

    [Fact]
    public async Task Journaled_edits_are_restored_and_replayed()
    {
        using var dir = new TempDir();
        var (recoverable, _, service) = await Start(dir);
        var state = recoverable.Session.Snapshot();
        // Trace: the rotate takes revision 0 to 1, so the move is built at revision 1 and brings
        // the third page to the front. Undo and redo then return to that same result, which
        // expected captures.
        await recoverable.ApplyAsync(Rotate(state, 0), CancellationToken.None);
        var moved = await recoverable.ApplyAsync(new MovePagesOperation(OperationId.New(), state.Id, new DocumentRevision(1), [state.Current.Pages[2].Id], 0), CancellationToken.None);
        await recoverable.UndoAsync(CancellationToken.None);
        var expected = (await recoverable.RedoAsync(CancellationToken.None)).Value;
        Assert.Equal(moved.Value.Current.Pages, expected.Current.Pages);

        // Restoring must replay apply, apply, undo and redo to reach the same pages and revision
        // without dropping any entry.
        var restored = await service.RestoreAsync(CancellationToken.None);
        Assert.True(restored.IsSuccess);
        Assert.Equal(0, restored.Value.IgnoredEntries);
        var session = Assert.Single(restored.Value.Sessions).Session;
        var replayed = session.Snapshot();
        Assert.Equal(expected.Current.Pages.ToArray(), replayed.Current.Pages.ToArray());
        Assert.Equal(expected.Current.Revision, replayed.Current.Revision);
        Assert.Equal(DocumentLifecycle.Editing, replayed.Lifecycle);
        // A replayed session is in Editing and can still begin a save. It stays dirty and keeps
        // its undo history, so the recovered work is not treated as already saved.
        Assert.Equal(DocumentLifecycle.Saving, session.BeginSave(replayed.Current.Revision).Lifecycle);
        Assert.True(replayed.IsDirty);
        Assert.True(session.CanUndo);
    }

    [Fact]
    public async Task Restored_session_continues_its_journal()
    {
        using var dir = new TempDir();
        var (recoverable, _, service) = await Start(dir);
        await recoverable.ApplyAsync(Rotate(recoverable.Session.Snapshot(), 0), CancellationToken.None);
        var restored = Assert.Single((await service.RestoreAsync(CancellationToken.None)).Value.Sessions);
        // The restored session appends to the same journal. The second restore therefore replays
        // the original rotate and this one, giving revision 2 from revision 0.
        Assert.True((await restored.ApplyAsync(Rotate(restored.Session.Snapshot(), 1), CancellationToken.None)).IsSuccess);

        var again = Assert.Single((await service.RestoreAsync(CancellationToken.None)).Value.Sessions);
        Assert.Equal(2, again.Session.Snapshot().Current.Revision.Value);
    }

    [Fact]
    public async Task Rejected_edits_are_not_journaled()
    {
        using var dir = new TempDir();
        var (recoverable, store, _) = await Start(dir);
        var state = recoverable.Session.Snapshot();
        // Deleting every page breaks a domain rule, so ApplyAsync throws. The failed undo and the
        // empty record list that follow show that nothing was pushed on the undo stack or
        // journaled.
        Assert.Throws<DomainInvariantException>(() => recoverable.ApplyAsync(new DeletePagesOperation(OperationId.New(), state.Id, state.Current.Revision, [.. state.Current.Pages.Select(p => p.Id)]), CancellationToken.None).GetAwaiter().GetResult());
        var undo = await recoverable.UndoAsync(CancellationToken.None);
        Assert.False(undo.IsSuccess);
        Assert.Empty((await store.ReadAsync(state.RecoveryIdentity, CancellationToken.None)).Value);
    }

    [Fact]
    public async Task Tampered_or_foreign_recovery_data_is_ignored()
    {
        using var dir = new TempDir();
        var (recoverable, store, service) = await Start(dir);
        var id = recoverable.Session.Snapshot().RecoveryIdentity;
        await recoverable.ApplyAsync(Rotate(recoverable.Session.Snapshot(), 0), CancellationToken.None);
        var journal = Path.Combine(dir.File("Recovery"), id.Value.ToString("N"), "operations.jsonl");
        // Rewrites the first record's sequence number on disk so the journal no longer matches
        // what was written. The store refuses to read it, and restore counts it as one ignored
        // entry instead of failing.
        File.WriteAllText(journal, File.ReadAllText(journal).Replace("\"sequence\":0", "\"sequence\":1"));
        Assert.False((await store.ReadAsync(id, CancellationToken.None)).IsSuccess);
        var restored = (await service.RestoreAsync(CancellationToken.None)).Value;
        Assert.Empty(restored.Sessions);
        Assert.Equal(1, restored.IgnoredEntries);

        // Data protected under another key does not decode.
        var other = new RecoveryLifecycleService(store, new RejectingProtector());
        // The same journal restored through RejectingProtector is also counted as ignored rather
        // than raised.
        Assert.Equal(1, (await other.RestoreAsync(CancellationToken.None)).Value.IgnoredEntries);
    }

    [Fact]
    public async Task Store_refuses_bad_records_and_unknown_manifest_members()
    {
        using var dir = new TempDir();
        var (recoverable, store, _) = await Start(dir);
        var id = recoverable.Session.Snapshot().RecoveryIdentity;
        var payload = JsonSerializer.SerializeToElement(new { protectedEvent = "x" });
        // A record whose hash string is not FileRecoveryStore.Hash of its payload is refused.
        Assert.False((await store.AppendAsync(id, new RecoveryRecord(0, "apply", payload, new string('0', 64), DateTimeOffset.UtcNow), CancellationToken.None)).IsSuccess);
        // A correctly hashed record for an identity that no session started is reported as
        // RecoveryRequired.
        var unknown = await store.AppendAsync(RecoveryIdentity.New(), new RecoveryRecord(0, "apply", payload, FileRecoveryStore.Hash(payload), DateTimeOffset.UtcNow), CancellationToken.None);
        Assert.Equal(AppErrorCode.RecoveryRequired, unknown.Error.Code);

        var manifestPath = Path.Combine(dir.File("Recovery"), id.Value.ToString("N"), "manifest.json");
        Assert.Single((await store.DiscoverAsync(CancellationToken.None)).Value);
        // Strips the closing brace and appends an extra member, keeping the JSON valid. Discovery
        // then drops the whole session rather than skipping the unknown member.
        File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).TrimEnd().TrimEnd('}') + ",\"extra\":1}");
        Assert.Empty((await store.DiscoverAsync(CancellationToken.None)).Value);
    }

    [Fact]
    public async Task Store_reads_back_a_payload_written_with_spacing_and_non_ascii_text()
    {
        using var dir = new TempDir();
        var (recoverable, store, _) = await Start(dir);
        var id = recoverable.Session.Snapshot().RecoveryIdentity;
        // Parsed from text with spaces and a non-ASCII character, so FileRecoveryStore.Hash and
        // the stored form must agree on the payload however its text was laid out.
        var payload = JsonDocument.Parse("{ \"protectedEvent\": \"é\" }").RootElement;
        Assert.True((await store.AppendAsync(id, new RecoveryRecord(0, "apply", payload, FileRecoveryStore.Hash(payload), DateTimeOffset.UtcNow), CancellationToken.None)).IsSuccess);
        var read = Assert.Single((await store.ReadAsync(id, CancellationToken.None)).Value);
        Assert.Equal("é", read.Payload.GetProperty("protectedEvent").GetString());
    }

    [Fact]
    public async Task An_undo_after_a_clean_save_is_restored()
    {
        using var dir = new TempDir();
        var (recoverable, _, service) = await Start(dir);
        var original = recoverable.Session.Snapshot().Current.Pages.ToArray();
        await recoverable.ApplyAsync(Rotate(recoverable.Session.Snapshot(), 0), CancellationToken.None);
        Assert.True((await recoverable.MarkCleanAsync(CancellationToken.None)).IsSuccess);
        // This undo steps back past the point marked clean. Restoring must still replay it, giving
        // back the unrotated page order taken before the edit.
        Assert.True((await recoverable.UndoAsync(CancellationToken.None)).IsSuccess);

        var restored = (await service.RestoreAsync(CancellationToken.None)).Value;
        Assert.Equal(0, restored.IgnoredEntries);
        Assert.Equal(original, Assert.Single(restored.Sessions).Session.Snapshot().Current.Pages.ToArray());
    }

    [Fact]
    public async Task Cleanup_deletes_clean_and_expired_sessions()
    {
        using var dir = new TempDir();
        var (recoverable, store, _) = await Start(dir);
        Assert.True((await recoverable.MarkCleanAsync(CancellationToken.None)).IsSuccess);
        // A session marked clean has nothing to recover, so discovery finds no sessions.
        Assert.Empty((await store.DiscoverAsync(CancellationToken.None)).Value);
        // The next edit starts a new journal from the current state.
        await recoverable.ApplyAsync(Rotate(recoverable.Session.Snapshot(), 0), CancellationToken.None);
        // The new journal holds only the one rotate.
        Assert.Single((await store.ReadAsync(recoverable.Session.Snapshot().RecoveryIdentity, CancellationToken.None)).Value);

        // With a seven-day limit the fresh journal is kept. A negative limit makes even this fresh
        // journal count as expired, so it is deleted.
        Assert.Equal(0, (await store.DeleteExpiredAsync(TimeSpan.FromDays(7), CancellationToken.None)).Value);
        Assert.Equal(1, (await store.DeleteExpiredAsync(TimeSpan.FromDays(-1), CancellationToken.None)).Value);
        Assert.Empty((await store.DiscoverAsync(CancellationToken.None)).Value);
    }

    /// <summary>
    /// Passes data through on Protect but fails every Unprotect with RecoveryCorrupt, so nothing it
    /// is asked to decode can be restored.
    /// </summary>
    private sealed class RejectingProtector : ILocalDataProtector
    {
        public Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> p, ReadOnlySpan<byte> e) => Outcome<byte[], AppError>.Success(p.ToArray());
        public Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> p, ReadOnlySpan<byte> e) => Outcome<byte[], AppError>.Failure(new(AppErrorCode.RecoveryCorrupt, "x", "key"));
    }
}
