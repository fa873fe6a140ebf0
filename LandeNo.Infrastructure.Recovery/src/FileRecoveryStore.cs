/*
 * Keeps crash-recovery sessions on disk, one directory per recovery id under the root, each
 * holding a manifest.json and an append-only operations.jsonl journal. BeginAsync must create the
 * manifest before AppendAsync accepts records. Each append is flushed to disk and then refreshes
 * the manifest's UpdatedAt. ReadAsync replays the journal only if every line decodes, sequences
 * run 0, 1, 2… and each digest matches. DiscoverAsync lists valid sessions newest first, and
 * DeleteExpiredAsync removes those not updated within the retention window. Most failures come
 * back as Outcome failures rather than exceptions.
 */
using System.Text;
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Infrastructure.Recovery;

public sealed class FileRecoveryStore(string rootDirectory, TimeProvider? timeProvider = null) : IRecoveryStore
{
    private readonly string _rootDirectory = rootDirectory;
    /// <summary>
    /// The clock stamps UpdatedAt on appends and sets the expiry cutoff; without an injected
    /// provider the system clock is used.
    /// </summary>
    private readonly TimeProvider _clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Disallow makes deserialization throw on any JSON property the target type lacks, so such a
    /// manifest is skipped by DiscoverAsync and such a journal line fails ReadAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    public async Task<Outcome<Unit, AppError>> BeginAsync(RecoveryManifest manifest, CancellationToken cancellationToken)
    {
        // Version 2 is the only schema DiscoverAsync accepts, so a manifest that passes here can
        // later be discovered.
        if (manifest.SchemaVersion != 2 || string.IsNullOrWhiteSpace(manifest.SourcePathHash) || string.IsNullOrWhiteSpace(manifest.ProtectedInitialStateBase64)) return Fail(AppErrorCode.ContractValidation, "Recovery manifest is invalid.");
        try
        {
            // CreateDirectory does not fail if the directory exists, so a repeated begin for the
            // same id overwrites the manifest and leaves any existing journal in place.
            string directory = DirectoryFor(manifest.RecoveryId); Directory.CreateDirectory(directory); await WriteManifestAsync(directory, manifest, cancellationToken).ConfigureAwait(false); return Outcome<Unit, AppError>.Success(Unit.Value);
        }
        catch { return Fail(AppErrorCode.FileSystem, "Recovery state could not be initialized."); }
    }
    public async Task<Outcome<Unit, AppError>> AppendAsync(RecoveryIdentity id, RecoveryRecord record, CancellationToken cancellationToken)
    {
        // Hash returns uppercase hex, hence the case-insensitive compare. Sequence is not checked
        // against the journal here, so callers must append 0, 1, 2… without gaps or repeats or
        // ReadAsync will reject the whole journal.
        if (record.Sequence < 0 || string.IsNullOrWhiteSpace(record.OperationKind) || record.OperationKind.Length > 128 || record.PayloadSha256.Length != 64 || !StringComparer.OrdinalIgnoreCase.Equals(record.PayloadSha256, Hash(record.Payload))) return Fail(AppErrorCode.ContractValidation, "Recovery record is invalid.");
        try
        {
            // Cancellation thrown here falls into the outer catch and is reported as a FileSystem
            // failure.
            string directory = DirectoryFor(id); if (!File.Exists(Path.Combine(directory, "manifest.json"))) return Fail(AppErrorCode.RecoveryRequired, "Recovery session does not exist."); cancellationToken.ThrowIfCancellationRequested();
            // The payload is stored in the serializer's own form with its digest taken over that
            // form, so a payload written with other spacing or escapes still rehashes on read.
            JsonElement stored = JsonSerializer.SerializeToElement(record.Payload, Json);
            // The trailing newline ends the record, so ReadAllLinesAsync yields exactly one record
            // per line.
            byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record with { Payload = stored, PayloadSha256 = Hash(stored) }, Json) + Environment.NewLine);
            await using FileStream stream = new(Path.Combine(directory, "operations.jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            // WriteThrough and Flush(true) push the line to disk before the manifest is touched.
            // CancellationToken.None keeps a started write from being abandoned halfway.
            await stream.WriteAsync(data, CancellationToken.None).ConfigureAwait(false); stream.Flush(true);
            // Refreshing UpdatedAt is best effort, and any failure is swallowed so the append
            // still succeeds. A stale timestamp then affects discovery order and expiry.
            try { string manifestJson = await File.ReadAllTextAsync(Path.Combine(directory, "manifest.json"), CancellationToken.None).ConfigureAwait(false); RecoveryManifest manifest = JsonSerializer.Deserialize<RecoveryManifest>(manifestJson, Json) ?? throw new JsonException(); await WriteManifestAsync(directory, manifest with { UpdatedAt = _clock.GetUtcNow() }, CancellationToken.None).ConfigureAwait(false); } catch { }
            return Outcome<Unit, AppError>.Success(Unit.Value);
        }
        catch { return Fail(AppErrorCode.FileSystem, "Recovery record could not be written."); }
    }
    public async Task<Outcome<IReadOnlyList<RecoverableSession>, AppError>> DiscoverAsync(CancellationToken cancellationToken)
    {
        // A missing root means no sessions, not an error.
        List<RecoverableSession> found = []; if (!Directory.Exists(_rootDirectory)) return Outcome<IReadOnlyList<RecoverableSession>, AppError>.Success(found);
        foreach (string directory in Directory.EnumerateDirectories(_rootDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string json = await File.ReadAllTextAsync(Path.Combine(directory, "manifest.json"), cancellationToken).ConfigureAwait(false);
                RecoveryManifest? manifest = JsonSerializer.Deserialize<RecoveryManifest>(json, Json);
                // The folder name must equal the id in 32-hex "N" form, ignoring case, so a
                // manifest in the wrong folder is ignored. Unreadable manifests are skipped by the
                // empty catch.
                if (manifest is { SchemaVersion: 2 } && StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileName(directory), manifest.RecoveryId.Value.ToString("N"))) found.Add(new(manifest, directory));
            }
            catch { }
        }
        return Outcome<IReadOnlyList<RecoverableSession>, AppError>.Success(found.OrderByDescending(x => x.Manifest.UpdatedAt).ToArray());
    }
    public Task<Outcome<Unit, AppError>> DeleteAsync(RecoveryIdentity id, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An absent directory counts as success, so repeated deletes are harmless.
        try { string directory = DirectoryFor(id); if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); return Task.FromResult(Outcome<Unit, AppError>.Success(Unit.Value)); }
        catch { return Task.FromResult(Fail(AppErrorCode.FileSystem, "Recovery data could not be removed.")); }
    }
    public async Task<Outcome<IReadOnlyList<RecoveryRecord>, AppError>> ReadAsync(RecoveryIdentity id, CancellationToken cancellationToken)
    {
        try
        {
            string path = Path.Combine(DirectoryFor(id), "operations.jsonl");
            // A session begun but never appended to has no journal and replays as empty.
            if (!File.Exists(path)) return Outcome<IReadOnlyList<RecoveryRecord>, AppError>.Success([]);
            List<RecoveryRecord> records = [];
            long expected = 0;
            foreach (string line in await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false))
            {
                RecoveryRecord record = JsonSerializer.Deserialize<RecoveryRecord>(line, Json) ?? throw new JsonException();
                // Example: sequences 0, 1, 3 fail on the third line, where 2 is expected. A partly
                // written last line throws in Deserialize, and the whole read then fails in the
                // catch rather than being truncated.
                if (record.Sequence != expected++ || record.PayloadSha256.Length != 64 || !StringComparer.OrdinalIgnoreCase.Equals(record.PayloadSha256, Hash(record.Payload))) return Outcome<IReadOnlyList<RecoveryRecord>, AppError>.Failure(new(AppErrorCode.RecoveryRequired, Guid.NewGuid().ToString("N"), "Recovery journal failed integrity validation."));
                records.Add(record);
            }
            return Outcome<IReadOnlyList<RecoveryRecord>, AppError>.Success(records);
        }
        catch { return Outcome<IReadOnlyList<RecoveryRecord>, AppError>.Failure(new(AppErrorCode.RecoveryRequired, Guid.NewGuid().ToString("N"), "Recovery journal could not be read safely.")); }
    }
    public async Task<Outcome<int, AppError>> DeleteExpiredAsync(TimeSpan retention, CancellationToken cancellationToken)
    {
        var sessions = await DiscoverAsync(cancellationToken).ConfigureAwait(false); if (!sessions.IsSuccess) return Outcome<int, AppError>.Failure(sessions.Error);
        // With a 7-day retention, the cutoff is now minus 7 days. The returned count includes only
        // deletions that succeeded; failed ones are passed over.
        int deleted = 0; DateTimeOffset cutoff = _clock.GetUtcNow() - retention;
        foreach (var session in sessions.Value.Where(x => x.Manifest.UpdatedAt < cutoff)) if ((await DeleteAsync(session.Manifest.RecoveryId, cancellationToken).ConfigureAwait(false)).IsSuccess) deleted++;
        return Outcome<int, AppError>.Success(deleted);
    }
    private string DirectoryFor(RecoveryIdentity id) => Path.Combine(_rootDirectory, id.Value.ToString("N"));
    private static async Task WriteManifestAsync(string directory, RecoveryManifest manifest, CancellationToken cancellationToken)
    {
        // The unique temp name stops concurrent writers from sharing a file. Moving it over
        // manifest.json lets readers see the old or the new manifest, never a half-written one.
        string temp = Path.Combine(directory, $"manifest.{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(manifest, Json), cancellationToken).ConfigureAwait(false);
        File.Move(temp, Path.Combine(directory, "manifest.json"), overwrite: true);
    }
    /// <summary>
    /// The digest is taken over the element's raw text as uppercase hex, always 64 characters. It
    /// is public so callers can fill PayloadSha256 the same way.
    /// </summary>
    public static string Hash(JsonElement payload) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload.GetRawText())));
    /// <summary>
    /// Every failure gets a new GUID in "N" form alongside its code and message.
    /// </summary>
    private static Outcome<Unit, AppError> Fail(AppErrorCode code, string message) => Outcome<Unit, AppError>.Failure(new(code, Guid.NewGuid().ToString("N"), message));
}
