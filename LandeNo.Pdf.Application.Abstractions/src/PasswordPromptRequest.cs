namespace LandeNo.Pdf.Application.Abstractions;

/// <summary>
/// Incorrect signals a retry after a rejected password.
/// </summary>
public enum PasswordPromptReason
{
    Required,
    Incorrect,
}

/// <summary>Metadata-only prompt request. It never contains the submitted password.</summary>
public sealed record PasswordPromptRequest(string DisplayName, PasswordPromptReason Reason);
