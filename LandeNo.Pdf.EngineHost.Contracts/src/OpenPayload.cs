/*
 * Declares an immutable record that pairs a path string with a password string.
 */
namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record OpenPayload(string Path, string PasswordBase64);
