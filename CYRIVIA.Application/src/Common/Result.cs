namespace CYRIVIA.Application.Common;

/// <summary>
/// Outcome of a service operation: success (optionally with a warning) or failure with an error message.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string? errorMessage, string? warning = null)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
        Warning = warning;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public string? ErrorMessage { get; }
    public string? Warning { get; }

    public static Result Success() => new(true, null);
    public static Result SuccessWithWarning(string warning) => new(true, null, warning);
    public static Result Failure(string errorMessage) => new(false, errorMessage);

    public static Result<T> Success<T>(T data) => Result<T>.Success(data);
    public static Result<T> Failure<T>(string errorMessage) => Result<T>.Failure(errorMessage);
}

/// <summary>
/// Outcome of a service operation that yields a value on success.
/// </summary>
public class Result<T> : Result
{
    private Result(bool isSuccess, T? data, string? errorMessage, string? warning = null)
        : base(isSuccess, errorMessage, warning)
    {
        Data = data;
    }

    public T? Data { get; }

    public static Result<T> Success(T data) => new(true, data, null);
    public static Result<T> SuccessWithWarning(T data, string warning) => new(true, data, null, warning);
    public static new Result<T> Failure(string errorMessage) => new(false, default, errorMessage);

    public static Result<T> Ok(T data) => Success(data);
    public static Result<T> Fail(string errorMessage) => Failure(errorMessage);
}
