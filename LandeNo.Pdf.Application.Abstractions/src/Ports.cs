/*
 * Declares the error codes, data records and service ports that the application layer uses for
 * logging, local data protection, recovery journalling, output validation, atomic file commits and
 * password prompts. Most operations report failure as an Outcome holding an AppError instead of
 * throwing. A save passes a staging file through IOutputValidationService to get a
 * ValidatedStagingFile, then gives that to IAtomicFileCommitter, which returns a CommitReceipt.
 */
namespace LandeNo.Pdf.Application.Abstractions;

using LandeNo.Pdf.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The main members take implicit values counting up from zero, so inserting one in the middle
/// renumbers every member after it. Aliases share their target's value, so they compare equal to it
/// and ToString may print either name.
/// </summary>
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
    ConfigurationInvalid,
    ConfirmationRequired,
    RecoveryRequired,
    DestinationUnavailable,
    StorageUnavailable,
    SaveInterruptedOriginalUnchanged,

    // Other names the callers use for the members above.
    InvalidInput = InvalidRequest,
    /// <summary>
    /// An implicit member placed after an alias takes the alias's value plus one and would clash
    /// with the next main member. New distinct codes belong before this block or need explicit
    /// values.
    /// </summary>
    ValidationFailed = InvalidRequest,
    ContractValidation = InvalidRequest,
    DestinationMissing = FileNotFound,
    InputUnavailable = FileNotFound,
    FileLocked = FileInUse,
    AccessDenied = ReadOnlyDestination,
    PermissionDenied = ReadOnlyDestination,
    PageStructureChanged = ExternalFileChanged,
    InvalidPassword = PasswordIncorrect,
    IncorrectOrShiftedPassword = PasswordIncorrect,
    UnsupportedSaveFeature = UnsupportedPdfFeature,
    NotPdf = CorruptPdf,
    ResourceLimitExceeded = ResourceBudgetExceeded,
    WorkBudgetExceeded = ResourceBudgetExceeded,
    VerificationFailed = SaveValidationFailed,
    OutputValidationFailed = SaveValidationFailed,
    CommitFailed = SaveCommitStateUncertain,
    AtomicCapabilityUnavailable = AtomicCommitUnavailable,
    AtomicOverwriteUnsupported = AtomicCommitUnavailable,
    RecoveryFailed = RecoveryCorrupt,
    Cancelled = UserCancelled,
    OperationCanceled = UserCancelled,
    InternalError = Unexpected,
    Unknown = Unexpected,
    UnknownFailure = Unexpected,
    FileSystem = StorageUnavailable,
    PersistenceFailure = StorageUnavailable,
    SafeSaveFailed = SaveInterruptedOriginalUnchanged,
}

/// <summary>
/// The levels run from strongest to weakest guarantee, with Unsupported last. Both aliases have the
/// same value as StrongAtomicReplace.
/// </summary>
public enum AtomicityLevel
{
    StrongAtomicReplace,
    SameVolumeCreateOnly,
    BestEffortCopyOnly,
    Unsupported,
    Atomic = StrongAtomicReplace,
    SameVolumeAtomic = StrongAtomicReplace,
}

/// <summary>
/// A failure fit to show: CorrelationId joins it to the log, UserMessage carries no file content.
/// </summary>
public sealed record AppError(AppErrorCode Code, string CorrelationId, string UserMessage);

/// <summary>
/// InspectCapabilities returns this for a target path, so callers can choose a commit strategy
/// before they stage anything.
/// </summary>
public sealed record AtomicReplaceCapabilities(AtomicityLevel Level);

/// <summary>
/// A staged output that passed validation, with the length and SHA-256 (hex) it was checked at.
/// </summary>
public sealed record ValidatedStagingFile(string StagingPath, long Length, string Sha256);

/// <summary>
/// Carries the length and hash of the committed file, so they can be compared with the
/// ValidatedStagingFile that went in.
/// </summary>
public sealed record CommitReceipt(string TargetPath, long Length, string Sha256, DateTimeOffset CommittedAt);

/// <summary>
/// The properties dictionaries are meant for values that may be logged. The Error method also
/// records the AppErrorCode.
/// </summary>
public interface IAppLogger
{
    void Info(string eventName, string correlationId, IReadOnlyDictionary<string, object?> safeProperties);
    void Error(string eventName, string correlationId, AppErrorCode code, IReadOnlyDictionary<string, object?> safeProperties);
}

/// <summary>
/// Protect and Unprotect must be given the same entropy bytes, or the data cannot be unprotected.
/// </summary>
public interface ILocalDataProtector
{
    Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy);
    Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> protectedData, ReadOnlySpan<byte> entropy);
}

/// <summary>
/// Recovery sessions start with BeginAsync from a manifest, grow with AppendAsync under their
/// RecoveryIdentity, and are found again with DiscoverAsync. DeleteExpiredAsync returns a count in
/// its Outcome, judged by the retention span.
/// </summary>
public interface IRecoveryStore
{
    Task<Outcome<Unit, AppError>> BeginAsync(RecoveryManifest manifest, CancellationToken cancellationToken);
    Task<Outcome<Unit, AppError>> AppendAsync(RecoveryIdentity id, RecoveryRecord record, CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<RecoverableSession>, AppError>> DiscoverAsync(CancellationToken cancellationToken);
    Task<Outcome<IReadOnlyList<RecoveryRecord>, AppError>> ReadAsync(RecoveryIdentity id, CancellationToken cancellationToken);
    Task<Outcome<Unit, AppError>> DeleteAsync(RecoveryIdentity id, CancellationToken cancellationToken);
    Task<Outcome<int, AppError>> DeleteExpiredAsync(TimeSpan retention, CancellationToken cancellationToken);
}

/// <summary>
/// CommitNewAsync is for a target that does not exist yet. ReplaceExistingAsync also takes a backup
/// path for the file being overwritten.
/// </summary>
public interface IAtomicFileCommitter
{
    AtomicReplaceCapabilities InspectCapabilities(string targetPath);
    Task<Outcome<CommitReceipt, AppError>> CommitNewAsync(ValidatedStagingFile staging, string targetPath, CancellationToken cancellationToken);
    Task<Outcome<CommitReceipt, AppError>> ReplaceExistingAsync(ValidatedStagingFile staging, string targetPath, string backupPath, CancellationToken cancellationToken);
}

/// <summary>
/// The password is optional, for encrypted output. The expected page count is passed along with the
/// staging path to the check.
/// </summary>
public interface IOutputValidationService
{
    Task<Outcome<ValidatedStagingFile, AppError>> ValidateAsync(string stagingPath, ReadOnlyMemory<byte>? passwordUtf8, int expectedPageCount, CancellationToken cancellationToken);
}

/// <summary>UI must marshal password input directly to a secure buffer. Never pass it through command logs/history/telemetry.</summary>
public interface IPasswordPrompt
{
    /// <summary>
    /// The caller owns the returned response and should dispose it to wipe the password buffer.
    /// </summary>
    PasswordPromptResponse Prompt(PasswordPromptRequest request);
}
