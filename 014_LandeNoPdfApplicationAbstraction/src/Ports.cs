namespace LandeNo.Pdf.Application.Abstractions;

using LandeNo.Pdf.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public enum AppErrorCode
{
    InvalidRequest,
    RevisionConflict,
    FileNotFound,
    FileInUse,
    ReadOnlyDestination,
    DiskSpaceInsufficient,
    ExternalFileChanged,
    PasswordRequired,
    PasswordIncorrect,
    UnsupportedPdfFeature,
    CorruptPdf,
    ResourceBudgetExceeded,
    EngineCrashed,
    SaveValidationFailed,
    SaveCommitStateUncertain,
    AtomicCommitUnavailable,
    RecoveryCorrupt,
    TrustSignatureInvalid,
    TrustRoleMismatch,
    TrustRollbackDetected,
    UpdateIncompatibleOs,
    UserCancelled,
    Unexpected,
}

/// <summary>
/// Strength of replace the committer can offer for a target; see InspectCapabilities.
/// </summary>
public enum AtomicityLevel
{
    StrongAtomicReplace,
    SameVolumeCreateOnly,
    BestEffortCopyOnly,
    Unsupported,
}

public interface IAppLogger
{
    /// <summary>
    /// Properties must already be safe to log; the logger receives them as given.
    /// </summary>
    void Info(string eventName, string correlationId, IReadOnlyDictionary<string, object?> safeProperties);
    void Error(string eventName, string correlationId, AppErrorCode code, IReadOnlyDictionary<string, object?> safeProperties);
}

public interface ILocalDataProtector
{
    /// <summary>
    /// Entropy must be the same on Unprotect as on Protect for the data to come back.
    /// </summary>
    Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy);
    Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> protectedData, ReadOnlySpan<byte> entropy);
}

public interface IRecoveryStore
{
    Task<Outcome<Unit, AppError>> BeginAsync(RecoveryManifest manifest, CancellationToken cancellationToken);
    Task<Outcome<Unit, AppError>> AppendAsync(RecoveryIdentity id, RecoveryRecord record, CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<RecoverableSession>, AppError>> DiscoverAsync(CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<RecoveryRecord>, AppError>> ReadAsync(RecoveryIdentity id, CancellationToken cancellationToken);
    Task<Outcome<Unit, AppError>> DeleteAsync(RecoveryIdentity id, CancellationToken cancellationToken);
    /// <summary>
    /// Returns how many expired sessions were removed.
    /// </summary>
    Task<Outcome<int, AppError>> DeleteExpiredAsync(TimeSpan retention, CancellationToken cancellationToken);
}

public interface IAtomicFileCommitter
{
    AtomicReplaceCapabilities InspectCapabilities(string targetPath);
    Task<Outcome<CommitReceipt, AppError>> CommitNewAsync(ValidatedStagingFile staging, string targetPath, CancellationToken cancellationToken);
    /// <summary>
    /// The backup path lets the existing file be kept while it is replaced.
    /// </summary>
    Task<Outcome<CommitReceipt, AppError>> ReplaceExistingAsync(ValidatedStagingFile staging, string targetPath, string backupPath, CancellationToken cancellationToken);
}

public interface IOutputValidationService
{
    /// <summary>
    /// Null password means the staged file is opened without one; expectedPageCount is checked
    /// against the output.
    /// </summary>
    Task<Outcome<ValidatedStagingFile, AppError>> ValidateAsync(string stagingPath, ReadOnlyMemory<byte>? passwordUtf8, int expectedPageCount, CancellationToken cancellationToken);
}

/// <summary>UI must marshal password input directly to a secure buffer. Never pass it through command logs/history/telemetry.</summary>
public interface IPasswordPrompt
{
    /// <summary>
    /// Caller owns the returned response and must dispose it to wipe the password.
    /// </summary>
    PasswordPromptResponse Prompt(PasswordPromptRequest request);
}
