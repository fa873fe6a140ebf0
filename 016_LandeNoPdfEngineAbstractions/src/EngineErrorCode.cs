using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Engine.Abstractions;

/// <summary>
/// Shared failure codes for every back end; the worker and protocol codes describe the transport
/// rather than the document.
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
    Unexpected
}
