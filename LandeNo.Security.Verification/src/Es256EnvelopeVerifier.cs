/*
 * Checks a signed envelope's header fields, trusted key and ECDSA signature over SHA-256,
 * returning the first failure as a VerificationError or success with the key id. Verify runs the
 * field checks first, then fetches the key from the store for the envelope's role and checks the
 * key's validity window. Only then does it verify the DER-encoded signature against the bytes
 * CanonicalBytes builds. CanonicalBytes is public and static, so the same layout can be built
 * without a verifier.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LandeNo.Security.Contracts;

namespace LandeNo.Security.Verification;

public sealed class Es256EnvelopeVerifier : ISignatureEnvelopeVerifier
{
    private readonly ITrustKeyStore _keys;
    public Es256EnvelopeVerifier(ITrustKeyStore keys) => _keys = keys;

    public VerificationResult Verify(SignedEnvelope envelope, VerificationPolicy policy)
    {
        if (envelope.SchemaVersion != 1 || envelope.Payload.Length == 0 || envelope.Signature.Length == 0)
            return Fail(VerificationError.Malformed);
        // Checks run in a fixed order and the first failure decides the error, so an envelope with
        // both a wrong role and a wrong algorithm reports RoleMismatch.
        if (envelope.Role != policy.ExpectedRole) return Fail(VerificationError.RoleMismatch);
        if (!StringComparer.Ordinal.Equals(envelope.Algorithm, "ES256")) return Fail(VerificationError.AlgorithmRejected);
        if (envelope.Sequence < policy.MinimumSequence) return Fail(VerificationError.Rollback);
        // Skew widens both bounds: with Now 12:00 and a five-minute skew, IssuedAt 12:04 passes
        // and 12:06 fails.
        if (envelope.IssuedAt > policy.Now + policy.AllowedClockSkew) return Fail(VerificationError.NotYetValid);
        if (envelope.ExpiresAt is { } expires && expires < policy.Now - policy.AllowedClockSkew)
            return Fail(VerificationError.Expired);

        // Key ids must be unique within a role; a duplicate makes SingleOrDefault throw instead of
        // returning a key.
        var key = _keys.GetKeys(envelope.Role).SingleOrDefault(x => StringComparer.Ordinal.Equals(x.KeyId, envelope.KeyId));
        if (key is null) return Fail(VerificationError.UnknownKey);
        // Guards against a store that returns keys of another role for this role.
        if (key.Role != envelope.Role) return Fail(VerificationError.RoleMismatch);
        if (policy.Now < key.NotBefore - policy.AllowedClockSkew) return Fail(VerificationError.NotYetValid);
        if (key.NotAfter is { } keyExpires && policy.Now > keyExpires + policy.AllowedClockSkew)
            return Fail(VerificationError.Expired);

        // Bad key bytes or other crypto errors throw CryptographicException, which is reported as
        // Malformed.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out var read);
            // Trailing bytes after the key structure count as malformed.
            if (read != key.SubjectPublicKeyInfo.Length)
                return Fail(VerificationError.Malformed);
            var valid = ecdsa.VerifyData(
                CanonicalBytes(envelope),
                envelope.Signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
            return valid
                ? new VerificationResult(true, null, key.KeyId)
                : Fail(VerificationError.InvalidSignature);
        }
        catch (CryptographicException) { return Fail(VerificationError.Malformed); }
    }

    /// <summary>
    /// Layout is big-endian: schema version, length-prefixed role, key id and algorithm, then
    /// sequence, issued-at and expires-at seconds, then length-prefixed payload.
    /// </summary>
    public static byte[] CanonicalBytes(SignedEnvelope envelope)
    {
        var role = Encoding.UTF8.GetBytes(envelope.Role.ToString());
        var key = Encoding.UTF8.GetBytes(envelope.KeyId);
        var algorithm = Encoding.ASCII.GetBytes(envelope.Algorithm);
        // The 8 covers the schema version plus the role prefix, and 24 covers the three Int64
        // fields, so the fixed overhead is 44 bytes.
        var length = 8 + role.Length + 4 + key.Length + 4 + algorithm.Length + 24 + 4 + envelope.Payload.Length;
        var result = new byte[length];
        var offset = 0;
        WriteInt(result, ref offset, envelope.SchemaVersion);
        WriteBytes(result, ref offset, role);
        WriteBytes(result, ref offset, key);
        WriteBytes(result, ref offset, algorithm);
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(offset), envelope.Sequence); offset += 8;
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(offset), envelope.IssuedAt.ToUnixTimeSeconds()); offset += 8;
        // A missing expiry is written as -1.
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(offset), envelope.ExpiresAt?.ToUnixTimeSeconds() ?? -1); offset += 8;
        WriteBytes(result, ref offset, envelope.Payload);
        return result;
    }

    private static void WriteInt(byte[] target, ref int offset, int value)
    { BinaryPrimitives.WriteInt32BigEndian(target.AsSpan(offset), value); offset += 4; }
    private static void WriteBytes(byte[] target, ref int offset, byte[] bytes)
    { WriteInt(target, ref offset, bytes.Length); bytes.CopyTo(target.AsSpan(offset)); offset += bytes.Length; }
    private static VerificationResult Fail(VerificationError error) => new(false, error, null);
}
