/*
 * Shared protocol version and upper limits for JSON, path and password lengths.
 */
namespace LandeNo.OfficeNative.Contracts;

public static class OfficeProtocol
{
    public const int Version = 1;

    /// <summary>
    /// 1024 * 1024 gives 1,048,576 characters.
    /// </summary>
    public const int MaxJsonCharacters = 1024 * 1024;

    public const int MaxPathCharacters = 32767;

    public const int MaxPasswordCharacters = 1024;
}
