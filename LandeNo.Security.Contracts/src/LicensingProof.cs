using System.Text;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Byte-stable challenge proof: the versioned label and the proof values joined by a newline
/// and encoded as UTF-8.
/// </summary>
public static class LicensingProof
{
    /// <summary>
    /// Field order and the newline delimiter are fixed; changing either changes every proof byte. A
    /// value containing a newline can shift fields, so inputs are expected newline-free.
    /// </summary>
    public static byte[] CanonicalBytes(string challengeId, string nonce, string productId, string productScopedSubject)
    {
        Encoding encoding = Encoding.UTF8;
        const char delimiter = '\n';
        return encoding.GetBytes(string.Join(delimiter, [
            "landeno-license-proof-v1",
            challengeId,
            nonce,
            productId,
            productScopedSubject
        ]));
    }
}
