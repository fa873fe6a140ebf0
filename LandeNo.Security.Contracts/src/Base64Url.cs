/*
 * Converts bytes to and from URL-safe Base64 without padding by swapping alphabet characters
 * around the standard Convert routines.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// URL-safe Base64 without padding.
/// </summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Decode(string value)
    {
        // Padding is restored from length modulo 4: remainder 2 adds "==", remainder 3 adds "=",
        // and remainder 1 adds nothing, so decoding throws FormatException.
        var padded = value.Replace('-', '+').Replace('_', '/') + ((value.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty });
        return Convert.FromBase64String(padded);
    }
}
