/*
 * Carries the outcome of a password prompt and owns the UTF-8 password bytes. Accept keeps the
 * caller's array without copying, so Dispose wipes that same array. PasswordUtf8 is a view over
 * it, and any view taken earlier reads zeros after disposal.
 */
namespace LandeNo.Pdf.Application.Abstractions;

using System;
using System.Security.Cryptography;
using System.Threading;

public sealed class PasswordPromptResponse : IDisposable
{
    private byte[]? _password;

    private PasswordPromptResponse(bool accepted, byte[]? password)
    {
        Accepted = accepted;
        _password = password;
    }

    public bool Accepted { get; }

    public ReadOnlyMemory<byte> PasswordUtf8 => _password is { } value ? value : ReadOnlyMemory<byte>.Empty;

    public static PasswordPromptResponse Accept(byte[] ownedUtf8Password)
    {
        ArgumentNullException.ThrowIfNull(ownedUtf8Password);
        return new(true, ownedUtf8Password);
    }

    public static PasswordPromptResponse Cancel() => new(false, null);

    public void Dispose()
    {
        // The atomic swap lets only the first Dispose call zero the buffer, even if calls run at
        // once. After that, PasswordUtf8 returns empty.
        var value = Interlocked.Exchange(ref _password, null);
        if (value is not null) CryptographicOperations.ZeroMemory(value);
    }
}
