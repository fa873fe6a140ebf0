/*
 * Signature status of a document; SignaturesPresent and Signed alias Present.
 */
namespace LandeNo.Pdf.Domain;

public enum SignaturePresence
{
    Unknown,
    None,
    Present,
    SignaturesPresent = Present,
    Signed = Present
}
