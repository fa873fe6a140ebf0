namespace LandeNo.Security.Contracts;

/// <summary>
/// Verifies a signed envelope against a verification policy.
/// </summary>
public interface ISignatureEnvelopeVerifier
{
    VerificationResult Verify(SignedEnvelope envelope, VerificationPolicy policy);
}

/// <summary>
/// Reasons a signed envelope failed verification under a policy.
/// </summary>
public enum VerificationError
{
    /// <summary>
    /// Zero is the default value, so an unset error reads as Malformed.
    /// </summary>
    Malformed = 0,
    UnknownKey = 1,
    RoleMismatch = 2,
    AlgorithmRejected = 3,
    NotYetValid = 4,
    Expired = 5,
    Rollback = 6,
    InvalidSignature = 7,
}
