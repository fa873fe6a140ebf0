/*
 * Lifecycle states of an open document; Editing shares Ready's value.
 */
namespace LandeNo.Pdf.Domain;

public enum DocumentLifecycle
{
    Opening,
    PasswordRequired,
    Ready,
    Editing = Ready,
    Saving,
    ExternalConflict,
    Faulted,
    Closing,
    SourceIntegrityFailure,
}
