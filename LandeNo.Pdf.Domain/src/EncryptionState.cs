/*
 * Encryption status of a document and whether a password opened it.
 */
namespace LandeNo.Pdf.Domain;

public enum EncryptionState
{
    Unknown,
    None,
    PasswordRequired,
    OpenedWithPassword,
}
