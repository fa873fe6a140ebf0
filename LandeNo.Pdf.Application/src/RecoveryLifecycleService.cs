/*
 * Saves and restores crash-recovery state for document editing sessions. StartAsync turns the
 * initial DocumentState into a JSON DTO, encrypts it through the local data protector, and stores
 * it in a manifest that also records a hash of the source file paths. RestoreAsync reads each
 * discovered manifest back, checks it against the decoded state, and replays the stored action
 * records on a fresh DocumentSession. ProtectAction and Unprotect share the same serializer
 * options and entropy, so action records written through ProtectAction can be read back here. A
 * candidate that fails any step is counted as ignored, and the other candidates are still
 * restored.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Application;

public sealed class RecoveryLifecycleService
{
    /// <summary>
    /// Passed as entropy to every protect and unprotect call in this class, for both state and
    /// action payloads.
    /// </summary>
    private static readonly byte[] Entropy = "landeno.pdfmaster.recovery.v2"u8.ToArray();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Disallow makes
    /// deserialization throw on any JSON property a DTO lacks, and Unprotect turns that into a
    /// failure.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly IRecoveryStore _store;
    private readonly ILocalDataProtector _protector;
    /// <summary>
    /// Falls back to the system clock. It stamps the manifest's creation time and is passed on to
    /// each session.
    /// </summary>
    private readonly TimeProvider _clock;

    public RecoveryLifecycleService(IRecoveryStore store, ILocalDataProtector protector, TimeProvider? timeProvider = null)
    { _store = store; _protector = protector; _clock = timeProvider ?? TimeProvider.System; }

    /// <summary>
    /// If encryption fails, the store is never called. A successful session starts with a record
    /// count of 0 because no actions exist yet.
    /// </summary>
    public async Task<Outcome<RecoverableDocumentSession, AppError>> StartAsync(DocumentState initialState, CancellationToken cancellationToken)
    {
        var state = Protect(StateDto.From(initialState));
        if (!state.IsSuccess) return Outcome<RecoverableDocumentSession, AppError>.Failure(state.Error!);
        var manifest = new RecoveryManifest(2, initialState.RecoveryIdentity, initialState.Id, SourceHash(initialState), initialState.Current.Revision, _clock.GetUtcNow(), state.Value!);
        var begin = await _store.BeginAsync(manifest, cancellationToken).ConfigureAwait(false);
        return begin.IsSuccess ? Outcome<RecoverableDocumentSession, AppError>.Success(new RecoverableDocumentSession(initialState, _store, _protector, manifest, 0, _clock)) : Outcome<RecoverableDocumentSession, AppError>.Failure(begin.Error!);
    }

    /// <summary>
    /// Only a failed discovery fails the whole call. Each candidate is checked on its own, and any
    /// exception inside the loop counts it as ignored.
    /// </summary>
    public async Task<Outcome<RecoveryRestoreResult, AppError>> RestoreAsync(CancellationToken cancellationToken)
    {
        var discovered = await _store.DiscoverAsync(cancellationToken).ConfigureAwait(false);
        if (!discovered.IsSuccess) return Outcome<RecoveryRestoreResult, AppError>.Failure(discovered.Error!);
        var restored = new List<RecoverableDocumentSession>();
        var ignored = 0;
        foreach (var candidate in discovered.Value!)
        {
            try
            {
                var initialDto = Unprotect<StateDto>(candidate.Manifest.ProtectedInitialStateBase64);
                if (!initialDto.IsSuccess) { ignored++; continue; }
                var initial = initialDto.Value!.ToDomain();
                // The decoded state must match the manifest's document id, its recovery id and its
                // source-path hash. The hex hashes are compared case-insensitively.
                if (initial.Id != candidate.Manifest.DocumentId || initial.RecoveryIdentity != candidate.Manifest.RecoveryId || !StringComparer.OrdinalIgnoreCase.Equals(SourceHash(initial), candidate.Manifest.SourcePathHash)) { ignored++; continue; }
                var records = await _store.ReadAsync(candidate.Manifest.RecoveryId, cancellationToken).ConfigureAwait(false);
                if (!records.IsSuccess) { ignored++; continue; }
                // Records are replayed in store order onto a session built from the initial state.
                // The result is the initial state plus every recorded action.
                var session = new DocumentSession(initial);
                var replayed = true;
                foreach (var record in records.Value!)
                {
                    // Each payload needs a string "protectedEvent" property. One malformed or
                    // unreplayable record discards the whole candidate, so no session is restored
                    // part-way.
                    if (!record.Payload.TryGetProperty("protectedEvent", out var encodedEvent) || encodedEvent.ValueKind != JsonValueKind.String) { replayed = false; break; }
                    var actionDto = Unprotect<ActionDto>(encodedEvent.GetString()!);
                    if (!actionDto.IsSuccess || !Replay(session, actionDto.Value!)) { replayed = false; break; }
                }
                if (!replayed) { ignored++; continue; }
                // Passes the number of stored records, where StartAsync passes 0.
                restored.Add(new RecoverableDocumentSession(session, _store, _protector, candidate.Manifest, records.Value!.Count, _clock));
            }
            catch { ignored++; }
        }
        // For example, if three candidates are found and one has a mismatched source hash, two
        // sessions are returned and one is counted as ignored.
        return Outcome<RecoveryRestoreResult, AppError>.Success(new RecoveryRestoreResult(restored, ignored));
    }

    /// <summary>
    /// Pipeline is serialize to UTF-8, protect, then Base64. The plaintext buffer is zeroed in
    /// finally, even when the protector throws. Exceptions are not caught here and reach the
    /// caller.
    /// </summary>
    private Outcome<string, AppError> Protect<T>(T value)
    {
        var utf8 = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        try { var protectedBytes = _protector.Protect(utf8, Entropy); return protectedBytes.IsSuccess ? Outcome<string, AppError>.Success(Convert.ToBase64String(protectedBytes.Value!)) : Outcome<string, AppError>.Failure(protectedBytes.Error!); }
        finally { CryptographicOperations.ZeroMemory(utf8); }
    }

    /// <summary>
    /// Bad Base64, JSON that does not fit T, and unknown properties all end in the catch as a
    /// RecoveryFailed error. A protector failure returns the protector's own error. A literal JSON
    /// null becomes the "empty" error.
    /// </summary>
    private Outcome<T, AppError> Unprotect<T>(string base64)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64);
            var unprotected = _protector.Unprotect(bytes, Entropy);
            if (!unprotected.IsSuccess) return Outcome<T, AppError>.Failure(unprotected.Error!);
            // The decrypted bytes are zeroed after deserialization, whether it succeeds or throws.
            try { var value = JsonSerializer.Deserialize<T>(unprotected.Value!, Json); return value is null ? Failure<T>("Recovery state was empty.") : Outcome<T, AppError>.Success(value); }
            finally { CryptographicOperations.ZeroMemory(unprotected.Value!); }
        }
        catch { return Failure<T>("Recovery state could not be decoded safely."); }
    }

    /// <summary>
    /// "apply" needs an operation, while "undo" and "redo" ignore it. Kind matching is
    /// case-sensitive. Unknown kinds, a missing operation and exceptions from the session all
    /// return false.
    /// </summary>
    private static bool Replay(DocumentSession session, ActionDto action)
    {
        try
        {
            var operation = action.Kind switch { "apply" => action.Operation?.ToDomain() ?? throw new JsonException(), "undo" => null, "redo" => null, _ => throw new JsonException() };
            if (action.Kind == "apply") session.Apply(operation!); else if (action.Kind == "undo") session.Undo(); else session.Redo();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the payload's raw JSON text. Any change in whitespace or property
    /// order gives a different hash.
    /// </summary>
    internal static string PayloadHash(JsonElement payload) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.GetRawText())));
    /// <summary>
    /// Full paths of all sources are sorted case-insensitively, joined with '\n' and hashed, so
    /// source order does not matter. For example, "b.pdf" and "A.pdf" both hash as "A.pdf\nb.pdf".
    /// Relative paths resolve against the current directory.
    /// </summary>
    private static string SourceHash(DocumentState state) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', state.Current.Sources.Values.Select(x => Path.GetFullPath(x.Source.LocalPath)).Order(StringComparer.OrdinalIgnoreCase)))));
    /// <summary>
    /// Each failure gets a new GUID in "N" format (32 hex digits, no hyphens).
    /// </summary>
    private static Outcome<T, AppError> Failure<T>(string message) => Outcome<T, AppError>.Failure(new AppError(AppErrorCode.RecoveryFailed, Guid.NewGuid().ToString("N"), message));
    /// <summary>
    /// A static twin of Protect that takes the protector as a parameter. It produces the strings
    /// that RestoreAsync decodes as ActionDto.
    /// </summary>
    internal static Outcome<string, AppError> ProtectAction(ActionDto action, ILocalDataProtector protector)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(action, Json);
        try { var encoded = protector.Protect(bytes, Entropy); return encoded.IsSuccess ? Outcome<string, AppError>.Success(Convert.ToBase64String(encoded.Value!)) : Outcome<string, AppError>.Failure(encoded.Error!); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// A flat, serializable copy of DocumentState. Enums are stored as names and ids as raw Guids.
    /// </summary>
    internal sealed record StateDto(Guid DocumentId, string Lifecycle, long Revision, long SavedRevision, SaveTargetDto? SaveTarget, Guid RecoveryId, SourceDto[] Sources, PageDto[] Pages)
    {
        public static StateDto From(DocumentState state) => new(state.Id.Value, state.Lifecycle.ToString(), state.Current.Revision.Value, state.SavedRevision.Value, state.SaveTarget is null ? null : new SaveTargetDto(state.SaveTarget.Path, state.SaveTarget.IsExplicitOverwrite), state.RecoveryIdentity.Value, state.Current.Sources.Values.Select(SourceDto.From).ToArray(), state.Current.Pages.Select(x => new PageDto(x.Id.Value, x.Origin.SourceId.Value, x.Origin.SourcePageIndex, x.Transform.ClockwiseQuarterTurns)).ToArray());
        public DocumentState ToDomain()
        {
            var id = new DocumentId(DocumentId);
            var sources = Sources.Select(x => x.ToDomain()).ToArray();
            var snapshot = DocumentSnapshot.Create(id, new DocumentRevision(Revision), Pages.Select(x => new PageRef(new PageId(x.PageId), new PageOrigin(new SourceAssetId(x.SourceId), x.SourcePageIndex), new PageTransform(x.QuarterTurns))), sources);
            // Parsing ignores case. IsDefined rejects numeric strings such as "42" that TryParse
            // would accept. Unknown or undefined values fall back to SourceIntegrityFailure
            // instead of throwing.
            var lifecycle = Enum.TryParse<DocumentLifecycle>(Lifecycle, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : DocumentLifecycle.SourceIntegrityFailure;
            return new DocumentState(id, lifecycle, snapshot, new DocumentRevision(SavedRevision), SaveTarget is null ? null : new SaveTarget(SaveTarget.Path, SaveTarget.ExplicitOverwrite), new RecoveryIdentity(RecoveryId));
        }
    }
    internal sealed record SaveTargetDto(string Path, bool ExplicitOverwrite);
    internal sealed record SourceDto(Guid Id, string DisplayName, string LocalPath, string FileIdentityToken, long Length, DateTimeOffset LastWriteUtc, string Sha256, int PageCount, string Encryption, string Signatures)
    {
        public static SourceDto From(SourceAsset source) => new(source.Id.Value, source.Source.DisplayName, source.Source.LocalPath, source.Source.FileIdentityToken, source.Source.Fingerprint.Length, source.Source.Fingerprint.LastWriteUtc, source.Source.Fingerprint.Sha256, source.PageCount, source.Encryption.ToString(), source.Signatures.ToString());
        /// <summary>
        /// Unlike the lifecycle, unknown encryption or signature names throw here. During restore
        /// that exception is caught by RestoreAsync, and the candidate is counted as ignored.
        /// </summary>
        public SourceAsset ToDomain() => new(new SourceAssetId(Id), new DocumentSource(DisplayName, LocalPath, FileIdentityToken, new SourceFingerprint(Length, LastWriteUtc, Sha256)), PageCount, Enum.Parse<EncryptionState>(Encryption, true), Enum.Parse<SignaturePresence>(Signatures, true));
    }
    internal sealed record PageDto(Guid PageId, Guid SourceId, int SourcePageIndex, int QuarterTurns);
    internal sealed record ActionDto(string Kind, OperationDto? Operation);
    /// <summary>
    /// One shape serves all four operation kinds. Fields a kind does not use stay null.
    /// </summary>
    internal sealed record OperationDto(string Type, Guid Id, Guid DocumentId, long BaseRevision, Guid[]? PageIds, int? TargetIndex, int? AddedQuarterTurns, SourceDto? Source, int[]? SourcePageIndices)
    {
        /// <summary>
        /// Operation types other than these four throw DomainInvariantException.
        /// </summary>
        public static OperationDto From(DocumentOperation operation) => operation switch
        {
            MovePagesOperation move => new OperationDto("move", move.Id.Value, move.DocumentId.Value, move.BaseRevision.Value, move.PageIds.Select(p => p.Value).ToArray(), move.TargetIndex, null, null, null),
            DeletePagesOperation delete => new OperationDto("delete", delete.Id.Value, delete.DocumentId.Value, delete.BaseRevision.Value, delete.PageIds.Select(p => p.Value).ToArray(), null, null, null, null),
            RotatePagesOperation rotate => new OperationDto("rotate", rotate.Id.Value, rotate.DocumentId.Value, rotate.BaseRevision.Value, rotate.PageIds.Select(p => p.Value).ToArray(), null, rotate.AddedQuarterTurns, null, null),
            InsertSourcePagesOperation insert => new OperationDto("insert", insert.Id.Value, insert.DocumentId.Value, insert.BaseRevision.Value, null, insert.TargetIndex, null, SourceDto.From(insert.Source), [.. insert.SourcePageIndices]),
            _ => throw new DomainInvariantException(DomainErrorCode.InvalidOperation)
        };
        /// <summary>
        /// A missing TargetIndex becomes -1, missing turns become 0, and missing id or index arrays
        /// become empty. "insert" without a Source and any unknown Type throw JsonException, which
        /// Replay turns into false.
        /// </summary>
        public DocumentOperation ToDomain() => Type switch
        {
            "move" => new MovePagesOperation(new OperationId(Id), new DocumentId(DocumentId), new DocumentRevision(BaseRevision), (PageIds ?? []).Select(x => new PageId(x)).ToImmutableArray(), TargetIndex ?? -1),
            "delete" => new DeletePagesOperation(new OperationId(Id), new DocumentId(DocumentId), new DocumentRevision(BaseRevision), (PageIds ?? []).Select(x => new PageId(x)).ToImmutableArray()),
            "rotate" => new RotatePagesOperation(new OperationId(Id), new DocumentId(DocumentId), new DocumentRevision(BaseRevision), (PageIds ?? []).Select(x => new PageId(x)).ToImmutableArray(), AddedQuarterTurns ?? 0),
            "insert" when Source is { } source => new InsertSourcePagesOperation(new OperationId(Id), new DocumentId(DocumentId), new DocumentRevision(BaseRevision), source.ToDomain(), (SourcePageIndices ?? []).ToImmutableArray(), TargetIndex ?? -1),
            _ => throw new JsonException()
        };
    }
}
