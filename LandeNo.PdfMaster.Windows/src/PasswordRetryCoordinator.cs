using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.PdfMaster.Windows;

/// <summary>
/// Runs an engine or application call that may need the document's password. The first attempt
/// goes without one; each password-required or password-incorrect answer asks the prompt again,
/// and the bytes of every answer are wiped once the attempt made with them has finished.
/// </summary>
public sealed class PasswordRetryCoordinator(IPasswordPrompt prompt)
{
    /// <summary>
    /// A cancelled prompt returns the engine's last failure, so a cancelled password for a
    /// protected PDF still reads as PasswordRequired.
    /// </summary>
    public Task<Outcome<T, EngineError>> ExecuteEngineAsync<T>(
        string displayName,
        Func<ReadOnlyMemory<byte>?, CancellationToken, Task<Outcome<T, EngineError>>> operation,
        CancellationToken cancellationToken)
        => ExecuteAsync(displayName, operation, static error => error.Code switch
        {
            EngineErrorCode.PasswordRequired => PasswordPromptReason.Required,
            EngineErrorCode.PasswordIncorrect => PasswordPromptReason.Incorrect,
            _ => null,
        }, static last => last, cancellationToken);

    /// <summary>
    /// A cancelled prompt becomes a Cancelled application error.
    /// </summary>
    public Task<Outcome<T, AppError>> ExecuteApplicationAsync<T>(
        string displayName,
        Func<ReadOnlyMemory<byte>?, CancellationToken, Task<Outcome<T, AppError>>> operation,
        CancellationToken cancellationToken)
        => ExecuteAsync(displayName, operation, static error => error.Code switch
        {
            AppErrorCode.PasswordRequired => PasswordPromptReason.Required,
            AppErrorCode.PasswordIncorrect => PasswordPromptReason.Incorrect,
            _ => null,
        }, static _ => Outcome<T, AppError>.Failure(new AppError(
            AppErrorCode.Cancelled, Guid.NewGuid().ToString("N"), "The password prompt was cancelled.")),
            cancellationToken);

    private async Task<Outcome<T, TError>> ExecuteAsync<T, TError>(
        string displayName,
        Func<ReadOnlyMemory<byte>?, CancellationToken, Task<Outcome<T, TError>>> operation,
        Func<TError, PasswordPromptReason?> passwordReason,
        Func<Outcome<T, TError>, Outcome<T, TError>> cancelled,
        CancellationToken cancellationToken)
    {
        // Continuations stay on the caller's context, so the prompt opens on the UI thread.
        var result = await operation(null, cancellationToken);
        while (!result.IsSuccess && passwordReason(result.Error) is { } reason)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var response = prompt.Prompt(new PasswordPromptRequest(displayName, reason));
            if (!response.Accepted)
            {
                return cancelled(result);
            }
            result = await operation(response.PasswordUtf8, cancellationToken);
        }
        return result;
    }
}
