using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Verification;

public sealed class Es256EnvelopeVerifier(ITrustKeyStore keys) : ISignatureEnvelopeVerifier
{
    public VerificationResult Verify(SignedEnvelope envelope, VerificationPolicy policy)
    {
        if (envelope.SchemaVersion != 1 || envelope.Payload.Length == 0 || envelope.Signature.Length == 0) return Fail(VerificationError.MalformedEnvelope);
        if (envelope.Role != policy.ExpectedRole) return Fail(VerificationError.RoleMismatch);
        if (!StringComparer.Ordinal.Equals(envelope.Algorithm, "ES256")) return Fail(VerificationError.UnsupportedAlgorithm);
        if (envelope.Sequence < policy.MinimumSequence) return Fail(VerificationError.Replay);
        // Skew widens both windows, so an envelope issued slightly in the future still passes.
        if (envelope.IssuedAt > policy.Now + policy.AllowedClockSkew) return Fail(VerificationError.NotBefore);
        if (envelope.ExpiresAt is { } expires && expires < policy.Now - policy.AllowedClockSkew) return Fail(VerificationError.Expired);
        // If two keys share an id, SingleOrDefault throws, and that exception is not caught below.
        var key = keys.GetKeys(envelope.Role).SingleOrDefault(x => StringComparer.Ordinal.Equals(x.KeyId, envelope.KeyId));
        if (key is null) return Fail(VerificationError.UnknownKey);
        if (key.Role != envelope.Role) return Fail(VerificationError.RoleMismatch);
        if (policy.Now < key.NotBefore - policy.AllowedClockSkew) return Fail(VerificationError.NotBefore);
        if (key.NotAfter is { } notAfter && policy.Now > notAfter + policy.AllowedClockSkew) return Fail(VerificationError.Expired);
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out var read);
            // Any trailing bytes after the key structure are treated as malformed, not ignored.
            if (read != key.SubjectPublicKeyInfo.Length) return Fail(VerificationError.MalformedEnvelope);
            // The signature must be a DER sequence, not raw r||s. The bytes are rebuilt here from
            // the fields, so changing the layout breaks every existing signature.
            return ecdsa.VerifyData(CanonicalBytes(envelope), envelope.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                ? new(true, null, key.KeyId)
                : Fail(VerificationError.InvalidSignature);
        }
        catch (CryptographicException)
        {
            return Fail(VerificationError.MalformedEnvelope);
        }
    }

    public static byte[] CanonicalBytes(SignedEnvelope envelope)
    {
        var role = Encoding.UTF8.GetBytes(envelope.Role.ToString());
        var keyId = Encoding.UTF8.GetBytes(envelope.KeyId);
        // ASCII is enough because only "ES256" has passed the check above.
        var algorithm = Encoding.ASCII.GetBytes(envelope.Algorithm);
        // The leading 8 covers the schema version and the role's length prefix, and the three 8s
        // are sequence, issued and expiry. Each 4 is a length prefix. Example: role "Update" (6),
        // key id "k1" (2), "ES256" (5) and a 10-byte payload give 8+6+4+2+4+5+24+4+10 = 67 bytes.
        var bytes = new byte[8 + role.Length + 4 + keyId.Length + 4 + algorithm.Length + 8 + 8 + 8 + 4 + envelope.Payload.Length];
        var offset = 0;
        WriteInt(bytes, ref offset, envelope.SchemaVersion);
        WriteBytes(bytes, ref offset, role);
        WriteBytes(bytes, ref offset, keyId);
        WriteBytes(bytes, ref offset, algorithm);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(offset), envelope.Sequence);
        offset += 8;
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(offset), envelope.IssuedAt.ToUnixTimeSeconds());
        offset += 8;
        // -1 stands for no expiry. Times are signed in whole seconds, so sub-second parts do not
        // affect the signature.
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(offset), envelope.ExpiresAt?.ToUnixTimeSeconds() ?? -1);
        offset += 8;
        WriteBytes(bytes, ref offset, envelope.Payload);
        return bytes;
    }

    private static void WriteInt(byte[] target, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(target.AsSpan(offset), value);
        offset += 4;
    }

    private static void WriteBytes(byte[] target, ref int offset, byte[] bytes)
    {
        WriteInt(target, ref offset, bytes.Length);
        bytes.CopyTo(target.AsSpan(offset));
        offset += bytes.Length;
    }

    private static VerificationResult Fail(VerificationError error) => new(false, error, null);
}
