using System;

namespace LandeNo.Security.Contracts;

/// <summary>Device enrollment evidence signed over a server challenge.</summary>
public sealed record DeviceEnrollment(
    string ProductId,
    string ProductScopedSubject,
    string DevicePublicKeySpki,
    string ChallengeId,
    string ChallengeSignature);

/// <summary>Client request for a single-use challenge.</summary>
public sealed record ChallengeRequest(int ProtocolVersion, string ProductId);

/// <summary>Single-use server challenge.</summary>
public sealed record ChallengeResponse(
    int ProtocolVersion,
    string ChallengeId,
    string Nonce,
    DateTimeOffset ExpiresUtc);
