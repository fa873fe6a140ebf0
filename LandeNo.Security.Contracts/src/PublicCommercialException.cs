using System;

namespace LandeNo.Security.Contracts;

/// <summary>Exception carrying only a stable public code and protected diagnostic text.</summary>
public sealed class PublicCommercialException : Exception
{
    public PublicCommercialException(
        PublicCommercialErrorCode code,
        string diagnostic,
        Exception? inner = null) : base(diagnostic, inner)
    {
        Code = code;
        // Same text as Message, also exposed under its own name.
        Diagnostic = diagnostic;
    }

    /// <summary>
    /// Set once in the constructor and never changed, so a handler can branch on it without parsing
    /// the message text.
    /// </summary>
    public PublicCommercialErrorCode Code { get; }
    public string Diagnostic { get; }
}
