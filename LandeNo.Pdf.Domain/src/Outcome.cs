/*
 * Success-or-error result value: IsSuccess picks which of the two stored fields may be read, and
 * reading the other throws InvalidOperationException. Unit fills T when a success carries no data.
 */
namespace LandeNo.Pdf.Domain;

public readonly record struct Outcome<T, TError>
{
    private readonly T _value;
    private readonly TError _error;

    private Outcome(bool isSuccess, T value, TError error)
    {
        IsSuccess = isSuccess;
        _value = value;
        _error = error;
    }

    public bool IsSuccess { get; }

    /// <summary>
    /// A default Outcome has IsSuccess false, so Error returns a default value rather than
    /// throwing.
    /// </summary>
    public T Value => IsSuccess ? _value : throw new InvalidOperationException("Outcome has no value.");
    public TError Error => IsSuccess ? throw new InvalidOperationException("Outcome has no error.") : _error;

    public static Outcome<T, TError> Success(T value) => new(true, value, default!);
    public static Outcome<T, TError> Failure(TError error) => new(false, default!, error);
}

public readonly record struct Unit
{
    public static Unit Value => default;
}
