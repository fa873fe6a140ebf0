/*
 * Error codes for engine calls: distinct failure kinds come first, then alias names that reuse
 * those values.
 */
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

/// <summary>
/// Members before the aliases take implicit values 0 to 16 in order, so inserting one shifts every
/// later value. An alias shares its target's number, so a switch cannot list both as separate
/// cases.
/// </summary>
public enum EngineErrorCode
{
    InvalidRequest,
    FileNotFound,
    PasswordRequired,
    PasswordIncorrect,
    CorruptPdf,
    UnsupportedFeature,
    ResourceBudgetExceeded,
    Cancelled,
    Timeout,
    WorkerCrashed,
    MalformedResponse,
    ProtocolMismatch,
    OutputValidationFailed,
    Unexpected,
    MemoryLimitExceeded,
    EngineUnavailable,
    PageIndexDrifted,

    // Other names the back ends and callers use for the members above.
    WrongPassword = PasswordIncorrect,
    InvalidPassword = PasswordIncorrect,
    PasswordMismatch = PasswordIncorrect,
    NotPdf = CorruptPdf,
    UnsupportedOrUnsafeFeature = UnsupportedFeature,
    ResourceLimitExceeded = ResourceBudgetExceeded,
    WorkBudgetExceeded = ResourceBudgetExceeded,
    DeadlineExceeded = Timeout,
    /// <summary>
    /// A member added below would take InternalFailure plus one, which is 14, the same value as
    /// MemoryLimitExceeded.
    /// </summary>
    InternalFailure = Unexpected,
}
