namespace GarvoVan.Tools.Result;

/// <summary>
/// A failure's user-facing message and a stable code that callers can branch on.
/// </summary>
public record Error(string Message, string Code);

/// <summary>
/// Outcome of an operation without a value; Error is null exactly when it succeeded.
/// </summary>
public class Result
{
    public bool IsSuccess => Error is null;
    public Error? Error { get; init; }

    public static Result Success() => new();
    public static Result Failure(string message, string code) => new() { Error = new(message, code) };
}

/// <summary>
/// Outcome that carries a value on success.
/// </summary>
public class Result<T> : Result
{
    public T? Value { get; init; }

    public static Result<T> Success(T value) => new() { Value = value };
    public static new Result<T> Failure(string message, string code) => new() { Error = new(message, code) };
}
