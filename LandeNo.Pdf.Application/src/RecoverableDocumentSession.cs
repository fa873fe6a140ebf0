/*
 * Keeps a recovery journal in step with a DocumentSession and serializes every public call through
 * one semaphore. RecordAsync is the shared path. When no journal is active, it encrypts a JSON
 * snapshot of the current state, builds a manifest from it and begins a journal in the store.
 * Then, if an action is given, it encrypts the action, wraps and hashes the payload and appends it
 * under the next sequence number. Apply, undo and redo change the session only after that path
 * succeeds. MarkCleanAsync deletes the journal and marks it inactive, so the next change starts a
 * new journal from sequence zero.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

/// <summary>
/// Wraps a DocumentSession so every apply, undo and redo is appended to the recovery journal before
/// it changes the in-memory state (an undo or redo that starts a new journal goes into its snapshot
/// instead); a failed append leaves the session untouched.
/// </summary>
public sealed class RecoverableDocumentSession
{
    private readonly IRecoveryStore _store;
    private readonly ILocalDataProtector _protector;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Allows one operation at a time, so journal order matches the order in which changes reach
    /// the session.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private RecoveryManifest _manifest;
    private long _nextSequence;
    /// <summary>
    /// A new instance assumes its journal already exists; only a successful delete in
    /// MarkCleanAsync clears this.
    /// </summary>
    private bool _active = true;

    internal RecoverableDocumentSession(DocumentState initialState, IRecoveryStore store, ILocalDataProtector protector, RecoveryManifest manifest, long nextSequence, TimeProvider clock)
        : this(new DocumentSession(initialState), store, protector, manifest, nextSequence, clock) { }

    internal RecoverableDocumentSession(DocumentSession session, IRecoveryStore store, ILocalDataProtector protector, RecoveryManifest manifest, long nextSequence, TimeProvider clock)
    {
        Session = session;
        _store = store;
        _protector = protector;
        _manifest = manifest;
        _nextSequence = nextSequence;
        _clock = clock;
    }

    public DocumentSession Session { get; }

    public async Task<Outcome<DocumentState, AppError>> ApplyAsync(DocumentOperation operation, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The result is discarded; running the operation against the current state first means
            // anything it throws surfaces before a record is written.
            new DocumentOperationReducer().Apply(Session.Snapshot().Current, operation);
            var recorded = await RecordAsync(new RecoveryLifecycleService.ActionDto("apply", RecoveryLifecycleService.OperationDto.From(operation)), cancellationToken).ConfigureAwait(false);
            return recorded.IsSuccess
                ? Outcome<DocumentState, AppError>.Success(Session.Apply(operation))
                : Outcome<DocumentState, AppError>.Failure(recorded.Error!);
        }
        finally { _gate.Release(); }
    }

    public Task<Outcome<DocumentState, AppError>> UndoAsync(CancellationToken cancellationToken) => RecordHistoryAsync("undo", true, cancellationToken);

    public Task<Outcome<DocumentState, AppError>> RedoAsync(CancellationToken cancellationToken) => RecordHistoryAsync("redo", false, cancellationToken);

    public async Task<Outcome<Unit, AppError>> MarkCleanAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Deletes the journal for the session's recovery identity; on failure the journal
            // stays active and sequence numbers carry on.
            var result = await _store.DeleteAsync(Session.Snapshot().RecoveryIdentity, cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                _active = false;
                // The next journal numbers its records from zero again.
                _nextSequence = 0;
            }
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<Outcome<DocumentState, AppError>> RecordHistoryAsync(string kind, bool undo, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked before anything is journaled, so a step with nothing to undo or redo writes
            // no record.
            if (undo ? !Session.CanUndo : !Session.CanRedo)
            {
                // The second AppError value is a fresh GUID written as 32 digits without hyphens.
                return Outcome<DocumentState, AppError>.Failure(new AppError(AppErrorCode.ConfigurationInvalid, Guid.NewGuid().ToString("N"), undo ? "No operation to undo." : "No operation to redo."));
            }
            if (!_active)
            {
                // A new journal's snapshot holds no history to undo or redo against, so it is taken
                // after the step and the step itself is not journaled; a failed start steps back.
                var stepped = undo ? Session.Undo() : Session.Redo();
                var started = await RecordAsync(null, cancellationToken).ConfigureAwait(false);
                if (started.IsSuccess) return Outcome<DocumentState, AppError>.Success(stepped);
                // Reverses the step so the session matches its state before the call, since no
                // journal captured the step.
                if (undo) Session.Redo(); else Session.Undo();
                return Outcome<DocumentState, AppError>.Failure(started.Error!);
            }
            // Undo and redo records carry only their kind and no operation payload.
            var action = new RecoveryLifecycleService.ActionDto(kind, null);
            var recorded = await RecordAsync(action, cancellationToken).ConfigureAwait(false);
            return recorded.IsSuccess
                ? Outcome<DocumentState, AppError>.Success(undo ? Session.Undo() : Session.Redo())
                : Outcome<DocumentState, AppError>.Failure(recorded.Error!);
        }
        finally { _gate.Release(); }
    }

    private async Task<Outcome<Unit, AppError>> RecordAsync(RecoveryLifecycleService.ActionDto? action, CancellationToken cancellationToken)
    {
        if (!_active)
        {
            // The snapshot is the state before the pending action, or, for an undo or redo that
            // starts a journal, the state after the step.
            var snapshot = ProtectCurrent();
            if (!snapshot.IsSuccess) return Outcome<Unit, AppError>.Failure(snapshot.Error!);
            var current = Session.Snapshot();
            // The manifest is replaced even if BeginAsync then fails; _active stays false, so the
            // next call rebuilds it from the state at that time.
            _manifest = new RecoveryManifest(2, current.RecoveryIdentity, current.Id, SourceHash(current), current.Current.Revision, _clock.GetUtcNow(), snapshot.Value!);
            var started = await _store.BeginAsync(_manifest, cancellationToken).ConfigureAwait(false);
            if (!started.IsSuccess) return started;
            _active = true;
        }
        if (action is null) return Outcome<Unit, AppError>.Success(Unit.Value);
        var protectedAction = RecoveryLifecycleService.ProtectAction(action, _protector);
        if (!protectedAction.IsSuccess) return Outcome<Unit, AppError>.Failure(protectedAction.Error!);
        // The hash covers the same wrapped element that is stored, an object whose only property
        // is protectedEvent.
        var payload = JsonSerializer.SerializeToElement(new { protectedEvent = protectedAction.Value });
        var record = new RecoveryRecord(_nextSequence, action.Kind, payload, RecoveryLifecycleService.PayloadHash(payload), _clock.GetUtcNow());
        var appended = await _store.AppendAsync(Session.Snapshot().RecoveryIdentity, record, cancellationToken).ConfigureAwait(false);
        // A failed append keeps the number, so the next attempt reuses it and the sequence numbers
        // have no gaps.
        if (appended.IsSuccess) _nextSequence++;
        return appended;
    }

    private Outcome<string, AppError> ProtectCurrent()
    {
        // The plaintext JSON sits only in this array, which is zeroed once protection returns or
        // throws.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(RecoveryLifecycleService.StateDto.From(Session.Snapshot()));
        try
        {
            var protectedBytes = _protector.Protect(bytes, "landeno.pdfmaster.recovery.v2"u8);
            return protectedBytes.IsSuccess ? Outcome<string, AppError>.Success(Convert.ToBase64String(protectedBytes.Value!)) : Outcome<string, AppError>.Failure(protectedBytes.Error!);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static string SourceHash(DocumentState state)
    {
        // Full paths are sorted case-insensitively and joined with newlines before hashing, so
        // source order does not matter: C:\b.pdf and C:\a.pdf both hash as "C:\a.pdf\nC:\b.pdf",
        // giving uppercase hex.
        var paths = state.Current.Sources.Values.Select(x => Path.GetFullPath(x.Source.LocalPath)).Order(StringComparer.OrdinalIgnoreCase);
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', paths))));
    }
}
