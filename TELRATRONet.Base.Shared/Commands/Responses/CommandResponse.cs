/*
 * Carries a command's outcome: a success flag with an optional message, a typed error on failure,
 * and in the generic form a data payload, with static factories for each case.
 */
namespace TELRATRONet.Base.Shared.Commands.Responses;

public class CommandResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public CommandError? Error { get; set; }

    /// <summary>The error text when the command failed; null on success.</summary>
    public string? ErrorMessage => Success ? null : Error?.Message ?? Message;

    public static CommandResponse Ok(string? message = null) => new() { Success = true, Message = message };

    /// <summary>
    /// Leaves Success false, so Fail(ErrorType.NotFound, "gone") gives ErrorMessage "gone", while
    /// Ok("done") gives null.
    /// </summary>
    public static CommandResponse Fail(ErrorType type, string message, string correlationId = "") =>
        new() { Error = new CommandError { Type = type, Message = message, CorrelationId = correlationId } };
}

public class CommandResponse<T> : CommandResponse
{
    public T? Data { get; set; }

    public static CommandResponse<T> Ok(T data, string? message) => new() { Success = true, Data = data, Message = message };

    /// <summary>
    /// Hides the base Fail so callers get a CommandResponse&lt;T&gt;, with Data at its default.
    /// </summary>
    public static new CommandResponse<T> Fail(ErrorType type, string message, string correlationId = "") =>
        new() { Error = new CommandError { Type = type, Message = message, CorrelationId = correlationId } };
}

public sealed class CommandError
{
    public ErrorType Type { get; set; }
    public string? Message { get; set; }
    public string CorrelationId { get; set; } = string.Empty;
}
